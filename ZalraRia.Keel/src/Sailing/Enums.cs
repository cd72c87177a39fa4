namespace ZalraRia.Keel.Sailing
{
    public enum AbilityRefusal
    {
        None,
        NeedsLevel,
        CoolingDown,
    }

    /// <summary>A player's part on a ship: at the helm, aboard as crew, or neither.</summary>
    public enum HelmRole
    {
        None,
        Helmsman,
        Crew,
    }

    /// <summary>Who a called wind is announced as coming from.</summary>
    public enum WindAnnouncement
    {
        Everyone,
        Self,
        ByName,
    }
}
