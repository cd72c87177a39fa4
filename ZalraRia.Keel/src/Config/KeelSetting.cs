using System;
using System.Collections.Generic;


namespace ZalraRia.Keel.Config
{
  /// <summary>A setting's schema: what it is and how it normalises, without a value.
  /// Typed settings carry one exact value type; code that handles settings of any type
  /// works in this non-generic face.</summary>
  public abstract class KeelSetting
  {
    public abstract Type ValueType { get; }
    public abstract object DefaultValue { get; }
    public abstract object SafeValue { get; }
    public abstract object Minimum { get; }
    public abstract object Maximum { get; }
    public abstract object NormalizeBoxed(object value);

    public string Section { get; }
    public string Key { get; }
    public string Id => Section + "." + Key;
    public SettingScope Scope { get; }
    public string Description { get; }
    public IReadOnlyList<string> Choices { get; }
    /// <summary>A hidden setting; cheats can never be hidden.</summary>
    public bool Hidden { get; }

    /// <summary>The qualified id, the scope and whether the setting is hidden.</summary>
    public override string ToString() => Id + " (" + Scope + (Hidden ? ", hidden" : "") + ")";

    static readonly IReadOnlyList<string> NoChoices = Array.Empty<string>();

    private protected KeelSetting(string section, string key, SettingScope scope, string description, IReadOnlyList<string> choices, bool hidden)
    {
      if (string.IsNullOrWhiteSpace(section) || section.Trim() != section)
        throw new ArgumentException("Expected a trimmed section name.", nameof(section));
      if (string.IsNullOrWhiteSpace(key) || key.Trim() != key)
        throw new ArgumentException("Expected a trimmed key.", nameof(key));
      if (!Enum.IsDefined(typeof(SettingScope), scope)) throw new ArgumentException("Unknown scope.", nameof(scope));
      if (string.IsNullOrWhiteSpace(description)) throw new ArgumentException("Expected a description.", nameof(description));
      if (hidden && scope == SettingScope.Cheat)
        throw new ArgumentException(section + "." + key + ": a cheat cannot be hidden; cheats stay visible for review.", nameof(hidden));
      Section = section;
      Key = key;
      Scope = scope;
      Description = description;
      Choices = choices ?? NoChoices;
      Hidden = hidden;
    }

    /// <summary>A typed on/off setting; cheats must name the value they fall back to.</summary>
    public static KeelSetting<bool> Toggle(string section, string key, bool defaultValue, SettingScope scope, string description, bool? safe = null, bool hidden = false) =>
      new(section, key, scope, description, defaultValue, safe,
        default, v => v, hidden: hidden);

    /// <summary>A typed whole number; out-of-range values clamp into the range.</summary>
    public static KeelSetting<int> Integer(string section, string key, int defaultValue, int min, int max, SettingScope scope, string description)
    {
      if (min > max) throw new ArgumentException("Minimum above maximum.", nameof(min));
      return new KeelSetting<int>(section, key, scope, description, defaultValue, null,
        (min, max), v => Math.Min(max, Math.Max(min, v)));
    }

    /// <summary>A typed number: finite values only, clamped into the range.</summary>
    public static KeelSetting<float> Number(string section, string key, float defaultValue, float min, float max, SettingScope scope, string description)
    {
      if (!(min <= max) || float.IsInfinity(min) || float.IsInfinity(max))
        throw new ArgumentException("Expected a finite range.", nameof(min));
      return new KeelSetting<float>(section, key, scope, description, defaultValue, null,
        (min, max), v => float.IsNaN(v) || float.IsInfinity(v) ? defaultValue : Math.Min(max, Math.Max(min, v)));
    }

    /// <summary>A named choice, e.g. a key; unknown names fall back to the default.</summary>
    public static KeelSetting<TEnum> Choice<TEnum>(string section, string key, TEnum defaultValue, SettingScope scope, string description) where TEnum : struct, Enum =>
      new(section, key, scope, description, defaultValue, null, null,
        v => Enum.IsDefined(typeof(TEnum), v) ? v : defaultValue, Enum.GetNames(typeof(TEnum)));

    /// <summary>A typed text setting, normalised by its own rule before anything uses it.</summary>
    public static KeelSetting<string> Text(string section, string key, string defaultValue, SettingScope scope, string description, Func<string, string> normalize, bool hidden = false)
    {
      if (normalize == null) throw new ArgumentNullException(nameof(normalize));
      return new KeelSetting<string>(section, key, scope, description, defaultValue, null,
        default, normalize, hidden: hidden);
    }
  }

  /// <summary>A setting of one exact value type: the way the mod reads it, the value a
  /// fresh install uses, the value a cheat falls back to while the sync is locked, and the
  /// rule that normalises every value before anything uses it. Construction checks the
  /// default against its own rule, so an invalid declaration cannot exist.</summary>
  public sealed class KeelSetting<T> : KeelSetting
  {
    readonly Func<T, T> normalize;
    readonly bool hasSafe;
    readonly (T Min, T Max)? range;

    internal KeelSetting(string section, string key, SettingScope scope, string description,
      T defaultValue, object safe, (T Min, T Max)? range, Func<T, T> normalize,
      IReadOnlyList<string> choices = null, bool hidden = false) : base(section, key, scope, description, choices, hidden)
    {
      this.normalize = normalize ?? throw new ArgumentNullException(nameof(normalize));
      this.range = range;
      if (!EqualityComparer<T>.Default.Equals(normalize(defaultValue), defaultValue))
        throw new ArgumentException(Id + ": the default is outside its own rule.", nameof(defaultValue));
      Default = defaultValue;
      if (scope == SettingScope.Cheat)
      {
        if (safe == null) throw new ArgumentException(Id + ": a cheat needs a safe value.", nameof(safe));
        if (!EqualityComparer<T>.Default.Equals(defaultValue, (T)safe))
          throw new ArgumentException(Id + ": a cheat must default to its safe value.", nameof(defaultValue));
        Safe = (T)safe;
        hasSafe = true;
        return;
      }
      if (safe != null) throw new ArgumentException(Id + ": only cheats have a safe value.", nameof(safe));
      Safe = defaultValue;
    }

    public T Default { get; }

    /// <summary>The value a cheat falls back to while the sync is locked; always equal to
    /// <see cref="Default"/>.</summary>
    public T Safe { get; }

    public T Normalize(T value) => normalize(value);

    public override Type ValueType => typeof(T);
    public override object DefaultValue => Default;
    public override object SafeValue => hasSafe ? (object)Safe : null;
    public override object Minimum => range.HasValue ? (object)range.Value.Min : null;
    public override object Maximum => range.HasValue ? (object)range.Value.Max : null;
    public override object NormalizeBoxed(object value) => value is T t ? Normalize(t) : Default;
  }
}
