using System;

namespace ZalraRia.Keel.Config
{
  /// <summary>How a cheat reads back. While the sync is locked, the effective value is the
  /// cheat's safe value, so clients cannot keep running a cheat the server turned off.</summary>
  public static class KeelCheats
  {
    public static T Effective<T>(KeelSetting<T> setting, bool locked, T value)
    {
      if (setting == null) throw new ArgumentNullException(nameof(setting));
      if (setting.Scope != SettingScope.Cheat) throw new ArgumentException(setting.Id + " is not a cheat.", nameof(setting));
      return locked ? setting.Safe : setting.Normalize(value);
    }

    /// <summary>The ships a cheat's list covers: empty unless the cheat itself is on.</summary>
    public static ShipList ShipsInEffect(KeelSetting<bool> cheat, bool locked, bool enabled,
      KeelSetting<string> list, string value)
    {
      if (list == null) throw new ArgumentNullException(nameof(list));
      if (list.Scope != SettingScope.ServerAuthoritative) throw new ArgumentException(list.Id + " must be a ServerAuthoritative ship list.", nameof(list));
      return Effective(cheat, locked, enabled) ? ShipList.Parse(list.Normalize(value)) : ShipList.Empty;
    }
  }
}
