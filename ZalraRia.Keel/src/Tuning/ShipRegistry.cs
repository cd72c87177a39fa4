using System;
using System.Collections.Generic;

namespace ZalraRia.Keel.Tuning
{
    public sealed class ShipRegistry
    {
        private readonly Dictionary<string, ShipDefaults> ships = new Dictionary<string, ShipDefaults>(StringComparer.Ordinal);
        private readonly List<string> order = new List<string>();
        private readonly Dictionary<string, Dictionary<ShipField, string>> pending = new Dictionary<string, Dictionary<ShipField, string>>(StringComparer.Ordinal);

        // Only the first registration of a prefab is kept; later ones return false.
        public bool Register(string prefab, ShipDefaults defaults)
        {
            if (string.IsNullOrWhiteSpace(prefab)) throw new ArgumentException("Expected a prefab name.", nameof(prefab));
            if (defaults == null) throw new ArgumentNullException(nameof(defaults));
            if (ships.ContainsKey(prefab)) return false;
            ships.Add(prefab, defaults);
            order.Add(prefab);
            return true;
        }

        public bool TryGet(string prefab, out ShipDefaults defaults) => ships.TryGetValue(prefab ?? "", out defaults);

        public IReadOnlyList<string> Names => order;

        // Stashes a raw value per prefab and field; a later value replaces an earlier one.
        public void AddPending(string prefab, ShipField field, string value)
        {
            if (string.IsNullOrWhiteSpace(prefab)) throw new ArgumentException("Expected a prefab name.", nameof(prefab));
            if (!pending.TryGetValue(prefab, out var values)) pending[prefab] = values = new Dictionary<ShipField, string>();
            values[field] = value ?? "";
        }

        // Lets an encoder walk the stash without seeing the dictionary's type.
        public IEnumerable<(string prefab, ShipField field, string value)> Pending()
        {
            foreach (var ship in pending)
                foreach (var field in ship.Value)
                    yield return (ship.Key, field.Key, field.Value);
        }

        public IReadOnlyDictionary<ShipField, string> TakePending(string prefab)
        {
            if (prefab == null || !pending.TryGetValue(prefab, out var values))
                return new Dictionary<ShipField, string>();
            pending.Remove(prefab);
            return values;
        }
    }

    // The vanilla values of one ship.
    public sealed class ShipDefaults
    {
        public float Health;
        public float SailForce;
        public float SailForceOffset;
        public float PaddleForce;
        public float RudderSpeed;
        public float TurnForceSailing;
        public float TurnForcePaddling;
        public float ForwardDrag;
        public float SidewaysDrag;
        public float AngularDamping;
        public float WaterImpactDamage;
        public float UpsideDownDamage;
        public bool WeatherWear;
        public bool AshlandsReady;
        public int[] BuildCosts;
        // DamageTaken and BuildCost have no entry here: their defaults are 1.
    }
}
