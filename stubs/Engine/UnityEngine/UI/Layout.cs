// Stand-in for Unity's UI: layout groups, fitters, CanvasScaler and GraphicRaycaster that keep their settings; preferred heights are estimated.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public abstract class LayoutGroup : UIBehaviour
    {
        public RectOffset padding { get; set; } = new RectOffset();
        public TextAnchor childAlignment { get; set; }
        public float preferredHeight => LayoutUtility.GetPreferredHeight((RectTransform)transform);
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing { get; set; }
        public bool childForceExpandWidth { get; set; } = true;
        public bool childForceExpandHeight { get; set; } = true;
        public bool childControlWidth { get; set; } = true;
        public bool childControlHeight { get; set; } = true;
        public bool childScaleWidth { get; set; }
        public bool childScaleHeight { get; set; }
    }

    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup { }
    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup { }

    public class GridLayoutGroup : LayoutGroup
    {
        public enum Constraint { Flexible, FixedColumnCount, FixedRowCount }
        public Vector2 cellSize { get; set; } = new Vector2(100f, 100f);
        public Vector2 spacing { get; set; }
        public Constraint constraint { get; set; }
        public int constraintCount { get; set; } = 2;
    }

    [RequireComponent(typeof(RectTransform))]
    public class LayoutElement : UIBehaviour
    {
        public bool ignoreLayout { get; set; }
        public float minWidth { get; set; } = -1f;
        public float minHeight { get; set; } = -1f;
        public float preferredWidth { get; set; } = -1f;
        public float preferredHeight { get; set; } = -1f;
        public float flexibleWidth { get; set; } = -1f;
        public float flexibleHeight { get; set; } = -1f;
    }

    [RequireComponent(typeof(RectTransform))]
    public class ContentSizeFitter : UIBehaviour
    {
        public enum FitMode { Unconstrained, MinSize, PreferredSize }
        public FitMode horizontalFit { get; set; }
        public FitMode verticalFit { get; set; }
    }

    public static class LayoutRebuilder
    {
        /// <summary>
        /// Both calls do nothing here, while Unity recomputes or schedules the layout of the given
        /// rect.
        /// </summary>
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot) { }
        public static void MarkLayoutForRebuild(RectTransform rect) { }
    }

    public static class LayoutUtility
    {
        public static float GetPreferredHeight(RectTransform rect)
        {
            var e = rect.GetComponent<LayoutElement>();
            // A LayoutElement's preferred height is returned as set, while Unity takes the larger
            // of it and the min height.
            if (e != null && e.enabled && e.preferredHeight >= 0f) return e.preferredHeight;
            var text = rect.GetComponent<TMPro.TMP_Text>();
            if (text != null) return text.preferredHeight;
            var group = rect.GetComponent<HorizontalOrVerticalLayoutGroup>();
            // A rect with no layout element, text or group reports its current height here, while
            // Unity reports 0 when no component supplies a layout size.
            if (group == null) return rect.rect.height;
            float total = 0f, max = 0f; int n = 0;
            foreach (Transform c in rect)
            {
                var ce = c.GetComponent<LayoutElement>();
                if (!c.gameObject.activeSelf || !(c is RectTransform r) || ce != null && ce.ignoreLayout) continue;
                float h = GetPreferredHeight(r);
                total += h; max = Mathf.Max(max, h); n++;
            }
            float pad = group.padding.top + group.padding.bottom;
            return group is VerticalLayoutGroup ? pad + total + group.spacing * Mathf.Max(0, n - 1) : pad + max;
        }
    }

    [RequireComponent(typeof(Canvas))]
    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        public enum ScreenMatchMode { MatchWidthOrHeight, Expand, Shrink }
        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; } = new Vector2(800f, 600f);
        public ScreenMatchMode screenMatchMode { get; set; }
        public float matchWidthOrHeight { get; set; }
    }

    [RequireComponent(typeof(Canvas))]
    public class GraphicRaycaster : BaseRaycaster
    {
        public enum BlockingObjects { None, TwoD, ThreeD, All }
        public BlockingObjects blockingObjects { get; set; }
        public LayerMask blockingMask { get; set; } = -1;
    }
}
