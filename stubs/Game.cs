// Stand-in for the game (catalogs, users, runs, stages, pickups, the Command artifact, its screens)
// and for MonoMod's On.* hooks. Not the game: a plain stand-in, filled from game.json, that lets the plugin run.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using RoR2.UI;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;

namespace HG
{
    public readonly struct ReadOnlyArray<T> : IEnumerable<T>
    {
        readonly T[] items;
        public ReadOnlyArray(T[] items) { this.items = items; }
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)items).GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace RoR2
{
    public enum ItemIndex { None = -1 }
    public enum BodyIndex { None = -1 }
    public enum ItemTier { Tier1, Tier2, Tier3, Lunar, Boss, NoTier, VoidTier1, VoidTier2, VoidTier3, VoidBoss, Cursed }

    public class ItemDef : ScriptableObject
    {
        public ItemIndex itemIndex = ItemIndex.None;
        public ItemTier tier;
        public string nameToken, pickupToken, descriptionToken;
        public Sprite pickupIconSprite;
        public AssetReferenceT<Sprite> pickupIconSpriteReference;
        public bool hidden, canRemove = true;
    }

    public class ItemTierDef : ScriptableObject { public ItemTier tier; public ColorCatalog.ColorIndex colorIndex, darkColorIndex; }

    public static class ItemCatalog
    {
        internal static ItemDef[] defs = new ItemDef[0];
        public static int itemCount => defs.Length;
        public static HG.ReadOnlyArray<ItemDef> allItemDefs => new HG.ReadOnlyArray<ItemDef>(defs);
        public static ItemDef GetItemDef(ItemIndex index) => index >= 0 && (int)index < defs.Length ? defs[(int)index] : null;
        public static ItemIndex FindItemIndex(string name) => defs.FirstOrDefault(d => d.name == name)?.itemIndex ?? ItemIndex.None;
    }

    public static class ItemTierCatalog
    {
        internal static readonly Dictionary<ItemTier, ItemTierDef> defs = new Dictionary<ItemTier, ItemTierDef>();
        public static ItemTierDef GetItemTierDef(ItemTier tier) => defs.TryGetValue(tier, out var def) ? def : null;
    }

    public static class ColorCatalog
    {
        public enum ColorIndex { None, Tier1Item, Tier2Item, Tier3Item, LunarItem, VoidItem, CursedItem, Tier1ItemDark, Tier2ItemDark, Tier3ItemDark, LunarItemDark, VoidItemDark, CursedItemDark }
        internal static readonly Dictionary<ColorIndex, Color32> colors = new Dictionary<ColorIndex, Color32>();
        public static Color32 GetColor(ColorIndex index) => colors.TryGetValue(index, out var color) ? color : new Color32(255, 255, 255, 255);
    }

    public struct PickupIndex
    {
        public int value;
        public PickupIndex(int value) { this.value = value; }
        public static readonly PickupIndex none = new PickupIndex(-1);
    }

    public class PickupDef { public ItemIndex itemIndex = ItemIndex.None; }

    public static class PickupCatalog
    {
        public static PickupIndex FindPickupIndex(ItemIndex itemIndex) => itemIndex >= 0 ? new PickupIndex((int)itemIndex) : PickupIndex.none;
        public static PickupDef GetPickupDef(PickupIndex index) =>
            ItemCatalog.GetItemDef((ItemIndex)index.value) ? new PickupDef { itemIndex = (ItemIndex)index.value } : null;
    }

    public struct UniquePickup
    {
        public PickupIndex pickupIndex;
        public bool isTempItem, isRental;
        public UniquePickup(PickupIndex pickupIndex) { this.pickupIndex = pickupIndex; isTempItem = isRental = false; }
        public static readonly UniquePickup none = new UniquePickup(PickupIndex.none);
    }

    public static class Language
    {
        internal static readonly Dictionary<string, string> strings = new Dictionary<string, string>();
        public static string GetString(string token) => token != null && strings.TryGetValue(token, out var text) ? text : token;
        public static bool IsTokenInvalid(string token) => string.IsNullOrEmpty(token) || !strings.ContainsKey(token);
    }

    public class UserProfile { public string fileName; }

    public class LocalUser
    {
        public UserProfile userProfile;
        public NetworkUser currentNetworkUser;
        public CharacterMaster cachedMaster;
        public CharacterBody cachedBody;
    }

    public static class LocalUserManager
    {
        internal static readonly List<LocalUser> users = new List<LocalUser>();
        public static LocalUser GetFirstLocalUser() => users.FirstOrDefault();
    }

    public class NetworkUser : MonoBehaviour { public BodyIndex bodyIndexPreference = BodyIndex.None; }

    public class Inventory : MonoBehaviour
    {
        readonly Dictionary<ItemIndex, int> counts = new Dictionary<ItemIndex, int>();
        public event Action onInventoryChanged;
        public int GetItemCountEffective(ItemIndex itemIndex) => counts.TryGetValue(itemIndex, out var count) ? count : 0;
        public void GiveItem(ItemIndex itemIndex, int count = 1) { counts[itemIndex] = GetItemCountEffective(itemIndex) + count; onInventoryChanged?.Invoke(); }
        internal IEnumerable<KeyValuePair<ItemIndex, int>> Items => counts;
    }

    public class CharacterMaster : MonoBehaviour { public Inventory inventory; }
    public class CharacterBody : MonoBehaviour { public CharacterMaster master; public BodyIndex bodyIndex = BodyIndex.None; }
    public class CameraRigController : MonoBehaviour { }

    public static class BodyCatalog
    {
        internal static GameObject[] prefabs = new GameObject[0];
        public static GameObject GetBodyPrefab(BodyIndex index) => index >= 0 && (int)index < prefabs.Length ? prefabs[(int)index] : null;
    }

    public class Run : MonoBehaviour
    {
        public static Run instance { get; private set; }
        public static event Action<Run> onRunStartGlobal, onRunDestroyGlobal;
        internal readonly HashSet<int> available = new HashSet<int>();
        public bool IsPickupAvailable(PickupIndex pickupIndex) => available.Contains(pickupIndex.value);
        void Awake() => instance = this;
        internal void Begin() => onRunStartGlobal?.Invoke(this);
        void OnDestroy() { if (instance == this) instance = null; onRunDestroyGlobal?.Invoke(this); }
    }

    public class Stage : MonoBehaviour
    {
        public static event Action<Stage> onStageStartGlobal;
        /// <summary>
        /// As with Run, the global stage event fires only when the internal Begin is called, not
        /// from Start as in the game.
        /// </summary>
        internal void Begin() => onStageStartGlobal?.Invoke(this);
    }

    public class NetworkUIPromptController : MonoBehaviour
    {
        internal Action<NetworkReader> messageFromClientHandler;
        public NetworkWriter BeginMessageToServer() => new NetworkWriter();
        /// <summary>Stand-in: the message reaches the server end of this prompt, which hands it to its handler.</summary>
        public void FinishMessageToServer(NetworkWriter writer) => messageFromClientHandler?.Invoke(new NetworkReader(writer.ToArray()));
    }

    public class PickupPickerController : MonoBehaviour
    {
        public struct Option { public UniquePickup pickup; public bool available; }
        public GameObject panelPrefab;
        public Option[] options = new Option[0];
        GameObject panel; LocalUser presenter;

        void Awake()
        {
            var prompt = GetComponent<NetworkUIPromptController>();
            if (prompt) prompt.messageFromClientHandler = reader => { if (reader.ReadByte() == 0) HandlePickupSelected(reader.ReadInt32()); };
        }

        /// <summary>Stand-in: the local user opens this picker.</summary>
        public void Display(LocalUser user)
        {
            presenter = user;
            OnDisplayBegin(GetComponent<NetworkUIPromptController>(), user, null);
        }

        void OnDisplayBegin(NetworkUIPromptController networkUIPromptController, LocalUser localUser, CameraRigController cameraRigController) =>
            On.RoR2.PickupPickerController.Chain(Show)(this, networkUIPromptController, localUser, cameraRigController);

        static void Show(PickupPickerController self, NetworkUIPromptController prompt, LocalUser user, CameraRigController camera)
        {
            var hud = HUD.readOnlyInstanceList.FirstOrDefault();
            if (!hud || self.panel) return;
            self.panel = Instantiate(self.panelPrefab, hud.transform, false);
            var grid = self.panel.transform.Find("Options");
            for (int i = 0; i < self.options.Length; i++)
            {
                int index = i; var option = self.options[i];
                var item = ItemCatalog.GetItemDef((ItemIndex)option.pickup.pickupIndex.value);
                var button = StandIn.Game.Button(grid, item ? Language.GetString(item.nameToken) : "?", () => self.Choose(index));
                button.interactable = option.available;
            }
        }

        void Choose(int index)
        {
            if (NetworkServer.active) { HandlePickupSelected(index); return; }
            var prompt = GetComponent<NetworkUIPromptController>();
            var writer = prompt.BeginMessageToServer(); writer.Write((byte)0); writer.Write(index); prompt.FinishMessageToServer(writer);
        }

        void HandlePickupSelected(int choiceIndex)
        {
            if (choiceIndex < 0 || choiceIndex >= options.Length || !options[choiceIndex].available) return;
            var master = presenter?.cachedMaster;
            if (master) StandIn.Game.Grant(master, options[choiceIndex].pickup, 1);
            if (panel) Destroy(panel);
            Destroy(gameObject);
        }
    }

    public class GenericPickupController : MonoBehaviour
    {
        private class PickupMessage : MessageBase
        {
            public GameObject masterGameObject;
            public UniquePickup pickupState;
            public uint addedQuantity;
            public override void Serialize(NetworkWriter writer)
            {
                writer.Write(masterGameObject); writer.Write(pickupState.pickupIndex.value);
                writer.Write(pickupState.isTempItem); writer.Write(pickupState.isRental); writer.Write(addedQuantity);
            }
            public override void Deserialize(NetworkReader reader)
            {
                masterGameObject = reader.ReadGameObject();
                pickupState = new UniquePickup(new PickupIndex(reader.ReadInt32())) { isTempItem = reader.ReadBoolean(), isRental = reader.ReadBoolean() };
                addedQuantity = reader.ReadUInt32();
            }
        }

        /// <summary>Stand-in: the server tells the client who picked up what; the client reads it after the message header.</summary>
        internal static void SendPickupMessage(CharacterMaster master, UniquePickup pickup, uint quantity)
        {
            var writer = new NetworkWriter(); writer.Write(0x00100004u);
            new PickupMessage { masterGameObject = master.gameObject, pickupState = pickup, addedQuantity = quantity }.Serialize(writer);
            var reader = new NetworkReader(writer.ToArray()); reader.ReadBytes(4);
            HandlePickupMessage(new NetworkMessage { reader = reader });
        }

        public static void HandlePickupMessage(NetworkMessage netMsg) => On.RoR2.GenericPickupController.Chain(Receive)(netMsg);

        /// <summary>
        /// This stub only writes a console line naming the master and the item, where the game
        /// shows a pickup notification to the player.
        /// </summary>
        static void Receive(NetworkMessage netMsg)
        {
            var message = new PickupMessage(); message.Deserialize(netMsg.reader);
            var item = ItemCatalog.GetItemDef((ItemIndex)message.pickupState.pickupIndex.value);
            Console.WriteLine($"[Game] {(message.masterGameObject ? message.masterGameObject.name : "?")} picked up " +
                $"{(item ? Language.GetString(item.nameToken) : "?")} x{message.addedQuantity}");
        }
    }
}

namespace RoR2.Artifacts { public static class CommandArtifactManager { public static GameObject commandCubePrefab; } }

namespace RoR2.UI.SkinControllers { public class ButtonSkinController : MonoBehaviour { public bool useRecommendedButtonWidth = true, useRecommendedLabel = true; } }

namespace RoR2.UI
{
    using TMPro;
    using UnityEngine.EventSystems;
    using UnityEngine.UI;

    public class MPButton : Button { }

    public class MPEventSystem : EventSystem
    {
        public enum InputSource { MouseAndKeyboard, Gamepad }
        public InputSource currentInputSource;
    }

    public class TooltipProvider : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        public string titleToken = "", overrideTitleText = "", overrideBodyText = "";
        public Color titleColor = Color.white, bodyColor = Color.white;
        public bool AllowTooltipOnNavigationSelect { get; set; } = true;
        public string titleText => string.IsNullOrEmpty(overrideTitleText) ? Language.GetString(titleToken) : overrideTitleText;
        public string bodyText => overrideBodyText;
        public void OnPointerEnter(PointerEventData eventData) => TooltipController.shownProvider = this;
        public void OnPointerExit(PointerEventData eventData) => TooltipController.RemoveTooltip(this);
        void OnDisable() => TooltipController.RemoveTooltip(this);
    }

    public class TooltipController : MonoBehaviour
    {
        /// <summary>Stand-in: the provider whose tooltip is open.</summary>
        public static TooltipProvider shownProvider { get; internal set; }
        public static void RemoveTooltip(TooltipProvider provider) { if (shownProvider == provider) shownProvider = null; }
    }

    public class LanguageTextMeshController : MonoBehaviour
    {
        public string token;
        void Start() { var text = GetComponent<TextMeshProUGUI>(); if (text) text.text = Language.GetString(token); }
    }

    public class ViewableTag : MonoBehaviour { }

    public class CharacterSelectController : MonoBehaviour { public GameObject loadoutHeaderButton; }

    public class HGHeaderNavigationController : MonoBehaviour
    {
        public struct Header
        {
            public string headerName;
            public MPButton headerButton;
            public TextMeshProUGUI tmpHeaderText;
            public GameObject headerRoot;
            public bool AreConsolePlatformsSupported, isPrimaryPlayerOnly;
        }
        public List<Header> headers = new List<Header>();
        public GameObject headerHighlightObject;
        int current;
        public void ChooseHeader(string headerName)
        {
            int index = headers.FindIndex(h => h.headerName == headerName);
            if (index >= 0) { current = index; RebuildHeaders(); }
        }
        private void RebuildHeaders()
        {
            for (int i = 0; i < headers.Count; i++) if (headers[i].headerRoot) headers[i].headerRoot.SetActive(i == current);
            if (headerHighlightObject && current < headers.Count && headers[current].headerButton)
                headerHighlightObject.transform.SetParent(headers[current].headerButton.transform, false);
        }
    }

    public class ItemInventoryDisplay : MonoBehaviour
    {
        private Inventory inventory;
        public void SetSubject(Inventory newInventory)
        {
            if (inventory) inventory.onInventoryChanged -= OnInventoryChanged;
            inventory = newInventory;
            if (inventory) { inventory.onInventoryChanged += OnInventoryChanged; OnInventoryChanged(); }
        }
        private void OnInventoryChanged() => On.RoR2.UI.ItemInventoryDisplay.Chain(Refresh)(this);
        /// <summary>
        /// Where the game lays out an icon for each held item, this stub writes one text line of
        /// internal item names with their counts, such as "Items: Syringe x2".
        /// </summary>
        static void Refresh(ItemInventoryDisplay self)
        {
            var text = self.GetComponent<TextMeshProUGUI>();
            text.text = "Items: " + string.Join(", ", self.inventory.Items.Select(p => ItemCatalog.GetItemDef(p.Key).name + " x" + p.Value));
        }
        void OnDestroy() => SetSubject(null);
    }

    public class HUD : MonoBehaviour
    {
        static readonly List<HUD> instances = new List<HUD>();
        public static readonly ReadOnlyCollection<HUD> readOnlyInstanceList = instances.AsReadOnly();
        public GameObject scoreboardPanel;
        bool tabHeld;
        void OnEnable() => instances.Add(this);
        void OnDisable() => instances.Remove(this);
        void Update()
        {
            bool held = Input.GetKey(KeyCode.Tab);
            if (held != tabHeld) { tabHeld = held; scoreboardPanel.SetActive(held); }
        }
    }
}

namespace StandIn
{
    /// <summary>Stand-in for MonoMod's hook chains: the game's method runs inside every hook added to it, the last added outermost.</summary>
    static class Hooks
    {
        internal static TOrig Chain<THook, TOrig>(List<THook> hooks, TOrig body, Func<THook, TOrig, TOrig> wrap)
        {
            foreach (var hook in hooks.ToArray()) body = wrap(hook, body);
            return body;
        }
    }
}

namespace On.RoR2
{
    public static class PickupPickerController
    {
        public delegate void orig_OnDisplayBegin(global::RoR2.PickupPickerController self, global::RoR2.NetworkUIPromptController networkUIPromptController,
            global::RoR2.LocalUser localUser, global::RoR2.CameraRigController cameraRigController);
        public delegate void hook_OnDisplayBegin(orig_OnDisplayBegin orig, global::RoR2.PickupPickerController self,
            global::RoR2.NetworkUIPromptController networkUIPromptController, global::RoR2.LocalUser localUser, global::RoR2.CameraRigController cameraRigController);
        static readonly List<hook_OnDisplayBegin> hooks = new List<hook_OnDisplayBegin>();
        public static event hook_OnDisplayBegin OnDisplayBegin { add => hooks.Add(value); remove => hooks.Remove(value); }
        internal static orig_OnDisplayBegin Chain(orig_OnDisplayBegin body) =>
            global::StandIn.Hooks.Chain(hooks, body, (hook, inner) => (self, prompt, user, camera) => hook(inner, self, prompt, user, camera));
    }

    public static class GenericPickupController
    {
        public delegate void orig_HandlePickupMessage(global::UnityEngine.Networking.NetworkMessage netMsg);
        public delegate void hook_HandlePickupMessage(orig_HandlePickupMessage orig, global::UnityEngine.Networking.NetworkMessage netMsg);
        static readonly List<hook_HandlePickupMessage> hooks = new List<hook_HandlePickupMessage>();
        public static event hook_HandlePickupMessage HandlePickupMessage { add => hooks.Add(value); remove => hooks.Remove(value); }
        internal static orig_HandlePickupMessage Chain(orig_HandlePickupMessage body) =>
            global::StandIn.Hooks.Chain(hooks, body, (hook, inner) => message => hook(inner, message));
    }
}

namespace On.RoR2.UI
{
    public static class ItemInventoryDisplay
    {
        public delegate void orig_OnInventoryChanged(global::RoR2.UI.ItemInventoryDisplay self);
        public delegate void hook_OnInventoryChanged(orig_OnInventoryChanged orig, global::RoR2.UI.ItemInventoryDisplay self);
        static readonly List<hook_OnInventoryChanged> hooks = new List<hook_OnInventoryChanged>();
        public static event hook_OnInventoryChanged OnInventoryChanged { add => hooks.Add(value); remove => hooks.Remove(value); }
        internal static orig_OnInventoryChanged Chain(orig_OnInventoryChanged body) =>
            global::StandIn.Hooks.Chain(hooks, body, (hook, inner) => self => hook(inner, self));
    }
}
