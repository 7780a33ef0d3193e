/*
 * Computes the editor's pixel layout from its size: a sidebar, a two-row queue with the loop
 * column to its right, and a library grid below. All three share one square cell size.
 */
using System;

namespace BetterQueue
{
    internal sealed class QueueEditorLayout
    {
        const float Padding = 4, Spacing = 6, Gap = 6;
        internal readonly float Width, Height, SidebarWidth, ContentLeft, ContentWidth, PlanTop, PlanWidth, PlanHeight;
        internal readonly float LoopLeft, LoopTop, Cell, LibraryHeadingTop, LibraryTop, LibraryHeight;
        internal readonly int Columns, PlanColumns;

        internal QueueEditorLayout(float width, float height, bool search)
        {
            Width = Math.Max(0, width); Height = Math.Max(0, height);
            SidebarWidth = Math.Clamp(Width * 0.18f, 80, 220);
            ContentLeft = 8 + SidebarWidth + 8;
            ContentWidth = Math.Max(0, Width - 8 - ContentLeft);
            // About ten library columns, while the queue's two rows and one library row still fit.
            float byWidth = (ContentWidth - 2 * Padding + Spacing) / 10 - Spacing;
            // The height left after the fixed bands above, between and below is shared by three
            // rows: two for the queue and one for the library.
            float byHeight = (Height - 62 - 2 * Padding - Spacing - Gap - 34 - 26 - 2 * Padding) / 3;
            // Cells stay between 40 and 72 pixels. Width 1000 and height 600 give a 180 sidebar,
            // 796 content width, byWidth 73.4 and byHeight 150, so cells clamp to 72.
            Cell = Math.Clamp(Math.Min(byWidth, byHeight), 40, 72);
            PlanTop = 62;
            PlanHeight = 2 * Cell + Spacing + 2 * Padding;
            // The queue gives up one cell plus a gap on its right for the loop column.
            PlanWidth = Math.Max(0, ContentWidth - Cell - Gap);
            LoopLeft = ContentLeft + PlanWidth + Gap; LoopTop = PlanTop;
            LibraryHeadingTop = PlanTop + PlanHeight + Gap;
            // The library heading band is 30 pixels with a search box and 20 without, plus 4.
            LibraryTop = LibraryHeadingTop + (search ? 30 : 20) + 4;
            LibraryHeight = Math.Max(0, Height - 26 - LibraryTop);
            Columns = Fit(ContentWidth); PlanColumns = Fit(PlanWidth);
        }

        /// <summary>
        /// Counts the cells that fit across a width with padding on both sides and spacing between
        /// them, at least 1. A width of 796 with cell 72 gives 794/78, so 10.
        /// </summary>
        int Fit(float width) => Math.Max(1, (int)((width - 2 * Padding + Spacing) / (Cell + Spacing)));
    }
}
