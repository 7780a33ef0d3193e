/*
 * Index arithmetic for dragging queue tiles: mapping a pointer position to a grid slot, giving
 * each tile's shown position during a drag, and committing a move among the entries of one tier.
 */
using System;
using System.Collections.Generic;

namespace BetterQueue
{
    internal static class QueueDragRules
    {
        /// <summary>
        /// Per axis, the offset from the first cell center is rounded to whole pitches. Columns are
        /// clamped to the filled width, rows to the used rows, and the result to the last slot.
        /// Example: 5 tiles in 3 columns, cell 40, spacing 6, and a point 100 right and 50 down
        /// give column 2 (80/46 rounds to 2) and row 1 (30/46 rounds to 1). That is slot 5, capped
        /// to 4. With no tiles the result is -1.
        /// </summary>
        internal static int NearestSlot(float x, float y, int columns, int count, float cell, float spacing, float left, float top)
        {
            if (count <= 0) return -1;
            columns = Math.Max(1, columns);
            int rows = (count + columns - 1) / columns;
            int column = Nearest(x - left, cell, spacing, Math.Min(columns, count));
            int row = Nearest(y - top, cell, spacing, rows);
            return Math.Min(row * columns + column, count - 1);
        }

        static int Nearest(float offset, float cell, float spacing, int slots)
        {
            float pitch = cell + spacing;
            // A NaN offset or a non-positive pitch maps to slot 0.
            if (float.IsNaN(offset) || pitch <= 0) return 0;
            return (int)Math.Clamp(Math.Round((offset - cell / 2) / pitch), 0, slots - 1);
        }

        /// <summary>
        /// Gives where the tile at index appears while source is shown at destination: the tiles in
        /// between shift one place toward the vacated slot. Moving 1 to 3 shows 2 at 1 and 3 at 2.
        /// </summary>
        internal static int PreviewSlot(int index, int source, int destination)
        {
            if (index == source) return destination;
            if (source < destination && index > source && index <= destination) return index - 1;
            if (source > destination && index >= destination && index < source) return index + 1;
            return index;
        }

        /// <summary>
        /// destination counts only entries of the moved entry's tier. Those entries are reordered
        /// within their own positions in the full list, and entries of other tiers keep their
        /// places. Returns false for an invalid move or a move onto its own slot.
        /// </summary>
        internal static bool Commit(SurvivorPlan plan, PlanEntry entry, int destination)
        {
            if (plan?.entries == null || entry == null) return false;
            var places = new List<int>();
            for (int i = 0; i < plan.entries.Count; i++)
                if (plan.entries[i] != null && plan.entries[i].tier == entry.tier) places.Add(i);
            int source = places.FindIndex(i => plan.entries[i] == entry);
            if (source < 0 || destination < 0 || destination >= places.Count || destination == source) return false;
            var tier = places.ConvertAll(i => plan.entries[i]);
            tier.RemoveAt(source); tier.Insert(destination, entry);
            for (int i = 0; i < places.Count; i++) plan.entries[places[i]] = tier[i];
            return true;
        }
    }
}
