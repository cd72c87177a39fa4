/*
 * Builds one ship type's group of settings under a section named after the type's Name, with every
 * default taken from the type itself. The constructor creates each KeelSetting once and the
 * properties expose them. Entries yields them in a fixed order and leaves out PenCapacity when the
 * type has no pen. Every setting here is ServerAuthoritative. The three shape values share one
 * ShipShape range, and recipe and colour text is normalised as it is read.
 */
using System.Collections.Generic;
using System.Linq;

using ZalraRia.Keel.Catalog;

namespace ZalraRia.Keel.Config
{
  /// <summary>One ship's settings, in a section named after the ship.</summary>
  public sealed class CatalogSettings
  {
    /// <summary>
    /// Internal, so CatalogSettings instances come only from inside this assembly; the section
    /// string s is the type's Name and keys every setting below.
    /// </summary>
    internal CatalogSettings(ShipType type)
    {
      Type = type;
      string s = type.Name;
      Enabled = KeelSetting.Toggle(s, "Enabled", true, SettingScope.ServerAuthoritative,
        "Off hides the " + type.Name + " from the hammer. Ships already built stay.");
      // The normaliser only trims and turns null into an empty string; the Prefab:Amount pairs are
      // not parsed here.
      Recipe = KeelSetting.Text(s, "Recipe", type.Recipe, SettingScope.ServerAuthoritative,
        "Up to five Prefab:Amount pairs separated by commas. An invalid recipe or an unknown item keeps the default and logs why.",
        v => (v ?? "").Trim());
      // HullName puts the vanilla hull into the description text, for example "Karve" when
      // BaseHull is "Karve" and "Longship" for any other value.
      Width = Shape(s, "Width", type.Width, "Hull width relative to the vanilla " + HullName(type) + ".");
      Length = Shape(s, "Length", type.Length, "Bow-to-stern length relative to the vanilla " + HullName(type) + ".");
      Scale = Shape(s, "Scale", type.Scale, "Size of the whole ship in all three dimensions; Width and Length multiply on top.");
      // The hold's layout; a smaller configured hold never shrinks a non-empty hold.
      CargoColumns = KeelSetting.Integer(s, "Cargo Columns", type.CargoColumns, 1, HoldSize.MaxColumns, SettingScope.ServerAuthoritative,
        "Columns of the ship's hold. A smaller hold never deletes items: a non-empty hold is not shrunk.");
      // Rows are bounded from 1 to HoldSize.MaxRows, as columns are bounded by
      // HoldSize.MaxColumns.
      CargoRows = KeelSetting.Integer(s, "Cargo Rows", type.CargoRows, 1, HoldSize.MaxRows, SettingScope.ServerAuthoritative,
        "Number of storage rows in this ship's hold.");
      // HexColor.Normalize gets the type's own sail colour as its second argument; Hull Color
      // below passes true rather than false as the third.
      SailColor = KeelSetting.Text(s, "Sail Color", type.SailColor, SettingScope.ServerAuthoritative,
        "Hex RRGGBB multiplied into the sail; FFFFFF leaves it as it is. Loaded ships change at once.",
        v => HexColor.Normalize(v, type.SailColor, false));
      HullColor = KeelSetting.Text(s, "Hull Color", type.HullColor, SettingScope.ServerAuthoritative,
        "Hex RRGGBB paint multiplied into the hull planks (not the mast or rudder); empty keeps the vanilla planks.",
        v => HexColor.Normalize(v, type.HullColor, true));
      // Stripes are clamped to 0 through 8.
      HullStripes = KeelSetting.Integer(s, "Hull Stripes", type.HullStripes, 0, 8, SettingScope.ServerAuthoritative,
        "Painted bands on the hull; 0 paints it solid.");
      // Only types with HasPen get this setting; otherwise PenCapacity stays null, so callers must
      // check for null before reading it.
      if (type.HasPen) PenCapacity = KeelSetting.Integer(s, "Pen Capacity", type.PenCapacity, 0, 40,
        SettingScope.ServerAuthoritative, "Animals the deck pen is meant for (about one per 2 square meters); Shepherd uses it as the herd limit. 0: no limit.");
    }

    public ShipType Type { get; }
    public KeelSetting<bool> Enabled { get; }
    public KeelSetting<string> Recipe { get; }
    public KeelSetting<float> Width { get; }
    public KeelSetting<float> Length { get; }
    public KeelSetting<float> Scale { get; }
    public KeelSetting<int> CargoColumns { get; }
    public KeelSetting<int> CargoRows { get; }
    public KeelSetting<string> SailColor { get; }
    public KeelSetting<string> HullColor { get; }
    public KeelSetting<int> HullStripes { get; }
    public KeelSetting<int> PenCapacity { get; }

    /// <summary>
    /// Yields 10 settings, or 11 when the type has a pen, with PenCapacity always last.
    /// </summary>
    public IEnumerable<KeelSetting> Entries()
    {
      yield return Enabled;
      yield return Recipe;
      yield return Width;
      yield return Length;
      yield return Scale;
      yield return CargoColumns;
      yield return CargoRows;
      yield return SailColor;
      yield return HullColor;
      yield return HullStripes;
      if (PenCapacity != null) yield return PenCapacity;
    }

    static string HullName(ShipType type) => type.BaseHull == "Karve" ? "Karve" : "Longship";

    /// <summary>
    /// Gives Width, Length and Scale the same ShipShape.Minimum to ShipShape.Maximum bounds.
    /// </summary>
    static KeelSetting<float> Shape(string section, string key, float value, string description) =>
      KeelSetting.Number(section, key, value, ShipShape.Minimum, ShipShape.Maximum, SettingScope.ServerAuthoritative, description);
  }
}
