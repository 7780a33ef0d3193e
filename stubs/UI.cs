// Stand-in for Unity's UI (uGUI), its event system and TextMeshPro: geometry, layout and events only;
// nothing is drawn. Not Unity: a plain stand-in so the plugin's editor runs in the example host.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public class UnityEvent
    {
        readonly List<UnityAction> calls = new List<UnityAction>();
        public void AddListener(UnityAction call) => calls.Add(call);
        public void Invoke() { foreach (var call in calls.ToArray()) call(); }
    }
    public class UnityEvent<T0>
    {
        readonly List<UnityAction<T0>> calls = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) => calls.Add(call);
        public void Invoke(T0 arg) { foreach (var call in calls.ToArray()) call(arg); }
    }
}

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public Camera worldCamera;
        public Canvas rootCanvas { get { var root = this; for (var t = transform.parent; t != null; t = t.parent) root = t.GetComponent<Canvas>() ?? root; return root; } }
        /// <summary>Lays out every root canvas and rebuilds its graphics' meshes.</summary>
        public static void ForceUpdateCanvases()
        {
            foreach (var canvas in StandIn.Loop.Components.OfType<Canvas>().Where(c => c && c.isActiveAndEnabled && c.rootCanvas == c).ToArray())
                UI.LayoutRebuilder.Lay((RectTransform)canvas.transform, true);
        }
        static Canvas() => StandIn.Loop.AfterLateUpdate += ForceUpdateCanvases;
    }

    public sealed class CanvasGroup : Behaviour { public float alpha = 1; public bool blocksRaycasts = true, interactable = true; }

    public static class RectTransformUtility
    {
        /// <summary>
        /// The camera argument is ignored and the screen point is used directly as a world point,
        /// which matches Unity only for screen-space overlay canvases (where callers pass a null
        /// camera); with a camera, Unity projects the point through it first.
        /// </summary>
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam) =>
            rect.rect.Contains(rect.InverseTransformPoint(screenPoint));
        /// <summary>
        /// The camera is ignored here too, and this stub always returns true, whereas Unity returns
        /// false when the screen ray cannot meet the rectangle's plane.
        /// </summary>
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        { localPoint = rect.InverseTransformPoint(screenPoint); return true; }
    }
}

namespace UnityEngine.EventSystems
{
    public interface IEventSystemHandler { }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
    public interface ISelectHandler : IEventSystemHandler { void OnSelect(BaseEventData eventData); }
    public interface IInitializePotentialDragHandler : IEventSystemHandler { void OnInitializePotentialDrag(PointerEventData eventData); }
    public interface IBeginDragHandler : IEventSystemHandler { void OnBeginDrag(PointerEventData eventData); }
    public interface IDragHandler : IEventSystemHandler { void OnDrag(PointerEventData eventData); }
    public interface IEndDragHandler : IEventSystemHandler { void OnEndDrag(PointerEventData eventData); }

    public class UIBehaviour : MonoBehaviour { }

    /// <summary>
    /// The event system argument is dropped, so these event objects carry no link back to their
    /// EventSystem, unlike Unity's BaseEventData, which keeps it for its input module and selection
    /// properties.
    /// </summary>
    public class BaseEventData { public BaseEventData(EventSystem eventSystem) { } }

    public class PointerEventData : BaseEventData
    {
        public enum InputButton { Left, Right, Middle }
        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }
        public Vector2 position, pressPosition;
        public int pointerId = -1;
        public InputButton button;
        public bool useDragThreshold, eligibleForClick, dragging;
        public GameObject pointerPress, pointerDrag;
        /// <summary>
        /// This stub always gives null, whereas Unity gives the camera of the press raycast; that
        /// camera is null only for screen-space overlay canvases.
        /// </summary>
        public Camera pressEventCamera => null;
    }

    public class EventSystem : UIBehaviour
    {
        public static EventSystem current { get; set; }
        public int pixelDragThreshold = 10;
        GameObject hovered; PointerEventData pointer;
        /// <summary>
        /// Unlike Unity, this stub keeps no current selection. It sends no OnDeselect to the
        /// previously selected object, and it sends OnSelect again even when the same object is
        /// already selected.
        /// </summary>
        public void SetSelectedGameObject(GameObject selected)
        {
            if (selected) Execute<ISelectHandler>(selected, h => h.OnSelect(new BaseEventData(this)));
        }

        static GameObject HandlerOf<T>(GameObject target)
        {
            for (var t = target ? target.transform : null; t != null; t = t.parent)
                if (t.gameObject.components.Any(c => c is T && (!(c is Behaviour b) || b.isActiveAndEnabled))) return t.gameObject;
            return null;
        }
        static void Execute<T>(GameObject target, Action<T> call)
        {
            if (!target) return;
            foreach (var component in target.components.ToArray())
                if (component is T handler && (!(component is Behaviour b) || b.isActiveAndEnabled)) call(handler);
        }
        /// <summary>Stand-in: the centre of an element in screen pixels (the canvases are screen-space overlays).</summary>
        public static Vector2 Center(GameObject target) { var rect = (RectTransform)target.transform; return rect.TransformPoint(rect.rect.center); }

        /// <summary>Stand-in pointer: moves over a target, sending exit and enter to the hierarchies left and entered.</summary>
        public void Hover(GameObject target)
        {
            var data = new PointerEventData(this) { position = target ? Center(target) : Vector2.zero };
            var entered = new List<GameObject>();
            for (var t = target ? target.transform : null; t != null; t = t.parent) entered.Add(t.gameObject);
            for (var t = hovered ? hovered.transform : null; t != null; t = t.parent)
                if (!entered.Contains(t.gameObject)) Execute<IPointerExitHandler>(t.gameObject, h => h.OnPointerExit(data));
            var left = new List<GameObject>();
            for (var t = hovered ? hovered.transform : null; t != null; t = t.parent) left.Add(t.gameObject);
            hovered = target;
            foreach (var go in entered) if (!left.Contains(go)) Execute<IPointerEnterHandler>(go, h => h.OnPointerEnter(data));
        }
        /// <summary>Stand-in pointer: a press and release on a target with a button.</summary>
        public void Click(GameObject target, PointerEventData.InputButton button)
        {
            Hover(target);
            var data = new PointerEventData(this) { position = Center(target), pressPosition = Center(target), button = button, eligibleForClick = true };
            var select = target.GetComponentInParent<Selectable>();
            if (select) SetSelectedGameObject(select.gameObject);
            Execute<IPointerClickHandler>(HandlerOf<IPointerClickHandler>(target), h => h.OnPointerClick(data));
        }
        /// <summary>Stand-in raycast: the top-most raycast-target graphic under a screen point, inside its masks, not in a group that lets rays through.</summary>
        public GameObject Raycast(Vector2 position)
        {
            GameObject hit = null;
            foreach (var canvas in StandIn.Loop.Components.OfType<Canvas>().Where(c => c && c.isActiveAndEnabled && c.rootCanvas == c).ToArray())
                foreach (var graphic in canvas.GetComponentsInChildren<Graphic>())
                {
                    if (!graphic.raycastTarget || !graphic.isActiveAndEnabled) continue;
                    bool inside = true;
                    for (var t = graphic.transform; t != null && inside; t = t.parent)
                        if (t == graphic.transform || t.GetComponent<RectMask2D>()) inside = ((RectTransform)t).rect.Contains(t.InverseTransformPoint(position));
                        else if (t.GetComponent<CanvasGroup>() is CanvasGroup group && group && !group.blocksRaycasts) inside = false;
                    if (inside) hit = graphic.gameObject;
                }
            return hit;
        }

        /// <summary>Stand-in pointer: a press at a screen point, on whatever the raycast hits there.</summary>
        public void Press(Vector2 position, PointerEventData.InputButton button = PointerEventData.InputButton.Left)
        {
            var target = Raycast(position);
            if (!target) return;
            Hover(target);
            pointer = new PointerEventData(this) { position = position, pressPosition = position, button = button, eligibleForClick = true,
                pointerPress = HandlerOf<IPointerClickHandler>(target), pointerDrag = HandlerOf<IDragHandler>(target) };
            var select = target.GetComponentInParent<Selectable>();
            if (select) SetSelectedGameObject(select.gameObject);
            Execute<IInitializePotentialDragHandler>(pointer.pointerDrag, h => h.OnInitializePotentialDrag(pointer));
        }
        public void Move(Vector2 position)
        {
            if (pointer == null) return;
            pointer.position = position;
            if (pointer.pointerDrag && !pointer.dragging &&
                (!pointer.useDragThreshold || (position - pointer.pressPosition).magnitude >= pixelDragThreshold))
            {
                pointer.dragging = true;
                Execute<IBeginDragHandler>(pointer.pointerDrag, h => h.OnBeginDrag(pointer));
            }
            if (pointer.dragging) Execute<IDragHandler>(pointer.pointerDrag, h => h.OnDrag(pointer));
        }
        public void Release()
        {
            if (pointer == null) return;
            var data = pointer; pointer = null;
            if (data.pointerPress && data.eligibleForClick) Execute<IPointerClickHandler>(data.pointerPress, h => h.OnPointerClick(data));
            if (data.dragging) Execute<IEndDragHandler>(data.pointerDrag, h => h.OnEndDrag(data));
        }
    }
}

namespace UnityEngine.UI
{
    public class VertexHelper
    {
        readonly List<Vector3> vertices = new List<Vector3>(); int triangles;
        public int currentVertCount => vertices.Count;
        public void Clear() { vertices.Clear(); triangles = 0; }
        /// <summary>
        /// Only positions are kept: the colour and UV arguments are dropped, unlike Unity's
        /// VertexHelper, which stores them for the mesh.
        /// </summary>
        public void AddVert(Vector3 position, Color32 color, Vector2 uv0) => vertices.Add(position);
        /// <summary>
        /// Triangles are only counted here and their indices ignored, so no index buffer exists,
        /// unlike Unity's VertexHelper.
        /// </summary>
        public void AddTriangle(int idx0, int idx1, int idx2) => triangles++;
    }

    public class Graphic : UIBehaviour
    {
        Color tint = Color.white;
        public virtual Color color { get => tint; set => tint = value; }
        public bool raycastTarget = true;
        public Material material;
        public RectTransform rectTransform => (RectTransform)transform;
        /// <summary>
        /// This stub returns the plain rect, whereas Unity snaps it to whole pixels when the canvas
        /// is pixel-perfect.
        /// </summary>
        public Rect GetPixelAdjustedRect() => rectTransform.rect;
        protected virtual void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear(); var r = GetPixelAdjustedRect();
            vh.AddVert(new Vector3(r.xMin, r.yMin), color, Vector2.zero); vh.AddVert(new Vector3(r.xMin, r.yMax), color, Vector2.zero);
            vh.AddVert(new Vector3(r.xMax, r.yMax), color, Vector2.zero); vh.AddVert(new Vector3(r.xMax, r.yMin), color, Vector2.zero);
            vh.AddTriangle(0, 1, 2); vh.AddTriangle(2, 3, 0);
        }
        internal void Rebuild() => OnPopulateMesh(new VertexHelper());
    }

    public class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public Sprite sprite;
        public Type type;
        public float pixelsPerUnitMultiplier = 1;
        public bool preserveAspect;
    }

    public sealed class RectMask2D : UIBehaviour { }

    public struct ColorBlock
    {
        public Color normalColor, highlightedColor, pressedColor, selectedColor, disabledColor;
        public static ColorBlock defaultColorBlock => new ColorBlock
        {
            normalColor = Color.white, highlightedColor = new Color(0.96f, 0.96f, 0.96f), pressedColor = new Color(0.78f, 0.78f, 0.78f),
            selectedColor = new Color(0.96f, 0.96f, 0.96f), disabledColor = new Color(0.78f, 0.78f, 0.78f, 0.5f)
        };
    }

    public class Selectable : UIBehaviour
    {
        public bool interactable = true;
        public ColorBlock colors = ColorBlock.defaultColorBlock;
        public Graphic targetGraphic;
        /// <summary>
        /// This stub checks every CanvasGroup up to the root, whereas Unity stops climbing at a
        /// group with ignoreParentGroups set; that flag does not exist on this stub's CanvasGroup.
        /// </summary>
        public bool IsInteractable() => interactable && GetComponentsInParent().All(g => g.interactable);
        IEnumerable<CanvasGroup> GetComponentsInParent() { for (var t = transform; t != null; t = t.parent) foreach (var g in t.GetComponents<CanvasGroup>()) yield return g; }
    }

    public class Button : Selectable, IPointerClickHandler
    {
        public class ButtonClickedEvent : Events.UnityEvent { }
        public ButtonClickedEvent onClick = new ButtonClickedEvent();
        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left && isActiveAndEnabled && IsInteractable()) onClick.Invoke();
        }
    }

    public sealed class Scrollbar : Selectable
    {
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }
        public RectTransform handleRect;
        public Direction direction;
        /// <summary>
        /// Plain fields here: setting value neither clamps it to 0–1 nor raises a change event,
        /// whereas Unity's Scrollbar does both.
        /// </summary>
        public float value, size = 1;
    }

    public sealed class ScrollRect : UIBehaviour
    {
        public RectTransform content, viewport;
        public bool vertical = true, horizontal = true;
        public Scrollbar verticalScrollbar;
        float Overflow => content && viewport ? content.rect.height - viewport.rect.height : 0;
        public float verticalNormalizedPosition
        {
            get => Overflow <= 0 ? 1 : 1 - Mathf.Clamp01(content.anchoredPosition.y / Overflow);
            set { if (content) content.anchoredPosition = new Vector2(content.anchoredPosition.x, Overflow <= 0 ? 0 : (1 - Mathf.Clamp01(value)) * Overflow); }
        }
        /// <summary>
        /// This stub has an empty body because its ScrollRect has no velocity or inertia, whereas
        /// Unity's StopMovement zeroes the scroll velocity.
        /// </summary>
        public void StopMovement() { }
        void LateUpdate()
        {
            if (!verticalScrollbar || !content) return;
            verticalScrollbar.size = Overflow <= 0 ? 1 : viewport.rect.height / content.rect.height;
            verticalScrollbar.value = verticalNormalizedPosition;
        }
    }

    public sealed class LayoutElement : UIBehaviour
    { public float minWidth = -1, preferredWidth = -1, flexibleWidth = -1, minHeight = -1, preferredHeight = -1; }

    public abstract class LayoutGroup : UIBehaviour
    {
        public RectOffset padding = new RectOffset(0, 0, 0, 0);
        protected static RectTransform[] Children(RectTransform rect) =>
            rect.children.Cast<RectTransform>().Where(c => c.gameObject.activeSelf).ToArray();
        protected static float PreferredHeight(RectTransform rect)
        {
            var element = rect.GetComponent<LayoutElement>();
            var group = rect.GetComponent<LayoutGroup>();
            return element && element.preferredHeight >= 0 ? element.preferredHeight : group ? group.Preferred(rect) : rect.rect.height;
        }
        protected static void Put(RectTransform child, float x, float y, float width, float height)
        {
            child.anchorMin = child.anchorMax = new Vector2(0, 1); child.sizeDelta = new Vector2(width, height);
            child.anchoredPosition = new Vector2(x + width * child.pivot.x, -(y + height * (1 - child.pivot.y)));
        }
        internal abstract float Preferred(RectTransform rect);
        internal abstract void Arrange(RectTransform rect);
    }

    public sealed class VerticalLayoutGroup : LayoutGroup
    {
        public float spacing;
        public bool childControlWidth, childControlHeight, childForceExpandWidth = true, childForceExpandHeight = true;
        internal override float Preferred(RectTransform rect)
        {
            var children = Children(rect);
            return padding.top + padding.bottom + children.Sum(PreferredHeight) + spacing * Math.Max(0, children.Length - 1);
        }
        /// <summary>
        /// childForceExpandWidth and childForceExpandHeight are never read, so children are not
        /// stretched to fill spare space as Unity's VerticalLayoutGroup does, and children are
        /// always stacked from the top-left with no child alignment.
        /// </summary>
        internal override void Arrange(RectTransform rect)
        {
            float y = padding.top, width = rect.rect.width - padding.left - padding.right;
            foreach (var child in Children(rect))
            {
                float height = childControlHeight ? PreferredHeight(child) : child.rect.height;
                Put(child, padding.left, y, childControlWidth ? width : child.rect.width, height);
                y += height + spacing;
            }
        }
    }

    public sealed class GridLayoutGroup : LayoutGroup
    {
        public enum Constraint { Flexible, FixedColumnCount, FixedRowCount }
        public Constraint constraint;
        public int constraintCount = 2;
        public Vector2 cellSize = new Vector2(100, 100), spacing;
        /// <summary>
        /// The constraint mode is never read, so Flexible and FixedRowCount are both laid out as
        /// constraintCount fixed columns, whereas Unity derives the column count from the width for
        /// Flexible and the row count for FixedRowCount.
        /// </summary>
        int Columns => Math.Max(1, constraintCount);
        internal override float Preferred(RectTransform rect)
        {
            int rows = (Children(rect).Length + Columns - 1) / Columns;
            return padding.top + padding.bottom + rows * cellSize.y + Math.Max(0, rows - 1) * spacing.y;
        }
        internal override void Arrange(RectTransform rect)
        {
            var children = Children(rect);
            for (int i = 0; i < children.Length; i++)
                Put(children[i], padding.left + i % Columns * (cellSize.x + spacing.x), padding.top + i / Columns * (cellSize.y + spacing.y), cellSize.x, cellSize.y);
        }
    }

    public sealed class ContentSizeFitter : UIBehaviour
    {
        public enum FitMode { Unconstrained, MinSize, PreferredSize }
        public FitMode verticalFit;
    }

    public static class LayoutRebuilder
    {
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot) => Lay(layoutRoot, false);
        internal static void Lay(RectTransform rect, bool meshes)
        {
            if (!rect.gameObject.activeInHierarchy) return;
            var fitter = rect.GetComponent<ContentSizeFitter>(); var group = rect.GetComponent<LayoutGroup>();
            // Only vertical PreferredSize fitting on an object that also has a layout group is
            // applied here, whereas Unity's ContentSizeFitter also handles MinSize and sizes to
            // any layout element, such as text.
            if (fitter && group && fitter.verticalFit == ContentSizeFitter.FitMode.PreferredSize)
                rect.sizeDelta = new Vector2(rect.sizeDelta.x, rect.sizeDelta.y + group.Preferred(rect) - rect.rect.height);
            if (group) group.Arrange(rect);
            if (meshes) foreach (var graphic in rect.GetComponents<Graphic>()) if (graphic.isActiveAndEnabled) graphic.Rebuild();
            foreach (var child in rect.children.ToArray()) Lay((RectTransform)child, meshes);
        }
    }
}

namespace TMPro
{
    using UnityEngine;
    using UnityEngine.UI;

    public enum TextAlignmentOptions { TopLeft = 257, Left = 513, Center = 514, Right = 516, Baseline = 4098 }

    public class TMP_Text : MaskableGraphic
    {
        public virtual string text { get; set; } = "";
        public float fontSize = 36, fontSizeMin = 18, fontSizeMax = 72;
        public bool enableAutoSizing;
        public TextAlignmentOptions alignment = TextAlignmentOptions.TopLeft;
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_InputField : Selectable
    {
        public enum LineType { SingleLine, MultiLineSubmit, MultiLineNewline }
        public class OnChangeEvent : UnityEngine.Events.UnityEvent<string> { }
        public OnChangeEvent onValueChanged = new OnChangeEvent();
        public LineType lineType;
        public int characterLimit;
        public RectTransform textViewport;
        public TMP_Text textComponent;
        public Graphic placeholder;
        string value = "";
        public string text
        {
            get => value;
            set
            {
                value ??= "";
                if (lineType == LineType.SingleLine) value = value.Replace("\n", "");
                if (characterLimit > 0 && value.Length > characterLimit) value = value.Substring(0, characterLimit);
                if (value == this.value) return;
                this.value = value;
                if (textComponent) textComponent.text = value;
                // This stub shows or hides the placeholder's whole GameObject, whereas Unity's
                // input field toggles the placeholder Graphic's enabled flag and leaves its
                // GameObject active.
                if (placeholder) placeholder.gameObject.SetActive(value.Length == 0);
                onValueChanged.Invoke(value);
            }
        }
    }
}
