using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalraRia.Keel.Catalog
{
    public enum GateDecision
    {
        Permitted,
        NoSuchGate,
        Moving,
    }

    /// <summary>Where an open gate lies over the rail, and the boarding run up to the rail's crest.</summary>
    public struct RampPose
    {
        public float HingeOut;
        public float HingeHeight;
        public float Length;
        public float BoardingStart;
        public float BoardingRise;
        public float BoardingLength;
        public float BoardingSlope;
        public bool Walkable;
    }

    /// <summary>The deck pen's rules: its gates, the lip that holds animals, and the open ramp's pose.</summary>
    public static class PenRules
    {
        /// <summary>The steepest boarding slope animals climb, in degrees.</summary>
        public const float MaxWalkableSlope = 40f;

        public static string GateKey(int gate) => "keel.pen_gate" + gate;

        /// <summary>The horizontal speed; bobbing up and down is rest.</summary>
        public static float RestSpeed(float x, float y, float z) => (float)Math.Sqrt(x * x + z * z);

        /// <summary>Closing is always permitted; opening is refused while moving when gates open at rest only.</summary>
        public static GateDecision Gate(int gate, int gates, bool open, float speed, float containment, bool openAtRestOnly)
        {
            if (gate < 0 || gate >= gates) return GateDecision.NoSuchGate;
            if (open && openAtRestOnly && speed > containment) return GateDecision.Moving;
            return GateDecision.Permitted;
        }

        public static bool LipActive(float speed, float containment, bool everyGateClosed) =>
            everyGateClosed && speed > containment;

        public static bool EveryGateClosed(IEnumerable<bool> open) => !open.Any(o => o);

        /// <summary>0: no limit.</summary>
        public static int HerdLimit(int capacity) => Math.Max(0, capacity);

        /// <summary>The centre height and thickness of a 0.2 m slab whose top is the deck.</summary>
        public static (float center, float thickness) FloorSolid(float deck) => (deck - 0.1f, 0.2f);

        /// <summary>The open gate's pose over a rail sampled as (offset, top) outward from the pen side.</summary>
        public static RampPose OpenRamp(float half, float deck, float height, IReadOnlyList<(float offset, float top)> rail)
        {
            int foot = -1, crest = -1;
            for (var i = 0; i < (rail?.Count ?? 0); i++)
            {
                if (foot < 0 && rail[i].top > deck + 0.1f) foot = i;
                if (crest < 0 || rail[i].top > rail[crest].top) crest = i;
            }
            if (foot < 0)
            {
                return new RampPose { HingeOut = half, BoardingStart = half, HingeHeight = deck, Length = height, Walkable = true };
            }
            var start = Math.Max(half, rail[foot].offset - 0.05f);
            var rise = rail[crest].top - deck;
            var run = Math.Max(0.05f, rail[crest].offset - start);
            var slope = (float)(Math.Atan2(rise, run) * 180d / Math.PI);
            return new RampPose
            {
                BoardingStart = start,
                BoardingRise = rise,
                BoardingLength = (float)Math.Sqrt(run * run + rise * rise),
                BoardingSlope = slope,
                Walkable = slope <= MaxWalkableSlope,
                HingeOut = rail[crest].offset,
                HingeHeight = rail[crest].top,
                Length = height + rise,
            };
        }

        public static float FloorReach(float half, RampPose ramp) => ramp.BoardingStart;

        /// <summary>The boarding run's turn about the ship's long axis; gate 0 opens to -x.</summary>
        public static float BoardingAngle(int gate, RampPose ramp) => (gate == 0 ? 1f : -1f) * (90f - ramp.BoardingSlope);

        /// <summary>0 closed; open, the gate points outward and 30 degrees down.</summary>
        public static float GateAngle(int gate, bool open) => !open ? 0f : (gate == 0 ? 1f : -1f) * (90f + 30f);
    }
}
