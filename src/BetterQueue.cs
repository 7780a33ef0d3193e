/*
 * Lets the local player drive a plan of items through the game UI and the Command artifact.
 * Pointer handlers on queue, library and plan tiles route right-clicks and drags into the editor
 * or the selected plan. CommandChoice hooks the Command picker so that it picks the first usable
 * entry offered by the live plan, reserving that entry. It also hooks pickup messages so that
 * collected items are reported to the plan. ItemBrowser, ItemArtwork, ItemDescription and
 * ItemTooltip build the item list, load icons, resolve descriptions and show tooltips for those
 * tiles.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Configuration;
using RoR2;
using RoR2.Artifacts;
using RoR2.UI;
using UObject = UnityEngine.Object;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.EventSystems;
using UnityEngine.Networking;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.UI;
using ColorCatalog = RoR2.ColorCatalog;
using PickupDisplay = On.RoR2.PickupDisplay;
using TextMeshProUGUI = TMPro.TextMeshProUGUI;

namespace BetterQueue
{
    /// <summary>
    /// Right-click handler for a queue tile: passes its entry to the editor's Resize with an amount
    /// of 10 while either Control key is held and 1 otherwise; other buttons are ignored.
    /// </summary>
    internal sealed class QueueClick : MonoBehaviour, IPointerClickHandler
    {
        private BuildEditor editor;
        private PlanEntry entry;
        /// <summary>
        /// Must be called after the component is added; until then editor and entry are null and a
        /// right-click would throw.
        /// </summary>
        internal void Initialize(BuildEditor owner, PlanEntry step) { editor = owner; entry = step; }
        public void OnPointerClick(PointerEventData data)
        {
            if (data.button == PointerEventData.InputButton.Right)
                editor.Resize(entry, Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl) ? 10 : 1);
        }
    }
    /// <summary>
    /// Right-click on a library item removes BuildEditor.Amount() copies of it from the selected
    /// plan, taking them only from the last entry for that item.
    /// </summary>
    internal sealed class LibraryClick : MonoBehaviour, IPointerClickHandler
    {
        private ItemDef item;
        internal void Initialize(ItemDef target) => item = target;
        public void OnPointerClick(PointerEventData data)
        {
            var plugin = BetterQueuePlugin.Instance;
            if (data.button != PointerEventData.InputButton.Right || plugin?.Selected == null) return;
            // Matching is by internal item name, and LastOrDefault picks the latest entry. E.g.
            // entries of 3 and 2 with an amount of 5 drop the second entry to -3, which removes
            // it, while the first keeps 3.
            var match = plugin.Selected.entries.LastOrDefault(e => e.item == item.name);
            if (match == null) return;
            // The amount may exceed the quantity; anything at or below zero deletes the entry
            // rather than leaving a negative count.
            match.quantity -= BuildEditor.Amount();
            if (match.quantity <= 0) plugin.Selected.entries.Remove(match);
            // Edit receives the tier of the entry just changed, so it still runs when that entry
            // has been deleted.
            plugin.Edit(match.tier);
        }
    }
    /// <summary>
    /// Forwards drag events from a plan tile to the editor. Only a left-button drag starts one;
    /// move and end are forwarded for any button, leaving the editor to ignore drags it never
    /// began.
    /// </summary>
    internal sealed class PlanDrag : MonoBehaviour, IInitializePotentialDragHandler, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        private BuildEditor editor;
        internal void Initialize(BuildEditor owner) => editor = owner;
        /// <summary>
        /// Keeps the drag threshold on so a short click on the tile is not treated as a drag.
        /// </summary>
        public void OnInitializePotentialDrag(PointerEventData data) => data.useDragThreshold = true;
        public void OnBeginDrag(PointerEventData data) { if (data.button == PointerEventData.InputButton.Left) editor.BeginQueueDrag(this, data); }
        public void OnDrag(PointerEventData data) => editor.MoveQueueDrag(this, data);
        public void OnEndDrag(PointerEventData data) => editor.EndQueueDrag(this, data);
        /// <summary>
        /// The Unity bool check skips the call when no editor was set or it was destroyed;
        /// otherwise the editor is told that the tile it may be dragging has gone.
        /// </summary>
        private void OnDisable() { if (editor) editor.DragTileDisabled(this); }
    }
    /// <summary>
    /// Automates the Command artifact picker for the first local user and reports that user's
    /// pickups to the live plan.
    /// </summary>
    internal static class CommandChoice
    {
        /// <summary>
        /// Pickers with a pending Submit coroutine; stops a second display of the same picker from
        /// starting another submission.
        /// </summary>
        private static readonly HashSet<PickupPickerController> submitting = new HashSet<PickupPickerController>();
        /// <summary>
        /// Reflection handles into private game members. Any of them may be null, which the host
        /// path and the pickup decoder catch and turn into a fallback.
        /// </summary>
        private static readonly MethodInfo hostChoice = typeof(PickupPickerController).GetMethod("HandlePickupSelected", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly Type pickupMessageType = typeof(GenericPickupController).GetNestedType("PickupMessage", BindingFlags.NonPublic);
        private static readonly FieldInfo pickupMaster = pickupMessageType?.GetField("masterGameObject");
        private static readonly FieldInfo pickupState = pickupMessageType?.GetField("pickupState");
        private static readonly FieldInfo pickupAdded = pickupMessageType?.GetField("addedQuantity");
        /// <summary>
        /// Limits the decode-failure warning to one log.
        /// </summary>
        private static bool pickupWarning;
        internal static void Clear() => submitting.Clear();
        /// <summary>
        /// Replaces the Command picker's display. This applies when auto-select is on, a run is
        /// live, the picker uses the command cube panel and the prompt belongs to the first local
        /// user. Then the first usable plan entry that the cube offers is submitted instead of
        /// showing the panel; in every other case the original display runs.
        /// </summary>
        internal static void Display(On.RoR2.PickupPickerController.orig_OnDisplayBegin original, PickupPickerController picker, NetworkUIPromptController prompt, LocalUser user, CameraRigController camera)
        {
            var plugin = BetterQueuePlugin.Instance;
            var cube = CommandArtifactManager.commandCubePrefab;
            var panel = cube ? cube.GetComponent<PickupPickerController>()?.panelPrefab : null;
            if (plugin && plugin.AutoSelect.Value && Run.instance && panel && picker.panelPrefab == panel &&
                user == LocalUserManager.GetFirstLocalUser())
            {
                var desired = plugin.Live.Next(ItemBrowser.Usable).FirstOrDefault(entry => FindOption(picker, entry.item) >= 0);
                if (desired != null)
                {
                    // Returns without calling original even when a submission is already pending,
                    // so the panel stays hidden while Submit runs.
                    if (submitting.Add(picker)) plugin.StartCoroutine(Submit(plugin, picker, prompt, user, camera, original, desired));
                    return;
                }
            }
            original(picker, prompt, user, camera);
        }
        /// <summary>
        /// Returns the index of the first option that is available, neither temporary nor rental,
        /// and whose pickup maps to the given internal name. Returns -1 when none does or the
        /// picker has no options.
        /// </summary>
        private static int FindOption(PickupPickerController picker, string item)
        {
            if (!picker || picker.options == null) return -1;
            for (int index = 0; index < picker.options.Length; index++)
            {
                var option = picker.options[index];
                if (option.available && !option.pickup.isTempItem && !option.pickup.isRental &&
                    ItemBrowser.PickupName(option.pickup.pickupIndex) == item) return index;
            }
            return -1;
        }
        private static IEnumerator Submit(BetterQueuePlugin plugin, PickupPickerController picker, NetworkUIPromptController prompt, LocalUser user,
            CameraRigController camera, On.RoR2.PickupPickerController.orig_OnDisplayBegin original, PlanEntry desired)
        {
            // Waits one frame before choosing; everything is then checked again because the picker
            // or plugin may have been destroyed in the meantime.
            yield return null;
            RunPlan.Reservation reservation = null;
            try
            {
                if (!picker || !plugin || !plugin.isActiveAndEnabled) yield break;
                // Looks the entry up again by id, since the plan may have changed during the wait;
                // if it is gone or no longer offered, the manual picker is shown.
                var owned = plugin.Live.Next(ItemBrowser.Usable).FirstOrDefault(entry => entry.id == desired.id);
                int index = owned == null ? -1 : FindOption(picker, owned.item);
                if (index < 0) { original(picker, prompt, user, camera); yield break; }
                // A null reservation also falls back to the manual picker. Once reserved, any
                // exception in the choice cancels the reservation before the panel is shown.
                reservation = plugin.Live.Reserve(owned.id);
                if (reservation == null) { original(picker, prompt, user, camera); yield break; }
                try
                {
                    // On the host the picker's private selection method is called directly; a
                    // client instead sends the prompt message with a zero byte followed by the
                    // option index.
                    if (NetworkServer.active)
                    {
                        if (hostChoice == null) throw new MissingMethodException("RoR2 Command choice API changed.");
                        hostChoice.Invoke(picker, new object[] { index });
                    }
                    else
                    {
                        var command = prompt;
                        if (!command) throw new InvalidOperationException("Command cube has no network prompt.");
                        var message = command.BeginMessageToServer();
                        message.Write((byte)0);
                        message.Write(index);
                        command.FinishMessageToServer(message);
                    }
                    plugin.Refresh();
                    yield break;
                }
                catch (Exception error)
                {
                    plugin.Live.Cancel(reservation);
                    UnityEngine.Debug.LogWarning("[BetterQueue] Selection failed; restoring manual picker: " + error.Message);
                    if (picker) original(picker, prompt, user, camera);
                    yield break;
                }
            }
            finally { submitting.Remove(picker); }
        }
        /// <summary>
        /// Decodes a copy of the pickup message before the game handles it, then lets the original
        /// run. If the local user's master collected a non-temporary, non-rental item, each added
        /// unit is reported to the live plan.
        /// </summary>
        internal static void Collected(On.RoR2.GenericPickupController.orig_HandlePickupMessage original, NetworkMessage netMsg)
        {
            GameObject collector = null;
            var state = UniquePickup.none;
            uint added = 0;
            var reader = netMsg.reader;
            // The reader is shared with the original handler, so the remaining bytes are copied
            // and the reader is put back at its starting position; otherwise original would start
            // reading past the message.
            uint position = reader.Position;
            try
            {
                byte[] payload;
                try
                {
                    payload = reader.ReadBytes(reader.Length - (int)position);
                }
                finally
                {
                    reader.SeekZero();
                    // Rewinding is done by seeking to zero and skipping position bytes again.
                    if (position > 0) reader.ReadBytes((int)position);
                }
                var message = (MessageBase)Activator.CreateInstance(pickupMessageType, true);
                message.Deserialize(new NetworkReader(payload));
                collector = pickupMaster.GetValue(message) as GameObject;
                state = (UniquePickup)pickupState.GetValue(message);
                added = (uint)pickupAdded.GetValue(message);
            }
            catch (Exception error) { if (!pickupWarning) { pickupWarning = true; UnityEngine.Debug.LogWarning("[BetterQueue] Pickup receipt could not be decoded; native collection is unchanged: " + error.Message); } }
            original(netMsg);
            var user = LocalUserManager.GetFirstLocalUser()?.cachedMaster;
            if (!user || collector != user.gameObject || state.isTempItem || state.isRental) return;
            var item = ItemBrowser.PickupName(state.pickupIndex);
            // Calls Collect once per added unit and stops at the first false. E.g. with added 3
            // and Collect failing on the second call, one unit is recorded and Refresh runs once.
            for (uint count = 0; count < added; count++)
            {
                if (!(BetterQueuePlugin.Instance?.Live.Collect(item) ?? false)) break;
                BetterQueuePlugin.Instance.Refresh();
            }
        }
    }
    /// <summary>
    /// Sets item icons on UI images, loading addressable sprites once per item name and sharing
    /// that handle between images.
    /// </summary>
    internal static class ItemArtwork
    {
        private static readonly Dictionary<string, AsyncOperationHandle<Sprite>> images = new Dictionary<string, AsyncOperationHandle<Sprite>>();
        /// <summary>
        /// Last item requested for each image; a load that finishes after the image was reassigned
        /// is ignored, so a late icon cannot overwrite a newer one.
        /// </summary>
        private static readonly Dictionary<Image, string> waiting = new Dictionary<Image, string>();
        internal static void Assign(Image target, ItemDef item)
        {
            waiting.Remove(target);
            if (!item) { target.enabled = false; return; }
            if (item.pickupIconSprite) { target.sprite = item.pickupIconSprite; target.enabled = true; return; }
            var reference = item.pickupIconSpriteReference;
            if (reference == null || !reference.RuntimeKeyIsValid()) { target.enabled = false; return; }
            if (!images.TryGetValue(item.name, out var handle))
            {
                handle = Addressables.LoadAssetAsync<Sprite>(reference.RuntimeKey);
                images[item.name] = handle;
            }
            // A finished handle is applied at once; enabled follows whether a sprite resulted, so
            // a failed load leaves the image hidden.
            if (handle.IsDone) { target.sprite = handle.Result; target.enabled = target.sprite; return; }
            target.enabled = false;
            waiting[target] = item.name;
            handle.Completed += loaded => { if (target && waiting.TryGetValue(target, out var wanted) && wanted == item.name) { waiting.Remove(target); target.sprite = loaded.Status == AsyncOperationStatus.Succeeded ? loaded.Result : null; target.enabled = target.sprite; } };
        }
        /// <summary>
        /// Releases every cached handle and forgets pending images; later Assign calls start fresh
        /// loads.
        /// </summary>
        internal static void Release()
        {
            foreach (var handle in images.Values) if (handle.IsValid()) Addressables.Release(handle);
            images.Clear();
            waiting.Clear();
        }
    }
    /// <summary>
    /// Builds the browsable item list from the item catalog and answers name, search, tier, colour
    /// and availability queries by internal item name.
    /// </summary>
    internal static class ItemBrowser
    {
        internal static List<ItemDef> Items { get; private set; } = new List<ItemDef>();
        private static readonly Dictionary<string, ItemDef> byName = new Dictionary<string, ItemDef>();
        private static readonly Regex lineBreaks = new Regex(@"<br\s*/?>", RegexOptions.IgnoreCase);
        private static readonly Regex richTags = new Regex(@"</?[a-zA-Z][^>]*>");
        /// <summary>
        /// Ready means at least one item passed the filter, so Initialize keeps retrying until the
        /// catalog is populated.
        /// </summary>
        internal static bool Ready => Items.Count > 0;
        internal static void Initialize()
        {
            if (Ready || ItemCatalog.itemCount == 0) return;
            foreach (var item in ItemCatalog.allItemDefs)
                if (item)
                {
                    byName[item.name] = item;
                    // byName holds every catalog item, hidden ones included, so Find resolves any
                    // stored name; the browsable list keeps only visible, removable items that
                    // have a tier.
                    if (!item.hidden && item.tier != ItemTier.NoTier && item.canRemove) Items.Add(item);
                }
            // Sorted by numeric tier value, then by localized display name.
            Items = Items.OrderBy(i => (int)i.tier).ThenBy(Name).ToList();
        }
        internal static ItemDef Find(string key) => key != null && byName.TryGetValue(key, out var item) ? item : null;
        internal static string Name(ItemDef item) => item ? Language.GetString(item.nameToken) : "Missing item";
        /// <summary>
        /// Empty or whitespace queries match everything; otherwise the trimmed query is searched
        /// case-insensitively in the display name, the internal name and the description.
        /// </summary>
        internal static bool Matches(ItemDef item, string query)
        {
            query = query?.Trim();
            if (string.IsNullOrEmpty(query)) return true;
            if (!item) return false;
            return Contains(Name(item), query) || Contains(item.name, query) || Contains(ItemDescription.For(item), query);
        }
        private static bool Contains(string text, string query)
        {
            if (string.IsNullOrEmpty(text)) return false;
            // Line breaks become spaces and other rich-text tags are stripped first, so a query
            // cannot match tag text and words on either side of a break stay apart.
            text = richTags.Replace(lineBreaks.Replace(text, " "), "");
            return text.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0;
        }
        internal static string TierOf(string key) => Find(key) is ItemDef item && item ? item.tier.ToString() : "Missing";
        /// <summary>
        /// Turns a stored tier definition name into an ItemTier name by checking the tiers present
        /// in the browsable list. Unknown names lose "TierDef" and then "Def", so "LunarTierDef"
        /// becomes "Lunar", and null becomes "Missing".
        /// </summary>
        internal static string LegacyTier(string key)
        {
            foreach (var tier in Items.Select(i => i.tier).Distinct())
            {
                var def = ItemTierCatalog.GetItemTierDef(tier);
                if (def && def.name == key) return tier.ToString();
            }
            return key?.Replace("TierDef", "").Replace("Def", "") ?? "Missing";
        }
        /// <summary>
        /// Display names for the common tiers; any other key is shown unchanged.
        /// </summary>
        internal static string TierName(string key) => key switch
        {
            "Tier1" => "White",
            "Tier2" => "Green",
            "Tier3" => "Red",
            "VoidTier1" => "Void common",
            "VoidTier2" => "Void uncommon",
            "VoidTier3" => "Void legendary",
            "Cursed" => "Hallowed",
            _ => key
        };
        /// <summary>
        /// Uses the colour of the tier's definition when the string parses as an ItemTier with a
        /// catalog entry, otherwise a fixed grey.
        /// </summary>
        internal static Color Tint(string tier)
        {
            if (Enum.TryParse(tier, out ItemTier value))
            {
                var def = ItemTierCatalog.GetItemTierDef(value);
                if (def) return ColorCatalog.GetColor(def.colorIndex);
            }
            return new Color(.6f, .65f, .7f);
        }
        /// <summary>
        /// Outside a run any known item counts as usable; during a run its pickup must also be
        /// available in that run.
        /// </summary>
        internal static bool Usable(string key)
        {
            var item = Find(key);
            return item && (!Run.instance || Run.instance.IsPickupAvailable(PickupCatalog.FindPickupIndex(item.itemIndex)));
        }
        /// <summary>
        /// Returns the internal name of the item behind a pickup, or null when the pickup is not an
        /// item.
        /// </summary>
        internal static string PickupName(PickupIndex index)
        {
            var item = ItemCatalog.GetItemDef(PickupCatalog.GetPickupDef(index)?.itemIndex ?? ItemIndex.None);
            return item ? item.name : null;
        }
    }
    /// <summary>
    /// Describes an item, preferring an optional external item-stats method found by reflection and
    /// falling back to the game's own localized text.
    /// </summary>
    internal static class ItemDescription
    {
        private static bool resolved, warned;
        private static Func<ItemDef, int, CharacterMaster, bool, bool, string> describe;
        internal static string For(ItemDef item)
        {
            if (!item) return "This item is not currently installed.";
            // The lookup runs at most once; resolved is set first so a failing lookup is not
            // retried.
            if (!resolved)
            {
                resolved = true;
                try
                {
                    var method = Type.GetType("LookingGlass.ItemStatsNameSpace.ItemStats, LookingGlass", false)?.GetMethod(
                        "GetItemDescription", BindingFlags.Public | BindingFlags.Static, null,
                        new[] { typeof(ItemDef), typeof(int), typeof(CharacterMaster), typeof(bool), typeof(bool) }, null);
                    if (method != null && method.ReturnType == typeof(string))
                        describe = (Func<ItemDef, int, CharacterMaster, bool, bool, string>)Delegate.CreateDelegate(typeof(Func<ItemDef, int, CharacterMaster, bool, bool, string>), method);
                }
                catch (Exception error) { Warn(error); }
            }
            if (describe != null)
            {
                try
                {
                    var user = LocalUserManager.GetFirstLocalUser()?.cachedMaster;
                    // Passes the local master's effective count of the item, or 0 when there is no
                    // master or inventory.
                    int count = user && user.inventory ? user.inventory.GetItemCountEffective(item.itemIndex) : 0;
                    var text = describe(item, count, user, true, false);
                    // An empty result or an exception falls through to the localized description.
                    if (!string.IsNullOrEmpty(text)) return text;
                }
                catch (Exception error) { Warn(error); }
            }
            // Uses the pickup token when the description token is invalid.
            return Language.GetString(Language.IsTokenInvalid(item.descriptionToken) ? item.pickupToken : item.descriptionToken);
        }
        /// <summary>
        /// Logs only the first failure, whether from the lookup or from a call.
        /// </summary>
        private static void Warn(Exception error)
        {
            if (warned) return;
            warned = true;
            UnityEngine.Debug.LogWarning("[BetterQueue] Optional LookingGlass tooltip unavailable; using the full item description. " + error.GetType().Name);
        }
    }
    /// <summary>
    /// Adds a game tooltip to a tile showing the item name in its tier's dark colour, the
    /// description, and smaller grey instruction text.
    /// </summary>
    internal sealed class ItemTooltip : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, ISelectHandler
    {
        private ItemDef item;
        private string instructions;
        private TooltipProvider tip;
        internal static void Attach(GameObject target, ItemDef item, string instructions)
        {
            var hover = target.AddComponent<ItemTooltip>();
            hover.item = item;
            hover.instructions = instructions;
            hover.tip = target.AddComponent<TooltipProvider>();
            hover.tip.AllowTooltipOnNavigationSelect = false;
            hover.Refresh();
        }
        private void Refresh()
        {
            // A missing item gets the fixed title "Missing item" in white instead of a token.
            tip.titleToken = item ? item.nameToken : "";
            tip.overrideTitleText = item ? "" : "Missing item";
            var definition = item ? ItemTierCatalog.GetItemTierDef(item.tier) : null;
            tip.titleColor = definition ? ColorCatalog.GetColor(definition.darkColorIndex) : Color.white;
            tip.bodyColor = Color.white;
            // Rebuilt on each enter or select, so the description reflects the current item count.
            tip.overrideBodyText = ItemDescription.For(item) + "\n\n<size=85%><color=#BFC3CA>" + instructions + "</color></size>";
        }
        public void OnPointerEnter(PointerEventData data) { tip.AllowTooltipOnNavigationSelect = false; Refresh(); }
        public void OnPointerExit(PointerEventData data) { tip.AllowTooltipOnNavigationSelect = false; TooltipController.RemoveTooltip(tip); }
        /// <summary>
        /// Gamepad selection may show the tooltip on navigation; selection from other input only
        /// refreshes the text.
        /// </summary>
        public void OnSelect(BaseEventData data)
        {
            var event_system = EventSystem.current as MPEventSystem;
            tip.AllowTooltipOnNavigationSelect = event_system && event_system.currentInputSource == MPEventSystem.InputSource.Gamepad;
            Refresh();
        }
    }
}
