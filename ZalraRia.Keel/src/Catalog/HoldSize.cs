using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalraRia.Keel.Catalog
{
    /// <summary>
    /// What a hold is allowed to be, and what it is allowed to hold.
    /// </summary>
    /// <remarks>
    /// A column or row that still holds an item is never taken away, whatever the settings say.
    /// </remarks>
    public static class HoldSize
    {
        /// <summary>
        /// The most columns a hold may have.
        /// </summary>
        public const int MaxColumns = 12;

        /// <summary>The most rows a hold may have.</summary>
        public const int MaxRows = 10;

        /// <summary>
        /// The two per-ship keys Keel stores a hold's size under: columns across the beam
        /// and rows along the keel.
        /// </summary>
        public const string ColumnsKey = "keel.hold_columns";
        public const string RowsKey = "keel.hold_rows";

        /// <summary>
        /// The columns and rows a hold is actually built with.
        /// </summary>
        /// <remarks>
        /// <paramref name="columns"/> and <paramref name="rows"/> come from settings, so
        /// they are clamped between 1 and the maximum rather than trusted.
        ///
        /// <paramref name="neededColumns"/> and <paramref name="neededRows"/> are what the
        /// items already in the hold stand on, and the hold never comes out smaller than that.
        /// </remarks>
        public static (int Columns, int Rows) Resolve(int columns, int rows, int neededColumns, int neededRows)
        {
            var c = Math.Max(Math.Min(MaxColumns, Math.Max(1, columns)), neededColumns);
            var r = Math.Max(Math.Min(MaxRows, Math.Max(1, rows)), neededRows);
            return (c, r);
        }

        /// <summary>
        /// The smallest hold that covers a set of occupied cells.
        ///
        /// Cells are <c>(column, row)</c> pairs numbered from zero. The hold reaches from
        /// column 0 through the highest occupied column and row 0 through the highest
        /// occupied row.
        ///
        /// An empty set needs nothing.
        /// </summary>
        public static (int Columns, int Rows) Needed(IEnumerable<(int column, int row)> occupied)
        {
            var c = 0;
            var r = 0;
            foreach (var (column, row) in occupied ?? Enumerable.Empty<(int, int)>())
            {
                c = Math.Max(c, column + 1);
                r = Math.Max(r, row + 1);
            }

            return (c, r);
        }

        /// <summary>
        /// Whether a saved hold carries any items at all: an empty one is at most 8 bytes.
        /// </summary>
        public static bool HasItems(int byteLength)
        {
            return byteLength > 8;
        }

        /// <summary>
        /// What a hold needs when a ship is loaded: nothing when it carries no items, the
        /// stored size when there is one, and the default size when the stored one is missing.
        /// </summary>
        public static (int Columns, int Rows) NeededAtLoad(bool hasItems, int storedColumns, int storedRows,
                                                           int defaultColumns, int defaultRows)
        {
            if (!hasItems)
            {
                return (0, 0);
            }

            if (storedColumns <= 0 || storedRows <= 0)
            {
                return (defaultColumns, defaultRows);
            }

            return (storedColumns, storedRows);
        }
    }
}
