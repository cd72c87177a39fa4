// Stand-in for Crucible's session and authority (ZalraRia.Cyribex.Crucible): who owns a product's values in this session, from what the server runs.
namespace ZalraRia.Cyribex.Crucible
{
    public enum SessionRole
    {
        None,
        SinglePlayer,
        Client
    }

    public readonly struct SessionSnapshot
    {
        public SessionSnapshot(SessionRole role, long generation, string sessionId, long worldId, bool authorityReady) { Role = role; Generation = generation; SessionId = sessionId; WorldId = worldId; AuthorityReady = authorityReady; }

        public SessionRole Role { get; }
        public long Generation { get; }
        public string SessionId { get; }
        public long WorldId { get; }
        public bool AuthorityReady { get; }
    }

    /// <summary>Where a setting's value is owned. The aliases name the same three scopes.</summary>
    public enum ConfigScope
    {
        Local = 0,
        Client = Local,
        ClientPreference = Local,
        ServerAuthoritative = 1,
        ServerSync = ServerAuthoritative,
        Server = ServerAuthoritative,
        ServerAmendable = ServerAuthoritative,
        Cheat = 2
    }

    public enum ConfigBlockReason
    {
        None,
        AuthorityPending,
        OnlineRequiresCrucible,
        OnlineRequiresKeel,
        NotAdmin,
        Stepped
    }

    public enum ConfigValueSource
    {
        Local,
        Server,
        Blocked
    }

    public readonly struct AuthorityDecision
    {
        public AuthorityDecision(bool allowed, bool requiresServerAmendment, ConfigValueSource source, ConfigBlockReason reason) { Allowed = allowed; RequiresServerAmendment = requiresServerAmendment; Source = source; Reason = reason; }

        /// <summary>Whether this machine may change the value.</summary>
        public bool Allowed { get; }
        /// <summary>A change must be sent to the server, which owns the value.</summary>
        public bool RequiresServerAmendment { get; }
        public ConfigValueSource Source { get; }
        public ConfigBlockReason Reason { get; }
    }

    public static class CyribexAuthority
    {
        /// <summary>Single player and server run every product; a client only what its server runs.</summary>
        public static bool ProductActive(string product, out ConfigBlockReason reason)
        {
            reason = Block(product, true);
            return reason == ConfigBlockReason.None;
        }

        /// <summary>Who owns a value of this scope now; requireProduct: the server must run the product itself, not only Crucible.</summary>
        public static AuthorityDecision Decide(string product, ConfigScope scope, bool requireProduct)
        {
            if (scope == ConfigScope.Local || (Plugin.IsReady && Plugin.Session.AuthorityReady && Plugin.Session.Role != SessionRole.Client))
            {
                return new AuthorityDecision(true, false, ConfigValueSource.Local, ConfigBlockReason.None);
            }

            ConfigBlockReason reason = Block(product, requireProduct);
            if (reason != ConfigBlockReason.None)
            {
                return new AuthorityDecision(false, false, ConfigValueSource.Blocked, reason);
            }

            return new AuthorityDecision(Plugin.admin, true, ConfigValueSource.Server, Plugin.admin ? ConfigBlockReason.None : ConfigBlockReason.NotAdmin);
        }

        private static ConfigBlockReason Block(string product, bool requireProduct)
        {
            if (!Plugin.IsReady || !Plugin.Session.AuthorityReady) return ConfigBlockReason.AuthorityPending;
            if (Plugin.Session.Role != SessionRole.Client) return ConfigBlockReason.None;
            if (!Plugin.serverRunsCrucible) return ConfigBlockReason.OnlineRequiresCrucible;
            return requireProduct && !Plugin.serverProducts.Contains(product) ? ConfigBlockReason.OnlineRequiresKeel : ConfigBlockReason.None;
        }
    }

    public static class ConfigValues
    {
        /// <summary>The value in force: the safe one while the authority blocks it.</summary>
        public static T Resolve<T>(AuthorityDecision decision, T value, T safe) => decision.Source == ConfigValueSource.Blocked ? safe : value;
    }
}
