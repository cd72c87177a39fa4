// Stand-in for Crucible's shared contracts (ZalraRia.Cyribex.Contracts): capability names, versions and readers products agree on.
using System;
using ZalraRia.Cyribex.Crucible;

namespace ZalraRia.Cyribex.Contracts
{
    /// <summary>"cyribex.explore.radius": a Func&lt;float&gt; factor a product adds to the exploration radius.</summary>
    public static class ExploreRadiusContract
    {
        public static readonly Version ContractVersion = new Version(1, 0);
    }

    /// <summary>"cyribex.explore.current": a Func&lt;float&gt; giving the exploration radius in force, in metres.</summary>
    public static class ExploreCurrentContract
    {
        public static readonly Version ContractVersion = new Version(1, 0);

        /// <summary>Reads the radius; false without a provider, or when it throws or answers no positive finite number.</summary>
        public static bool TryRead(Func<float> provider, out float radius)
        {
            radius = 0f;
            if (provider == null) return false;
            try
            {
                radius = provider();
            }
            catch (Exception)
            {
                radius = 0f;
                return false;
            }

            return radius > 0f && !float.IsInfinity(radius) && !float.IsNaN(radius);
        }
    }

    /// <summary>A feature's owner capability: a Func&lt;bool&gt; that is true while the providing product runs the feature.</summary>
    public static class FeatureOwnerContract
    {
        public static readonly Version ContractVersion = new Version(1, 0);

        public static string Id(string feature) => "cyribex.feature." + feature + ".owner";
    }

    public sealed class FeatureLink
    {
        private readonly string id;

        public FeatureLink(string id) => this.id = id;

        /// <summary>True when one owner capability of the feature answers; owned tells whether that product runs the feature now.</summary>
        public bool TryOwned(CapabilityRegistry capabilities, out bool owned)
        {
            Func<bool> owner = null;
            bool found = capabilities != null && capabilities.TryResolve(id, FeatureOwnerContract.ContractVersion, out owner);
            owned = found && owner();
            return found;
        }
    }
}
