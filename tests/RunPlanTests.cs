/*
 * Unit tests of RunPlan's progress through a survivor plan: one target per tier from Next,
 * reservations that hold units, Collect counting only a target or a reserved item, looping tiers,
 * and Reconcile after an edit.
 */
using System.Linq;
using Xunit;

namespace BetterQueue.Tests
{
    public class RunPlanTests
    {
        static PlanEntry E(string item, string tier, int n) => new PlanEntry { item = item, tier = tier, quantity = n };
        /// <summary>
        /// Accepts every item and sorts the results, so the order between tiers does not matter.
        /// </summary>
        static string[] Next(RunPlan run) => run.Next(_ => true).Select(e => e.item + e.quantity).OrderBy(x => x).ToArray();

        [Fact]
        public void NextGivesOneTargetPerTierAndReservationsHoldItsUnits()
        {
            var plan = new SurvivorPlan { entries = { E("Syringe", "Tier1", 1), E("Hoof", "Tier1", 2), E("Missile", "Tier2", 1) } };
            var run = new RunPlan(); run.Start(plan);
            Assert.Equal(new[] { "Missile1", "Syringe1" }, Next(run));
            // A filter that rejects Syringe moves the Tier1 target on to Hoof.
            Assert.Equal("Hoof", run.Next(i => i != "Syringe").First().item);
            var held = run.Reserve(plan.entries[0].id);
            // While Syringe is reserved, a second reservation of the same entry returns null and
            // Tier1 offers Hoof instead.
            Assert.Null(run.Reserve(plan.entries[0].id));
            Assert.Equal(new[] { "Hoof2", "Missile1" }, Next(run));
            run.Cancel(held);
            Assert.Equal(new[] { "Missile1", "Syringe1" }, Next(run));
        }

        [Fact]
        public void CollectCountsOnlyTheCurrentTargetOrAReservationAndFinishedStepsLeave()
        {
            var plan = new SurvivorPlan { entries = { E("Syringe", "Tier1", 1), E("Hoof", "Tier1", 2) } };
            var run = new RunPlan(); run.Start(plan);
            // Hoof is not the Tier1 target (Syringe is) and holds no reservation, so the pickup is
            // ignored.
            Assert.False(run.Collect("Hoof"));
            run.Reserve(plan.entries[0].id); run.Reserve(plan.entries[1].id);
            Assert.True(run.Collect("Hoof"));
            Assert.Equal(1, run.Remaining(plan.entries[1].id));
            // Collecting Hoof used up its reservation, leaving only Syringe's pending.
            Assert.Equal(1, run.PendingCount);
            Assert.True(run.Collect("Syringe"));
            Assert.Equal(0, run.PendingCount);
            Assert.Equal(new[] { "Hoof1" }, Next(run));
            Assert.True(run.Collect("Hoof"));
            Assert.Empty(Next(run));
            Assert.False(run.Collect("Hoof"));
        }

        [Fact]
        public void ALoopingTierStartsOverAsAWhole()
        {
            var plan = new SurvivorPlan { entries = { E("Syringe", "Tier1", 1), E("Hoof", "Tier1", 2) }, repeat = { "Tier1" } };
            var run = new RunPlan(); run.Start(plan);
            Assert.True(run.Collect("Syringe"));
            Assert.True(run.Collect("Hoof"));
            // After Syringe and one Hoof, Hoof is still owed one. Once it completes, the whole
            // tier restarts at Syringe with Hoof back at 2.
            Assert.Equal(new[] { "Hoof1" }, Next(run));
            Assert.True(run.Collect("Hoof"));
            Assert.Equal(new[] { "Syringe1" }, Next(run));
            Assert.Equal(2, run.Remaining(plan.entries[1].id));
        }

        [Fact]
        public void ReconcileRebuildsOneTierKeepingCollectedCountsAndReservations()
        {
            var plan = new SurvivorPlan { entries = { E("Syringe", "Tier1", 3), E("Missile", "Tier2", 2) } };
            var run = new RunPlan(); run.Start(plan);
            Assert.True(run.Collect("Syringe"));
            Assert.True(run.Collect("Missile"));
            run.Reserve(plan.entries[0].id);
            plan.entries[0].quantity = 5; plan.entries[1].quantity = 9;
            run.Reconcile(plan, "Tier1");
            // Only Tier1 is rebuilt: Syringe is 5 minus the one collected, while Missile keeps its
            // old 2 - 1 = 1 and ignores the new 9.
            Assert.Equal(4, run.Remaining(plan.entries[0].id));
            Assert.Equal(1, run.Remaining(plan.entries[1].id));
            // Syringe shows 3 because one of its 4 remaining units is still reserved across the
            // rebuild.
            Assert.Equal(new[] { "Missile1", "Syringe3" }, Next(run));
            Assert.True(run.Collect("Syringe"));
            Assert.Equal(3, run.Remaining(plan.entries[0].id));
            Assert.Equal(0, run.PendingCount);
        }
    }
}
