namespace ZalraRia.Keel.Config
{
    /// <summary>Who owns a setting's value: each player, the server, or the server as a cheat.</summary>
    public enum SettingScope
    {
        Local,
        ServerAuthoritative,
        Cheat,
    }

    public enum SpeedUnit
    {
        MetersPerSecond,
        Knots,
        KilometersPerHour,
    }

    public enum SessionKind
    {
        SinglePlayer,
        RemoteClient,
    }

    /// <summary>What the server a client talks to runs, as far as is known.</summary>
    public enum ServerKind
    {
        Unknown,
        Vanilla,
        CrucibleWithoutKeel,
        Keel,
    }

    /// <summary>Why a setting cannot be changed in a session.</summary>
    public enum BlockReason
    {
        None,
        AuthorityPending,
        VanillaServer,
        ProductDisabled,
        NotAdmin,
        SetByServer,
    }
}
