/*
 * Builds and runs an editor for the selected survivor's item queue. It has a category sidebar, an
 * ordered plan grid with a loop toggle, an item library grid, an optional search field, a save
 * status line and a help line. Initialize creates the widgets and subscribes Invalidate to
 * plugin.Changed. Update re-lays them out when the size changes and calls Render when the redraw
 * flag is set, which rebuilds the plan tiles and library buttons for the current tier. Plan tiles
 * carry PlanDrag components that call BeginQueueDrag, MoveQueueDrag and EndQueueDrag. LateUpdate
 * then animates a ghost tile and previews the reorder, and FinishQueueDrag commits the move
 * through QueueDragRules.Commit and plugin.Edit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using RoR2.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace BetterQueue
{
    sealed class BuildEditor : MonoBehaviour
    {
        /// <summary>
        /// Set in Initialize; Update returns early while it is null, so nothing lays out or renders
        /// before Initialize runs.
        /// </summary>
        BetterQueuePlugin plugin;
        TextMeshProUGUI summary, saveStatus, queueHeading, libraryHeading;
        RectTransform planList, itemList, categoryList, planView, itemView, categoryView, searchView, helpView;
        /// <summary>
        /// repeatColors is the repeat button's own color block, captured at creation; Render starts
        /// from it each time so turning looping off restores the default look.
        /// </summary>
        Button repeat; LoopGlyph repeatIcon;
        /// <summary>
        /// categoryColors is overwritten by every category button created; since all come from
        /// Widgets.Button, the last one serves as the template for every button's highlight.
        /// </summary>
        ColorBlock repeatColors, categoryColors;
        TMP_InputField search;
        /// <summary>
        /// Size used by the last Layout call; both start at 0, so the first Update with a real size
        /// always triggers Layout.
        /// </summary>
        float drawnWidth, drawnHeight;
        readonly Dictionary<string, Button> categoryButtons = new Dictionary<string, Button>();
        /// <summary>
        /// Tier keys whose buttons currently exist; it starts empty, so the first non-empty tier
        /// list builds the buttons.
        /// </summary>
        string[] displayedTiers = Array.Empty<string>();
        /// <summary>
        /// tier is matched against item.tier.ToString() and PlanEntry.tier; query is the library
        /// search text and starts empty.
        /// </summary>
        string tier = "Tier1", query = "";
        /// <summary>
        /// Starts true so the first ready Update renders.
        /// </summary>
        bool redraw = true;
        /// <summary>
        /// When an owner is given, no search field is built, so searchView and search stay null and
        /// the library heading stays visible.
        /// </summary>
        QueueOverlay scoreboardOwner;

        /// <summary>
        /// Must run before Update does anything. It only creates widgets; their positions and sizes
        /// are assigned later by Layout.
        /// </summary>
        internal void Initialize(QueueOverlay owner = null)
        {
            plugin = BetterQueuePlugin.Instance;
            plugin.Changed += Invalidate;
            scoreboardOwner = owner;
            var root = (RectTransform)transform;
            Widgets.PrepareNativeStyle();
            summary = Widgets.Text(root, "Queue", 24, null, TextAlignmentOptions.Left);
            saveStatus = Widgets.Text(root, "Autosave", 16, Widgets.Muted, TextAlignmentOptions.Right);
            // The category list is the content of a scroll view; the vertical layout stacks
            // buttons and the size fitter grows the content to its preferred height so the view
            // can scroll.
            categoryList = Widgets.Scroll(root, "Categories", out categoryView, true);
            var categoryLayout = categoryList.gameObject.AddComponent<VerticalLayoutGroup>();
            categoryLayout.spacing = 4; categoryLayout.padding = new RectOffset(0, 10, 2, 2);
            categoryLayout.childControlWidth = categoryLayout.childControlHeight = true;
            categoryLayout.childForceExpandWidth = true; categoryLayout.childForceExpandHeight = false;
            categoryList.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            Widgets.Scrollbar(categoryView);
            // The button has no label; the LoopGlyph child is inset to 12%–88% and ignores
            // raycasts so clicks reach the button.
            repeat = Widgets.Button(root, "", ToggleRepeat); repeatColors = repeat.colors;
            var loopIcon = Widgets.Rect(repeat.transform, "Loop icon");
            Widgets.Place(loopIcon, 0.12f, 0.12f, 0.88f, 0.88f);
            repeatIcon = loopIcon.gameObject.AddComponent<LoopGlyph>();
            repeatIcon.raycastTarget = false;
            Widgets.Tip(repeat.gameObject, "Loop category", "Repeat this category's item order. Green means enabled.", Color.white);

            // Both grids get column count and cell size only in Layout.
            planList = Widgets.Scroll(root, "Ordered build", out planView, true); AddGrid(planList);
            queueHeading = Widgets.Text(root, "Add items below", 16, Widgets.Muted, TextAlignmentOptions.Left);
            libraryHeading = Widgets.Text(root, "Items", 16, Widgets.Muted, TextAlignmentOptions.Left);
            itemList = Widgets.Scroll(root, "Item library", out itemView, true); AddGrid(itemList);
            // The search field exists only when the editor is not owned by the scoreboard overlay.
            if (!scoreboardOwner) CreateSearch(root);
            var keys = Widgets.Text(root, "Click: add / remove   |   Drag: reorder   |   Ctrl: 10", 14, Widgets.Muted,
                TextAlignmentOptions.Baseline);
            // Auto-sizing shrinks the help line from 14 down to 11 when the width is short.
            keys.enableAutoSizing = true; keys.fontSizeMin = 11; keys.fontSizeMax = 14; helpView = keys.rectTransform;
        }

        /// <summary>
        /// Fixed-column grid whose count is set in Layout; the size fitter makes the list as tall
        /// as its rows, which the scroll view needs.
        /// </summary>
        static void AddGrid(RectTransform list)
        {
            var grid = list.gameObject.AddComponent<GridLayoutGroup>();
            grid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            grid.spacing = new Vector2(6, 6); grid.padding = new RectOffset(4, 4, 4, 4);
            list.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
        }

        /// <summary>
        /// Builds a TMP_InputField by hand: a faint image as target graphic, a viewport clipped by
        /// RectMask2D, and editable text and placeholder both filling the viewport. It is
        /// single-line and capped at 64 characters.
        /// </summary>
        void CreateSearch(RectTransform root)
        {
            searchView = Widgets.Rect(root, "Lobby item search");
            var image = searchView.gameObject.AddComponent<Image>(); image.color = new Color(1, 1, 1, 0.12f);
            search = searchView.gameObject.AddComponent<TMP_InputField>(); search.targetGraphic = image;
            search.lineType = TMP_InputField.LineType.SingleLine; search.characterLimit = 64;
            var viewport = Widgets.Rect(searchView, "Text area");
            Widgets.Place(viewport, 0.025f, 0.08f, 0.98f, 0.92f); viewport.gameObject.AddComponent<RectMask2D>();
            var editable = Widgets.Text(viewport, "", 18, null, TextAlignmentOptions.Left);
            Widgets.Place(editable.rectTransform, 0, 0, 1, 1);
            var empty = Widgets.Text(viewport, "Search names & tooltips...", 18, Widgets.Muted, TextAlignmentOptions.Left);
            Widgets.Place(empty.rectTransform, 0, 0, 1, 1);
            search.textViewport = viewport; search.textComponent = editable; search.placeholder = empty;
            // Each keystroke stores the query, stops scroll momentum and jumps the library to the
            // top (normalized position 1). Filtering itself happens in Render through
            // ItemBrowser.Matches.
            search.onValueChanged.AddListener(value =>
            {
                query = value; var scroll = itemView.GetComponent<ScrollRect>();
                scroll.StopMovement(); scroll.verticalNormalizedPosition = 1; Invalidate();
            });
            // Hidden because Layout puts the search field in the heading's box.
            libraryHeading.gameObject.SetActive(false);
        }

        /// <summary>
        /// Union of all library item tiers and the tiers used by the selected plan's entries, in
        /// first-seen order with duplicates removed. A tier present only in the plan still gets a
        /// button; with no selection only library tiers appear.
        /// </summary>
        string[] Tiers() =>
            ItemBrowser.Items.Select(i => i.tier.ToString())
                .Concat(plugin.Selected?.entries.Select(e => e.tier) ?? Enumerable.Empty<string>())
                .Distinct().ToArray();

        /// <summary>
        /// Anchors to the parent's top-left and measures top downward, hence -top. Example: Box(r,
        /// 8, 38, 200, 100) puts r's corner 8 right of and 38 below the parent's top-left, sized
        /// 200×100.
        /// </summary>
        static void Box(RectTransform rect, float x, float top, float width, float height)
        {
            rect.anchorMin = rect.anchorMax = new Vector2(0, 1); rect.pivot = new Vector2(0, 1);
            rect.anchoredPosition = new Vector2(x, -top); rect.sizeDelta = new Vector2(width, height);
        }

        /// <summary>
        /// Applies QueueEditorLayout metrics. Example with Width 1000: summary spans x 8–558,
        /// saveStatus spans x 630–992. The category column leaves 24 at the bottom, where the help
        /// line sits at Height-22 with height 20.
        /// </summary>
        void Layout(QueueEditorLayout ui)
        {
            Box(summary.rectTransform, 8, 0, ui.Width * 0.55f, 32);
            Box(saveStatus.rectTransform, ui.Width * 0.63f, 0, ui.Width * 0.37f - 8, 32);
            Box(categoryView, 8, 38, ui.SidebarWidth, ui.Height - 62);
            Box(queueHeading.rectTransform, ui.ContentLeft, 38, ui.ContentWidth, 20);
            Box(planView, ui.ContentLeft, ui.PlanTop, ui.PlanWidth, ui.PlanHeight);
            Box(repeat.transform as RectTransform, ui.LoopLeft, ui.LoopTop, ui.Cell, ui.Cell);
            Box(libraryHeading.rectTransform, ui.ContentLeft, ui.LibraryHeadingTop, ui.ContentWidth, 20);
            // The search field takes the heading's slot but is 30 tall instead of 20.
            if (searchView) Box(searchView, ui.ContentLeft, ui.LibraryHeadingTop, ui.ContentWidth, 30);
            Box(itemView, ui.ContentLeft, ui.LibraryTop, ui.ContentWidth, ui.LibraryHeight);
            Box(helpView, 8, ui.Height - 22, ui.Width - 16, 20);
            // Both grids share one square cell size; only their column counts differ.
            var grid = itemList.GetComponent<GridLayoutGroup>();
            grid.constraintCount = ui.Columns; grid.cellSize = new Vector2(ui.Cell, ui.Cell);
            var planGrid = planList.GetComponent<GridLayoutGroup>();
            planGrid.constraintCount = ui.PlanColumns; planGrid.cellSize = grid.cellSize;
        }

        // Category buttons are rebuilt only when tiers change; selection merely updates one
        // reusable Selectable's color block.
        void RenderCategories()
        {
            // Recomputed every Render; SequenceEqual is order-sensitive, so a changed order also
            // rebuilds the buttons.
            var tiers = Tiers();
            if (!displayedTiers.SequenceEqual(tiers))
            {
                displayedTiers = tiers;
                // The dictionary is cleared along with the list so no key points at a removed
                // button.
                Widgets.Clear(categoryList); categoryButtons.Clear();
                foreach (var value in tiers)
                {
                    // Each closure captures its own foreach value (per-iteration in C# 5+).
                    // Clicking switches tier, resets both scroll views to the top and defers the
                    // rebuild to Update.
                    var button = Widgets.Button(categoryList, ItemBrowser.TierName(value), () =>
                    {
                        tier = value; planView.GetComponent<ScrollRect>().verticalNormalizedPosition = 1;
                        itemView.GetComponent<ScrollRect>().verticalNormalizedPosition = 1; Invalidate();
                    });
                    categoryColors = button.colors;
                    var layout = button.gameObject.AddComponent<LayoutElement>();
                    // Fixed 34-unit row height for the vertical layout.
                    layout.minHeight = layout.preferredHeight = 34;
                    var markerRect = Widgets.Rect(button.transform, "Tier color");
                    // A tier-colored strip from 2.5% to 6% of the width; the label starts at 9% so
                    // it sits right of the strip.
                    Widgets.Place(markerRect, 0.025f, 0.16f, 0.06f, 0.84f);
                    var marker = markerRect.gameObject.AddComponent<Image>();
                    marker.color = ItemBrowser.Tint(value); marker.raycastTarget = false;
                    var labelText = button.GetComponentInChildren<TextMeshProUGUI>();
                    Widgets.Place(labelText.rectTransform, 0.09f, 0.04f, 0.96f, 0.96f);
                    labelText.fontSizeMin = 11; labelText.fontSizeMax = 18;
                    Widgets.Tip(button.gameObject, ItemBrowser.TierName(value),
                        "Edit this category's independent queue.", ItemBrowser.Tint(value));
                    categoryButtons[value] = button;
                }
            }
            // Runs on every Render even when no rebuild happened. Each button gets the template
            // colors, and only the current tier's button gets the gold normal color.
            foreach (var pair in categoryButtons)
            { var colors = categoryColors; if (pair.Key == tier) colors.normalColor = new Color(0.68f, 0.61f, 0.3f); pair.Value.colors = colors; }
        }

        /// <summary>
        /// Toggles tier membership in the plan's repeat collection: Remove returns false when
        /// absent, and then Add runs. Nothing happens without a selected plan.
        /// </summary>
        void ToggleRepeat()
        {
            if (plugin.Selected == null) return;
            if (!plugin.Selected.repeat.Remove(tier)) plugin.Selected.repeat.Add(tier);
            plugin.Edit(tier);
        }

        /// <summary>
        /// Only sets a flag, so several changes in one frame cause a single Render in Update.
        /// </summary>
        void Invalidate() => redraw = true;
        void Update()
        {
            if (plugin == null || !ItemBrowser.Ready) return;
            var size = ((RectTransform)transform).rect;
            // Relayout only when a dimension moves by more than 2 units: 1000→1001.5 keeps the
            // layout, 1000→1003 redoes it. Any drag is cancelled first because its measured tile
            // positions would be stale.
            if (Math.Abs(size.width - drawnWidth) > 2 || Math.Abs(size.height - drawnHeight) > 2)
            { CancelQueueDrag(); drawnWidth = size.width; drawnHeight = size.height; Layout(new QueueEditorLayout(drawnWidth, drawnHeight, search != null)); redraw = true; }
            // Aborts a drag if the plan or tier changed underneath it.
            if (DragBusy && !DragPlanValid()) CancelQueueDrag();
            // Render is held off while dragging because it would replace the tiles the drag refers
            // to; redraw stays true, so it renders once the drag ends.
            if (redraw && !DragBusy) { redraw = false; Render(); }
            // Refreshed each frame; a store error takes precedence over unsaved changes.
            saveStatus.text = plugin.Store == null ? "Loading profile..." :
                plugin.Store.Error != null ? "Save error" : plugin.Store.IsDirty ? "Saving..." : "Autosaved";
        }
        /// <summary>
        /// Without a selected plan only the summary changes, and the other widgets keep their
        /// previous content. Entries keep plan order; picks sums quantities, so entries of ×3 and
        /// ×10 give "13 picks".
        /// </summary>
        void Render()
        {
            if (plugin.Selected == null) { summary.text = "Select a survivor to start a build"; return; }
            var entries = plugin.Selected.entries.Where(e => e.tier == tier).ToArray();
            int picks = entries.Sum(e => e.quantity);
            summary.text = "Queue";
            queueHeading.text = ItemBrowser.TierName(tier) + " - " + picks + " picks";
            RenderCategories();
            bool looping = plugin.Selected.repeat.Contains(tier);
            repeatIcon.color = looping ? new Color(0.4f, 1f, 0.5f) : Color.white;
            // Starts from the base block so a non-looping tier shows default colors.
            var colors = repeatColors;
            if (looping)
            {
                colors.normalColor = new Color(0.20f, 0.55f, 0.27f);
                var hover = new Color(0.40f, 0.90f, 0.48f);
                colors.selectedColor = hover; colors.highlightedColor = hover; colors.pressedColor = new Color(0.15f, 0.40f, 0.20f);
            }
            repeat.colors = colors;
            // Events retain the dragged tile. This list changes only during a new render.
            queueTiles.Clear();
            // Rows are numbered from 1, and each row's index in queueTiles is its number minus 1.
            Widgets.Clear(planList);
            for (int i = 0; i < entries.Length; i++) BuildRow(entries[i], i + 1);
            Widgets.Clear(itemList);
            // Library buttons show only the current tier's items matching the query. A click adds
            // Amount() of the item, LibraryClick is attached to each button, and items not marked
            // usable are shown but disabled.
            foreach (var item in ItemBrowser.Items
                .Where(i => i.tier.ToString() == tier && ItemBrowser.Matches(i, query)))
            {
                var button = Widgets.ItemButton(itemList, () => plugin.Add(item, Amount()));
                Widgets.Icon(button.transform, item, 0.09f, 0.09f, 0.91f, 0.91f);
                ItemTooltip.Attach(button.gameObject, item,
                    "Click to add - Ctrl adds 10 - Right-click removes");
                button.gameObject.AddComponent<LibraryClick>().Initialize(item);
                if (!ItemBrowser.Usable(item.name)) button.interactable = false;
            }
        }

        /// <summary>
        /// Read when the click happens: 10 while either Ctrl key is held, otherwise 1.
        /// </summary>
        internal static int Amount() => Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl) ? 10 : 1;

        /// <summary>
        /// The slot is the grid cell and the tile is a button filling it, so drag previews can
        /// shift the tile through anchoredPosition while the slot stays in the grid. A plain click
        /// removes Amount() from the entry.
        /// </summary>
        void BuildRow(PlanEntry entry, int order)
        {
            var slot = Widgets.Rect(planList, "Queue slot " + order);
            var tile = (RectTransform)Widgets.ItemButton(slot, () => Resize(entry, -Amount())).transform;
            Widgets.Place(tile, 0, 0, 1, 1);
            var number = Widgets.Text(tile, order.ToString(), 13, Widgets.Muted, TextAlignmentOptions.Left);
            Widgets.Place(number.rectTransform, 0.09f, 0.68f, 0.34f, 0.94f);
            var definition = ItemBrowser.Find(entry.item);
            Widgets.Icon(tile, definition, 0.10f, 0.20f, 0.90f, 0.90f);
            // Moves the order number after the icon so it draws on top.
            number.transform.SetAsLastSibling();
            var amount = Widgets.Text(tile, "×" + entry.quantity, 15, Color.white, TextAlignmentOptions.Right);
            amount.enableAutoSizing = true; amount.fontSizeMin = 10; amount.fontSizeMax = 15;
            Widgets.Place(amount.rectTransform, 0.18f, 0.07f, 0.88f, 0.32f);
            // The remaining-picks line appears only while a run exists.
            ItemTooltip.Attach(tile.gameObject, definition, "Click -1 - Right-click +1 - Ctrl changes 10\nDrag to reorder" +
                (RoR2.Run.instance ? "\n" + plugin.Live.Remaining(entry.id) + " picks left in this run" : ""));
            // PlanDrag reports drag events to this editor, and the CanvasGroup lets the carried
            // tile be faded.
            var drag = tile.gameObject.AddComponent<PlanDrag>(); drag.Initialize(this);
            var opacity = tile.gameObject.AddComponent<CanvasGroup>();
            queueTiles.Add(new QueueTile { Entry = entry, Slot = slot, Visual = tile, Drag = drag, Opacity = opacity });
            tile.gameObject.AddComponent<QueueClick>().Initialize(this, entry);
        }

        /// <summary>
        /// Ignores entries no longer in the selected plan, such as those of a stale tile. Quantity
        /// is capped at 999 and removed at zero or below: 3 with delta -10 gives -7 and the entry
        /// is removed, while 995 with +10 gives 999.
        /// </summary>
        internal void Resize(PlanEntry entry, int delta)
        {
            if (plugin.Selected == null || !plugin.Selected.entries.Contains(entry)) return;
            entry.quantity = Math.Min(999, entry.quantity + delta);
            if (entry.quantity <= 0) plugin.Selected.entries.Remove(entry);
            plugin.Edit(entry.tier);
        }

        /// <summary>
        /// A released drag that chose to commit still commits; otherwise the drag is cancelled.
        /// </summary>
        void OnDisable() => FinishReleasedDrag();
        /// <summary>
        /// Cancels any drag and unsubscribes so the plugin no longer calls into a destroyed editor.
        /// </summary>
        void OnDestroy()
        {
            CancelQueueDrag();
            if (plugin) plugin.Changed -= Invalidate;
        }

        // ---- compact drag preview ----
        // Runtime state is only the one tile being carried. Intermediate targets are recomputed
        // during drag; success mutates and saves only the released destination.
        sealed class QueueTile
        {
            /// <summary>
            /// Entry is the plan entry shown, Slot the grid cell, Visual the button that slides,
            /// Opacity its fade group.
            /// </summary>
            internal PlanEntry Entry; internal RectTransform Slot, Visual;
            internal PlanDrag Drag; internal CanvasGroup Opacity;
        }
        /// <summary>
        /// Rebuilt by each Render in plan order; the drag code indexes it by slot number.
        /// </summary>
        readonly List<QueueTile> queueTiles = new List<QueueTile>();
        /// <summary>
        /// Tooltip providers disabled during a drag, re-enabled by FinishQueueDrag.
        /// </summary>
        readonly List<TooltipProvider> dragTooltips = new List<TooltipProvider>();
        /// <summary>
        /// dragEntries snapshots the tier's entries at drag start, so later changes to the plan can
        /// be detected.
        /// </summary>
        QueueTile dragged; PlanEntry[] dragEntries; RectTransform dragLayer, dragGhost;
        CanvasGroup ghostOpacity; TextMeshProUGUI ghostOrder; ScrollRect dragScroll;
        /// <summary>
        /// dragEnding is true from release until the settle animation finishes; dragCommit records
        /// whether the release should reorder.
        /// </summary>
        bool scrollWasEnabled, dragEnding, dragCommit;
        int dragSource, dragDestination, dragPointerId;
        /// <summary>
        /// grabOffset keeps the ghost at the same offset from the pointer as where it was grabbed;
        /// settleFrom is the ghost position at release.
        /// </summary>
        Vector2 dragPointer, grabOffset, settleFrom;
        /// <summary>
        /// dragCamera serves screen tests against the plan view; ghostCamera converts into the drag
        /// layer and is null for screen-space-overlay canvases.
        /// </summary>
        Camera dragCamera, ghostCamera;
        float settleAt;
        bool DragBusy => dragged != null;
        /// <summary>
        /// The drag stays valid only while the same plan object is selected, the carried entry's
        /// tier is current, and that tier's entries match the snapshot by reference, in order and
        /// in count. Example: snapshot [A,B,C] against plan A,C fails the final count; against
        /// A,B,C,D the fourth entry exceeds the snapshot.
        /// </summary>
        bool DragPlanValid()
        {
            if (!plugin || plugin.Selected != dragPlan || dragged == null || tier != dragged.Entry.tier) return false;
            int count = 0;
            foreach (var entry in dragPlan.entries)
            {
                if (entry.tier != tier) continue;
                if (count >= dragEntries.Length || entry != dragEntries[count++]) return false;
            }
            return count == dragEntries.Length;
        }
        SurvivorPlan dragPlan;

        /// <summary>
        /// Ignored if a drag is already running, no plan is selected, or the source is not a
        /// rendered tile under a canvas.
        /// </summary>
        internal void BeginQueueDrag(PlanDrag source, PointerEventData data)
        {
            if (DragBusy || !plugin || plugin.Selected == null) return;
            var tile = queueTiles.FirstOrDefault(t => t.Drag == source);
            var canvas = source.GetComponentInParent<Canvas>();
            if (tile == null || !canvas) return;
            try
            {
                // Forces layout first so tile and slot positions measured below are current.
                Canvas.ForceUpdateCanvases();
                LayoutRebuilder.ForceRebuildLayoutImmediate(planList);
                dragged = tile; dragPlan = plugin.Selected;
                dragEntries = queueTiles.Select(t => t.Entry).ToArray();
                dragDestination = dragSource = queueTiles.IndexOf(tile);
                dragPointerId = data.pointerId; dragPointer = data.position; dragCamera = data.pressEventCamera;
                var rootCanvas = canvas.rootCanvas;
                // Overlay canvases need a null camera for screen-to-local conversion; otherwise
                // the canvas camera is preferred over the event camera.
                ghostCamera = rootCanvas.renderMode == RenderMode.ScreenSpaceOverlay ? null :
                    rootCanvas.worldCamera ? rootCanvas.worldCamera : dragCamera;
                // Full-size transparent layer placed last so the ghost draws above the editor's
                // other children.
                dragLayer = Widgets.Rect(transform, "BetterQueue drag preview");
                Widgets.Place(dragLayer, 0, 0, 1, 1);
                dragLayer.gameObject.AddComponent<Image>().color = Color.clear;
                dragLayer.SetAsLastSibling();
                dragGhost = Widgets.Rect(dragLayer, "Dragged item");
                dragGhost.anchorMin = dragGhost.anchorMax = new Vector2(0.5f, 0.5f);
                // Scales the ghost so it matches the tile on screen: an 80-wide tile at scale 1.5
                // under a layer at scale 1 gives a 120-wide ghost.
                var sourceScale = tile.Visual.lossyScale; var layerScale = dragLayer.lossyScale;
                dragGhost.sizeDelta = new Vector2(tile.Visual.rect.width * Mathf.Abs(sourceScale.x / layerScale.x),
                    tile.Visual.rect.height * Mathf.Abs(sourceScale.y / layerScale.y));
                var background = tile.Visual.GetComponent<Image>();
                var lift = dragGhost.gameObject.AddComponent<Image>();
                lift.sprite = background.sprite; lift.material = background.material;
                lift.type = background.type; lift.pixelsPerUnitMultiplier = background.pixelsPerUnitMultiplier;
                lift.color = background.color; lift.raycastTarget = false;
                var frame = Widgets.Rect(dragGhost, "Frame");
                Widgets.Place(frame, 0, 0, 1, 1);
                var border = frame.gameObject.AddComponent<QueueFrame>();
                border.color = new Color(1f, 0.84f, 0.36f, 0.85f); border.raycastTarget = false;
                Widgets.Icon(dragGhost, ItemBrowser.Find(tile.Entry.item), 0.10f, 0.20f, 0.90f, 0.90f);
                ghostOrder = Widgets.Text(dragGhost, (dragDestination + 1).ToString(), 13, Widgets.Muted,
                    TextAlignmentOptions.Left);
                Widgets.Place(ghostOrder.rectTransform, 0.09f, 0.68f, 0.34f, 0.94f);
                var amount = Widgets.Text(dragGhost, "×" + tile.Entry.quantity, 15, Color.white,
                    TextAlignmentOptions.Right);
                amount.enableAutoSizing = true; amount.fontSizeMin = 10; amount.fontSizeMax = 15;
                Widgets.Place(amount.rectTransform, 0.18f, 0.07f, 0.88f, 0.32f);
                ghostOpacity = dragGhost.gameObject.AddComponent<CanvasGroup>();
                ghostOpacity.blocksRaycasts = false; ghostOpacity.interactable = false;
                // The tile center in drag-layer space; grabOffset is taken against the pointer so
                // the ghost does not jump on pickup.
                var start = (Vector2)dragLayer.InverseTransformPoint(
                    tile.Visual.TransformPoint(tile.Visual.rect.center));
                grabOffset = start - PointerInOverlay(); dragGhost.anchoredPosition = start;
                dragged.Opacity.alpha = 0.2f;
                // Plan scrolling is turned off during the drag and driven by ScrollQueueDuringDrag
                // instead; the previous enabled state is restored later.
                dragScroll = planView.GetComponent<ScrollRect>(); scrollWasEnabled = dragScroll.enabled;
                dragScroll.StopMovement(); dragScroll.enabled = false;
                // Hides open tooltips and disables their providers so none pop up over the ghost.
                foreach (var tip in GetComponentsInChildren<TooltipProvider>())
                {
                    if (!tip.enabled) continue; TooltipController.RemoveTooltip(tip);
                    tip.enabled = false; dragTooltips.Add(tip);
                }
                // Stops the release from counting as a click, which would otherwise change the
                // quantity.
                data.eligibleForClick = false;
            }
            catch (Exception error)
            {
                data.eligibleForClick = false; CancelQueueDrag();
                Debug.LogWarning("[BetterQueue] Drag preview cancelled: " + error.Message);
            }
        }

        /// <summary>
        /// Only the carried tile's own pointer is accepted; it just records the position, and
        /// LateUpdate does the work.
        /// </summary>
        internal void MoveQueueDrag(PlanDrag source, PointerEventData data)
        {
            if (!DragBusy || dragEnding || dragged.Drag != source || data.pointerId != dragPointerId) return;
            dragPointer = data.position; data.eligibleForClick = false;
        }

        /// <summary>
        /// Decides the outcome at release: commit only if the snapshot is still valid and the
        /// pointer is over the plan view, and fall back to the source slot when PointerSlot is
        /// negative. The settle animation starts from the ghost's current position.
        /// </summary>
        internal void EndQueueDrag(PlanDrag source, PointerEventData data)
        {
            if (!DragBusy || dragEnding || dragged.Drag != source || data.pointerId != dragPointerId) return;
            dragPointer = data.position; data.eligibleForClick = false;
            dragCommit = DragPlanValid() && PointerInsideQueue();
            dragDestination = dragCommit ? PointerSlot() : dragSource;
            if (dragDestination < 0) { dragDestination = dragSource; dragCommit = false; }
            ghostOrder.text = (dragDestination + 1).ToString();
            dragEnding = true; settleAt = Time.unscaledTime; settleFrom = dragGhost.anchoredPosition;
        }

        /// <summary>
        /// Tests the visible viewport, not the scrolled content.
        /// </summary>
        bool PointerInsideQueue() =>
            RectTransformUtility.RectangleContainsScreenPoint(planView, dragPointer, dragCamera);
        Vector2 PointerInOverlay()
        {
            RectTransformUtility.ScreenPointToLocalPointInRectangle(dragLayer, dragPointer, ghostCamera,
                out var point);
            return point;
        }
        /// <summary>
        /// Returns the source slot if the point cannot be converted; otherwise it passes offsets
        /// from the content's left and top edge to QueueDragRules.NearestSlot. Only cellSize.x is
        /// passed, which works because Layout makes cells square.
        /// </summary>
        int PointerSlot()
        {
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(planList, dragPointer,
                    dragCamera, out var point)) return dragSource;
            var grid = planList.GetComponent<GridLayoutGroup>();
            // The grid is top-left anchored. Measure from its left and top inner padding.
            return QueueDragRules.NearestSlot(point.x - planList.rect.xMin,
                planList.rect.yMax - point.y, grid.constraintCount, queueTiles.Count,
                grid.cellSize.x, grid.spacing.x, grid.padding.left, grid.padding.top);
        }

        /// <summary>
        /// Auto-scrolls only when the content is at least 1 unit taller than the view. The edge
        /// band is min(20, 25% of the view), and speed grows with depth into it. Example: pointer 5
        /// from the top with a 20 band gives direction 0.75, and with delta 0.02 and overflow 600
        /// the position rises by 0.0075.
        /// </summary>
        void ScrollQueueDuringDrag(float delta)
        {
            float overflow = planList.rect.height - planView.rect.height;
            if (overflow < 1 || !RectTransformUtility.ScreenPointToLocalPointInRectangle(planView,
                    dragPointer, dragCamera, out var point))
                return;
            float edge = Mathf.Min(20, planView.rect.height * 0.25f), direction = 0;
            float upper = planView.rect.yMax - point.y;
            float lower = point.y - planView.rect.yMin;
            if (upper < edge) direction = 1 - Mathf.Clamp01(upper / edge);
            else if (lower < edge) direction = -(1 - Mathf.Clamp01(lower / edge));
            dragScroll.verticalNormalizedPosition = Mathf.Clamp01(
                dragScroll.verticalNormalizedPosition + direction * 300 * delta / overflow);
        }

        /// <summary>
        /// Eases each tile toward the cell it would occupy if the drag ended now. PreviewSlot gives
        /// that cell's index, and the offset is the difference between the two slot positions,
        /// since the tile's rest position is zero within its own slot.
        /// </summary>
        void SlideQueueTiles(float blend)
        {
            for (int i = 0; i < queueTiles.Count; i++)
            {
                int slot = QueueDragRules.PreviewSlot(i, dragSource, dragDestination);
                var tile = queueTiles[i];
                var offset = (Vector2)queueTiles[slot].Slot.localPosition - (Vector2)tile.Slot.localPosition;
                tile.Visual.anchoredPosition = Vector2.Lerp(tile.Visual.anchoredPosition, offset, blend);
            }
        }

        /// <summary>
        /// Runs after Update each frame and drives both the carry and the settle phases.
        /// </summary>
        void LateUpdate()
        {
            if (!DragBusy) return;
            // Escape is a reserved command, not another authored item action.
            if (Input.GetKeyDown(KeyCode.Escape)) { CancelQueueDrag(); return; }
            if (!DragPlanValid() || !dragGhost) { CancelQueueDrag(); return; }
            // Delta is capped at 0.05 s so a hitch cannot jump the animation; the exponential
            // blend is frame-rate independent, about 0.35 at 60 fps.
            float delta = Mathf.Min(Time.unscaledDeltaTime, 0.05f);
            float blend = 1 - Mathf.Exp(-26 * delta);
            if (!dragEnding)
            {
                bool inside = PointerInsideQueue();
                if (inside) ScrollQueueDuringDrag(delta);
                // Outside the plan view the destination reverts to the source, so the other tiles
                // slide back.
                int destination = inside ? PointerSlot() : dragSource;
                if (destination < 0) destination = dragSource;
                if (destination != dragDestination)
                { dragDestination = destination; ghostOrder.text = (destination + 1).ToString(); }
                ghostOpacity.alpha = inside ? 0.97f : 0.6f;
                // The ghost follows the pointer faster (rate 45) than tiles slide (rate 26).
                dragGhost.anchoredPosition = Vector2.Lerp(dragGhost.anchoredPosition,
                    PointerInOverlay() + grabOffset, 1 - Mathf.Exp(-45 * delta));
                dragGhost.localScale = Vector3.Lerp(dragGhost.localScale, Vector3.one * 1.06f, blend);
                SlideQueueTiles(blend);
                return;
            }
            // The settle lasts 0.14 s with smoothstep easing: progress 0.25 gives 0.156 and 0.5
            // gives 0.5.
            float progress = Mathf.Clamp01((Time.unscaledTime - settleAt) / 0.14f);
            float eased = progress * progress * (3 - 2 * progress);
            // The destination is the source slot when the release did not commit, so the ghost
            // returns home.
            var target = queueTiles[dragDestination].Slot;
            var end = (Vector2)dragLayer.InverseTransformPoint(target.TransformPoint(target.rect.center));
            dragGhost.anchoredPosition = Vector2.Lerp(settleFrom, end, eased);
            dragGhost.localScale = Vector3.one * Mathf.Lerp(1.06f, 1f, eased);
            ghostOpacity.alpha = 1 - eased;
            dragged.Opacity.alpha = Mathf.Lerp(0.2f, 1f, eased);
            SlideQueueTiles(blend);
            // Completes only after the animation, using the decision made at release.
            if (progress >= 1) FinishQueueDrag(dragCommit, true);
        }

        /// <summary>
        /// Does nothing without a drag. It commits only when asked and the snapshot is still valid,
        /// and Commit's result decides whether plugin.Edit runs. State is cleared before the
        /// preview objects are removed, and tile offsets, opacity, tooltips and scroll state are
        /// restored.
        /// </summary>
        void FinishQueueDrag(bool commit, bool renderNow)
        {
            if (!DragBusy) return;
            // Captured before dragged is cleared.
            string affected = dragged.Entry.tier;
            bool changed = commit && DragPlanValid() && QueueDragRules.Commit(dragPlan, dragged.Entry, dragDestination);
            dragged = null; dragPlan = null; dragEntries = null; dragEnding = dragCommit = false;
            // Deactivated first because Destroy takes effect at the end of the frame.
            if (dragLayer) { dragLayer.gameObject.SetActive(false); Destroy(dragLayer.gameObject); }
            dragLayer = dragGhost = null; ghostOpacity = null; ghostOrder = null;
            foreach (var tile in queueTiles)
            { if (tile.Visual) tile.Visual.anchoredPosition = Vector2.zero; if (tile.Opacity) tile.Opacity.alpha = 1; }
            foreach (var tip in dragTooltips) if (tip) tip.enabled = true;
            dragTooltips.Clear();
            if (dragScroll) { dragScroll.enabled = scrollWasEnabled; dragScroll.StopMovement(); }
            dragScroll = null;
            if (changed) plugin.Edit(affected);
            // Rebuilds at once so the committed order replaces the preview without waiting for
            // Update.
            if (changed && renderNow && isActiveAndEnabled)
            { redraw = false; Render(); LayoutRebuilder.ForceRebuildLayoutImmediate(planList); }
        }
        /// <summary>
        /// Ends the drag without committing or rendering.
        /// </summary>
        void CancelQueueDrag() => FinishQueueDrag(false, false);
        /// <summary>
        /// Losing focus may swallow the release, so the drag is cancelled.
        /// </summary>
        void OnApplicationFocus(bool focused) { if (!focused) CancelQueueDrag(); }

        /// <summary>
        /// Commits only if the pointer was already released with a commit decision; a drag still
        /// being carried is cancelled.
        /// </summary>
        void FinishReleasedDrag() => FinishQueueDrag(dragEnding && dragCommit, false);
        /// <summary>
        /// Acts only when the disabled tile is the one being carried.
        /// </summary>
        internal void DragTileDisabled(PlanDrag tile) { if (DragBusy && dragged.Drag == tile) FinishReleasedDrag(); }
    }
}
