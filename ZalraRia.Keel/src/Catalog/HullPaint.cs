using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalraRia.Keel.Catalog
{
    /// <summary>
    /// Which boards of a hull take the paint, at a given striping.
    /// </summary>
    /// <remarks>
    /// Zero stripes paint the whole hull flat, so it needs no special case anywhere else.
    /// </remarks>
    public static class HullPaint
    {
        /// <summary>
        /// Whether a board at position <paramref name="v"/> is painted at this striping.
        ///
        /// The value is clamped into the unit interval, and anything that is not a number
        /// is treated as 0.
        /// </summary>
        public static bool Painted(float v, int stripes)
        {
            if (stripes <= 0)
            {
                return true;
            }

            var t = float.IsNaN(v) ? 0f : Math.Min(1f, Math.Max(0f, v));
            var bands = 2 * stripes + 1;
            var band = Math.Min(bands - 1, (int)(t * bands));
            return band % 2 == 1;
        }

        /// <summary>
        /// The number of painted stripes in a column of boards: each run of adjacent
        /// painted boards counts once.
        /// </summary>
        public static int Bands(IEnumerable<bool> column)
        {
            var count = 0;
            var previous = false;
            foreach (var painted in column)
            {
                if (painted && !previous)
                {
                    count++;
                }

                previous = painted;
            }

            return count;
        }
    }
}
