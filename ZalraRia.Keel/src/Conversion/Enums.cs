namespace ZalraRia.Keel.Conversion
{
    /// <summary>The products whose config Keel imports.</summary>
    public enum ImportSource
    {
        ShipConfig,
        GrindstoneSkills,
        TheGreatestShips,
    }

    public enum ImportNoteKind
    {
        Skipped,
        Fallback,
        Clamped,
        Cheat,
        OtherProduct,
    }

    /// <summary>How an imported ship value reads: as it is, or as a ratio of the base hull's value.</summary>
    public enum ShipImportUnit
    {
        Absolute,
        BaseHullSpeedRatio,
        BaseHullRudderRatio,
    }
}
