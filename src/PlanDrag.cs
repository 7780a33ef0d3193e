/*
 * Forwards a queue tile's drag events to its BuildEditor. Only a left-button drag is begun, and
 * the tile reports itself to the editor when it is disabled.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace BetterQueue;

internal sealed class PlanDrag : MonoBehaviour, IInitializePotentialDragHandler, IBeginDragHandler, IDragHandler, IEndDragHandler
{
    private BuildEditor editor;

    internal void Initialize(BuildEditor owner) { editor = owner; }

    /// <summary>
    /// With the threshold on, a drag begins only after the pointer passes the event system's drag
    /// distance, so a plain click never starts one.
    /// </summary>
    public void OnInitializePotentialDrag(PointerEventData data) { data.useDragThreshold = true; }

    public void OnBeginDrag(PointerEventData data)
    {
        if (data.button == PointerEventData.InputButton.Left)
        {
            editor.BeginQueueDrag(this, data);
        }
    }

    public void OnDrag(PointerEventData data) { editor.MoveQueueDrag(this, data); }

    public void OnEndDrag(PointerEventData data) { editor.EndQueueDrag(this, data); }

    private void OnDisable()
    {
        if (editor) { editor.DragTileDisabled(this); }
    }
}
