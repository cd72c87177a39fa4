using System;
using System.Collections.Generic;
using System.Linq;
using ZalraRia.Keel.Conversion;

namespace ZalraRia.Keel.Integration
{
    /// <summary>
    /// One of the three installed modules whose feature Keel replaces: the source GUID, its
    /// name, and the Keel module it stands in for.
    /// </summary>
    public sealed class ModuleSource
    {
        internal ModuleSource(string guid, string name, KeelModule module)
        {
            Guid = guid;
            Name = name;
            Module = module;
        }

        public string Guid { get; }
        public string Name { get; }
        public KeelModule Module { get; }

        /// <summary>The module's name in lower case.</summary>
        public string ModuleId => Module.ToString().ToLowerInvariant();
    }

    /// <summary>
    /// Settings read from a source module's config that can close a replacement.
    /// </summary>
    public sealed class SourceSwitches
    {
        /// <summary>Nothing read: absent settings keep the source's enabled default.</summary>
        public static SourceSwitches Unknown => new SourceSwitches();

        /// <summary>`8 - Sailing / Sailing Enabled`; an absent key counts as enabled.</summary>
        public bool? GrindstoneSkillsSailing { get; set; }

        /// <summary>
        /// Read a module's config file using the source's own section and key names.
        /// </summary>
        public static SourceSwitches Read(string grindstoneConfig)
        {
            var switches = new SourceSwitches();
            if (grindstoneConfig != null)
            {
                var setting = SourceConfig.Parse(grindstoneConfig)
                    .FirstOrDefault(e => e.Section == "8 - Sailing"
                        && e.Key == "Sailing Enabled");
                switches.GrindstoneSkillsSailing = setting.Key is null
                    || !string.Equals(setting.Value, "false", StringComparison.OrdinalIgnoreCase);
            }

            return switches;
        }
    }

    /// <summary>One notice line about a replaced module.</summary>
    public readonly struct StepAsideNotice
    {
        public StepAsideNotice(KeelModule module, string sourceName, string sourceGuid)
        {
            Module = module;
            SourceName = sourceName;
            SourceGuid = sourceGuid;
        }

        public KeelModule Module { get; }
        public string SourceName { get; }
        public string SourceGuid { get; }

        /// <summary>`step_aside_<module>`, the notice's translation key.</summary>
        public string Key => KeyOf(Module);

        /// <summary>The key for a module without an instance.</summary>
        public static string KeyOf(KeelModule module)
            => "step_aside_" + module.ToString().ToLowerInvariant();
    }

    /// <summary>
    /// Which Keel modules step aside because the feature they replace is installed.
    /// </summary>
    public sealed class ModuleStepAsideDecision
    {
        private readonly HashSet<KeelModule> aside;

        internal ModuleStepAsideDecision(IReadOnlyList<ModuleSource> present)
        {
            Present = present;
            aside = new HashSet<KeelModule>(present.Select(p => p.Module));
            Notices = present.OrderBy(p => p.Module)
                .Select(p => new StepAsideNotice(p.Module, p.Name, p.Guid))
                .ToList();
        }

        /// <summary>The replaced modules that are installed.</summary>
        public IReadOnlyList<ModuleSource> Present { get; }

        public bool Any => aside.Count > 0;

        /// <summary>True when this module's feature is not Keel's to install.</summary>
        public bool SteppedAside(KeelModule module) => aside.Contains(module);

        /// <summary>One notice per replaced module, ordered by module.</summary>
        public IReadOnlyList<StepAsideNotice> Notices { get; }
    }

    /// <summary>
    /// Decides which replaced modules are installed, from the installed plugin GUIDs.
    /// </summary>
    public static class ModuleStepAside
    {
        public static readonly ModuleSource ShipConfig =
            new ModuleSource("com.ShipConfig", "ShipConfig", KeelModule.Tuning);

        public static readonly ModuleSource GrindstoneSkills =
            new ModuleSource("com.GrindstoneSkills", "GrindstoneSkills", KeelModule.Sailing);

        public static readonly ModuleSource TheGreatestShips =
            new ModuleSource("SampleAuthor.TheGreatestShips", "TheGreatestShips", KeelModule.Catalog);

        /// <summary>The three sources, in display order.</summary>
        public static IReadOnlyList<ModuleSource> Sources { get; } =
            Array.AsReadOnly(new[] { ShipConfig, GrindstoneSkills, TheGreatestShips });

        public static ModuleStepAsideDecision Decide(
            IEnumerable<string> installedGuids, SourceSwitches switches)
        {
            if (installedGuids is null)
            {
                throw new ArgumentNullException(nameof(installedGuids));
            }

            var s = switches ?? SourceSwitches.Unknown;
            var installed = new HashSet<string>(
                installedGuids.Where(g => g != null),
                StringComparer.Ordinal);
            // GrindstoneSkills only counts as present when its sailing is not known to be off.
            return new ModuleStepAsideDecision(Sources.Where(source =>
                installed.Contains(source.Guid) && (source != GrindstoneSkills || s.GrindstoneSkillsSailing != false))
                .ToList());
        }
    }
}
