/*
 * Builds uGUI elements in code: rect transforms, TextMeshPro labels, scroll views with a
 * scrollbar, MPButton buttons, item icons and tooltips. PrepareNativeStyle captures the sprite,
 * material and image type of an active MPButton already in the scene and keeps them in static
 * fields. Background then gives buttons and scrollbar handles that look, or a plain dark fill when
 * nothing was captured. Widgets built before PrepareNativeStyle succeeds keep the fallback look.
 */
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace BetterQueue
{
    internal static class Widgets
    {
        internal static readonly Color Muted = new Color(0.62f, 0.65f, 0.7f);
        /// <summary>
        /// These are shared by every widget built afterwards; prepared stays false until an Image
        /// is found, so later calls retry.
        /// </summary>
        static Sprite sprite; static Material material; static Image.Type type; static bool prepared;

        internal static void PrepareNativeStyle()
        {
            if (prepared) return;
            var native = Object.FindObjectOfType<MPButton>();
            // Uses the button's target graphic if it is an Image, else an Image on the same
            // object.
            var image = native ? native.targetGraphic as Image ?? native.GetComponent<Image>() : null;
            if (!image) return;
            prepared = true; sprite = image.sprite; material = image.material; type = image.type;
        }

        static Image Background(GameObject target, Color tint)
        {
            var image = target.AddComponent<Image>();
            // The captured image type is used only with the captured sprite; without one the image
            // is drawn Simple.
            image.sprite = sprite; image.material = material; image.type = sprite ? type : Image.Type.Simple; image.color = tint;
            return image;
        }

        internal static TextMeshProUGUI Text(Transform parent, string value, float size, Color? color, TextAlignmentOptions alignment)
        {
            var text = Rect(parent, "Text").gameObject.AddComponent<TextMeshProUGUI>();
            // Labels don't take raycasts, so clicks reach the button or view behind them.
            text.text = value; text.fontSize = size; text.color = color ?? Color.white; text.alignment = alignment; text.raycastTarget = false;
            return text;
        }

        internal static RectTransform Rect(Transform parent, string name)
        {
            var rect = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
            rect.SetParent(parent, false);
            return rect;
        }

        internal static void Place(RectTransform rect, float xMin, float yMin, float xMax, float yMax)
        {
            rect.anchorMin = new Vector2(xMin, yMin); rect.anchorMax = new Vector2(xMax, yMax);
            // The arguments are fractions of the parent rect and the offsets are zeroed, so
            // 0,0,1,1 fills the parent exactly.
            rect.offsetMin = rect.offsetMax = Vector2.zero;
        }

        internal static RectTransform Scroll(Transform parent, string name, out RectTransform view, bool vertical)
        {
            view = Rect(parent, name);
            // The translucent Image also lets empty parts of the view catch drags, and RectMask2D
            // clips children to the view.
            view.gameObject.AddComponent<Image>().color = new Color(0, 0, 0, 0.25f);
            view.gameObject.AddComponent<RectMask2D>();
            var content = Rect(view, "Content");
            // Content is pinned to the top, full width and zero height; callers or a layout
            // component must grow it before there is anything to scroll.
            content.anchorMin = new Vector2(0, 1); content.anchorMax = Vector2.one; content.pivot = new Vector2(0.5f, 1);
            content.sizeDelta = Vector2.zero; content.anchoredPosition = Vector2.zero;
            var scroll = view.gameObject.AddComponent<ScrollRect>();
            scroll.viewport = view; scroll.content = content; scroll.vertical = vertical; scroll.horizontal = !vertical;
            return content;
        }

        internal static void Scrollbar(RectTransform view)
        {
            var bar = Rect(view, "Scrollbar");
            bar.anchorMin = new Vector2(1, 0); bar.anchorMax = Vector2.one; bar.pivot = new Vector2(1, 0.5f); bar.sizeDelta = new Vector2(6, 0);
            bar.gameObject.AddComponent<Image>().color = new Color(1, 1, 1, 0.08f);
            var handle = Rect(bar, "Handle"); Place(handle, 0, 0, 1, 1);
            var scrollbar = bar.gameObject.AddComponent<UnityEngine.UI.Scrollbar>();
            scrollbar.handleRect = handle; scrollbar.targetGraphic = Background(handle.gameObject, new Color(1, 1, 1, 0.35f));
            scrollbar.direction = UnityEngine.UI.Scrollbar.Direction.BottomToTop;
            // The view must come from Scroll; otherwise GetComponent returns null and this throws.
            view.GetComponent<ScrollRect>().verticalScrollbar = scrollbar;
        }

        internal static MPButton Button(Transform parent, string label, UnityAction action)
        {
            var button = ItemButton(parent, action); button.name = label;
            var text = Text(button.transform, label, 18, null, TextAlignmentOptions.Center);
            Place(text.rectTransform, 0, 0, 1, 1); text.enableAutoSizing = true;
            return button;
        }

        internal static MPButton ItemButton(Transform parent, UnityAction action)
        {
            var rect = Rect(parent, "Button");
            var button = rect.gameObject.AddComponent<MPButton>();
            // White leaves the native sprite's colors as they are; the dark fill is used when no
            // style was captured.
            button.targetGraphic = Background(rect.gameObject, sprite ? Color.white : new Color(0.22f, 0.24f, 0.28f, 0.95f));
            button.onClick.AddListener(action);
            return button;
        }

        internal static Image Icon(Transform parent, RoR2.ItemDef item, float xMin, float yMin, float xMax, float yMax)
        {
            var rect = Rect(parent, "Icon"); Place(rect, xMin, yMin, xMax, yMax);
            var image = rect.gameObject.AddComponent<Image>(); image.raycastTarget = false; image.preserveAspect = true;
            ItemArtwork.Assign(image, item);
            return image;
        }

        internal static void Tip(GameObject target, string title, string body, Color titleColor)
        {
            var tip = target.AddComponent<TooltipProvider>();
            tip.overrideTitleText = title; tip.overrideBodyText = body; tip.titleColor = titleColor; tip.bodyColor = Color.white;
        }

        internal static void Clear(RectTransform parent)
        {
            // Unity's Destroy takes effect at the end of the frame, so SetActive(false) hides each
            // child at once; walking backwards keeps indices valid should a child be detached
            // immediately.
            for (int i = parent.childCount - 1; i >= 0; i--)
            {
                var child = parent.GetChild(i).gameObject;
                child.SetActive(false); Object.Destroy(child);
            }
        }
    }
}
