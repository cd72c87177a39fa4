/*
 * Handles one parsed TheGreatestShips entry for SourceImport.Plan and appends to the same value,
 * ship and note lists. A [General] entry whose key is in the table becomes a setting value. An
 * entry whose section equals a catalog ship's Name either goes to that ship's CatalogSettings or,
 * for three keys, becomes a per-ship value with a unit saying how the number is to be read.
 * Anything else becomes a Skipped note. Repeated keys replace earlier ones, so the last occurrence
 * in the file wins.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using ZalraRia.Keel.Catalog;
using ZalraRia.Keel.Config;
using ZalraRia.Keel.Tuning;

namespace ZalraRia.Keel.Conversion
{
  /// <summary>TheGreatestShips's settings: a few [General] display keys, and one section per
  /// ship whose catalog keys and Health, Top Speed Multiplier and Rudder Speed are imported;
  /// other keys are noted and skipped.</summary>
  internal static class TgsImport
  {
    /// <summary>
    /// Matched on the key alone, ordinally, and only for entries in the General section.
    /// </summary>
    static readonly Dictionary<string, KeelSetting> general = new(StringComparer.Ordinal)
    {
      { "Boat Camera Max Distance", KeelSettings.Display.BoatCameraMaxDistance },
      { "Sail Opacity", KeelSettings.Display.SailOpacity },
      { "Sail Opacity Both Sides", KeelSettings.Display.SailOpacityBothSides },
      { "Sail Opacity On Deck", KeelSettings.Display.SailOpacityOnDeck },
      { "Name Vanilla Ships", KeelSettings.Display.NameVanillaShips }
    };

    internal static void Entry(SourceEntry entry, List<ImportValue> values,
      List<ShipImportValue> ships, List<ImportNote> notes)
    {
      string from = entry.Section + "." + entry.Key;
      // A General key missing from the table falls through to the ship lookup, where it ends as a
      // Skipped note unless a catalog ship is named "General".
      if (entry.Section == "General" && general.TryGetValue(entry.Key, out var target))
      {
        Add(target, entry, values, notes);
        return;
      }
      // The first catalog type whose Name equals the section exactly is used.
      var type = ShipCatalog.All.FirstOrDefault(t => t.Name == entry.Section);
      if (type == null)
      {
        notes.Add(new ImportNote(ImportNoteKind.Skipped, from,
          "not a documented ship section or supported General key"));
        return;
      }
      // Per-ship catalog import: recipe, shape and paint go to the ship's own settings.
      var catalog = KeelSettings.Catalog(type.Ship);
      // setting stays null when the key is not one of the catalog keys, which sends it on to the
      // per-ship fields.
      KeelSetting setting = null;
      // TheGreatestShips's "Hull Width", "Hull Length" and "Hull Scale" map to the catalog's
      // Width, Length and Scale.
      switch (entry.Key)
      {
        case "Recipe":
        setting = catalog.Recipe;
        break;
        case "Hull Width":
        setting = catalog.Width;
        break;
        case "Hull Length":
        setting = catalog.Length;
        break;
        case "Hull Scale":
        setting = catalog.Scale;
        break;
        case "Sail Color":
        setting = catalog.SailColor;
        break;
        case "Hull Color":
        setting = catalog.HullColor;
        break;
        case "Hull Stripes":
        setting = catalog.HullStripes;
        break;
      }
      if (setting != null)
      {
        Add(setting, entry, values, notes);
        return;
      }
      // Every branch that does not return assigns both field and unit.
      ShipField field;
      ShipImportUnit unit;
      switch (entry.Key)
      {
        case "Health":
        field = ShipField.Health;
        unit = ShipImportUnit.Absolute;
        break;

        // Top Speed Multiplier and Rudder Speed are stored as ratios to the base hull's values,
        // while Health is absolute.
        case "Top Speed Multiplier":
        field = ShipField.SailForce;
        unit = ShipImportUnit.BaseHullSpeedRatio;
        break;

        case "Rudder Speed":
        field = ShipField.RudderSpeed;
        unit = ShipImportUnit.BaseHullRudderRatio;
        break;
        default:
        notes.Add(new ImportNote(ImportNoteKind.Skipped, from,
          "key not documented at the pinned README"));
        return;
      }
      // Unlike SourceImport's TryFloat, this also rejects negative numbers; zero is allowed.
      if (!float.TryParse(entry.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out float number) || number < 0
        || float.IsNaN(number) || float.IsInfinity(number))
      {
        notes.Add(new ImportNote(ImportNoteKind.Fallback, from,
          "invalid finite nonnegative ship value; not imported")); return;
      }
      // Ship values are keyed by the type's Prefab, not by the section name.
      ships.RemoveAll(v => v.Prefab == type.Prefab && v.Field == field);
      ships.Add(new ShipImportValue(type.Prefab, field, number, from, unit));
    }

    /// <summary>
    /// Removes any earlier value for the same setting before converting, so the last occurrence
    /// wins. Convert may add a Clamped or Fallback note.
    /// </summary>
    static void Add(KeelSetting target, SourceEntry entry,
      List<ImportValue> values, List<ImportNote> notes)
    {
      string from=entry.Section+"."+entry.Key;
      values.RemoveAll(v=>v.SettingId==target.Id);
      values.Add(new ImportValue(target.Id,SourceImport.Convert(target,entry.Value,from,notes),from));
    }
  }
}
