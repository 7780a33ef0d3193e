/*
 * Catalogs items for the editor and answers lookups by internal name. Once the game catalog is
 * populated, Initialize fills a map of every catalog item and a sorted list of the browsable ones.
 * The other methods use these collections to resolve names, search text, tiers, tier colours and
 * whether an item is available in the run.
 */
using RoR2;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace BetterQueue;

internal static class ItemBrowser
{
    internal static List<ItemDef> Items { get; private set; } = new List<ItemDef>();
    private static readonly Dictionary<string, ItemDef> byName = new Dictionary<string, ItemDef>();
    private static readonly Regex lineBreaks = new Regex(@"<br\s*/?>", RegexOptions.IgnoreCase);
    private static readonly Regex richTags = new Regex(@"</?[a-zA-Z][^>]*>");

    internal static bool Ready => Items.Count > 0;

    internal static void Initialize()
    {
        // Does its work only once: it returns while the catalog is empty and after the list has
        // been filled.
        if (Ready || ItemCatalog.itemCount == 0)
        {
            return;
        }
        foreach (ItemDef item in ItemCatalog.allItemDefs)
        {
            if (!item)
            {
                continue;
            }
            // The map also holds hidden and untiered items, so Find still resolves them. The
            // browsable list keeps only visible, tiered, removable items.
            byName[item.name] = item;
            if (!item.hidden && item.tier != ItemTier.NoTier && item.canRemove)
            {
                Items.Add(item);
            }
        }
        // Sorted by numeric tier value, then by localized name.
        Items = Items.OrderBy(i => (int)i.tier).ThenBy(Name).ToList();
    }

    internal static ItemDef Find(string key)
    {
        return key != null && byName.TryGetValue(key, out ItemDef item) ? item : null;
    }

    internal static string Name(ItemDef item)
    {
        return item ? Language.GetString(item.nameToken) : "Missing item";
    }

    internal static bool Matches(ItemDef item, string query)
    {
        query = query?.Trim();
        if (string.IsNullOrEmpty(query))
        {
            // A blank or null query matches every item, including missing ones.
            return true;
        }
        if (!item)
        {
            return false;
        }
        // The localized name, the internal name and the full tooltip text are each searched,
        // ignoring case.
        return Contains(Name(item), query) || Contains(item.name, query) || Contains(ItemDescription.For(item), query);
    }

    private static bool Contains(string text, string query)
    {
        if (string.IsNullOrEmpty(text))
        {
            return false;
        }
        // Finished tooltips contain formatting tags; match the visible words.
        text = richTags.Replace(lineBreaks.Replace(text, " "), "");
        // Line breaks become spaces before tags are stripped, so "Deal
        // <style=x>50%</style><br>damage" is searched as "Deal 50% damage", with the words on
        // either side of the break kept apart.
        return text.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0;
    }

    internal static string TierOf(string key)
    {
        ItemDef item = Find(key);
        return item ? item.tier.ToString() : "Missing";
    }

    internal static string LegacyTier(string key)
    {
        foreach (ItemTier tier in Items.Select(i => i.tier).Distinct())
        {
            ItemTierDef def = ItemTierCatalog.GetItemTierDef(tier);
            if (def && def.name == key)
            {
                return tier.ToString();
            }
        }
        // A tier def found among the browsable tiers maps to its enum name. Otherwise suffixes are
        // stripped, so "Tier1Def" becomes "Tier1", and null gives "Missing".
        return key?.Replace("TierDef", "").Replace("Def", "") ?? "Missing";
    }

    internal static string TierName(string key)
    {
        switch (key)
        {
            case "Tier1":
                return "White";
            case "Tier2":
                return "Green";
            case "Tier3":
                return "Red";
            case "VoidTier1":
                return "Void common";
            case "VoidTier2":
                return "Void uncommon";
            case "VoidTier3":
                return "Void legendary";
            case "Cursed":
                return "Hallowed";
            default:
                // Any other key, including "Missing", is shown unchanged.
                return key;
        }
    }

    internal static UnityEngine.Color Tint(string tier)
    {
        if (Enum.TryParse(tier, out ItemTier itemTier))
        {
            ItemTierDef def = ItemTierCatalog.GetItemTierDef(itemTier);
            if (def)
            {
                return ColorCatalog.GetColor(def.colorIndex);
            }
        }
        // Unknown tier names, and tiers without a def, get this fixed grey.
        return new UnityEngine.Color(0.6f, 0.65f, 0.7f);
    }

    // Without a run every installed item counts as usable; during a run only
    // items available in that run do.
    internal static bool Usable(string key)
    {
        ItemDef item = Find(key);
        return item && (!Run.instance || Run.instance.IsPickupAvailable(PickupCatalog.FindPickupIndex(item.itemIndex)));
    }

    internal static string PickupName(PickupIndex index)
    {
        PickupDef def = PickupCatalog.GetPickupDef(index);
        ItemDef item = def != null ? ItemCatalog.GetItemDef(def.itemIndex) : null;
        // Returns null when the pickup has no def or its item index resolves to no ItemDef;
        // callers compare this result with queued item names.
        return item ? item.name : null;
    }
}
