/*
 * Exercises Keel's settings end to end, each test on its own KeelWorld: the .cfg text BepInEx
 * writes, effective values under different server joins, host-locked player settings, modules that
 * step aside for other installed plug-ins, the ShipConfig import, the English text keys and the
 * refusal to start without Crucible. Results are read through KeelWorld.Settings, raw config
 * entries, the captured log and Crucible's registries, with frames run after each change so the
 * plug-in can react before the checks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using Xunit;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Cyribex.Crucible.UI;
using ZalraRia.Keel.Config;
using ZalraRia.Keel.Integration;
using ZalraRia.Keel.Localization;
using ZalraRia.Keel.Runtime;
using Plugin = ZalraRia.Keel.Runtime.Plugin;
using ModuleStepAside = ZalraRia.Keel.Integration.ModuleStepAside;

namespace Keel.Tests.Runtime;

public class SettingsTests
{
    /// <summary>
    /// The plug-in GUID, used as the owner when values are put into the server store.
    /// </summary>
    const string Keel = Plugin.Guid;

    /// <summary>
    /// Looks the entry up by section and key in the plug-in's ConfigFile; the cast fails if T is
    /// not the entry's bound type.
    /// </summary>
    static ConfigEntry<T> Entry<T>(KeelWorld world, string section, string key) =>
        (ConfigEntry<T>)world.Plugin.Config[new ConfigDefinition(section, key)];

    /// <summary>
    /// Single fails the test unless exactly one registration has this id.
    /// </summary>
    static ConversionRegistration ShipConfigImport() => CyribexConversion.Registrations.Single(r => r.Id == "keel.shipconfig");

    /// <summary>
    /// Tests write this file through beforeLoad, so it exists before the plug-in loads.
    /// </summary>
    static string ShipConfigFile(string dir) => Path.Combine(dir, "com.ShipConfig.cfg");

    [Fact]
    public void Job2_SettingsFileAuthorityAndCheats()
    {
        using var world = new KeelWorld();
        // The .cfg as BepInEx wrote it: the comment lines above each "Key = value", by section.
        var notes = new Dictionary<string, string>();
        // block collects the comment lines since the last key line, so each key gets only the
        // comments written directly above it.
        string section = "", block = "";
        foreach (var line in File.ReadLines(world.ConfigPath))
        {
            if (line.StartsWith("[")) section = line.Trim('[', ']');
            else if (line.StartsWith("#")) block += line + "\n";
            else if (line.Contains(" = ")) { notes[section + "." + line[..line.IndexOf(" = ")]] = block; block = ""; }
        }
        foreach (var setting in KeelSettings.All)
        {
            // Each setting's Id must equal "Section.Key" as written; the message names the missing
            // one.
            Assert.True(notes.TryGetValue(setting.Id, out var text), setting.Id);
            Assert.Contains("## " + setting.Description + "\n", text);
            // A shortcut's string default is passed through KeyboardShortcut.Deserialize and
            // Serialize to match the form BepInEx writes; other defaults go through the TOML
            // converter for the setting's ValueType.
            var shortcut = KeelSettings.KeyboardShortcuts.Contains(setting as KeelSetting<string>);
            Assert.Contains("# Default value: " + (shortcut ? KeyboardShortcut.Deserialize((string)setting.DefaultValue).Serialize()
                : TomlTypeConverter.ConvertToString(setting.DefaultValue, setting.ValueType)) + "\n", text);
            // Only ranged settings carry a range line; Invariant keeps a decimal point regardless
            // of the current culture.
            if (setting.Minimum != null)
                Assert.Contains(FormattableString.Invariant($"# Acceptable value range: From {setting.Minimum} to {setting.Maximum}\n"), text);
        }

        var settings = KeelWorld.Settings;
        KeelWorld.Set(KeelSettings.Multipliers.Health, 3f);
        KeelWorld.Set(KeelSettings.Cheats.Tailwind, true);
        KeelWorld.Set(KeelSettings.Cheats.InvulnerableShips, true);
        // The extra spaces are dropped when parsed, giving the two names checked below.
        KeelWorld.Set(KeelSettings.Cheats.InvulnerableList, "Keel_Knarr,  Karve");
        Assert.Equal(3f, settings.Get(KeelSettings.Multipliers.Health));
        Assert.True(settings.Get(KeelSettings.Cheats.Tailwind));
        Assert.Equal(new[] { "Keel_Knarr", "Karve" }, settings.Invulnerable.Names);
        // Never set, so its list stays empty.
        Assert.True(settings.AshlandsImmune.IsEmpty);

        // A server without Keel: cheats and server values read safe, the player's own entries stay.
        CrucibleHost.JoinServer(true, false, true);
        world.Frames();
        Assert.False(settings.Get(KeelSettings.Cheats.Tailwind));
        Assert.True(settings.Invulnerable.IsEmpty);
        Assert.Equal(1f, settings.Get(KeelSettings.Multipliers.Health));
        // Get returns the effective value while the entry keeps the player's own true.
        Assert.True(((ConfigEntry<bool>)settings.Entry(KeelSettings.Cheats.Tailwind)).Value);

        // A Keel server: its values rule, cheats and lists included.
        CrucibleHost.SetServerValue(Keel, "Multipliers", "Health Multiplier", "2.5");
        CrucibleHost.SetServerValue(Keel, "Cheats", "Ashlands Immune Ships", "true");
        CrucibleHost.SetServerValue(Keel, "Cheats", "Ashlands Immune List", "Karve");
        CrucibleHost.JoinServer(true, true, false);
        world.Frames();
        Assert.Equal(2.5f, settings.Get(KeelSettings.Multipliers.Health));
        Assert.Equal(new[] { "Karve" }, settings.AshlandsImmune.Names);
        // The server set neither Invulnerable nor Tailwind, and the local choices for them are not
        // used here.
        Assert.True(settings.Invulnerable.IsEmpty);
        Assert.False(settings.Get(KeelSettings.Cheats.Tailwind));
    }

    [Fact]
    public void Job3_LockedPlayerSettingsReadTheHostsValue()
    {
        using var world = new KeelWorld();
        // list names settings to lock as "Section.Key"; carrier is the second Server entry, copied
        // to the server alongside it.
        var list = Entry<string>(world, "Server", "Locked Player Settings");
        var carrier = Entry<string>(world, "Server", "Locked Player Values");
        // The host locks its own Speed Unit; the carrier composed on the host goes to the server's store.
        KeelWorld.Set(KeelSettings.Display.SpeedUnit, SpeedUnit.Knots);
        // One lockable name, one unknown and one that is not lockable, so the log reports exactly
        // one locked.
        list.Value = "Display.Speed Unit, Nope.Nothing, Multipliers.Health Multiplier";
        world.Frames();
        Assert.Contains("Locked Player Settings: 1 locked; unknown: Nope.Nothing; not lockable: Multipliers.Health Multiplier", world.Log);
        CrucibleHost.SetServerValue(Keel, "Server", list.Definition.Key, list.Value);
        CrucibleHost.SetServerValue(Keel, "Server", carrier.Definition.Key, carrier.Value);

        // The same machine as a client of that server, with its own choice.
        KeelWorld.Set(KeelSettings.Display.SpeedUnit, SpeedUnit.MetersPerSecond);
        world.Frames();
        // Before the join the client's own choice is read.
        Assert.Equal(SpeedUnit.MetersPerSecond, KeelWorld.Settings.Get(KeelSettings.Display.SpeedUnit));
        CrucibleHost.JoinServer(true, true, false);
        world.Frames();
        // After the join Get returns the host's locked Knots, while the entry below still holds
        // the local choice.
        Assert.Equal(SpeedUnit.Knots, KeelWorld.Settings.Get(KeelSettings.Display.SpeedUnit));
        Assert.Equal(SpeedUnit.MetersPerSecond, ((ConfigEntry<SpeedUnit>)KeelWorld.Settings.Entry(KeelSettings.Display.SpeedUnit)).Value);
    }

    [Fact]
    public void Job4_ModulesStepAsideForInstalledSources()
    {
        // beforeLoad runs after Crucible starts and before Chainloader.Load, so the registered
        // sources and the GrindstoneSkills file exist when Awake looks for them.
        using var world = new KeelWorld(beforeLoad: dir =>
        {
            foreach (var source in ModuleStepAside.Sources)
                Chainloader.PluginInfos[source.Guid] = new PluginInfo { Metadata = new BepInPlugin(source.Guid, source.Name, "1.0.0") };
            // GrindstoneSkills with its Sailing off leaves Keel's Sailing on.
            File.WriteAllText(Path.Combine(dir, "com.GrindstoneSkills.cfg"), "[8 - Sailing]\nSailing Enabled = false\n");
        });
        Assert.Contains("Keel tuning module steps aside: ShipConfig is installed.", world.Log);
        Assert.Contains("Keel catalog module steps aside: TheGreatestShips is installed.", world.Log);
        Assert.DoesNotContain("Keel sailing module steps aside", world.Log);
        // With those modules aside, no Ships section is bound, no Keel_Knarr prefab exists and no
        // ships-built line is logged.
        Assert.DoesNotContain(world.Plugin.Config.Keys, k => k.Section == "Ships");
        Assert.False(GameHost.Prefabs.ContainsKey("Keel_Knarr"));
        Assert.DoesNotContain("Keel ships built", world.Log);

        world.Frames(3);
        var reports = ZalraRia.Cyribex.Crucible.Plugin.Services.StepAside.Reports;
        // Sorted so the order in which the modules reported does not matter.
        Assert.Equal(new[] { "catalog", "tuning" }, reports.Select(r => r.Module).OrderBy(m => m));
        CrucibleHost.JoinServer(true, true, false);
        world.Frames(3);
        // The join adds two more reports to the two from load.
        Assert.Equal(4, reports.Count);
    }

    [Fact]
    public void Job5_ImportPreviewsAppliesAndHoldsUnknownShips()
    {
        // Karve exists as a prefab at load; Snekkja does not yet.
        using var world = new KeelWorld(beforeLoad: dir => File.WriteAllText(ShipConfigFile(dir),
            "[Multipliers]\nHealth Multiplier = 2.5\n[Ship]\nKarve.Health = 900\nSnekkja.Health = 700\n"));
        var import = ShipConfigImport();
        Assert.True(import.Available);
        // Preview writes its report under Cyribex/keel and changes no setting, so Health still
        // reads 1.
        var preview = import.Preview();
        var report = File.ReadAllText(Path.Combine(world.ConfigDir, "Cyribex", "keel", "import-shipconfig.txt"));
        Assert.Contains("Set Multipliers.Health Multiplier = 2.5 (from Multipliers.Health Multiplier)", report);
        // The file's Ship section maps to Keel's Ships section.
        Assert.Contains("Set Ships.Snekkja.Health = 700 (from Ship.Snekkja.Health)", report);
        Assert.Equal(1f, KeelWorld.Settings.Get(KeelSettings.Multipliers.Health));

        Assert.Equal("Keel imported 4 values from ShipConfig.", import.Apply(preview, new Dictionary<string, string>(), true));
        Assert.Equal(2.5f, KeelWorld.Settings.Get(KeelSettings.Multipliers.Health));
        // Karve's value lands on its entry; Snekkja, with no prefab yet, is held in the Pending
        // Ship Values string.
        Assert.Equal(900f, Entry<float>(world, "Ships", "Karve.Health").Value);
        var pending = Entry<string>(world, "Import", "Pending Ship Values");
        Assert.Contains("Snekkja", pending.Value);
        // Apply leaves exactly one .bak in the config directory and the import is then no longer
        // offered.
        Assert.Single(Directory.GetFiles(world.ConfigDir, "*.bak"));
        Assert.False(import.Available);

        // The ship appears in the scene: its waiting value is applied.
        Jotunn.Managers.PrefabManager.Instance.CreateClonedPrefab("Snekkja", GameHost.Prefabs["Karve"]);
        world.Frames(2);
        Assert.Equal(700f, Entry<float>(world, "Ships", "Snekkja.Health").Value);
        Assert.DoesNotContain("Snekkja", pending.Value);
    }

    [Fact]
    public void Job5_ApplyRefusesAChangedSource()
    {
        // The file changes between Preview and Apply, so Apply throws, leaves Health at 1 and
        // writes no .bak.
        using var world = new KeelWorld(beforeLoad: dir => File.WriteAllText(ShipConfigFile(dir), "[Multipliers]\nHealth Multiplier = 2.5\n"));
        var import = ShipConfigImport();
        var preview = import.Preview();
        File.AppendAllText(ShipConfigFile(world.ConfigDir), "Turning Multiplier = 2\n");
        var error = Assert.Throws<InvalidOperationException>(() => import.Apply(preview, new Dictionary<string, string>(), true));
        Assert.Equal("Source, target or session changed; preview again.", error.Message);
        Assert.Equal(1f, KeelWorld.Settings.Get(KeelSettings.Multipliers.Health));
        Assert.Empty(Directory.GetFiles(world.ConfigDir, "*.bak"));
    }

    [Fact]
    public void Job22_EnglishTextTokensAndOffNotices()
    {
        using var world = new KeelWorld();
        foreach (var key in KeelTextKeys.All)
        {
            // Each key has its own text, not the key echoed back.
            Assert.NotEqual(key.Key, KeelText.Text(key.Key));
            // Placeholders "<0>", "<1>" and so on; every one must appear in the result and no "{"
            // may remain, so each slot in the template is filled.
            var arguments = Enumerable.Range(0, key.Arguments).Select(i => (object)("<" + i + ">")).ToArray();
            var text = KeelText.Format(key.Key, arguments);
            Assert.All(arguments, a => Assert.Contains((string)a, text));
            Assert.DoesNotContain("{", text);
        }
        // The piece name is a $ token that Localization resolves to the English name.
        var piece = GameHost.Prefabs["Keel_Knarr"].GetComponent<Piece>();
        Assert.StartsWith("$", piece.m_name);
        Assert.Equal("Knarr", global::Localization.instance.Localize(piece.m_name));

        CrucibleHost.JoinServer(false, false, false);
        world.Frames(3);
        CrucibleHost.JoinServer(true, false, false);
        world.Frames(3);
        // After both joins each off notice must be shown once in KitNotices and logged once, not
        // repeated.
        foreach (var key in new[] { KeelTextKeys.OffNoCrucible, KeelTextKeys.OffNoKeel })
        {
            var text = KeelText.Text(key);
            Assert.Single(KitNotices.Shown, n => n.Text == text);
            Assert.Single(Regex.Matches(world.Log, Regex.Escape(text)));
        }
    }

    [Fact]
    public void Job1_AwakeRefusesWithoutCrucible()
    {
        // crucible: false skips CrucibleHost.Start, so Awake rejects: nothing is bound, registered
        // or patched, and neither teardown nor module rejection is logged.
        using var world = new KeelWorld(crucible: false);
        Assert.Contains("Keel initialization rejected: InvalidOperationException: Required Crucible is not ready", world.Log);
        Assert.False(Plugin.Ready);
        Assert.Null(Plugin.Settings);
        Assert.Empty(world.Plugin.Config.Keys);
        Assert.Empty(CyribexConversion.Registrations);
        Assert.DoesNotContain(HarmonyLib.Harmony.GetAllPatchedMethods(), m => HarmonyLib.Harmony.GetPatchInfo(m).Owners.Contains(Plugin.Guid));
        Assert.DoesNotContain("Keel teardown", world.Log);
        Assert.DoesNotContain("Keel modules rejected", world.Log);
    }
}
