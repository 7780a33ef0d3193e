/*
 * End-to-end tests inside a run. They cover the editor in the scoreboard, the plan following the
 * body played, command cubes picked from the queue on host and client with a fallback to the
 * game's own menu, pickups that do and do not advance the queue, and inventory displays dropping
 * their subscription. Begin fills the selected plan before starting the run, and Cube reports
 * whether the game's picker menu appeared.
 */
using System;
using System.IO;
using System.Linq;
using RoR2;
using RoR2.UI;
using StandIn;
using TMPro;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace BetterQueue.Tests
{
    public class RunTests
    {
        static BetterQueuePlugin Begin(string survivor = null, bool fresh = true, params (string item, int n)[] plan)
        {
            var p = Session.Start(fresh: fresh);
            foreach (var (item, n) in plan) p.Add(ItemBrowser.Find(item), n);
            StandIn.Game.StartRun(survivor);
            Loop.RunFor(0.2f);
            return p;
        }

        static PlanEntry E(string item) => BetterQueuePlugin.Instance.Selected.entries.First(e => e.item == item);
        /// <summary>
        /// Counts the local user's effective inventory stack of the item.
        /// </summary>
        static int Has(string item) => StandIn.Game.User.cachedMaster.inventory.GetItemCountEffective(ItemCatalog.FindItemIndex(item));
        static bool Shown(string name) => Session.Find(name);

        /// <summary>Opens a cube and runs a frame; true when the game's own menu opened (it is closed again).</summary>
        static bool Cube(ItemTier tier, LocalUser user = null)
        {
            StandIn.Game.OpenCommandCube(tier, user);
            Loop.Frame();
            var menu = Session.Find("CommandPickerPanel");
            bool open = menu;
            // The menu is destroyed so the next cube check starts with none open.
            if (open) Object.Destroy(menu);
            return open;
        }

        static void Tab(bool held) { Input.SetKey(KeyCode.Tab, held); Loop.RunFor(0.2f); }

        [Fact]
        public void EditorKeyAndTabShowTheEditorInTheScoreboard()
        {
            Begin(plan: ("Syringe", 2));
            Session.Key(KeyCode.F7);
            Assert.True(Shown("BetterQueue.BuildEditor") && Shown("ScoreboardPanel"));
            Assert.False(Shown("Lobby item search"));
            var tile = Session.Find("Soldier's Syringe", "Ordered build");
            Assert.Contains("2 picks left in this run", tile.GetComponent<TooltipProvider>().bodyText);
            Session.Key(KeyCode.F7);
            Assert.False(Shown("ScoreboardPanel"));
            Tab(true);
            Assert.True(Shown("BetterQueue.BuildEditor"));
            Tab(false);
            var cfg = Session.Config("belnelin.betterqueue.cfg");
            // With ShowPreview turned off in the config and a restart that is not fresh, Tab shows
            // only the scoreboard.
            File.WriteAllText(cfg, File.ReadAllText(cfg).Replace("ShowPreview = true", "ShowPreview = false"));
            Begin(fresh: false);
            Tab(true);
            Assert.True(Shown("ScoreboardPanel"));
            Assert.False(Shown("BetterQueue.BuildEditor"));
        }

        [Fact]
        public void InARunThePlanFollowsTheBodyPlayed()
        {
            var p = Begin("Huntress", plan: ("Syringe", 1));
            Assert.Equal("HuntressBody", p.Selected.body);
            // Syringe was added to Commando's plan before the Huntress run, so the live plan has
            // no targets, and a new Hoof goes only to Huntress's plan.
            Assert.Empty(p.Live.Next(_ => true));
            p.Add(ItemBrowser.Find("Hoof"), 1);
            Assert.Equal("Syringe", p.Store.Get("CommandoBody").entries.Single().item);
        }

        [Fact]
        public void HostCubesPickTheQueueInOrderWithNoMenu()
        {
            Begin(plan: new[] { ("Syringe", 1), ("Hoof", 1), ("Clover", 1), ("Behemoth", 1) });
            // Clover is listed first in Tier3, yet the cube takes Behemoth, and white cubes then
            // take Syringe and Hoof in turn, each without opening the menu.
            Assert.False(Cube(ItemTier.Tier3));
            Assert.Equal(1, Has("Behemoth"));
            Assert.False(Cube(ItemTier.Tier1));
            Assert.Equal(1, Has("Syringe"));
            Assert.False(Cube(ItemTier.Tier1));
            Assert.Equal(1, Has("Hoof"));
        }

        [Fact]
        public void ClientCubePicksThroughThePromptMessageAndAFailedPickCancelsItsReservation()
        {
            var p = Begin(plan: ("Syringe", 2));
            StandIn.Game.JoinAsClient();
            Assert.False(Cube(ItemTier.Tier1));
            Assert.Equal(1, Has("Syringe"));
            // With the prompt controller destroyed the pick cannot go through: the menu opens, the
            // reservation is cancelled and Syringe still has one unit left.
            Object.Destroy(StandIn.Game.OpenCommandCube(ItemTier.Tier1).GetComponent<NetworkUIPromptController>());
            Loop.Frame();
            Assert.True(Shown("CommandPickerPanel"));
            Assert.Equal(0, p.Live.PendingCount);
            Assert.Equal(1, p.Live.Remaining(E("Syringe").id));
        }

        [Fact]
        public void TheGameMenuOpensWhenTheQueueCannotPick()
        {
            var p = Begin(plan: new[] { ("Syringe", 1), ("Clover", 1) });
            // Tier2 has no entry, Tier3 holds only Clover, and the third cube belongs to another
            // local user. With AutoSelect off, even a Tier1 cube with Syringe queued opens the
            // menu.
            Assert.True(Cube(ItemTier.Tier2));
            Assert.True(Cube(ItemTier.Tier3));
            Assert.True(Cube(ItemTier.Tier1, new LocalUser()));
            p.AutoSelect.Value = false;
            Assert.True(Cube(ItemTier.Tier1));
            Assert.Equal(0, Has("Syringe"));
        }

        [Fact]
        public void PickupsMoveTheQueueOn()
        {
            var p = Begin(plan: new[] { ("Syringe", 2), ("Hoof", 1), ("Missile", 1), ("Feather", 1) });
            string s = E("Syringe").id, h = E("Hoof").id;
            string White() => p.Live.Next(ItemBrowser.Usable).First(e => e.tier == "Tier1").item;
            StandIn.Game.PickUp("Hoof", 1);
            // Hoof is not the current Tier1 target while Syringe is, so picking it up leaves its
            // one unit owed.
            Assert.Equal(1, p.Live.Remaining(h));
            StandIn.Game.PickUp("Syringe", 1);
            E("Syringe").quantity = 4; p.Edit("Tier1");
            // Raising Syringe to 4 after one was collected leaves 3 after Edit.
            Assert.Equal(3, p.Live.Remaining(s));
            StandIn.Game.PickUp("Syringe", 3);
            Assert.Equal("Hoof", White());
            p.Selected.repeat.Add("Tier2"); p.Edit("Tier2");
            StandIn.Game.PickUp("Missile", 1);
            StandIn.Game.PickUp("Feather", 1);
            // Tier2 loops: after Missile and Feather are picked up, it starts over at Missile.
            Assert.Equal("Missile", p.Live.Next(ItemBrowser.Usable).First(e => e.tier == "Tier2").item);
            p.Live.Reserve(h);
            StandIn.Game.NextStage();
            // A reservation does not carry over into the next stage.
            Assert.Equal(0, p.Live.PendingCount);
        }

        [Fact]
        public void TemporaryRentalAndOtherPlayersPickupsDoNotCount()
        {
            var p = Begin(plan: ("Syringe", 2));
            StandIn.Game.PickUp("Syringe", 1, temporary: true);
            StandIn.Game.PickUp("Syringe", 1, rental: true);
            StandIn.Game.PickUp("Syringe", 1, ally: true);
            // Temporary, rental and ally pickups leave both units owed; only the player's own
            // normal pickup counts.
            Assert.Equal(2, p.Live.Remaining(E("Syringe").id));
            StandIn.Game.PickUp("Syringe", 1);
            Assert.Equal(1, p.Live.Remaining(E("Syringe").id));
        }

        [Fact]
        public void InventoryDisplaysUpdateAndDestroyedOnesUnsubscribe()
        {
            Begin();
            var inventory = StandIn.Game.User.cachedMaster.inventory;
            StandIn.Game.PickUp("Syringe", 1);
            Assert.Contains("Syringe x1", StandIn.Game.Hud.transform.Find("InventoryDisplay").GetComponent<TextMeshProUGUI>().text);
            var hidden = new GameObject("Hidden"); hidden.SetActive(false);
            hidden.AddComponent<TextMeshProUGUI>();
            var display = hidden.AddComponent<ItemInventoryDisplay>();
            // The display is inactive when given the inventory and is then destroyed. After the
            // next pickup, the inventory's handler list, read by reflection, must no longer target
            // it.
            display.SetSubject(inventory);
            Object.Destroy(hidden);
            StandIn.Game.PickUp("Hoof", 1);
            var handlers = (Delegate)typeof(Inventory).GetField("onInventoryChanged", (System.Reflection.BindingFlags)36).GetValue(inventory);
            Assert.DoesNotContain(handlers.GetInvocationList(), d => ReferenceEquals(d.Target, display));
        }
    }
}
