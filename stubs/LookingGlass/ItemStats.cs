// Stand-in for the optional LookingGlass mod: only the method the plugin looks up, building its text
// from the item and the stack count it is given. Not the real mod.
using RoR2;

namespace LookingGlass.ItemStatsNameSpace
{
    public static class ItemStats
    {
        public static string GetItemDescription(ItemDef itemDef, int itemCount, CharacterMaster master, bool withOneMore, bool forceNew)
        {
            string token = Language.IsTokenInvalid(itemDef.descriptionToken) ? itemDef.pickupToken : itemDef.descriptionToken;
            return Language.GetString(token) + "\n<style=cStack>Stack: " + itemCount + (withOneMore ? " (next: " + (itemCount + 1) + ")" : "") + "</style>";
        }
    }
}
