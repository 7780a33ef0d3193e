/*
 * Turns right-clicks on plan tiles into quantity changes. A queue tile passes its entry to the
 * editor's Resize with a step of 10 while either Control key is held, otherwise 1. A library tile
 * takes BuildEditor.Amount() from the selected plan's entry for its item, then redraws that
 * entry's tier.
 */
using RoR2;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;

namespace BetterQueue;

internal sealed class QueueClick : MonoBehaviour, IPointerClickHandler
{
    private BuildEditor editor;
    private PlanEntry entry;

    internal void Initialize(BuildEditor owner, PlanEntry target)
    {
        editor = owner;
        entry = target;
    }

    public void OnPointerClick(PointerEventData data)
    {
        if (data.button == PointerEventData.InputButton.Right)
        {
            editor.Resize(entry, BuildEditor.Amount());
        }
    }
}

internal sealed class LibraryClick : MonoBehaviour, IPointerClickHandler
{
    private ItemDef item;

    internal void Initialize(ItemDef target) { item = target; }

    public void OnPointerClick(PointerEventData data)
    {
        BetterQueuePlugin plugin = BetterQueuePlugin.Instance;
        if (data.button != PointerEventData.InputButton.Right || plugin?.Selected == null)
        {
            return;
        }

        // LastOrDefault takes the most recently added entry for this item, so earlier queue
        // positions keep their counts.
        PlanEntry entry = plugin.Selected.entries.LastOrDefault(e => e.item == item.name);
        if (entry == null)
        {
            return;
        }

        entry.quantity -= BuildEditor.Amount();
        // An entry at zero or below leaves the list, but the removed object still supplies its
        // tier for the redraw.
        if (entry.quantity <= 0)
        {
            plugin.Selected.entries.Remove(entry);
        }
        plugin.Edit(entry.tier);
    }
}
