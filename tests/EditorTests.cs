/*
 * Exercises the lobby's Queue tab: the header that opens it, how library and ordered-build clicks
 * change quantities, tooltips and icons, quantity caps, search, and items disabled during a run.
 * The helpers read what is on screen, matching active texts exactly or collecting the tooltip
 * titles of active tiles under a named panel.
 */
using System.Linq;
using RoR2.UI;
using StandIn;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace BetterQueue.Tests
{
    public class EditorTests
    {
        static bool Shows(string text) => Loop.Components.OfType<TMP_Text>().Any(t => t && t.gameObject.activeInHierarchy && t.text == text);
        /// <summary>
        /// Titles come back in component order, so the arrays compare tile order as well as
        /// content.
        /// </summary>
        static string[] Tiles(string panel) => Loop.Components.OfType<TooltipProvider>().Where(t => t && t.gameObject.activeInHierarchy &&
            t.transform.IsChildOf(Session.Find(panel).transform)).Select(t => t.titleText).ToArray();
        /// <summary>
        /// Item name followed by quantity, e.g. "Hoof1" for one pick.
        /// </summary>
        static string Plan(BetterQueuePlugin p) => string.Join(",", p.Selected.entries.Select(e => e.item + e.quantity));
        static BetterQueuePlugin Open() { var p = Session.Start(); Session.Click("Queue"); return p; }

        [Fact]
        public void QueueTabFollowsLoadoutAndShowsTheChosenSurvivorsPlan()
        {
            var plugin = Session.Start();
            var bar = Session.Find("Headers").transform;
            Assert.Equal(new[] { "Overview", "Loadout", "Queue" }, Enumerable.Range(0, bar.childCount).Select(bar.GetChild)
                .Where(t => t.GetComponent<MPButton>()).Select(t => t.GetComponentInChildren<TMP_Text>().text));
            Assert.Null(Session.Find("Ordered build"));
            Session.Click("Queue");
            Assert.NotNull(Session.Find("Ordered build"));
            Assert.Null(Session.Find("LoadoutPanel"));
            Assert.Equal("CommandoBody", plugin.Selected.body);
            Session.Click("Soldier's Syringe", "Item library");
            // Syringe went into Commando's plan. Huntress starts with an empty plan and a zero
            // heading, and switching back shows Commando's tile again.
            StandIn.Game.ChooseSurvivor("Huntress"); Loop.RunFor(0.5f);
            Assert.Equal("HuntressBody", plugin.Selected.body);
            Assert.Empty(Tiles("Ordered build"));
            Assert.True(Shows("White - 0 picks"));
            StandIn.Game.ChooseSurvivor("Commando"); Loop.RunFor(0.5f);
            Assert.Equal(new[] { "Soldier's Syringe" }, Tiles("Ordered build"));
        }

        [Fact]
        public void ClicksEditThePlanAndItsHeading()
        {
            var plugin = Open();
            Session.Click("Goat Hoof", "Item library");
            Assert.Equal("Hoof1", Plan(plugin));
            Session.Click("Goat Hoof", "Item library", ctrl: true);
            Assert.True(Shows("White - 11 picks"));
            Session.Click("Goat Hoof", "Ordered build");
            Session.Click("Goat Hoof", "Ordered build");
            // In the ordered build the buttons work the other way round: each left click removes
            // one and the right click adds one, so 11 - 1 - 1 + 1 = 10.
            Session.Click("Goat Hoof", "Ordered build", right: true);
            Assert.Equal("Hoof10", Plan(plugin));
            // Right-click with Ctrl in the library takes ten away, and one more left click leaves
            // a single pick.
            Session.Click("Goat Hoof", "Item library", right: true, ctrl: true);
            Session.Click("Goat Hoof", "Item library");
            Assert.True(Shows("White - 1 picks"));
            // The loop toggle adds the current category's tier to repeat, and a second click
            // removes it.
            Session.Click("Loop category");
            Assert.Equal(new[] { "Tier1" }, plugin.Selected.repeat);
            Session.Click("Loop category");
            Assert.Empty(plugin.Selected.repeat);
        }

        [Fact]
        public void ItemTooltipsAndIconsComeFromTheItem()
        {
            var plugin = Session.Start(); EventSystem.current.Click(Session.Find("Queue"), PointerEventData.InputButton.Left);
            // Icons load over frames. After one frame only the syringe has its sprite; after the
            // next the hoof is enabled too, while the crowbar still waits.
            Loop.Frame();
            Image Icon(string item) => Session.Find(item, "Item library").transform.Find("Icon").GetComponent<Image>();
            Assert.Equal("texSyringeIcon", Icon("Soldier's Syringe").sprite.name);
            Assert.False(Icon("Goat Hoof").enabled);
            Loop.Frame();
            Assert.True(Icon("Goat Hoof").enabled);
            Assert.Equal("texHoofIcon", Icon("Goat Hoof").sprite.name);
            Assert.False(Icon("Crowbar").enabled);
            var reused = Icon("Crowbar"); ItemArtwork.Release();
            // Two assignments to one image before a frame runs: the image is enabled at once and,
            // after the frame, shows the sprite of the later item.
            ItemArtwork.Assign(reused, ItemBrowser.Find("Hoof")); ItemArtwork.Assign(reused, ItemBrowser.Find("Medkit"));
            Assert.True(reused.enabled); Loop.Frame();
            Assert.Equal("texMedkitIcon", reused.sprite.name);
            EventSystem.current.Hover(Session.Find("Soldier's Syringe", "Item library"));
            var tip = TooltipController.shownProvider;
            Assert.Equal("Soldier's Syringe", tip.titleText);
            Assert.Equal((Color)new Color32(0x8C, 0x8C, 0x8C, 255), tip.titleColor);
            Assert.StartsWith("Increases <style=cIsDamage>attack speed</style> by <style=cIsDamage>15%</style>.\n\n", tip.bodyText);
            Assert.EndsWith("<color=#BFC3CA>Click to add - Ctrl adds 10 - Right-click removes</color></size>", tip.bodyText);
            // An entry whose item the library does not know appears as a "Missing item" tile with
            // its own tooltip.
            plugin.Selected.entries.Add(new PlanEntry { item = "Gone", tier = "Tier1" }); plugin.Refresh(); Loop.Frame();
            EventSystem.current.Hover(Session.Find("Missing item", "Ordered build"));
            Assert.StartsWith("This item is not currently installed.", TooltipController.shownProvider.bodyText);
        }

        [Fact]
        public void CapRemovalMergeAndRightClickWithoutEntry()
        {
            var plugin = Open();
            foreach (var item in new[] { "Goat Hoof", "Crowbar", "Crowbar", "Goat Hoof", "Medkit" }) Session.Click(item, "Item library");
            // A click adds to the last entry only when it is the same item: the second Crowbar
            // merges into Crowbar2, but Hoof after Crowbar starts a new entry.
            Assert.Equal("Hoof1,Crowbar2,Hoof1,Medkit1", Plan(plugin));
            // Clicking a tile with quantity one in the ordered build removes the entry altogether.
            Session.Click("Medkit", "Ordered build");
            Assert.Equal(new[] { "Goat Hoof", "Crowbar", "Goat Hoof" }, Tiles("Ordered build"));
            // Right-clicking a library item that has no entry in the plan changes nothing.
            Session.Click("Soldier's Syringe", "Item library", right: true);
            Assert.Equal("Hoof1,Crowbar2,Hoof1", Plan(plugin));
            plugin.Selected.entries[2].quantity = 995;
            // Ctrl-click adds to the last Hoof entry and stops at 999: 995 + 10 gives 999.
            Session.Click("Goat Hoof", "Item library", ctrl: true);
            Assert.Equal("Hoof1,Crowbar2,Hoof999", Plan(plugin));
            plugin.Selected.entries[0].quantity = 995;
            // Right-click with Ctrl on the first Hoof tile raises that entry, again capped at 999.
            Session.Click("Goat Hoof", "Ordered build", right: true, ctrl: true);
            Assert.Equal("Hoof999,Crowbar2,Hoof999", Plan(plugin));
        }

        [Fact]
        public void SearchMatchesShownNamesAndDescriptionWords()
        {
            Open();
            var search = Object.FindObjectOfType<TMP_InputField>();
            string[] Find(string query) { search.text = query; Loop.RunFor(0.2f); return Tiles("Item library"); }
            Assert.Equal(new[] { "Goat Hoof" }, Find("goat"));
            // A phrase from the description matches even though the name does not contain it.
            Assert.Equal(new[] { "Soldier's Syringe" }, Find("attack speed by 15%"));
            Assert.Equal(new[] { "Crowbar" }, Find("damage to enemies"));
            Assert.Equal(4, Find("").Length);
        }

        [Fact]
        public void ItemsTheRunDoesNotOfferAreDisabled()
        {
            var plugin = Session.Start();
            StandIn.Game.StartRun();
            Session.Key(KeyCode.F7);
            Session.Click("Red");
            // Once a run has started, Leaf Clover is disabled in the Red tier while Brilliant
            // Behemoth stays clickable, and a click on the disabled tile adds nothing.
            Assert.False(Session.Find("Leaf Clover", "Item library").GetComponent<Button>().interactable);
            Assert.True(Session.Find("Brilliant Behemoth", "Item library").GetComponent<Button>().interactable);
            Session.Click("Leaf Clover", "Item library");
            Assert.Empty(plugin.Selected.entries);
        }
    }
}
