/*
 * Defines the fixed set of catalog ships and their default values. Each ShipType derives its
 * prefab name and text key from its enum value and display name. It keeps speed and rudder factors
 * that scale a base hull's sail force and rudder speed. TryGetByPrefab finds an entry by that
 * derived prefab name, and HammerOrder.Arrange moves catalog prefabs to the end of a list of names
 * in catalog order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalraRia.Keel.Catalog
{
    /// <summary>The catalog ships, in catalog order: <c>(int)ship</c> indexes <see cref="ShipCatalog.All"/>.</summary>
    public enum KeelShip
    {
        FastKarve,
        FastLongship,
        Knarr,
        Busse,
        BigBusse,
        SmallByrding,
        Byrding,
        GreaterByrding,
    }

    /// <summary>One catalog ship: the game's hull it is cloned from and its defaults.</summary>
    public sealed class ShipType
    {
        /// <summary>
        /// A factor that DefaultSailForce squares: Fast Karve's 1.25 gives 1.5625 times the vanilla
        /// sail force.
        /// </summary>
        private readonly float speed;
        /// <summary>
        /// A factor applied linearly by DefaultRudderSpeed: Big Busse's 0.8 gives 80% of the
        /// vanilla rudder speed.
        /// </summary>
        private readonly float rudder;

        internal ShipType(KeelShip ship, string name, string baseHull, float health, float speed, float rudder,
            float width, float length, float scale, int columns, int rows,
            string sailColor, string hullColor, int hullStripes, int penCapacity, string recipe)
        {
            Ship = ship;
            Name = name;
            // Built from the enum name, so KeelShip.Knarr gives "Keel_Knarr". TryGetByPrefab
            // compares against this exact string.
            Prefab = "Keel_" + ship;
            BaseHull = baseHull;
            // Only spaces are replaced, so "Greater Byrding" gives "ship_greater_byrding" and its
            // DescriptionKey is "ship_greater_byrding_description".
            TextKey = "ship_" + name.ToLowerInvariant().Replace(' ', '_');
            Health = health;
            this.speed = speed;
            this.rudder = rudder;
            Width = width;
            Length = length;
            Scale = scale;
            CargoColumns = columns;
            CargoRows = rows;
            SailColor = sailColor;
            HullColor = hullColor;
            HullStripes = hullStripes;
            PenCapacity = penCapacity;
            Recipe = recipe;
        }

        public KeelShip Ship { get; }
        public string Name { get; }
        public string Prefab { get; }
        public string BaseHull { get; }
        public string TextKey { get; }
        public string DescriptionKey => TextKey + "_description";
        public float Health { get; }
        public string Recipe { get; }
        public float Width { get; }
        public float Length { get; }
        public float Scale { get; }
        public int CargoColumns { get; }
        public int CargoRows { get; }
        public string SailColor { get; }
        public string HullColor { get; }
        public int HullStripes { get; }
        /// <summary>
        /// In the catalog, only Knarr (6), Big Busse (10) and Small Byrding (2) have a pen capacity
        /// above zero.
        /// </summary>
        public bool HasPen => PenCapacity > 0;
        public int PenCapacity { get; }

        /// <summary>The vanilla hull's sail force times the square of the speed factor: speed goes with the root of force.</summary>
        public float DefaultSailForce(float vanilla) => vanilla * speed * speed;

        public float DefaultRudderSpeed(float vanilla) => vanilla * rudder;
    }

    public static class ShipCatalog
    {
        /// <summary>
        /// Entries must stay in KeelShip declaration order because (int)ship indexes this list.
        /// After the base hull, the arguments are health, speed factor, rudder factor, width,
        /// length, scale, cargo columns and rows, sail and hull colour text, hull stripes, pen
        /// capacity and recipe text.
        /// </summary>
        public static IReadOnlyList<ShipType> All { get; } = Array.AsReadOnly(new[]
        {
            new ShipType(KeelShip.FastKarve, "Fast Karve", "Karve", 500f, 1.25f, 1.2f, 0.9f, 1.1f, 1f, 4, 2,
                "FFFFFF", "", 0, 0, "FineWood:30,DeerHide:10,Resin:20,BronzeNails:80"),
            new ShipType(KeelShip.FastLongship, "Fast Longship", "VikingShip", 1000f, 1.2f, 1.1f, 0.9f, 1.1f, 1f, 6, 3,
                "FFFFFF", "", 0, 0, "FineWood:40,ElderBark:40,IronNails:100,DeerHide:10"),
            new ShipType(KeelShip.Knarr, "Knarr", "VikingShip", 1200f, 0.9f, 0.9f, 1.2f, 1f, 1f, 8, 4,
                "E8DCC0", "7A4A2A", 0, 6, "FineWood:40,RoundLog:40,IronNails:80,DeerHide:10"),
            new ShipType(KeelShip.Busse, "Busse", "VikingShip", 1500f, 1f, 0.9f, 1.1f, 1.2f, 1f, 10, 4,
                "FFFFFF", "", 0, 0, "FineWood:50,RoundLog:40,IronNails:120,TrollHide:10"),
            new ShipType(KeelShip.BigBusse, "Big Busse", "VikingShip", 2000f, 0.95f, 0.8f, 1.1f, 1.2f, 1.2f, 12, 5,
                "C8C8C8", "5A3A22", 2, 10, "FineWood:60,RoundLog:60,IronNails:160,TrollHide:20"),
            new ShipType(KeelShip.SmallByrding, "Small Byrding", "Karve", 600f, 1f, 1f, 1.1f, 1f, 1f, 5, 2,
                "FFFFFF", "", 0, 2, "FineWood:30,RoundLog:10,BronzeNails:60,DeerHide:10"),
            new ShipType(KeelShip.Byrding, "Byrding", "Karve", 800f, 1f, 0.95f, 1.2f, 1.2f, 1f, 6, 3,
                "FFFFFF", "", 0, 0, "FineWood:40,RoundLog:20,BronzeNails:80,DeerHide:10"),
            new ShipType(KeelShip.GreaterByrding, "Greater Byrding", "VikingShip", 1100f, 1.05f, 1f, 1f, 0.9f, 1f, 8, 3,
                "FFFFFF", "", 0, 0, "FineWood:40,ElderBark:30,IronNails:100,DeerHide:10"),
        });

        public static bool TryGetByPrefab(string prefab, out ShipType type)
        {
            // FirstOrDefault yields null when no prefab matches, and that null makes the method
            // return false.
            type = All.FirstOrDefault(t => t.Prefab == prefab);
            return type != null;
        }
    }

    public static class HammerOrder
    {
        /// <summary>Names that are no catalog prefab keep their order; the catalog's among them follow, in catalog order.</summary>
        public static IReadOnlyList<string> Arrange(IEnumerable<string> names, IEnumerable<ShipType> catalog)
        {
            // For names ["Raft","Keel_Knarr","Karve","Keel_FastKarve"] the result is
            // ["Raft","Karve","Keel_FastKarve","Keel_Knarr"]. A repeated non-catalog name is kept
            // twice. A catalog prefab given twice appears once, because the second part walks the
            // catalog rather than the given names.
            var given = names.ToList();
            var prefabs = catalog.Select(t => t.Prefab).ToList();
            return given.Where(n => !prefabs.Contains(n))
                .Concat(prefabs.Where(given.Contains))
                .ToList();
        }
    }
}
