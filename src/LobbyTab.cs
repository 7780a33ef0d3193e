/*
 * Adds a "Queue" header tab beside the character select loadout tab and shows a BuildEditor panel
 * over the same area as the loadout page. Start finds the header navigation and builds the hidden
 * panel from the loadout page's rect. It then clones the loadout header button, strips the clone's
 * copied behaviour, inserts a header entry that opens the panel, and spreads all headers evenly
 * across the bar. OnDestroy flushes the plan store and removes the header entry, panel and tab.
 * Attach adds the component to a character select controller that lacks one.
 */
using RoR2.UI;
using RoR2.UI.SkinControllers;
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace BetterQueue
{
    internal sealed class LobbyTab : MonoBehaviour
    {
        private HGHeaderNavigationController navigation;
        private GameObject panel, tab;

        /// <summary>
        /// A header counts as the loadout one when its button is the controller's loadout header
        /// button or lies under it, or when its name contains "loadout" in any case. A header
        /// without a button is never matched.
        /// </summary>
        private static bool IsLoadout(HGHeaderNavigationController.Header header, GameObject reference)
        {
            if (!header.headerButton) return false;
            return header.headerButton.gameObject == reference ||
                (reference && header.headerButton.transform.IsChildOf(reference.transform)) ||
                header.headerName?.IndexOf("loadout", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private void Start()
        {
            var select = GetComponent<CharacterSelectController>();
            // Inactive children are searched too, and the first navigation that has a loadout
            // header is used.
            navigation = GetComponentsInChildren<HGHeaderNavigationController>(true)
                .FirstOrDefault(n => n.headers != null && n.headers.Any(h => IsLoadout(h, select.loadoutHeaderButton)));
            // Without such a navigation the component removes itself and leaves the lobby
            // unchanged.
            if (!navigation) { Debug.LogWarning("[BetterQueue] Lobby navigation unavailable. F7 editor remains available in a run."); Destroy(this); return; }
            int index = navigation.headers.FindIndex(h => IsLoadout(h, select.loadoutHeaderButton));
            var loadout = navigation.headers[index];
            // The panel is a sibling of the loadout page and copies its anchors, pivot, size and
            // position, so both pages fill the same space.
            var rect = Widgets.Rect(loadout.headerRoot.transform.parent, "BetterQueue.BuildEditor");
            panel = rect.gameObject;
            var source = (RectTransform)loadout.headerRoot.transform;
            rect.anchorMin = source.anchorMin; rect.anchorMax = source.anchorMax; rect.pivot = source.pivot;
            rect.sizeDelta = source.sizeDelta; rect.anchoredPosition = source.anchoredPosition;
            // The editor gets no overlay owner here, while the in-run QueueOverlay passes itself.
            panel.AddComponent<BuildEditor>().Initialize(null);
            panel.SetActive(false);

            // The tab is a copy of the loadout button under the same parent, so it matches the
            // other headers in look.
            tab = UnityEngine.Object.Instantiate(loadout.headerButton.gameObject, loadout.headerButton.transform.parent, false);
            tab.name = "BetterQueue.QueueTab"; tab.SetActive(true);
            var button = tab.GetComponent<MPButton>();
            // A fresh click event drops the listeners copied from the loadout button.
            button.interactable = true; button.onClick = new Button.ButtonClickedEvent();
            // When the navigation's highlight object lives inside the loadout button, the clone
            // carries its own copy of it. That copy is found by name and destroyed.
            if (navigation.headerHighlightObject && navigation.headerHighlightObject.transform.IsChildOf(loadout.headerButton.transform))
            {
                var clonedHighlight = tab.transform.Find(navigation.headerHighlightObject.name);
                if (clonedHighlight) Destroy(clonedHighlight.gameObject);
            }
            // Turning off the recommended width and label keeps the skins from resizing the tab or
            // replacing its text.
            foreach (var skin in tab.GetComponents<ButtonSkinController>()) { skin.useRecommendedButtonWidth = false; skin.useRecommendedLabel = false; }
            // Localization controllers are disabled so the "Queue" text set below stays.
            foreach (var language in tab.GetComponentsInChildren<LanguageTextMeshController>(true)) language.enabled = false;
            foreach (var tag in tab.GetComponentsInChildren<ViewableTag>(true)) UnityEngine.Object.Destroy(tag);
            var text = tab.GetComponentInChildren<TMPro.TextMeshProUGUI>(true); text.text = "Queue";
            // The button goes directly after the loadout button, matching its index + 1 in the
            // header list.
            tab.transform.SetSiblingIndex(loadout.headerButton.transform.GetSiblingIndex() + 1);
            // Two later steps find this header: the click handler uses the name "BetterQueue", and
            // OnDestroy uses headerRoot == panel.
            navigation.headers.Insert(index + 1, new HGHeaderNavigationController.Header { headerName = "BetterQueue", headerButton = button, tmpHeaderText = text, headerRoot = panel, AreConsolePlatformsSupported = true, isPrimaryPlayerOnly = loadout.isPrimaryPlayerOnly });
            button.onClick.AddListener(() => navigation.ChooseHeader("BetterQueue"));
            // RebuildHeaders is non-public, so it is called by reflection, and the call is skipped
            // when the method is absent.
            typeof(HGHeaderNavigationController).GetMethod("RebuildHeaders", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)?.Invoke(navigation, null);
            // Every header gets equal flexible width. Without a layout group the buttons are
            // placed by fraction: with 4 headers, header 1 spans 0.25 to 0.5 of the bar.
            for (int i = 0; i < navigation.headers.Count; i++)
            {
                var header = navigation.headers[i].headerButton; if (!header) continue;
                var headerRect = (RectTransform)header.transform;
                var layout = headerRect.GetComponent<LayoutElement>() ?? headerRect.gameObject.AddComponent<LayoutElement>();
                layout.minWidth = 0; layout.preferredWidth = 0; layout.flexibleWidth = 1;
                if (!headerRect.parent.GetComponent<LayoutGroup>()) Widgets.Place(headerRect, (float)i / navigation.headers.Count, 0, (i + 1f) / navigation.headers.Count, 1);
                var label = header.GetComponentInChildren<TMPro.TextMeshProUGUI>(true);
                // Auto-sizing between 12 and 20 points keeps labels inside the narrower tabs.
                if (label) { label.enableAutoSizing = true; label.fontSizeMin = 12; label.fontSizeMax = 20; }
            }
        }

        private void OnDestroy()
        {
            BetterQueuePlugin.Instance?.Store?.Flush();
            // Removes the queue header so the navigation keeps no entry for the destroyed panel.
            if (navigation && navigation.headers != null) navigation.headers.RemoveAll(h => h.headerRoot == panel);
            if (panel) UnityEngine.Object.Destroy(panel);
            if (tab) UnityEngine.Object.Destroy(tab);
        }

        /// <summary>
        /// Nothing happens when no character select controller exists or one already has a
        /// LobbyTab, so repeated calls add a single tab.
        /// </summary>
        internal static void Attach()
        {
            var select = UnityEngine.Object.FindObjectOfType<CharacterSelectController>();
            if (select && !select.GetComponent<LobbyTab>()) select.gameObject.AddComponent<LobbyTab>();
        }
    }
}
