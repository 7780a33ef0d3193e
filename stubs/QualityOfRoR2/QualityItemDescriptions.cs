// Stand-in for the optional QualityOfRoR2 mod: only the two methods the plugin looks up, building their
// text from the item, the count and the survivor body they are given. Not the real mod.
using RoR2;

namespace QualityOfRoR2
{
    public static class QualityItemDescriptions
    {
        public static string Describe(ItemDef item, CharacterMaster master, int count) =>
            Language.GetString(Language.IsTokenInvalid(item.descriptionToken) ? item.pickupToken : item.descriptionToken) + " [" + count + " held]";

        public static string Supplement(ItemDef item, string body, CharacterMaster master) =>
            "\n<color=#9FD4FF>" + (body ?? "No survivor") + ": " + item.tier + " item</color>";
    }
}
