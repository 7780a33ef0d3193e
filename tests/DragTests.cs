/*
 * Drags a queue tile with the simulated pointer and checks two outcomes: a drop reorders only the
 * dragged tile's tier and saves after a delay, while Escape or a release away from the queue
 * leaves the plan untouched. Carry builds the plan, opens the Queue tab, presses slot 1 and moves
 * over slot 3. It returns with the drag still held, so each test chooses how the drag ends.
 */
using System.IO;
using System.Linq;
using StandIn;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

namespace BetterQueue.Tests
{
    public class DragTests
    {
        /// <summary>
        /// Missile and Feather are the Tier2 entries and sit between Tier1 ones, so a Tier1 reorder
        /// has to step around them.
        /// </summary>
        const string Start = "Syringe,Missile,Hoof,Crowbar,Feather,Medkit";

        static BetterQueuePlugin Carry()
        {
            var plugin = Session.Start(); Session.Click("Queue");
            foreach (var item in Start.Split(','))
                plugin.Selected.entries.Add(new PlanEntry { item = item, tier = item == "Missile" || item == "Feather" ? "Tier2" : "Tier1" });
            plugin.Edit("Tier1"); Loop.RunFor(0.5f);
            var events = EventSystem.current;
            events.Press(EventSystem.Center(Session.Find("Queue slot 1"))); Loop.Run(2);
            for (int i = 0; i < 4; i++) { events.Move(EventSystem.Center(Session.Find("Queue slot 3"))); Loop.Run(2); }
            return plugin;
        }

        static string Order(BetterQueuePlugin plugin) => string.Join(",", plugin.Selected.entries.Select(e => e.item));

        [Fact]
        public void DraggingATileOntoAnotherSlotReordersItsTierAndSaves()
        {
            var plugin = Carry();
            EventSystem.current.Release(); Loop.Run(4);
            // Tier1 was Syringe, Hoof, Crowbar, Medkit. Syringe moves from slot 1 to slot 3,
            // giving Hoof, Crowbar, Syringe, Medkit, while Missile and Feather keep places 2 and
            // 5.
            Assert.Equal("Hoof,Missile,Crowbar,Syringe,Feather,Medkit", Order(plugin));
            Assert.True(plugin.Store.IsDirty);
            // The store is dirty right after the drop and clean 0.4 s later, so the save comes
            // some time after the release rather than at it.
            Loop.RunFor(0.4f);
            Assert.False(plugin.Store.IsDirty);
            var saved = File.ReadAllText(Session.Config("BetterQueue.plans.json"));
            Assert.True(saved.IndexOf("\"Crowbar\"") < saved.IndexOf("\"Syringe\"") && saved.IndexOf("\"Syringe\"") < saved.IndexOf("\"Feather\""));
        }

        [Theory, InlineData(false), InlineData(true)]
        public void ReleasingOutsideTheQueueOrEscapeChangesNothing(bool escape)
        {
            var plugin = Carry();
            if (escape) Session.Key(KeyCode.Escape);
            else EventSystem.current.Move(EventSystem.Center(Session.Find("Queue slot 3")) - new Vector2(0, 150));
            Loop.Run(2); EventSystem.current.Release(); Loop.RunFor(0.5f);
            Assert.Equal(Start, Order(plugin));
            Assert.False(plugin.Store.IsDirty);
        }
    }
}
