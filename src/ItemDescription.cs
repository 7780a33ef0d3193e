/*
 * Builds tooltip text for an item, preferring optional description providers found by reflection
 * and falling back to the game's language tokens. Each provider is looked up once and cached as a
 * delegate. A missing assembly or changed signature therefore costs one failed lookup and at most
 * one warning, not one per tooltip. For uses the first non-empty provider result in a fixed order
 * and appends the optional supplement text to whichever result it returns.
 */
using RoR2;
using System;
using System.Reflection;
using UnityEngine;

namespace BetterQueue;

internal static class ItemDescription
{
    private static bool resolved;
    private static bool warned;
    /// <summary>
    /// Bound only when the method has this exact five-parameter signature and returns string;
    /// otherwise it stays null and the next source is tried.
    /// </summary>
    private static Func<ItemDef, int, CharacterMaster, bool, bool, string> lookingGlassDescription;
    private static bool qorResolved;
    private static Func<ItemDef, string, CharacterMaster, string> qorSupplement;
    private static Func<ItemDef, CharacterMaster, int, string> qorDescription;

    // Resolve QualityItemDescriptions.Supplement and QualityItemDescriptions.Describe
    // at runtime, so the optional mod is not required.
    private static void ResolveQoR()
    {
        if (qorResolved) { return; }
        qorResolved = true; // one-shot even on failure: never retry per description
        try
        {
            Type qoR = Type.GetType("QualityOfRoR2.QualityItemDescriptions, QualityOfRoR2");
            MethodInfo supplement = qoR?.GetMethod("Supplement", BindingFlags.Public | BindingFlags.Static,
                null, new[] { typeof(ItemDef), typeof(string), typeof(CharacterMaster) }, null);
            if (supplement != null)
            {
                qorSupplement = (Func<ItemDef, string, CharacterMaster, string>)
                    Delegate.CreateDelegate(typeof(Func<ItemDef, string, CharacterMaster, string>), supplement);
            }
            MethodInfo describe = qoR?.GetMethod("Describe", BindingFlags.Public | BindingFlags.Static,
                null, new[] { typeof(ItemDef), typeof(CharacterMaster), typeof(int) }, null);
            if (describe != null)
            {
                qorDescription = (Func<ItemDef, CharacterMaster, int, string>)
                    Delegate.CreateDelegate(typeof(Func<ItemDef, CharacterMaster, int, string>), describe);
            }
        }
        catch (Exception error)
        {
            Warn(error);
        }
    }

    private static string Supplement(ItemDef item, CharacterMaster master)
    {
        ResolveQoR();
        try
        {
            // The second argument is the selected plan's body, or null when there is no plugin or
            // selection. An exception yields an empty supplement so the main text still shows.
            return qorSupplement?.Invoke(item, BetterQueuePlugin.Instance?.Selected?.body, master) ?? "";
        }
        catch (Exception error)
        {
            Warn(error);
            return "";
        }
    }

    internal static string For(ItemDef item)
    {
        if (!item)
        {
            return "This item is not currently installed.";
        }
        CharacterMaster master = LocalUserManager.GetFirstLocalUser()?.cachedMaster;
        // The flag is set before the lookup, so a failing lookup is never repeated.
        if (!resolved)
        {
            resolved = true;
            try
            {
                Type items = Type.GetType("LookingGlass.ItemStatsNameSpace.ItemStats, LookingGlass");
                MethodInfo method = items?.GetMethod("GetItemDescription", BindingFlags.Public | BindingFlags.Static, null,
                    new[] { typeof(ItemDef), typeof(int), typeof(CharacterMaster), typeof(bool), typeof(bool) }, null);
                if (method != null && method.ReturnType == typeof(string))
                {
                    lookingGlassDescription = (Func<ItemDef, int, CharacterMaster, bool, bool, string>)Delegate.CreateDelegate(
                        typeof(Func<ItemDef, int, CharacterMaster, bool, bool, string>), method);
                }
            }
            catch (Exception error)
            {
                Warn(error);
            }
        }
        if (lookingGlassDescription != null)
        {
            try
            {
                // The count is the local player's effective stack, or 0 before a master or
                // inventory exists.
                int count = master && master.inventory ? master.inventory.GetItemCountEffective(item.itemIndex) : 0;
                string description = lookingGlassDescription(item, count, master, true, false);
                // An empty result falls through to the next source, just as an exception does.
                if (!string.IsNullOrEmpty(description))
                {
                    return description + Supplement(item, master);
                }
            }
            catch (Exception error)
            {
                Warn(error);
            }
        }

        // An item whose description token is invalid uses its pickup token instead. The token is
        // read only by the final language fallback.
        string token = Language.IsTokenInvalid(item.descriptionToken) ? item.pickupToken : item.descriptionToken;
        ResolveQoR();
        if (qorDescription != null)
        {
            try
            {
                string description = qorDescription(item, master,
                    master && master.inventory ? master.inventory.GetItemCountEffective(item.itemIndex) : 0);
                if (!string.IsNullOrEmpty(description))
                {
                    return description + Supplement(item, master);
                }
            }
            catch (Exception error)
            {
                Warn(error);
            }
        }
        return Language.GetString(token) + Supplement(item, master);
    }

    private static void Warn(Exception error)
    {
        if (warned)
        {
            return;
        }
        warned = true;
        // Only the exception type name is logged, and only for the first failure across all
        // optional providers.
        Debug.LogWarning("[BetterQueue] Optional tooltip integration unavailable; using the full item description. " + error.GetType().Name);
    }
}
