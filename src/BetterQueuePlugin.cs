/*
 * Runs a BepInEx plugin that keeps a per-survivor item plan for the first local user's profile and
 * feeds it into the current run. Update polls each frame. It waits for ItemBrowser, opens the
 * PlanStore for the profile, retries the legacy import, picks the survivor's plan and attaches the
 * UI on a one-second timer. Run and stage hooks drive the Live RunPlan, and pickup hooks go to the
 * CommandChoice handlers. Edits made through Add and Edit mark the store dirty, and most state
 * changes raise Changed so listeners can redraw.
 */
using BepInEx;
using BepInEx.Configuration;
using System;
using System.Linq;
using System.Reflection;
using RoR2;
using RoR2.UI;
using UnityEngine;

namespace BetterQueue
{
	[BepInPlugin("belnelin.betterqueue", "Better Queue", "1.3.7")]
	public sealed class BetterQueuePlugin : BaseUnityPlugin
	{
		/// <summary>
		/// The reflection handles point at ItemInventoryDisplay's private inventory field and its
		/// OnInventoryChanged method. SafeInventoryChanged uses them to detach a destroyed display.
		/// </summary>
		internal readonly RunPlan Live = new RunPlan(); private static readonly FieldInfo displayInventory = typeof(ItemInventoryDisplay).GetField("inventory", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly MethodInfo inventoryChanged = typeof(ItemInventoryDisplay).GetMethod("OnInventoryChanged", BindingFlags.Instance | BindingFlags.NonPublic);
		internal static BetterQueuePlugin Instance;
		internal PlanStore Store;
		internal SurvivorPlan Selected;
		internal ConfigEntry<bool> AutoSelect;
		internal ConfigEntry<bool> Preview;
		ConfigEntry<KeyboardShortcut> editorKey;
		/// <summary>
		/// These are unscaled-time deadlines: nextImport spaces legacy import retries 10 seconds
		/// apart, and nextAttach runs UI attachment once per second.
		/// </summary>
		float nextAttach, nextImport;
		/// <summary>
		/// runBodyBound becomes true once the in-run body's prefab is found, which stops Update
		/// from reselecting every frame. enabledHooks keeps OnEnable and OnDisable from subscribing
		/// or unsubscribing twice.
		/// </summary>
		bool imported, runStarted, runBodyBound, enabledHooks;
		QueueOverlay overlay; string storeProfile;
		internal event Action Changed;

		void Awake()
		{
			Instance = this;
			AutoSelect = Config.Bind("Queue", "AutoSelect", true,
				"Automatically select planned permanent items from Command cubes.");
			Preview = Config.Bind("Interface", "ShowPreview", true,
				"Show the queue editor inside the native Tab scoreboard, using its existing blur and player list.");
			editorKey = Config.Bind("Interface", "EditorKey",
				new KeyboardShortcut(KeyCode.F7),
				"Optional shortcut to toggle the native scoreboard with its queue editor. Tab follows the game's own binding.");
		}

		void OnEnable()
		{
			if (enabledHooks) return;
			enabledHooks = true;
			Run.onRunStartGlobal += StartRun;
			Run.onRunDestroyGlobal += EndRun;
			Stage.onStageStartGlobal += StageStarted;
			On.RoR2.PickupPickerController.OnDisplayBegin += CommandChoice.Display;
			On.RoR2.GenericPickupController.HandlePickupMessage += CommandChoice.Collected;
			On.RoR2.UI.ItemInventoryDisplay.OnInventoryChanged += SafeInventoryChanged;
		}

        private void SafeInventoryChanged(On.RoR2.UI.ItemInventoryDisplay.orig_OnInventoryChanged orig, ItemInventoryDisplay display)
        {
            // Unity's overloaded == reports a destroyed display as null while the managed
            // reference still exists. In that case the display's own handler is removed from the
            // inventory event instead of calling orig. A delegate built for the same target and
            // method compares equal to the subscribed one, so -= removes it.
            if (display == null)
            {
                if ((object)display != null && displayInventory != null && inventoryChanged != null)
                {
                    Inventory inv = displayInventory.GetValue(display) as Inventory;
                    if (inv)
                    {
                        inv.onInventoryChanged -= (Action)Delegate.CreateDelegate(typeof(Action), display, inventoryChanged);
                    }
                }
                return;
            }
            orig.Invoke(display);
        }

		void Update()
		{
			ItemBrowser.Initialize();
			if (!ItemBrowser.Ready) return;
			if (!EnsureStore()) return;
			// Retries until the store reports the legacy import done, and each attempt pushes the
			// next one 10 seconds out.
			if (!imported && Time.unscaledTime >= nextImport)
			{
				nextImport = Time.unscaledTime + 10f;
				Store.ImportLegacy(Paths.ConfigPath); imported = Store.Document.legacyImported;
			}
			// Catches a run that began before the hook fired or before the store was ready.
			if (Run.instance && !runStarted) StartRun(Run.instance);
			// In the lobby the choice follows the user's preference every frame, but in a run it
			// stops once the body is bound.
			if (!Run.instance || !runBodyBound || Selected == null) SelectSurvivor();
			Store.Tick();
			if (Time.unscaledTime >= nextAttach)
			{
				nextAttach = Time.unscaledTime + 1f;
				if (!Run.instance) LobbyTab.Attach();
				if (!overlay) overlay = gameObject.AddComponent<QueueOverlay>();
			}
			// The shortcut only toggles the overlay during a run.
			if (Run.instance && editorKey.Value.IsDown()) overlay?.Toggle();
		}

		bool EnsureStore()
		{
			string profile = LocalUserManager.GetFirstLocalUser()?.userProfile?.fileName;
			if (string.IsNullOrEmpty(profile)) return false;
			// The store is keyed by profile file name. Switching profiles flushes the old store
			// and resets the selection, the import state and the live plan.
			if (Store != null && storeProfile == profile) return true;
			Store?.Flush();
			Store = new PlanStore(Paths.ConfigPath, PlanSaveLocation.DirectoryFor(profile, null));
			storeProfile = profile;
			Selected = null;
			imported = false;
			nextImport = 0f;
			Live.Start(new SurvivorPlan());
			return true;
		}

		internal void SelectSurvivor()
		{
			if (!EnsureStore()) return;
			var user = LocalUserManager.GetFirstLocalUser(); var body = user?.cachedBody;
			// In a run, this waits until the body exists and belongs to the user's own master.
			if (Run.instance && (!body || !user.cachedMaster || body.master != user.cachedMaster))
				return;
			var prefab = Run.instance ? BodyCatalog.GetBodyPrefab(body.bodyIndex) :
				user?.currentNetworkUser ? BodyCatalog.GetBodyPrefab(user.currentNetworkUser.bodyIndexPreference) : null;
			if (Run.instance && prefab) runBodyBound = true;
			// Reselecting the same body name does nothing; otherwise pending edits are flushed
			// before the next plan loads.
			if (!prefab || Selected?.body == prefab.name) return;
			Store.Flush(); Selected = Store.Get(prefab.name);
			foreach (var entry in Selected.entries)
			{
				// Refreshes each entry's tier from the current catalog, keeping the saved tier for
				// items that report Missing.
				string current = ItemBrowser.TierOf(entry.item);
				if (current != "Missing") entry.tier = current;
			}
			if (Run.instance)
				Live.Start(Selected);
			Changed?.Invoke();
		}

		void StartRun(Run run)
		{
			if (!EnsureStore()) return;
			// The flags are reset before SelectSurvivor so it can bind the body again for this
			// run.
			Store.Flush(); runStarted = true; runBodyBound = false; SelectSurvivor();
			if (Selected != null) Live.Start(Selected);
			Changed?.Invoke();
		}
		void EndRun(Run run)
		{
			runStarted = false; runBodyBound = false; Live.ClearReservations(); overlay?.Close(); Changed?.Invoke();
		}
		void StageStarted(Stage stage) { Live.ClearReservations(); Changed?.Invoke(); }

		internal void Edit(string tier)
		{
			if (Selected == null) return;
			if (Run.instance) Live.Reconcile(Selected, tier);
			Store.Dirty(); Changed?.Invoke();
		}

		internal void PickedUp(string item)
		{
			if (item != null && Live.Collect(item)) Changed?.Invoke();
		}

		internal void Refresh() { Changed?.Invoke(); }
		internal void Add(ItemDef item, int amount)
		{
			if (Selected == null || !item) return;
			string tier = item.tier.ToString();
			// Only the last entry of the item's tier merges. Adding 5 to a trailing entry of the
			// same item holding 998 yields 999, while the same item placed after a different item
			// in that tier gets a new entry.
			var last = Selected.entries.LastOrDefault(e => e.tier == tier);
			if (last != null && last.item == item.name) last.quantity = Math.Min(999, last.quantity + amount);
			else Selected.entries.Add(new PlanEntry { item = item.name, tier = tier, quantity = Math.Min(999, amount) });
			Edit(tier);
		}

		void OnDisable()
		{
			if (!enabledHooks) return;
			enabledHooks = false;
			Run.onRunStartGlobal -= StartRun;
			Run.onRunDestroyGlobal -= EndRun;
			Stage.onStageStartGlobal -= StageStarted;
			On.RoR2.PickupPickerController.OnDisplayBegin -= CommandChoice.Display;
			On.RoR2.GenericPickupController.HandlePickupMessage -= CommandChoice.Collected;
			On.RoR2.UI.ItemInventoryDisplay.OnInventoryChanged -= SafeInventoryChanged;
			// Clears CommandChoice state and flushes unsaved edits.
			CommandChoice.Clear(); Store?.Flush(); overlay?.Close();
		}
		void OnDestroy()
		{
			if (overlay) Destroy(overlay);
			ItemArtwork.Release();
			// Clears the static reference only if it still points at this instance.
			if (Instance == this) Instance = null;
		}
	}
}
