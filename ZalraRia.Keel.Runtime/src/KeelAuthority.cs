/*
 * Answers Keel's authority questions for the product id com.cyribex.keel through the shared
 * Cyribex authority. Product activity and the ServerSync and Cheat decisions go through FrameMemo
 * instances, which are given the current frame count and a session stamp. Other scopes ask
 * CyribexAuthority on every call, and Reset invalidates all three memos.
 */
using ZalraRia.Keel.Config;
using ZalraRia.Keel.Performance;
using ZalraRia.Cyribex.Crucible;

namespace ZalraRia.Keel.Runtime
{
    static class KeelAuthority
    {
        private readonly struct ProductState
        {
            public ProductState(bool active, ConfigBlockReason reason)
            {
                Active = active;
                Reason = reason;
            }

            public bool Active { get; }
            public ConfigBlockReason Reason { get; }
        }

        /// <summary>
        /// The product check reports its reason through an out parameter, so the struct carries
        /// both results in one memoised value.
        /// </summary>
        private static readonly FrameMemo<ProductState> product =
            new(() => new ProductState(CyribexAuthority.ProductActive("com.cyribex.keel", out var reason), reason));
        private static readonly FrameMemo<AuthorityDecision> serverAuthoritative =
            new(() => CyribexAuthority.Decide("com.cyribex.keel", ConfigScope.ServerSync, true));
        private static readonly FrameMemo<AuthorityDecision> cheat =
            new(() => CyribexAuthority.Decide("com.cyribex.keel", ConfigScope.Cheat, true));
        public static bool ProductActive(out ConfigBlockReason reason)
        {
            ProductState state = product.Get(UnityEngine.Time.frameCount, Stamp());
            reason = state.Reason;
            return state.Active;
        }
        public static AuthorityDecision Decide(ConfigScope scope)
        {
            switch (scope)
            {
                case ConfigScope.ServerSync: return serverAuthoritative.Get(UnityEngine.Time.frameCount, Stamp());
                case ConfigScope.Cheat: return cheat.Get(UnityEngine.Time.frameCount, Stamp());
                // Scopes other than ServerSync and Cheat are decided afresh on each call.
                default: return CyribexAuthority.Decide("com.cyribex.keel", scope, true);
            }
        }
        public static T Effective<T>(BepInEx.Configuration.ConfigEntry<T> entry, ConfigScope scope, T safe) =>
            ConfigValues.Resolve(Decide(scope), entry.Value, safe);
        /// <summary>
        /// Packs the session into one number: generation times 64, plus role times 2, plus 1 when
        /// authority is ready. Generation 3, role 2 and ready give 197. The stamp is -1 while
        /// Crucible is not ready.
        /// </summary>
        private static long Stamp() { if (!ZalraRia.Cyribex.Crucible.Plugin.IsReady) return -1; SessionSnapshot session = ZalraRia.Cyribex.Crucible.Plugin.Session; return session.Generation * 64 + (int)session.Role * 2 + (session.AuthorityReady ? 1 : 0); }
        public static void Reset() { product.Invalidate(); serverAuthoritative.Invalidate(); cheat.Invalidate(); }
    }
}
