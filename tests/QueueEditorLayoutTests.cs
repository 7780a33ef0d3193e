/*
 * Checks QueueEditorLayout at a small panel and a full-HD one, each with and without a search row.
 * Each named area must have positive size, lie inside the panel and overlap no other, and the cell
 * size and column counts must fit.
 */
using System.Collections.Generic;
using Xunit;

namespace BetterQueue.Tests
{
    public class QueueEditorLayoutTests
    {
        [Theory]
        [InlineData(400, 300, false)]
        [InlineData(400, 300, true)]
        [InlineData(1920, 1080, false)]
        [InlineData(1920, 1080, true)]
        public void AreasLieInsideThePanelAndApart(float width, float height, bool search)
        {
            var ui = new QueueEditorLayout(width, height, search);
            // The summary and help rows, the left margin of 8 and the heading heights are fixed
            // here; the remaining values come from the layout.
            var areas = new Dictionary<string, (float x, float y, float w, float h)>
            {
                ["summary"] = (8, 0, width - 16, 32),
                ["categories"] = (8, 38, ui.SidebarWidth, height - 62),
                ["queue heading"] = (ui.ContentLeft, 38, ui.ContentWidth, 20),
                ["queue"] = (ui.ContentLeft, ui.PlanTop, ui.PlanWidth, ui.PlanHeight),
                ["loop"] = (ui.LoopLeft, ui.LoopTop, ui.Cell, ui.Cell),
                ["library heading"] = (ui.ContentLeft, ui.LibraryHeadingTop, ui.ContentWidth, search ? 30 : 20),
                ["library"] = (ui.ContentLeft, ui.LibraryTop, ui.ContentWidth, ui.LibraryHeight),
                ["help"] = (8, height - 22, width - 16, 20),
            };
            foreach (var (name, a) in areas)
            {
                Assert.True(a.w > 0 && a.h > 0 && a.x >= 0 && a.y >= 0 && a.x + a.w <= width && a.y + a.h <= height, name);
                foreach (var (other, b) in areas)
                    Assert.True(name == other || a.x + a.w <= b.x || b.x + b.w <= a.x || a.y + a.h <= b.y || b.y + b.h <= a.y,
                        name + " overlaps " + other);
            }
            Assert.InRange(ui.Cell, 40, 72);
            Assert.True(ui.Columns >= 1 && ui.PlanColumns >= 1);
            Assert.True(8 + ui.Columns * (ui.Cell + 6) - 6 <= ui.ContentWidth);
            Assert.True(8 + ui.PlanColumns * (ui.Cell + 6) - 6 <= ui.PlanWidth);
            // Together with the line above, this makes Columns the largest count that fits. With
            // Cell 40 and ContentWidth 300, six columns take 8 + 6·46 - 6 = 278 and seven would
            // take 324.
            Assert.True(8 + (ui.Columns + 1) * (ui.Cell + 6) - 6 > ui.ContentWidth);
            Assert.True(ui.PlanHeight >= 2 * ui.Cell + 14 && ui.LibraryHeight >= ui.Cell + 8);
        }
    }
}
