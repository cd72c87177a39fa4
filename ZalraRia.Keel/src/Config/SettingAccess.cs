using System;

namespace ZalraRia.Keel.Config
{
    /// <summary>
    /// The shared rule: who may change a setting.
    /// </summary>
    public static class SettingAccess
    {
        /// <summary>
        /// Why a setting cannot be changed in this session, or <see cref="BlockReason.None"/>
        /// when it can.
        /// </summary>
        public static BlockReason Decide(SettingScope scope, SessionFacts facts)
        {
            if (facts.IsAuthority || scope == SettingScope.Local)
            {
                // A server reads every setting; a client's own value is never the
                // server's business.
                return BlockReason.None;
            }

            switch (facts.Server)
            {
                case ServerKind.Unknown:
                    return BlockReason.AuthorityPending;
                case ServerKind.Vanilla:
                    return BlockReason.VanillaServer;
                case ServerKind.CrucibleWithoutKeel:
                    return BlockReason.ProductDisabled;
            }

            if (facts.Admin)
            {
                return BlockReason.None;
            }

            return scope == SettingScope.Cheat ? BlockReason.NotAdmin : BlockReason.SetByServer;
        }

        /// <summary>
        /// Whether a client's cheat toggles are shown but locked off: on any server other
        /// than a Keel one. Single player owns its machine.
        /// </summary>
        public static bool CheatLocked(SessionFacts facts)
        {
            return !facts.IsAuthority && facts.Server != ServerKind.Keel;
        }
    }
}
