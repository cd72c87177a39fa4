// Stand-in for the Crucible shared-services plug-in (ZalraRia.Cyribex.Crucible): products, capabilities, step-aside reports, session, log and host levers.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using UnityEngine;

namespace ZalraRia.Cyribex.Crucible
{
    /// <summary>Crucible's entry: readiness, the services, the session and the two clients.</summary>
    public static class Plugin
    {
        internal static CrucibleServices services;
        internal static SessionSnapshot session;
        internal static bool serverRunsCrucible, admin;
        internal static readonly HashSet<string> serverProducts = new HashSet<string>();
        internal static readonly List<Func<bool>> pending = new List<Func<bool>>();
        internal static GameObject loop;

        public static bool IsReady { get; internal set; }
        public static CrucibleServices Services => IsReady ? services : throw new InvalidOperationException("Crucible is not ready.");
        public static SessionSnapshot Session => session;
        public static RequestClient RequestClient { get; } = new RequestClient();
        public static PeerCommandClient PeerCommandClient { get; } = new PeerCommandClient();

        /// <summary>Queues a pending execution; the loop object polls it every frame until it reports done.</summary>
        internal static void Defer(Func<bool> poll)
        {
            pending.Add(poll);
            if (loop == null) (loop = new GameObject("Crucible")).AddComponent<CrucibleLoop>();
        }

        internal static void Pump()
        {
            for (int i = 0; i < pending.Count; i++)
            {
                if (pending[i]()) pending.RemoveAt(i--);
            }
        }
    }

    internal sealed class CrucibleLoop : MonoBehaviour
    {
        private void Update() => Plugin.Pump();
    }

    /// <summary>The levers a host (test or example) pulls: start, stop, join a server, server values, skill levels.</summary>
    public static class CrucibleHost
    {
        /// <summary>A dedicated server process without graphics: CyribexHeadless.AllowsUi is false.</summary>
        public static bool Headless;

        // product -> "Section.Key" -> the text the server's .cfg holds.
        internal static readonly Dictionary<string, Dictionary<string, string>> serverValues = new Dictionary<string, Dictionary<string, string>>();
        private static long generations;

        /// <summary>Crucible ready, with a single-player session.</summary>
        public static void Start()
        {
            Stop();
            Plugin.services = new CrucibleServices();
            Plugin.IsReady = true;
            NewSession(SessionRole.SinglePlayer, true, true, Array.Empty<string>());
        }

        public static void Stop()
        {
            foreach (ProductRegistration registration in Plugin.services?.Products.ToArray() ?? Array.Empty<ProductRegistration>()) registration.Dispose();
            Plugin.IsReady = false;
            Plugin.services = null;
            Plugin.session = default;
            Plugin.serverProducts.Clear();
            Plugin.pending.Clear();
            if (Plugin.loop != null) UnityEngine.Object.Destroy(Plugin.loop);
            Plugin.loop = null;
            serverValues.Clear();
            CyribexConfig.Clear();
            CyribexBlockedOptions.Clear();
            CyribexConversion.Clear();
            MeadworksSkills.Clear();
            UI.KitNotices.Shown.Clear();
        }

        /// <summary>The game becomes a client of a server that runs Crucible and Keel or not, as an admin there or not; a Keel
        /// server's values reach the client's entries.</summary>
        public static void JoinServer(bool runsCrucible, bool runsKeel, bool admin)
        {
            GameHost.JoinAsClient(admin);
            NewSession(SessionRole.Client, runsCrucible, admin, runsCrucible && runsKeel ? new[] { "com.cyribex.keel" } : Array.Empty<string>());
            foreach (string product in Plugin.serverProducts) CyribexConfig.Synchronize(product);
        }

        /// <summary>What the server's .cfg holds for a product's setting; a client on that server reads it.</summary>
        public static void SetServerValue(string product, string section, string key, string text)
        {
            ServerValues(product)[section + "." + key] = text;
            if (Plugin.session.Role == SessionRole.Client && Plugin.serverProducts.Contains(product)) CyribexConfig.Synchronize(product);
        }

        internal static Dictionary<string, string> ServerValues(string product)
        {
            if (!serverValues.TryGetValue(product, out Dictionary<string, string> values)) serverValues[product] = values = new Dictionary<string, string>();
            return values;
        }

        /// <summary>Sets a player's level of a registered skill (its id), as if earned earlier.</summary>
        public static void SetSkillLevel(Player player, int skillId, float level) => MeadworksSkills.Levels(skillId)[player] = new SkillProgress(level, 0f);

        private static void NewSession(SessionRole role, bool crucible, bool isAdmin, IEnumerable<string> products)
        {
            long generation = ++generations;
            Plugin.serverRunsCrucible = crucible;
            Plugin.admin = isAdmin;
            Plugin.serverProducts.Clear();
            Plugin.serverProducts.UnionWith(products);
            Plugin.session = new SessionSnapshot(role, generation, "session-" + generation, 7000 + generation, true);
        }
    }

    public enum MultiplayerPolicy
    {
        RequiredSameVersion
    }

    public sealed class ProductMetadata
    {
        public ProductMetadata(string guid, string name, Version version, Version contractVersion, Version minimumContract, MultiplayerPolicy multiplayer, string family) { Guid = guid; Name = name; Version = version; }

        public string Guid { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    public sealed class CrucibleServices
    {
        internal readonly List<ProductRegistration> Products = new List<ProductRegistration>();
        internal readonly Dictionary<string, OperationHandler> operations = new Dictionary<string, OperationHandler>(), peerCommands = new Dictionary<string, OperationHandler>();

        public CapabilityRegistry Capabilities { get; } = new CapabilityRegistry();
        public StepAsideService StepAside { get; } = new StepAsideService();
        public OperationService Operations { get; } = new OperationService(false);
        public OperationService PeerCommands { get; } = new OperationService(true);

        public ProductRegistration Register(ProductMetadata metadata)
        {
            if (Products.Any(p => p.Metadata.Guid == metadata.Guid)) throw new InvalidOperationException(metadata.Guid + " is already registered.");
            var registration = new ProductRegistration(this, metadata);
            Products.Add(registration);
            return registration;
        }
    }

    /// <summary>A registered product; disposing it withdraws its capabilities and handlers.</summary>
    public sealed class ProductRegistration : IDisposable
    {
        private readonly CrucibleServices services;

        internal ProductRegistration(CrucibleServices services, ProductMetadata metadata) { this.services = services; Metadata = metadata; }

        public ProductMetadata Metadata { get; }
        public bool IsActive { get; private set; } = true;

        public IDisposable AddCapability<T>(string name, Version version, T value) =>
            IsActive ? services.Capabilities.Add(new CapabilityMetadata(Metadata.Guid, name, version), value) : throw new ObjectDisposedException(Metadata.Guid);

        public void Dispose()
        {
            if (!IsActive) return;
            IsActive = false;
            services.Products.Remove(this);
            services.Capabilities.RemoveOwner(Metadata.Guid);
            foreach (Dictionary<string, OperationHandler> table in new[] { services.operations, services.peerCommands })
            {
                foreach (string name in table.Where(p => p.Value.Owner == this).Select(p => p.Key).ToArray()) table.Remove(name);
            }
        }
    }

    public sealed class CapabilityMetadata
    {
        public CapabilityMetadata(string owner, string name, Version version) { Owner = owner; Name = name; Version = version; }

        public string Owner { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    /// <summary>Named, versioned values products publish; a consumer resolves one provider of a compatible version.</summary>
    public sealed class CapabilityRegistry
    {
        private readonly List<KeyValuePair<CapabilityMetadata, object>> entries = new List<KeyValuePair<CapabilityMetadata, object>>();

        internal IDisposable Add(CapabilityMetadata metadata, object value)
        {
            var entry = new KeyValuePair<CapabilityMetadata, object>(metadata, value);
            entries.Add(entry);
            return new Release(() => entries.Remove(entry));
        }

        internal void RemoveOwner(string owner) => entries.RemoveAll(e => e.Key.Owner == owner);

        public IReadOnlyList<CapabilityMetadata> Providers(string name) => entries.Where(e => e.Key.Name == name).Select(e => e.Key).ToList();

        /// <summary>True when exactly one provider of the same major version, at least the asked one, holds a T.</summary>
        public bool TryResolve<T>(string name, Version version, out T value)
        {
            var found = entries.Where(e => e.Key.Name == name && e.Key.Version.Major == version.Major && e.Key.Version >= version && e.Value is T).ToList();
            value = found.Count == 1 ? (T)found[0].Value : default;
            return found.Count == 1;
        }
    }

    internal sealed class Release : IDisposable
    {
        private Action action;

        internal Release(Action action) => this.action = action;

        public void Dispose()
        {
            action?.Invoke();
            action = null;
        }
    }

    public sealed class SourceMod
    {
        public SourceMod(string guid, string name) { Guid = guid; Name = name; }

        public string Guid { get; }
        public string Name { get; }
    }

    /// <summary>A product's report that one of its modules steps aside for another mod.</summary>
    public sealed class ModuleStepAside
    {
        public ModuleStepAside(string product, string module, SourceMod source, string key) { Product = product; Module = module; Source = source; Key = key; }

        public string Product { get; }
        public string Module { get; }
        public SourceMod Source { get; }
        public string Key { get; }
        public long Generation { get; internal set; }
    }

    public sealed class StepAsideService
    {
        internal readonly Dictionary<string, IReadOnlyList<SourceMod>> declared = new Dictionary<string, IReadOnlyList<SourceMod>>();

        /// <summary>Every report, once per product, module and session.</summary>
        public List<ModuleStepAside> Reports { get; } = new List<ModuleStepAside>();

        public IReadOnlyList<SourceMod> Declared(string product) => declared.TryGetValue(product, out IReadOnlyList<SourceMod> sources) ? sources : Array.Empty<SourceMod>();

        public void ReportModule(ModuleStepAside report)
        {
            report.Generation = Plugin.Session.Generation;
            if (!Reports.Any(r => r.Product == report.Product && r.Module == report.Module && r.Generation == report.Generation)) Reports.Add(report);
        }
    }

    public static class CyribexStepAside
    {
        public static void Declare(string product, string name, IEnumerable<SourceMod> sources) => Plugin.Services.StepAside.declared[product] = sources.ToList();
    }

    /// <summary>A product's log: lines go to its BepInEx log source with the product's name.</summary>
    public sealed class CyribexLog
    {
        private readonly ManualLogSource source;
        private readonly string name;

        private CyribexLog(ManualLogSource source, string name) { this.source = source; this.name = "[" + name + "] "; }

        public static CyribexLog For(ManualLogSource source, string name) => new CyribexLog(source, name);

        public void Info(string text) => source.LogInfo(name + text);
        public void Warning(string text) => source.LogWarning(name + text);
        public void Error(string text) => source.LogError(name + text);
        public void Verbose(string text) => source.LogDebug(name + text);
    }

    public static class CyribexHeadless
    {
        public static bool AllowsUi => !CrucibleHost.Headless;
    }
}
