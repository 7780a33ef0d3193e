/*
 * Gives a UI object a game tooltip whose title, colour and body come from an item, with a smaller
 * grey line of usage instructions under the description. The text is rebuilt on every pointer
 * enter or selection, so a description that depends on the current inventory stays up to date.
 */
using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.EventSystems;

namespace BetterQueue;

internal sealed class ItemTooltip : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, ISelectHandler
{
    private ItemDef item;
    private string instructions;
    private TooltipProvider tip;

    internal static void Attach(GameObject target, ItemDef item, string instructions)
    {
        ItemTooltip component = target.AddComponent<ItemTooltip>();
        component.item = item;
        component.instructions = instructions;
        component.tip = target.AddComponent<TooltipProvider>();
        component.tip.AllowTooltipOnNavigationSelect = false;
        component.Refresh();
    }

    private void Refresh()
    {
        tip.titleToken = item ? item.nameToken : "";
        tip.overrideTitleText = item ? "" : "Missing item";
        ItemTierDef tier = item ? ItemTierCatalog.GetItemTierDef(item.tier) : null;
        // A missing item gets a white title and the text "Missing item" in place of a name token.
        tip.titleColor = tier ? (Color)ColorCatalog.GetColor(tier.darkColorIndex) : Color.white;
        tip.bodyColor = Color.white;
        tip.overrideBodyText = ItemDescription.For(item)
            + "\n\n<size=85%><color=#BFC3CA>" + instructions + "</color></size>";
    }

    public void OnPointerEnter(PointerEventData data)
    {
        tip.AllowTooltipOnNavigationSelect = false;
        Refresh();
    }

    public void OnPointerExit(PointerEventData data)
    {
        tip.AllowTooltipOnNavigationSelect = false;
        TooltipController.RemoveTooltip(tip);
    }

    public void OnSelect(BaseEventData data)
    {
        MPEventSystem events = EventSystem.current as MPEventSystem;
        // Navigation selection shows the tooltip only when the current input source is a gamepad;
        // pointer enter and exit always turn this off.
        tip.AllowTooltipOnNavigationSelect = events && events.currentInputSource == MPEventSystem.InputSource.Gamepad;
        Refresh();
    }
}
