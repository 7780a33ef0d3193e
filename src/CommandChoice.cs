/*
 * Replaces the command cube's choice menu with an automatic pick from the live plan, and counts
 * queued items as the local player collects them. Display checks for the command panel and for a
 * queued, usable entry the picker offers, and if so starts Submit instead of showing the menu.
 * Submit reserves that entry and sends the choice, falling back to the normal menu on any miss.
 * Collected reads each pickup message a second time and advances the plan after the game applies
 * the pickup.
 */
using RoR2;
using RoR2.Artifacts;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Networking;

namespace BetterQueue;

internal static class CommandChoice
{
    /// <summary>
    /// Holds pickers with a Submit coroutine in flight. When Add returns false, a repeated display
    /// of the same picker starts no second coroutine, and Submit's finally removes the picker
    /// again.
    /// </summary>
    private static readonly HashSet<PickupPickerController> submitting = new HashSet<PickupPickerController>();
    private static readonly MethodInfo hostChoice =
        typeof(PickupPickerController).GetMethod("HandlePickupSelected", BindingFlags.Instance | BindingFlags.NonPublic);
    private static readonly System.Type pickupMessageType = typeof(GenericPickupController).GetNestedType("PickupMessage", BindingFlags.NonPublic);
    private static readonly FieldInfo pickupMaster = pickupMessageType?.GetField("masterGameObject");
    private static readonly FieldInfo pickupState = pickupMessageType?.GetField("pickupState");
    private static readonly FieldInfo pickupAdded = pickupMessageType?.GetField("addedQuantity");
    /// <summary>
    /// Set on the first decode failure, so that warning is logged only once.
    /// </summary>
    private static bool pickupWarning;

    internal static void Clear() { submitting.Clear(); }

    internal static void Display(On.RoR2.PickupPickerController.orig_OnDisplayBegin original, PickupPickerController picker,
        NetworkUIPromptController prompt, LocalUser user, CameraRigController camera)
    {
        BetterQueuePlugin plugin = BetterQueuePlugin.Instance;
        GameObject commandCube = CommandArtifactManager.commandCubePrefab;
        GameObject commandPanel = commandCube ? commandCube.GetComponent<PickupPickerController>()?.panelPrefab : null;
        // Only the first local user's command cube menu is automated, and only while a run exists
        // and the setting is on; every other picker opens normally.
        if (plugin && plugin.AutoSelect.Value && Run.instance && commandPanel && picker.panelPrefab == commandPanel
            && user == LocalUserManager.GetFirstLocalUser())
        {
            PlanEntry entry = plugin.Live.Next(ItemBrowser.Usable)
                .FirstOrDefault(candidate => FindOption(picker, candidate.item) >= 0);
            if (entry != null)
            {
                // Returning without calling original keeps the menu hidden, even when a submission
                // for this picker is already running.
                if (submitting.Add(picker))
                {
                    plugin.StartCoroutine(Submit(plugin, picker, prompt, user, camera, original, entry));
                }
                return;
            }
        }

        original.Invoke(picker, prompt, user, camera);
    }

    private static int FindOption(PickupPickerController picker, string item)
    {
        if (!picker || picker.options == null)
        {
            return -1;
        }
        for (int i = 0; i < picker.options.Length; i++)
        {
            PickupPickerController.Option option = picker.options[i];
            if (option.available && !option.pickup.isTempItem && !option.pickup.isRental
                && ItemBrowser.PickupName(option.pickup.pickupIndex) == item)
            {
                return i;
            }
        }
        return -1;
    }

    private static IEnumerator Submit(BetterQueuePlugin plugin, PickupPickerController picker,
        NetworkUIPromptController prompt, LocalUser user, CameraRigController camera,
        On.RoR2.PickupPickerController.orig_OnDisplayBegin original, PlanEntry desired)
    {
        // Waits one frame, so the picker and plugin are checked again below, since either may have
        // been destroyed in between.
        yield return null;
        RunPlan.Reservation reservation = null;
        try
        {
            if (!picker || !plugin || !plugin.isActiveAndEnabled)
            {
                yield break;
            }

            // Looks the entry up again by id because the queue can change during the wait; if the
            // entry is gone or no longer offered, the menu opens as usual.
            PlanEntry live = plugin.Live.Next(ItemBrowser.Usable).FirstOrDefault(candidate => candidate.id == desired.id);
            int option = live != null ? FindOption(picker, live.item) : -1;
            if (option < 0)
            {
                original.Invoke(picker, prompt, user, camera);
                yield break;
            }
            // A null reservation also falls back to the menu. Once a reservation exists, any
            // exception in the block below cancels it.
            reservation = plugin.Live.Reserve(live.id);
            if (reservation == null)
            {
                original.Invoke(picker, prompt, user, camera);
                yield break;
            }

            try
            {
                // The host invokes the private HandlePickupSelected with the option index
                // directly; a client writes the index into a prompt message to the server.
                if (NetworkServer.active)
                {
                    if (hostChoice == null)
                    {
                        throw new System.MissingMethodException("RoR2 Command choice API changed.");
                    }
                    hostChoice.Invoke(picker, new object[] { option });
                }
                else
                {
                    if (!prompt)
                    {
                        throw new System.InvalidOperationException("Command cube has no network prompt.");
                    }
                    NetworkWriter writer = prompt.BeginMessageToServer();
                    writer.Write((byte)0);
                    writer.Write(option);
                    prompt.FinishMessageToServer(writer);
                }

                plugin.Refresh();
            }
            catch (System.Exception error)
            {
                // The reservation is cancelled before the manual menu is restored, and the menu is
                // reopened only while the picker still exists.
                plugin.Live.Cancel(reservation);
                Debug.LogWarning($"[BetterQueue] Selection failed; restoring manual picker: {error.Message}");
                if (picker)
                {
                    original.Invoke(picker, prompt, user, camera);
                }
            }
        }
        finally
        {
            submitting.Remove(picker);
        }
    }

    // Decode with generated reflection; no pickup message is modified or emitted.
    internal static void Collected(On.RoR2.GenericPickupController.orig_HandlePickupMessage original, NetworkMessage netMsg)
    {
        GameObject master = null;
        UniquePickup pickup = UniquePickup.none;
        uint added = 0U;
        NetworkReader reader = netMsg.reader;
        uint envelopeBytes = reader.Position;
        try
        {
            byte[] payload;
            try
            {
                // The bytes before the reader's current position are treated as the envelope. For
                // example, with Position 4 and Length 20 the payload is the last 16 bytes; the
                // finally block then rewinds and skips those 4 bytes again, so original reads from
                // the same point even if copying throws.
                payload = reader.ReadBytes(reader.Length - (int)envelopeBytes);
            }
            finally
            {
                reader.SeekZero();
                if (envelopeBytes > 0U)
                {
                    reader.ReadBytes((int)envelopeBytes);
                }
            }

            // The private message type is filled from its own copy of the bytes, leaving
            // netMsg.reader untouched.
            MessageBase message = (MessageBase)System.Activator.CreateInstance(pickupMessageType, true);
            message.Deserialize(new NetworkReader(payload));
            master = pickupMaster.GetValue(message) as GameObject;
            pickup = (UniquePickup)pickupState.GetValue(message);
            added = (uint)pickupAdded.GetValue(message);
        }
        catch (System.Exception error)
        {
            if (!pickupWarning)
            {
                pickupWarning = true;
                Debug.LogWarning($"[BetterQueue] Pickup receipt could not be decoded; native collection is unchanged: {error.Message}");
            }
        }

        original(netMsg);
        CharacterMaster local = LocalUserManager.GetFirstLocalUser()?.cachedMaster;
        // If decoding failed, master stays null and nothing is counted; temporary and rental
        // pickups never count.
        if (local && master == local.gameObject && !pickup.isTempItem && !pickup.isRental)
        {
            string item = ItemBrowser.PickupName(pickup.pickupIndex);
            // Collect runs once per added unit and stops at its first false result, with a refresh
            // after each success: with added 3 and two accepted, two refreshes run.
            for (uint quantity = 0U; quantity < added; quantity++)
            {
                if (!(BetterQueuePlugin.Instance?.Live.Collect(item) ?? false))
                {
                    break;
                }
                BetterQueuePlugin.Instance.Refresh();
            }
        }
    }
}
