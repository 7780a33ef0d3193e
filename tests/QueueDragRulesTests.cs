using System.Linq;
using Xunit;

namespace BetterQueue.Tests
{
    public class QueueDragRulesTests
    {
        // Cells of 40 with spacing 6 and padding 4: column/row n spans 4 + 46n .. 44 + 46n.
        [Theory]
        [InlineData(20, 20, 0)]      // inside the first cell
        [InlineData(70, 20, 1)]      // inside the second cell
        [InlineData(160, 70, 7)]     // inside row 1, column 3
        [InlineData(20, 46, 0)]      // between rows, nearer the first
        [InlineData(20, 48, 4)]      // between rows, nearer the second
        [InlineData(-50, -50, 0)]    // before the grid
        [InlineData(180, 110, 9)]    // past the short last row (10 slots, 4 a row)
        [InlineData(500, 500, 9)]    // far beyond the grid
        public void NearestSlotPicksTheClosestSlot(float x, float y, int expected) =>
            Assert.Equal(expected, QueueDragRules.NearestSlot(x, y, 4, 10, 40, 6, 4, 4));

        [Fact]
        public void NearestSlotWithoutSlots()
        {
            Assert.Equal(-1, QueueDragRules.NearestSlot(20, 20, 4, 0, 40, 6, 4, 4));
            Assert.Equal(2, QueueDragRules.NearestSlot(20, 200, 0, 3, 40, 6, 4, 4));
        }

        [Theory]
        [InlineData(1, 4, new[] { 0, 4, 1, 2, 3, 5 })]   // moving forward
        [InlineData(4, 1, new[] { 0, 2, 3, 4, 1, 5 })]   // moving backward
        [InlineData(2, 2, new[] { 0, 1, 2, 3, 4, 5 })]   // held in place
        public void PreviewSlotShiftsTilesBetween(int source, int destination, int[] expected) =>
            Assert.Equal(expected, Enumerable.Range(0, 6).Select(i => QueueDragRules.PreviewSlot(i, source, destination)));

        static SurvivorPlan Plan() => new SurvivorPlan
        {
            entries = new[] { "a1", "b1", "a2", "a3", "b2", "a4" }
                .Select(n => new PlanEntry { item = n, tier = n.Substring(0, 1) }).ToList()
        };
        static string Order(SurvivorPlan plan) => string.Join(",", plan.entries.Select(e => e.item));

        [Theory]
        [InlineData("a1", 2, "a2,b1,a3,a1,b2,a4")]
        [InlineData("a4", 0, "a4,b1,a1,a2,b2,a3")]
        [InlineData("b2", 0, "a1,b2,a2,a3,b1,a4")]
        public void CommitMovesWithinTheTier(string item, int destination, string expected)
        {
            var plan = Plan();
            Assert.True(QueueDragRules.Commit(plan, plan.entries.First(e => e.item == item), destination));
            Assert.Equal(expected, Order(plan));
        }

        [Theory]
        [InlineData("a2", 1)]   // nothing would move
        [InlineData("a2", 4)]   // past the tier's last place
        [InlineData("a2", -1)]
        [InlineData("b1", 2)]
        [InlineData(null, 0)]   // not in the plan
        public void CommitRefuses(string item, int destination)
        {
            var plan = Plan();
            var entry = plan.entries.FirstOrDefault(e => e.item == item) ?? new PlanEntry { item = "a9", tier = "a" };
            Assert.False(QueueDragRules.Commit(plan, entry, destination));
            Assert.Equal("a1,b1,a2,a3,b2,a4", Order(plan));
        }
    }
}
