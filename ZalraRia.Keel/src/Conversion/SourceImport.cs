/*
 * Turns the text of another product's .cfg into an ImportPlan of setting values, per-ship values
 * and notes, and writes nothing. Plan parses the text with SourceConfig and routes each entry by
 * source. TheGreatestShips entries all go to TgsImport. GrindstoneSkills entries outside three
 * known sections become one note per section. ShipConfig's Ship section goes to PlanShip, and the
 * remaining entries are looked up in a key table and converted by Convert. PlanShip gathers two
 * cheat fields into prefab lists, which AddCheat turns into cheat values once the loop is done.
 * Convert parses and normalises the text for the target setting's type and notes any clamp or
 * fallback.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using ZalraRia.Keel.Config;

namespace ZalraRia.Keel.Conversion
{
  /// <summary>Migration from another product's .cfg into Keel settings: the source file is
  /// parsed into an import plan; nothing is written here.</summary>
  public static class SourceImport
  {
    public const string SkillImportMarker = "Keel.imported.sailing";
    /// <summary>
    /// PlanShip compares prefabs with this name: AshlandsOceanDamage = false on it gives a Skipped
    /// note rather than an entry in the immune list.
    /// </summary>
    public const string VanillaAshlandsShip = "VikingShip_Ashlands";

    /// <summary>
    /// Only these sections of a GrindstoneSkills file are read.
    /// </summary>
    static readonly string[] GrindstoneSkillsSections = new[] { "8 - Sailing", "9 - Lookout", "35 - Wind Call" };

    /// <summary>
    /// Keys are "Section.Key" exactly as Plan builds them, compared ordinally, so case and spacing
    /// must match.
    /// </summary>
    static readonly Dictionary<string, KeelSetting> GrindstoneSkillsSettings = new(StringComparer.Ordinal)
    {
      { "8 - Sailing.Sailing Enabled", KeelSettings.Sailing.Enabled },
      { "8 - Sailing.Ship Health At 100", KeelSettings.Sailing.ShipHealthAt100 },
      { "8 - Sailing.Ship Speed At 100", KeelSettings.Sailing.ShipSpeedAt100 },
      { "8 - Sailing.Exploration Radius At 100", KeelSettings.Sailing.ExplorationRadiusAt100 },
      { "8 - Sailing.Helm Experience Per Kilometre", KeelSettings.Sailing.HelmExperiencePerKilometre },
      { "8 - Sailing.Crew Experience Share", KeelSettings.Sailing.CrewExperienceShare },
      { "9 - Lookout.Lookout Level", KeelSettings.Lookout.Level },
      { "9 - Lookout.Lookout Radius", KeelSettings.Lookout.Radius },
      { "9 - Lookout.Lookout Duration", KeelSettings.Lookout.Duration },
      { "9 - Lookout.Lookout Cooldown", KeelSettings.Lookout.Cooldown },
      { "9 - Lookout.Lookout Key", KeelSettings.Lookout.Key },
      { "35 - Wind Call.Wind Call Level", KeelSettings.WindCall.Level },
      { "35 - Wind Call.Wind Call Duration", KeelSettings.WindCall.Duration },
      { "35 - Wind Call.Wind Call Cooldown", KeelSettings.WindCall.Cooldown },
      { "35 - Wind Call.Wind Call Key", KeelSettings.WindCall.Key }
    };

    /// <summary>
    /// Holds ShipConfig's keys outside the Ship section, in the same "Section.Key" form.
    /// </summary>
    static readonly Dictionary<string, KeelSetting> ShipConfigSettings = new(StringComparer.Ordinal)
    {
      { "Multipliers.Health Multiplier", KeelSettings.Multipliers.Health },
      { "Multipliers.Sail Force Multiplier", KeelSettings.Multipliers.SailForce },
      { "Multipliers.Paddle Force Multiplier", KeelSettings.Multipliers.PaddleForce },
      { "Multipliers.Turning Multiplier", KeelSettings.Multipliers.Turning },
      { "Multipliers.Damage Taken Multiplier", KeelSettings.Multipliers.DamageTaken },
      { "Multipliers.Build Cost Multiplier", KeelSettings.Multipliers.BuildCost },
      { "Display.Ship Panel", KeelSettings.Display.ShipPanel }
    };

    /// <summary>
    /// Any ImportSource value without a file name here throws ArgumentException.
    /// </summary>
    public static string FileName(ImportSource source) => source switch
    {
      ImportSource.ShipConfig => "com.ShipConfig.cfg",
      ImportSource.GrindstoneSkills => "com.GrindstoneSkills.cfg",
      ImportSource.TheGreatestShips => "Tidewright.TheGreatestShips.cfg",
      _ => throw new ArgumentException("Unknown source.", nameof(source))
    };

    /// <summary>
    /// The lists are filled through the loop and handed to ImportPlan together at the end.
    /// </summary>
    public static ImportPlan Plan(ImportSource source, string text)
    {
      var values = new List<ImportValue>();
      var ships = new List<ShipImportValue>();
      var notes = new List<ImportNote>();
      var immune = new List<string>();
      var invulnerable = new List<string>();
      var unrelated = new HashSet<string>(StringComparer.Ordinal);
      foreach (var entry in SourceConfig.Parse(text))
      {
        // from serves both as the lookup key and as the label recorded on values and notes.
        var from = entry.Section + "." + entry.Key;
        // Every TheGreatestShips entry is handled here. The tables and Ship handling below never
        // apply to it, so its immune and invulnerable lists stay empty and both AddCheat calls
        // return early.
        if (source == ImportSource.TheGreatestShips)
        {
          TgsImport.Entry(entry, values, ships, notes);
          continue;
        }
        if (source == ImportSource.GrindstoneSkills &&
            !GrindstoneSkillsSections.Contains(entry.Section, StringComparer.Ordinal))
        {
          // One note per section that belongs to another product.
          if (unrelated.Add(entry.Section))
            notes.Add(new ImportNote(ImportNoteKind.OtherProduct, entry.Section,
              "imported by another Cyribex product"));
          continue;
        }
        if (source == ImportSource.ShipConfig && entry.Section == "Ship")
        {
          PlanShip(entry, from, ships, notes, immune, invulnerable);
          continue;
        }
        // The table follows the source: ShipConfig uses ShipConfigSettings and GrindstoneSkills
        // uses GrindstoneSkillsSettings.
        if (!(source == ImportSource.ShipConfig ? ShipConfigSettings : GrindstoneSkillsSettings).TryGetValue(from, out var target))
        {
          // A key Keel does not import.
          notes.Add(new ImportNote(ImportNoteKind.Skipped, from, "not imported"));
          continue;
        }
        // TgsImport.Add instead replaces an earlier value, so there the last occurrence wins.
        if (values.Any(v => v.SettingId == target.Id)) continue; // duplicate key: first occurrence wins
        values.Add(new ImportValue(target.Id, Convert(target, entry.Value, from, notes), from));
      }
      // Ships collected from the Ship section turn on their cheats.
      AddCheat(values, notes, KeelSettings.Cheats.AshlandsImmuneShips,
        KeelSettings.Cheats.AshlandsImmuneList, immune, "AshlandsOceanDamage = false");
      // Both calls run after the loop, so each list holds every prefab from the whole file; an
      // empty list adds no values and no note.
      AddCheat(values, notes, KeelSettings.Cheats.InvulnerableShips,
        KeelSettings.Cheats.InvulnerableList, invulnerable, "Invulnerable = true");
      return new ImportPlan(source, values, ships, notes);
    }

    // A non-negative Keel value wins; otherwise the source value is kept.
    public static float ShipwrightLevel(float keelValue, float sourceValue)
      => keelValue >= 0 ? keelValue : sourceValue;

    /// <summary>
    /// The key is split at its last dot, for example "Karve.Sub.Health" gives prefab "Karve.Sub"
    /// and field "Health". A key with no dot, or with a dot only at the start, is skipped.
    /// </summary>
    static void PlanShip(SourceEntry entry, string from, List<ShipImportValue> ships,
      List<ImportNote> notes, List<string> immune, List<string> invulnerable)
    {
      var dot = entry.Key.LastIndexOf('.');
      string prefab = dot > 0 ? entry.Key[..dot].Trim() : "";
      string field = dot > 0 ? entry.Key[(dot + 1)..].Trim() : "";
      if (prefab.Length == 0 || field.Length == 0)
      {
        notes.Add(new ImportNote(ImportNoteKind.Skipped, from, "not Prefab.Field")); return;
      }
      // ShipConfig's two cheat fields become the cheat ship lists, not per-ship values.
      if (field == "AshlandsOceanDamage" || field == "Invulnerable")
      {
        // An unreadable cheat value records a note and imports nothing, not even a default.
        if (!TryBool(entry.Value, out bool on))
        {
          notes.Add(new ImportNote(ImportNoteKind.Fallback, from,
            "unreadable \"" + entry.Value + "\"; not imported")); return;
        }
        // Only false adds a prefab as immune; AshlandsOceanDamage = true falls through to the
        // return and leaves no value or note.
        if (field == "AshlandsOceanDamage" && !on)
        {
          if (prefab == VanillaAshlandsShip)
            notes.Add(new ImportNote(ImportNoteKind.Skipped, from,
              "the game already spares this ship"));
          else if (!immune.Contains(prefab)) immune.Add(prefab);
        }
        // Only Invulnerable = true counts. Duplicates are ignored, so each list keeps its prefabs
        // in order of first appearance.
        if (field == "Invulnerable" && on && !invulnerable.Contains(prefab))
          invulnerable.Add(prefab);
        return;
      }
      // Enum.TryParse also accepts number strings, so the field must be defined and its
      // name must round-trip.
      if (!Enum.TryParse<Tuning.ShipField>(field, out var target)
          || !Enum.IsDefined(typeof(Tuning.ShipField), target) || field != target.ToString())
      {
        // For example, a field of "0" can parse to a defined member, but it fails the name check
        // and lands here.
        notes.Add(new ImportNote(ImportNoteKind.Skipped, from, "unknown ship field"));
        return;
      }
      float number;
      // Toggle fields must read as true or false and are stored as 1f or 0f; all other fields must
      // be finite invariant-culture floats.
      if (Tuning.ShipFields.Get(target).IsToggle)
      {
        if (!TryBool(entry.Value, out bool toggle))
        {
          notes.Add(new ImportNote(ImportNoteKind.Fallback, from,
            "unreadable \"" + entry.Value + "\"; not imported")); return;
        }
        number = toggle ? 1f : 0f;
      }
      else if (!TryFloat(entry.Value, out number))
      {
        notes.Add(new ImportNote(ImportNoteKind.Fallback, from,
          "unreadable \"" + entry.Value + "\"; not imported")); return;
      }
      // A later line for the same prefab and field replaces the earlier one, so the last
      // occurrence wins.
      ships.RemoveAll(s => s.Prefab == prefab && s.Field == target);
      // ShipConfig values are absolute.
      ships.Add(new ShipImportValue(prefab, target, number, from, ShipImportUnit.Absolute));
    }

    /// <summary>
    /// For ships ["A","B"] the list setting gets list.Normalize("A,B"), and the cheat is set to
    /// true. Both values are labelled "Ship.*." plus the first word of why, such as
    /// "Ship.*.Invulnerable", and one Cheat note names the normalised list.
    /// </summary>
    static void AddCheat(List<ImportValue> values, List<ImportNote> notes,
      KeelSetting<bool> cheat, KeelSetting<string> list, List<string> ships, string why)
    {
      if (ships.Count == 0) return;
      string normalised = list.Normalize(string.Join(",", ships));
      values.Add(new ImportValue(cheat.Id, true, "Ship.*." + why.Split(' ')[0]));
      values.Add(new ImportValue(list.Id, normalised, "Ship.*." + why.Split(' ')[0]));
      notes.Add(new ImportNote(ImportNoteKind.Cheat, cheat.Id,
        "turned on for " + normalised + " (ShipConfig " + why + ")"));
    }

    /// <summary>
    /// Dispatches on the runtime type of the setting and returns a boxed value, which is either the
    /// parsed value after normalisation or the setting's default.
    /// </summary>
    internal static object Convert(KeelSetting target, string text, string from,
      List<ImportNote> notes)
    {
      // Records why parsing failed and returns the Keel default, so each ImportValue still carries
      // a value.
      object Fallback(string why)
      {
        notes.Add(new ImportNote(ImportNoteKind.Fallback, from,
          why + "; Keel default " + ImportPlan.Format(target.DefaultValue)));
        return target.DefaultValue;
      }
      // Any difference after NormalizeBoxed is reported as a clamp, including a string the
      // normaliser only trims or rewrites.
      object Checked(object value)
      {
        var normalised = target.NormalizeBoxed(value);
        if (!Equals(normalised, value))
          notes.Add(new ImportNote(ImportNoteKind.Clamped, from,
            ImportPlan.Format(value) + " clamped to " + ImportPlan.Format(normalised)));
        return normalised;
      }
      switch (target)
      {
        case KeelSetting<bool>:
          return TryBool(text, out bool b) ? b : Fallback("unreadable \"" + text + "\"");
        case KeelSetting<float>:
          return TryFloat(text, out float f) ? Checked(f) : Fallback("unreadable \"" + text + "\"");
        case KeelSetting<int>:
          // Only invariant-culture whole numbers are accepted, so "1.5" falls back to the default
          // rather than being rounded.
          return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i)
            ? Checked(i) : Fallback("unreadable \"" + text + "\"");
        case KeelSetting<string>:
          // Strings are never unreadable; they only pass through the setting's normaliser.
          return Checked(text);
        default:
          // Reached by setting types other than bool, float, int and string; the default is kept.
          return Fallback("unsupported type");
      }
    }

    /// <summary>
    /// Only "true" or "false" in any case is accepted. "1", "yes" and text with surrounding spaces
    /// all fail.
    /// </summary>
    static bool TryBool(string text, out bool value)
    {
      if (string.Equals(text, "true", StringComparison.OrdinalIgnoreCase)) { value = true; return true; }
      if (string.Equals(text, "false", StringComparison.OrdinalIgnoreCase)) { value = false; return true; }
      value = false;
      return false;
    }

    // Finite .NET numbers only; "NaN" and "Infinity" are not a useful import.
    static bool TryFloat(string text, out float value) =>
      float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
      && !float.IsNaN(value) && !float.IsInfinity(value);
  }
}
