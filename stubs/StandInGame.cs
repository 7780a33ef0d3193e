// Stand-in for the running game: boots the catalogs from game.json, the local user, the character select
// screen, runs with their HUD and scoreboard, command cubes and pickups. Not the game: a plain stand-in
// that the example host and the tests drive.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using RoR2;
using RoR2.Artifacts;
using RoR2.UI;
using RoR2.UI.SkinControllers;
using TMPro;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.Networking;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace StandIn
{
    public static class Game
    {
        sealed class Data
        {
            public Dictionary<string, string> colors = new Dictionary<string, string>(), strings = new Dictionary<string, string>();
            public List<Tier> tiers = new List<Tier>();
            public List<Item> items = new List<Item>();
            public List<Body> bodies = new List<Body>();
            public List<string> addressables = new List<string>();
        }
        sealed class Tier { public ItemTier tier; public string name; public ColorCatalog.ColorIndex color, dark; }
        sealed class Item { public string name, title, description, pickup, sprite, address; public ItemTier tier; public bool hidden, removable = true, offered = true; }
        sealed class Body { public string name, title; }

        public static LocalUser User { get; private set; }
        public static CharacterMaster Ally { get; private set; }
        public static GameObject Lobby { get; private set; }
        public static GameObject Hud { get; private set; }
        static GameObject prefabs, stage, body, strip;
        static readonly HashSet<string> unoffered = new HashSet<string>();
        static Sprite buttonSprite; static Material buttonMaterial;
        static int stageCount;

        /// <summary>Boots the game in a game folder: catalogs, the local user with a profile, character select, then BepInEx's plugins.</summary>
        public static void Boot(string gameRoot, string profile = "Player", string dataFile = null)
        {
            Chainloader.Initialize(gameRoot);
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create);
            // The catalogs, language strings and tier colours come from a JSON data file here, and
            // only while the item catalog is still empty, so a second Boot after Shutdown keeps
            // the first load; the game instead builds its catalogs from its own content at
            // startup.
            if (ItemCatalog.itemCount == 0) Load(dataFile ?? Path.Combine(AppContext.BaseDirectory, "game.json"));
            prefabs = new GameObject("Prefabs"); prefabs.SetActive(false);
            buttonSprite = new Sprite { name = "texUIButtonBox" }; buttonMaterial = new Material { name = "matUIDefault" };
            BuildBodies(); BuildCommandCube();
            EventSystem.current = new GameObject("MPEventSystem").AddComponent<MPEventSystem>();
            User = new LocalUser { userProfile = new UserProfile { fileName = profile }, currentNetworkUser = new GameObject("NetworkUser").AddComponent<NetworkUser>() };
            User.currentNetworkUser.bodyIndexPreference = 0;
            LocalUserManager.users.Add(User);
            BuildLobby();
            Chainloader.Start();
        }

        /// <summary>Destroys every object of the session (the plugins' OnDisable/OnDestroy run), ready for another Boot.</summary>
        public static void Shutdown()
        {
            foreach (var root in Loop.Components.Where(c => c).Select(c => c.gameObject).Where(g => g.transform.parent == null).Distinct().ToArray())
                Object.Destroy(root);
            LocalUserManager.users.Clear(); Input.held.Clear(); Input.down.Clear();
            NetworkServer.active = true; TooltipController.shownProvider = null; stageCount = 0;
        }

        static void Load(string file)
        {
            var data = Newtonsoft.Json.JsonConvert.DeserializeObject<Data>(File.ReadAllText(file));
            foreach (var pair in data.colors)
            {
                var hex = Convert.ToUInt32(pair.Value, 16);
                ColorCatalog.colors[(ColorCatalog.ColorIndex)Enum.Parse(typeof(ColorCatalog.ColorIndex), pair.Key)] =
                    new Color32((byte)(hex >> 16), (byte)(hex >> 8), (byte)hex, 255);
            }
            foreach (var pair in data.strings) Language.strings[pair.Key] = pair.Value;
            foreach (var tier in data.tiers)
                ItemTierCatalog.defs[tier.tier] = new ItemTierDef { name = tier.name, tier = tier.tier, colorIndex = tier.color, darkColorIndex = tier.dark };
            foreach (var key in data.addressables) Addressables.Catalog[key] = new Sprite { name = Path.GetFileNameWithoutExtension(key) };
            ItemCatalog.defs = data.items.Select((item, index) =>
            {
                string token = "ITEM_" + item.name.ToUpperInvariant();
                Language.strings[token + "_NAME"] = item.title;
                Language.strings[token + "_PICKUP"] = item.pickup;
                if (item.description != null) Language.strings[token + "_DESC"] = item.description;
                if (!item.offered) unoffered.Add(item.name);
                return new ItemDef
                {
                    name = item.name, itemIndex = (ItemIndex)index, tier = item.tier, hidden = item.hidden, canRemove = item.removable,
                    nameToken = token + "_NAME", pickupToken = token + "_PICKUP", descriptionToken = token + "_DESC",
                    pickupIconSprite = item.sprite != null ? new Sprite { name = item.sprite } : null,
                    pickupIconSpriteReference = item.address != null ? new AssetReferenceT<Sprite>(item.address) : null
                };
            }).ToArray();
            BodyCatalog.prefabs = data.bodies.Select(b => { Language.strings[b.name.ToUpperInvariant()] = b.title; return new GameObject(b.name); }).ToArray();
        }

        static void BuildBodies()
        {
            for (int i = 0; i < BodyCatalog.prefabs.Length; i++)
            {
                var prefab = BodyCatalog.prefabs[i];
                if (!prefab) prefab = BodyCatalog.prefabs[i] = new GameObject(prefab.name);
                if (!prefab.GetComponent<CharacterBody>()) prefab.AddComponent<CharacterBody>().bodyIndex = (BodyIndex)i;
                prefab.transform.SetParent(prefabs.transform, false);
            }
        }

        public static string SurvivorName(BodyIndex index) { var prefab = BodyCatalog.GetBodyPrefab(index); return prefab ? Language.GetString(prefab.name.ToUpperInvariant()) : "?"; }

        /// <summary>Finds a body by its prefab name or shown name ("Huntress" or "HuntressBody").</summary>
        public static BodyIndex FindBody(string name)
        {
            for (int i = 0; i < BodyCatalog.prefabs.Length; i++)
                if (string.Equals(BodyCatalog.prefabs[i].name, name, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(SurvivorName((BodyIndex)i), name, StringComparison.OrdinalIgnoreCase)) return (BodyIndex)i;
            return BodyIndex.None;
        }

        internal static RectTransform Rect(Transform parent, string name, float xMin, float yMin, float xMax, float yMax)
        {
            var rect = (RectTransform)new GameObject(name).transform;
            rect.SetParent(parent, false);
            rect.anchorMin = new Vector2(xMin, yMin); rect.anchorMax = new Vector2(xMax, yMax); rect.sizeDelta = Vector2.zero;
            return rect;
        }

        static TextMeshProUGUI Label(Transform parent, string name, string text)
        {
            var label = Rect(parent, name, 0, 0, 1, 1).gameObject.AddComponent<TextMeshProUGUI>();
            label.text = text; label.raycastTarget = false;
            return label;
        }

        public static MPButton Button(Transform parent, string label, UnityAction action)
        {
            var rect = Rect(parent, label, 0, 0, 1, 1);
            var image = rect.gameObject.AddComponent<Image>();
            image.sprite = buttonSprite; image.material = buttonMaterial; image.type = Image.Type.Sliced;
            var button = rect.gameObject.AddComponent<MPButton>(); button.targetGraphic = image;
            button.onClick.AddListener(action);
            Label(rect, "Label", label);
            return button;
        }

        static GameObject Screen(string name)
        {
            var root = new GameObject(name); var rect = (RectTransform)root.transform;
            rect.sizeDelta = new Vector2(1920, 1080); rect.anchoredPosition = new Vector2(960, 540);
            root.AddComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
            return root;
        }

        static void BuildLobby()
        {
            Lobby = Screen("CharacterSelectUI");
            var select = Lobby.AddComponent<CharacterSelectController>();
            Label(Rect(Lobby.transform, "Survivor", 0.02f, 0.88f, 0.45f, 0.96f), "Name", "").gameObject.AddComponent<LanguageTextMeshController>();
            var right = Rect(Lobby.transform, "RightPanel", 0.5f, 0.05f, 0.98f, 0.95f);
            var navigation = right.gameObject.AddComponent<HGHeaderNavigationController>();
            var bar = Rect(right, "Headers", 0, 0.93f, 1, 1);
            var panels = Rect(right, "Panels", 0, 0, 1, 0.92f);
            navigation.headerHighlightObject = Rect(bar, "HeaderHighlight", 0, 0, 1, 0.08f).gameObject;
            navigation.headerHighlightObject.AddComponent<Image>().raycastTarget = false;
            var names = new[] { "Overview", "Loadout" };
            for (int i = 0; i < names.Length; i++)
            {
                string name = names[i];
                var button = Button(bar, name, () => navigation.ChooseHeader(name));
                var rect = (RectTransform)button.transform; rect.anchorMin = new Vector2(i / 2f, 0); rect.anchorMax = new Vector2((i + 1) / 2f, 1);
                var label = button.GetComponentInChildren<TextMeshProUGUI>();
                label.gameObject.AddComponent<LanguageTextMeshController>().token = "LOBBY_" + name.ToUpperInvariant();
                button.gameObject.AddComponent<ButtonSkinController>();
                button.gameObject.AddComponent<ViewableTag>();
                var root = Rect(panels, name + "Panel", 0, 0, 1, 1);
                Label(root, "Text", name == "Loadout" ? "Primary, secondary, utility and special skills" : "The chosen survivor's story");
                navigation.headers.Add(new HGHeaderNavigationController.Header { headerName = name, headerButton = button, tmpHeaderText = label, headerRoot = root.gameObject });
                if (name == "Loadout") select.loadoutHeaderButton = button.gameObject;
            }
            navigation.ChooseHeader("Overview");
            ChooseSurvivor(SurvivorName(User.currentNetworkUser.bodyIndexPreference));
        }

        /// <summary>The lobby's survivor choice (the network user's body preference).</summary>
        public static bool ChooseSurvivor(string name)
        {
            var index = FindBody(name);
            if (index == BodyIndex.None) return false;
            User.currentNetworkUser.bodyIndexPreference = index;
            if (Lobby) Lobby.transform.Find("Survivor/Name").GetComponent<LanguageTextMeshController>().token = BodyCatalog.GetBodyPrefab(index).name.ToUpperInvariant();
            if (Lobby) Lobby.transform.Find("Survivor/Name").GetComponent<TextMeshProUGUI>().text = SurvivorName(index);
            return true;
        }

        static void BuildCommandCube()
        {
            var menu = Rect(prefabs.transform, "CommandPickerPanel", 0.3f, 0.3f, 0.7f, 0.7f);
            menu.gameObject.AddComponent<Image>().color = new Color(0.1f, 0.1f, 0.12f, 0.95f);
            Label(Rect(menu, "Title", 0.05f, 0.85f, 0.95f, 0.97f), "Text", "Command: choose an item");
            var grid = Rect(menu, "Options", 0.05f, 0.05f, 0.95f, 0.8f).gameObject.AddComponent<GridLayoutGroup>();
            grid.constraint = GridLayoutGroup.Constraint.FixedColumnCount; grid.constraintCount = 3;
            grid.cellSize = new Vector2(220, 50); grid.spacing = new Vector2(8, 8);
            var cube = new GameObject("CommandCube"); cube.transform.SetParent(prefabs.transform, false);
            cube.AddComponent<NetworkUIPromptController>();
            cube.AddComponent<PickupPickerController>().panelPrefab = menu.gameObject;
            CommandArtifactManager.commandCubePrefab = cube;
        }

        static CharacterMaster Master(string name)
        {
            var master = new GameObject(name).AddComponent<CharacterMaster>();
            master.inventory = master.gameObject.AddComponent<Inventory>();
            return master;
        }

        static void BuildHud(CharacterMaster master, BodyIndex bodyIndex)
        {
            Hud = Screen("HUDSimple");
            var hud = Hud.AddComponent<HUD>();
            var display = Rect(Hud.transform, "InventoryDisplay", 0.25f, 0.92f, 0.75f, 0.99f);
            display.gameObject.AddComponent<TextMeshProUGUI>().raycastTarget = false;
            display.gameObject.AddComponent<ItemInventoryDisplay>().SetSubject(master.inventory);
            var board = Rect(Hud.transform, "ScoreboardPanel", 0.03f, 0.05f, 0.97f, 0.9f);
            board.gameObject.AddComponent<Image>().color = new Color(0, 0, 0, 0.6f);
            var list = Rect(board, "PlayerList", 0.01f, 0.05f, 0.4f, 0.95f);
            Label(Rect(list, "Player", 0, 0.9f, 1, 1), "Text", User.userProfile.fileName + " - " + SurvivorName(bodyIndex));
            Label(Rect(list, "Ally", 0, 0.7f, 1, 0.8f), "Text", "Ally");
            hud.scoreboardPanel = board.gameObject; board.gameObject.SetActive(false);
        }

        /// <summary>Starts a run as the lobby's survivor, or as another one (as Metamorphosis does).</summary>
        public static void StartRun(string survivor = null)
        {
            if (Run.instance) return;
            var bodyIndex = survivor != null ? FindBody(survivor) : User.currentNetworkUser.bodyIndexPreference;
            if (Lobby) Object.Destroy(Lobby);
            var run = new GameObject("Run").AddComponent<Run>();
            foreach (var item in ItemCatalog.defs) if (!unoffered.Contains(item.name)) run.available.Add((int)item.itemIndex);
            User.cachedMaster = Master(User.userProfile.fileName); Ally = Master("Ally");
            BuildHud(User.cachedMaster, bodyIndex);
            run.Begin();
            NextStage(bodyIndex);
        }

        /// <summary>A new stage: the body respawns and the scoreboard's item strip is built anew.</summary>
        public static void NextStage() { if (Run.instance && body) NextStage(body.GetComponent<CharacterBody>().bodyIndex); }
        static void NextStage(BodyIndex bodyIndex)
        {
            if (stage) Object.Destroy(stage);
            if (body) Object.Destroy(body);
            if (strip) Object.Destroy(strip);
            stage = new GameObject("Stage " + ++stageCount); var current = stage.AddComponent<Stage>();
            // The body is a local copy of the catalog prefab, made with no position and no network
            // spawn, unlike the game, where a master spawns its body on the server.
            var character = Object.Instantiate(BodyCatalog.GetBodyPrefab(bodyIndex).GetComponent<CharacterBody>(), null, false);
            character.master = User.cachedMaster; body = character.gameObject; User.cachedBody = character;
            var list = Hud.GetComponent<HUD>().scoreboardPanel.transform.Find("PlayerList");
            var items = Rect(list, "PlayerItems", 0, 0.8f, 1, 0.9f);
            items.gameObject.AddComponent<TextMeshProUGUI>().raycastTarget = false;
            items.gameObject.AddComponent<ItemInventoryDisplay>().SetSubject(User.cachedMaster.inventory);
            strip = items.gameObject;
            current.Begin();
        }

        public static void EndRun()
        {
            if (!Run.instance) return;
            Object.Destroy(Run.instance.gameObject);
            foreach (var go in new[] { Hud, stage, body, strip, User.cachedMaster ? User.cachedMaster.gameObject : null, Ally ? Ally.gameObject : null })
                if (go) Object.Destroy(go);
            foreach (var cube in Loop.Components.OfType<PickupPickerController>().Where(p => p && p.gameObject.activeInHierarchy).ToArray()) Object.Destroy(cube.gameObject);
            User.cachedBody = null; User.cachedMaster = null; Ally = null;
            BuildLobby();
        }

        /// <summary>Plays the rest of the session as a client of another host.</summary>
        public static void JoinAsClient() => NetworkServer.active = false;

        /// <summary>Opens a command cube of a tier (its options: that tier's items) for a local user.</summary>
        public static PickupPickerController OpenCommandCube(ItemTier tier, LocalUser user = null)
        {
            if (!Run.instance) return null;
            var picker = Object.Instantiate(CommandArtifactManager.commandCubePrefab.GetComponent<PickupPickerController>(), null, false);
            picker.options = ItemCatalog.defs.Where(d => d.tier == tier && !d.hidden).Select(d =>
            {
                var index = PickupCatalog.FindPickupIndex(d.itemIndex);
                return new PickupPickerController.Option { pickup = new UniquePickup(index), available = Run.instance.IsPickupAvailable(index) };
            }).ToArray();
            picker.Display(user ?? User);
            return picker;
        }

        /// <summary>An item picked up in the world: N units, optionally temporary or rental, or by the other player.</summary>
        public static bool PickUp(string item, int units, bool temporary = false, bool rental = false, bool ally = false)
        {
            var index = ItemCatalog.FindItemIndex(item);
            var master = ally ? Ally : User.cachedMaster;
            if (index == ItemIndex.None || !master) return false;
            Grant(master, new UniquePickup(PickupCatalog.FindPickupIndex(index)) { isTempItem = temporary, isRental = rental }, units);
            return true;
        }

        internal static void Grant(CharacterMaster master, UniquePickup pickup, int units)
        {
            master.inventory.GiveItem((ItemIndex)pickup.pickupIndex.value, units);
            GenericPickupController.SendPickupMessage(master, pickup, (uint)units);
        }
    }
}
