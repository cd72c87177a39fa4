/*
 * Lets the player import another mod's settings into Keel. One conversion is registered for each
 * import source, and each offers three things: an availability check, a preview and an apply. The
 * preview reads the source, maps its values onto Keel's entries and writes a text report. The
 * apply re-checks that nothing has changed since the preview, then writes inside an amend batch
 * through a target that repeats those checks before each step. Per-ship values whose entries are
 * not bound yet are stored, encoded, in a hidden pending entry and written later by ApplyPending.
 * KeelModules decides at startup which modules step aside, and reports those notices and any
 * off-reasons once per session generation.
 */
using BepInEx;
using BepInEx.Configuration;
using ZalraRia.Keel.Catalog;
using ZalraRia.Keel.Conversion;
using ZalraRia.Keel.Config;
using ZalraRia.Keel.Integration;
using ZalraRia.Keel.Tuning;
using ZalraRia.Cyribex.Crucible;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using CruciblePlugin = ZalraRia.Cyribex.Crucible.Plugin;
using CrucibleStepAside = ZalraRia.Cyribex.Crucible.ModuleStepAside;
using ModuleStepAside = ZalraRia.Keel.Integration.ModuleStepAside;

namespace ZalraRia.Keel.Runtime
{
    /// <summary>Converts another Valheim mod's configuration directly into Keel's BepInEx settings.
    /// Sources are never written.</summary>
    public sealed class KeelImport : IDisposable
    {
        /// <summary>
        /// Section shared by both hidden entries, so their ids become "Import.Imported Sources" and
        /// "Import.Pending Ship Values".
        /// </summary>
        public const string Section = "Import";

        private readonly ConfigFile config;
        private readonly KeelConfig settings;
        private readonly CyribexLog log;
        /// <summary>
        /// One registration per ImportSource value, created in the constructor and released in
        /// Dispose.
        /// </summary>
        private readonly List<IDisposable> registrations = new List<IDisposable>();
        /// <summary>
        /// Thread that built the importer; Check rejects calls made from any other thread.
        /// </summary>
        private readonly int thread = Thread.CurrentThread.ManagedThreadId;
        /// <summary>
        /// Comma-separated names of sources already imported, for example
        /// "ShipConfig,GrindstoneSkills"; a source whose name appears here is no longer offered.
        /// </summary>
        private readonly ConfigEntry<string> marker;
        /// <summary>
        /// Encoded per-ship values waiting until their prefab's entries are bound; Preview adds to
        /// it and ApplyPending drains it.
        /// </summary>
        private readonly ConfigEntry<string> pending;
        private bool disposed;

        /// <summary>
        /// Builds the "Section.Key" id used as dictionary key and conversion target id throughout.
        /// </summary>
        private static string Id(ConfigEntryBase entry) => entry.Definition.Section + "." + entry.Definition.Key;

        /// <summary>
        /// Reverses Id by scanning every key; Single throws when no key or more than one key
        /// matches, so an unknown id fails instead of being skipped.
        /// </summary>
        private ConfigEntryBase Entry(string id) =>
            config[config.Keys.Single(k => k.Section + "." + k.Key == id)];

        /// <summary>
        /// Source files are looked up directly in the BepInEx config folder.
        /// </summary>
        private static string SourcePath(ImportSource source) =>
            Path.Combine(Paths.ConfigPath, SourceImport.FileName(source));

        public KeelImport(ConfigFile config, KeelConfig settings, CyribexLog log)
        {
            this.config = config;
            this.settings = settings;
            this.log = log;
            marker = CyribexConfig.BindHidden<string>(config, Section, "Imported Sources", "",
                "Managed by Keel: sources already imported.", ConfigScope.ClientPreference);
            pending = CyribexConfig.BindHidden<string>(config, Section, "Pending Ship Values", "",
                "Managed imported per-ship values waiting for discovery.", ConfigScope.ServerAmendable);
            foreach (ImportSource source in Enum.GetValues(typeof(ImportSource)))
            {
                // Any source other than ShipConfig and GrindstoneSkills is treated as
                // TheGreatestShips.
                ModuleSource module = source == ImportSource.ShipConfig ? ModuleStepAside.ShipConfig :
                    source == ImportSource.GrindstoneSkills ? ModuleStepAside.GrindstoneSkills :
                    ModuleStepAside.TheGreatestShips;
                // Registration id is "keel." plus the lowercased source, e.g. "keel.shipconfig".
                // The source is offered only while the importer is live, its file exists and the
                // marker lacks its name. Apply rejects any preview object that is not a
                // PreviewDocument.
                registrations.Add(CyribexConversion.Register(new ConversionRegistration(
                    "keel." + source.ToString().ToLowerInvariant(),
                    "com.cyribex.keel", module.Guid, module.Name,
                    () => !disposed && File.Exists(SourcePath(source)) &&
                        !marker.Value.Split(',').Contains(source.ToString()),
                    () => Preview(source),
                    (document, resolutions, backup) => Apply(document as PreviewDocument
                        ?? throw new ArgumentException("Wrong Keel preview."), resolutions, backup))));
            }
        }

        private void Check()
        {
            // Every public entry point passes through here: not disposed, on the constructing
            // thread, and both Keel and Crucible ready.
            if (disposed || thread != Thread.CurrentThread.ManagedThreadId || !Plugin.Ready || !CruciblePlugin.IsReady)
            { throw new InvalidOperationException("Keel importer is unavailable on this thread."); }
        }

        private static string Read(string path, out string hash)
        {
            // FileShare.Read lets other readers open the file but keeps writers out while it is
            // hashed and read.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            // Files over 1048576 bytes are refused before any content is read.
            if (stream.Length > 1048576) { throw new IOException("Reference config exceeds 1 MiB."); }
            using (var sha = SHA256.Create())
            { hash = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", ""); }
            // Hashing consumed the stream, so it is rewound before the text is read.
            stream.Position = 0;
            // The strict decoder throws on invalid UTF-8; a byte-order mark may still select
            // another encoding.
            using var reader = new StreamReader(stream, new UTF8Encoding(false, true), true);
            return reader.ReadToEnd();
        }

        private string TargetHash()
        {
            // Combines the saved file text ("missing" when absent) with every live value, so
            // either a saved edit or an unsaved in-memory change alters the hash that Admission
            // compares.
            string disk = File.Exists(config.ConfigFilePath) ? Read(config.ConfigFilePath, out _) : "missing";
            // Ordinal sorting by section then key makes the text independent of enumeration order.
            string live = string.Join("\n", config.Keys.OrderBy(k => k.Section, StringComparer.Ordinal)
                .ThenBy(k => k.Key, StringComparer.Ordinal)
                .Select(k => k.Section + "." + k.Key + "=" + config[k].GetSerializedValue()));
            using (var sha = SHA256.Create())
            { return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(disk + "\n" + live))).Replace("-", ""); }
        }

        public PreviewDocument Preview(ImportSource source)
        {
            Check();
            // The source hash is kept in the document so a later edit to the source invalidates
            // the preview.
            string hash, text = Read(SourcePath(source), out hash);
            ImportPlan plan = SourceImport.Plan(source, text);
            var desired = new Dictionary<string, object>(StringComparer.Ordinal);
            // Plan values naming no known Keel setting are skipped without error.
            foreach (ImportValue v in plan.Values)
            {
                KeelSetting setting = KeelSettings.Find(v.SettingId);
                if (setting == null) { continue; }
                ConfigEntryBase e = settings.Entry(setting);
                // Shortcut values arrive as text and are parsed; other values pass through
                // unchanged.
                desired[Id(e)] = e.SettingType == typeof(KeyboardShortcut)
                    ? KeyboardShortcut.Deserialize(Convert.ToString(v.Value, CultureInfo.InvariantCulture))
                    : v.Value;
            }
            if (plan.ShipValues.Count > 0)
            {
                var registry = new ShipRegistry();
                // Starts from the already stored pending values, so new ones are merged rather
                // than replacing earlier imports.
                PendingShipValues.Load(pending.Value, registry);
                bool pendingChanged = false;
                foreach (ShipImportValue value in plan.ShipValues)
                {
                    string nativeText = NativeText(value);
                    var key = new ConfigDefinition(ShipFields.Section, ShipFields.Key(value.Prefab, value.Field));
                    // A bound ship entry gets the value directly; an unbound one is queued in the
                    // registry instead.
                    if (config.Keys.Contains(key))
                    {
                        ConfigEntryBase entry = config[key];
                        // The value is clamped, not rejected; with an acceptable range of 0 to 2,
                        // an imported 3.5 becomes 2.
                        object candidate = TomlTypeConverter.ConvertToValue(nativeText, entry.SettingType);
                        if (entry.Description.AcceptableValues != null)
                        { candidate = entry.Description.AcceptableValues.Clamp(candidate); }
                        desired[Id(entry)] = candidate;
                    }
                    else
                    {
                        registry.AddPending(value.Prefab, value.Field, nativeText);
                        pendingChanged = true;
                    }
                }
                // The pending entry is only rewritten when this preview queued something new.
                if (pendingChanged) { desired[Id(pending)] = PendingShipValues.Encode(registry.Pending()); }
            }
            if (desired.Count > 0)
            {
                // Empty parts are dropped and Distinct removes repeats, so an empty marker plus
                // ShipConfig gives "ShipConfig", and importing it again leaves the marker
                // unchanged. The marker is only updated when there is at least one change.
                desired[Id(marker)] = string.Join(",", marker.Value.Split(',').Where(p => p.Length > 0)
                    .Append(source.ToString()).Distinct());
            }
            // Each change becomes a rule "source.<id>" aimed at that id, and a binding carrying
            // the value serialized for the entry's type; shortcut entries are flagged in the rule.
            var rules = new List<ConversionRule>();
            var bindings = new List<KeyValuePair<string, string>>();
            foreach (KeyValuePair<string, object> change in desired)
            {
                ConfigEntryBase entry = Entry(change.Key);
                string ruleId = "source." + change.Key;
                rules.Add(new ConversionRule(ruleId, change.Key, entry.SettingType.Name, "",
                    false, entry.SettingType == typeof(KeyboardShortcut)));
                bindings.Add(new KeyValuePair<string, string>(ruleId,
                    TomlTypeConverter.ConvertToString(change.Value, entry.SettingType)));
            }
            var converter = new ConfigConverter(new ConversionMapping(1, source.ToString(), 0, rules));
            // The document snapshots the source hash, target hash and session generation that
            // Admission later compares.
            var document = new PreviewDocument(this, plan, converter, converter.Preview(bindings),
                hash, TargetHash(), CruciblePlugin.Session.Generation);
            // The report goes to Cyribex/keel/import-<source>.txt and is overwritten by each
            // preview.
            string exact = Path.Combine(Paths.ConfigPath, "Cyribex", "keel",
                "import-" + source.ToString().ToLowerInvariant() + ".txt");
            Directory.CreateDirectory(Path.GetDirectoryName(exact));
            File.WriteAllText(exact, document.ToString(), new UTF8Encoding(false));
            return document;
        }

        private static string NativeText(ShipImportValue value)
        {
            // Absolute values are already in native units and are used as given.
            if (value.Unit == ShipImportUnit.Absolute)
            { return value.Text; }
            // Throws if the prefab is missing from the ship catalog or appears more than once.
            ShipType hull = ShipCatalog.All.Single(t => t.Prefab == value.Prefab);
            float native;
            // Ratios are multiplied out against the vanilla sail force or rudder speed of the base
            // hull, which only exist once game prefabs have loaded.
            if (!(value.Unit == ShipImportUnit.BaseHullSpeedRatio
                ? KeelCatalog.TryVanillaSailForce(hull.BaseHull, out native)
                : KeelCatalog.TryVanillaRudderSpeed(hull.BaseHull, out native)))
            { throw new InvalidOperationException("Vanilla hull facts are not ready for " + value.Source + "; preview after the game prefabs load."); }
            // The "R" format with the invariant culture keeps full float precision and a '.'
            // decimal point for the TOML parser.
            return value.Resolve(native).ToString("R", CultureInfo.InvariantCulture);
        }

        private void Editable(ConfigEntryBase entry)
        {
            // Rejects server-locked entries, entries without Keel metadata, and entries whose
            // decision forbids editing or needs server amendment.
            if (settings.PlayerLocks?.IsLocked(entry) == true)
            { throw new InvalidOperationException("Server-locked Local setting cannot be imported: " + Id(entry)); }
            ConfigEntryMetadata metadata;
            if (!CyribexConfig.TryGetMetadata(entry, out metadata) || metadata.ProductId != "com.cyribex.keel"
                || !metadata.Decision.Allowed || metadata.Decision.RequiresServerAmendment)
            { throw new InvalidOperationException("Apply on the authority machine while this target is editable: " + Id(entry)); }
        }

        /// <summary>
        /// Wraps the config's own target and re-runs Admission before validate, backup and write,
        /// so a change between steps aborts the import.
        /// </summary>
        private sealed class CheckedTarget : IValidatedConversionTarget, IConversionTarget
        {
            private readonly KeelImport owner;
            private readonly PreviewDocument preview;
            private readonly IConversionTarget target;

            internal CheckedTarget(KeelImport owner, PreviewDocument preview)
            { this.owner = owner; this.preview = preview; target = CyribexConversion.Target(owner.config); }

            public int SchemaVersion => target.SchemaVersion;

            /// <summary>
            /// Unlike Preview, out-of-range values here throw rather than being clamped; non-typed
            /// values are first parsed as invariant text.
            /// </summary>
            public void Validate(IReadOnlyDictionary<string, object> values)
            {
                owner.Admission(preview);
                ((IValidatedConversionTarget)target).Validate(values);
                foreach (KeyValuePair<string, object> pair in values)
                {
                    ConfigEntryBase entry = owner.Entry(pair.Key);
                    object typed = entry.SettingType.IsInstanceOfType(pair.Value) ? pair.Value
                        : TomlTypeConverter.ConvertToValue(Convert.ToString(pair.Value, CultureInfo.InvariantCulture), entry.SettingType);
                    if (entry.Description.AcceptableValues != null && !entry.Description.AcceptableValues.IsValid(typed))
                    { throw new ArgumentException("Invalid target: " + pair.Key); }
                }
            }

            public void Backup()
            {
                owner.Admission(preview);
                // A backup needs the config file on disk, so an unsaved config blocks the import.
                if (!File.Exists(owner.config.ConfigFilePath)) { throw new IOException("Save Keel config before importing."); }
                target.Backup();
            }

            public void WriteAtomic(IReadOnlyDictionary<string, object> values)
            { owner.Admission(preview); target.WriteAtomic(values); }
        }

        /// <summary>
        /// A preview is accepted only if this instance made it, the source, target and session are
        /// unchanged, it has no errors, and every target entry is editable.
        /// </summary>
        private void Admission(PreviewDocument document)
        {
            Check();
            if (!ReferenceEquals(document.Owner, this)) { throw new ArgumentException("Preview belongs to another importer."); }
            string current;
            // The source is re-read only for its hash.
            Read(SourcePath(document.Plan.Source), out current);
            if (document.Generation != CruciblePlugin.Session.Generation || document.SourceSha256 != current
                || document.TargetSha256 != TargetHash())
            { throw new InvalidOperationException("Source, target or session changed; preview again."); }
            if (document.Conversion.Errors.Count != 0) { throw new ArgumentException("Preview contains invalid values."); }
            foreach (ConversionValue value in document.Conversion.Values) { Editable(Entry(value.TargetId)); }
        }

        public sealed class PreviewDocument
        {
            internal PreviewDocument(KeelImport owner, ImportPlan plan, ConfigConverter converter,
                ConversionPreview conversion, string source, string target, long generation)
            {
                Owner = owner; Plan = plan; Converter = converter; Conversion = conversion;
                SourceSha256 = source; TargetSha256 = target; Generation = generation;
            }
            internal KeelImport Owner { get; }
            internal ConfigConverter Converter { get; }
            public ImportPlan Plan { get; }
            public ConversionPreview Conversion { get; }
            public string SourceSha256 { get; }
            public string TargetSha256 { get; }
            internal long Generation { get; }

            /// <summary>
            /// The report leaves out the marker entry and ends with any errors, binding collisions
            /// and both hashes.
            /// </summary>
            public override string ToString() =>
                Plan.Report() + "\nActual target values (after native bounds):\n" +
                string.Join("\n", Conversion.Values.Where(v => v.TargetId != "Import.Imported Sources")
                    .Select(v => v.TargetId + " = " + Convert.ToString(v.Value, CultureInfo.InvariantCulture))) + "\n" +
                string.Join("\n", Conversion.Errors.Concat(Conversion.BindingConflicts.Select(
                    c => "Binding collision: " + c.TargetId))) + "\nSource SHA256: " + SourceSha256 +
                "\nTarget SHA256: " + TargetSha256;
        }

        private string Apply(PreviewDocument document, IReadOnlyDictionary<string, string> resolutions,
            bool backup)
        {
            // The backup flag is mandatory; Admission runs before anything else, so a stale
            // preview fails before any write.
            if (!backup) { throw new InvalidOperationException("Keel import requires a backup."); }
            Admission(document);
            // An empty conversion returns a message without writing anything.
            if (document.Conversion.Values.Count == 0) { return "No mapped changes."; }
            // Keys prefixed "binding:" are binding choices with the 8-character prefix stripped,
            // e.g. "binding:source.X" becomes "source.X"; all other keys are value resolutions.
            var choices = resolutions.Where(p => !p.Key.StartsWith("binding:", StringComparison.Ordinal))
                .ToDictionary(p => p.Key, p => p.Value);
            var bindings = resolutions.Where(p => p.Key.StartsWith("binding:", StringComparison.Ordinal))
                .ToDictionary(p => p.Key.Substring(8), p => p.Value);
            ConversionResult result = null;
            // Distinct target entries are passed to AmendBatch as the set being amended.
            IReadOnlyList<ConfigEntryBase> affected = document.Conversion.Values
                .Select(v => Entry(v.TargetId)).Distinct().ToArray();
            bool applied = CyribexConfig.AmendBatch("com.cyribex.keel", affected, () =>
            {
                // Admission repeats inside the batch in case state changed between the outer check
                // and the batch running. result stays null if the callback never ran.
                Admission(document);
                result = document.Converter.Apply(document.Conversion, new CheckedTarget(this, document),
                    choices, bindings);
            }).Applied;
            if (!applied || result == null) { throw new InvalidOperationException("Current authority or synchronization refused the import."); }
            // Formatted with the count actually written and the source name.
            string text = KeelText.Format("import_done", result.Written, document.Plan.Source.ToString());
            log.Info(text);
            return text;
        }

        /// <summary>
        /// Called with a prefab's newly bound entries. Clients, and machines that cannot edit
        /// server-amendable settings, return silently and leave the values pending.
        /// </summary>
        public void ApplyPending(string prefab, IReadOnlyDictionary<ShipField, ConfigEntryBase> entries)
        {
            Check();
            if (CruciblePlugin.Session.Role == SessionRole.Client
                || !CyribexConfig.CanEdit(ConfigScope.ServerAmendable)) { return; }
            var registry = new ShipRegistry();
            PendingShipValues.Load(pending.Value, registry);
            // TakePending removes this prefab from the in-memory registry only; the stored entry
            // changes only if the batch write succeeds, so a refusal keeps the values pending.
            IReadOnlyDictionary<ShipField, string> values = registry.TakePending(prefab);
            if (values.Count == 0) { return; }
            var desired = new Dictionary<string, object>(StringComparer.Ordinal);
            foreach (KeyValuePair<ShipField, string> pair in values)
            {
                ConfigEntryBase entry;
                // Every pending field must have a bound entry, otherwise nothing is written.
                if (!entries.TryGetValue(pair.Key, out entry))
                { throw new InvalidOperationException("Pending ship field is not bound."); }
                Editable(entry);
                object value = TomlTypeConverter.ConvertToValue(pair.Value, entry.SettingType);
                if (entry.Description.AcceptableValues != null)
                { value = entry.Description.AcceptableValues.Clamp(value); }
                // Add throws if two fields resolve to the same entry.
                desired.Add(Id(entry), value);
            }
            // The pending entry is rewritten without this prefab, so it must be editable too.
            Editable(pending);
            desired.Add(Id(pending), PendingShipValues.Encode(registry.Pending()));
            IConversionTarget target = CyribexConversion.Target(config);
            ((IValidatedConversionTarget)target).Validate(desired);
            if (!CyribexConfig.AmendBatch("com.cyribex.keel", desired.Keys.Select(Entry).ToArray(), () =>
            {
                // Editability is checked again inside the batch, then a backup is taken before the
                // atomic write.
                foreach (string id in desired.Keys) { Editable(Entry(id)); }
                target.Backup(); target.WriteAtomic(desired);
            }).Applied) { throw new InvalidOperationException("Pending ship import was refused; its values remain pending."); }
        }

        public void Dispose()
        {
            // Repeated calls do nothing; the flag also makes every availability check return
            // false.
            if (disposed) { return; }
            disposed = true;
            foreach (IDisposable registration in registrations) { registration.Dispose(); }
            registrations.Clear();
        }
    }

    /// <summary>
    /// Static module state: the step-aside decision and the session generations already notified.
    /// </summary>
    public static class KeelModules
    {
        private static ModuleStepAsideDecision stepAside;
        /// <summary>
        /// Before Decide runs, this falls back to a decision made with no installed plugins and
        /// unknown switches.
        /// </summary>
        public static ModuleStepAsideDecision StepAside => stepAside ?? ModuleStepAside.Decide(Array.Empty<string>(), SourceSwitches.Unknown);

        public static void Decide(CyribexLog log)
        {
            // The product is declared with its source mods only once.
            if (!CruciblePlugin.Services.StepAside.Declared("com.cyribex.keel").Any())
            { CyribexStepAside.Declare("com.cyribex.keel", "Keel",
                ModuleStepAside.Sources.Select(s => new SourceMod(s.Guid, s.Name))); }
            // Grindstone's own config supplies its switches; a missing or unreadable file gives
            // null.
            SourceSwitches grindstoneSwitches = SourceSwitches.Read(ReadConfig(SourceImport.FileName(ImportSource.GrindstoneSkills)));
            // The decision uses the GUIDs of every plugin the chainloader has loaded.
            stepAside = ModuleStepAside.Decide(BepInEx.Bootstrap.Chainloader.PluginInfos.Keys, grindstoneSwitches);
            foreach (StepAsideNotice notice in stepAside.Notices)
            { log.Info("Keel " + notice.Module.ToString().ToLowerInvariant() + " module steps aside: "
                + notice.SourceName + " is installed."); }
        }

        /// <summary>
        /// Generations already notified; -1 means nothing has been reported yet.
        /// </summary>
        private static long noticedSession = -1;
        private static long offNoticedSession = -1;

        public static bool ProductActive(out ConfigBlockReason reason)
        {
            // Stepped is the reason left when Keel is not ready, because the authority check is
            // then skipped.
            reason = ConfigBlockReason.Stepped;
            return Plugin.Ready && KeelAuthority.ProductActive(out reason);
        }

        public static bool Active(KeelModule module)
        {
            KeelConfig settings = Plugin.Settings;
            if (settings is null || !ProductActive(out _) || StepAside.SteppedAside(module))
            { return false; }
            // Sailing also needs its Enabled setting; other modules need only the product and no
            // step-aside.
            return module != KeelModule.Sailing || settings.Get<bool>(KeelSettings.Sailing.Enabled);
        }

        public static void Tick(CyribexLog log)
        {
            // Nothing is reported until a local player exists.
            if (!Plugin.Ready || Player.m_localPlayer == null) { return; }
            SessionSnapshot session = CruciblePlugin.Session;
            // Step-aside notices are reported once per session generation.
            if (stepAside is { Any: true } && noticedSession != session.Generation)
            {
                noticedSession = session.Generation;
                foreach (StepAsideNotice notice in stepAside.Notices)
                { CruciblePlugin.Services.StepAside.ReportModule(new CrucibleStepAside("com.cyribex.keel",
                    notice.Module.ToString().ToLowerInvariant(), new SourceMod(
                        notice.SourceGuid, notice.SourceName), notice.Key)); }
            }
            // The off notice is shown once per generation, only after authority is ready and only
            // for the two online-requirement reasons.
            if (offNoticedSession != session.Generation && session.AuthorityReady
                && !ProductActive(out ConfigBlockReason reason)
                && (reason == ConfigBlockReason.OnlineRequiresCrucible || reason == ConfigBlockReason.OnlineRequiresKeel))
            {
                offNoticedSession = session.Generation;
                string text = KeelText.Text(reason == ConfigBlockReason.OnlineRequiresCrucible
                    ? "off_no_crucible" : "off_no_keel");
                KeelText.Centre(text, log);
                log.Info(text);
            }
        }

        public static void Reset()
        {
            // Clears the decision and both counters so the next session decides and reports again.
            stepAside = null;
            KeelAuthority.Reset();
            noticedSession = -1; offNoticedSession = -1;
        }

        private static string ReadConfig(string fileName)
        {
            try
            {
                string path = Path.Combine(Paths.ConfigPath, fileName);
                return File.Exists(path) ? File.ReadAllText(path) : null;
            }
            catch (Exception) { return null; }
        }

    }
}
