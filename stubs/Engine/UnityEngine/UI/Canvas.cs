// Stand-in for Unity's UI: Canvas, CanvasGroup, CanvasRenderer and the small UnityEngine types the UI uses; they keep values, nothing is drawn.
using System;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    [RequireComponent(typeof(RectTransform))]
    public class Canvas : Behaviour
    {
        public delegate void WillRenderCanvases();
        static WillRenderCanvases pre;
        static Pump pump;
        public static event WillRenderCanvases preWillRenderCanvases
        {
            // Unity raises this itself before canvases render; here the first subscription creates
            // a hidden, persistent object whose LateUpdate invokes the subscribers every frame.
            add
            {
                pre += value;
                if (pump != null) return;
                var go = new GameObject("[CanvasUpdates]") { hideFlags = HideFlags.HideAndDontSave };
                DontDestroyOnLoad(go);
                pump = go.AddComponent<Pump>();
            }
            remove => pre -= value;
        }
        public static void ForceUpdateCanvases() => pre?.Invoke();
        sealed class Pump : MonoBehaviour { void LateUpdate() => ForceUpdateCanvases(); }

        RenderMode mode;
        public RenderMode renderMode { get => mode; set { mode = value; Center(); } }
        public int sortingOrder { get; set; }
        public bool overrideSorting { get; set; }
        public Camera worldCamera { get; set; }
        public float planeDistance { get; set; } = 100f;
        public int targetDisplay { get; set; }
        public string sortingLayerName { get; set; } = "Default";
        public int sortingLayerID { get; set; }
        public float scaleFactor { get; set; } = 1f;
        public bool isRootCanvas => transform.parent == null || transform.parent.GetComponentInParent<Canvas>(true) == null;
        public Canvas rootCanvas { get { var c = this; for (var t = transform.parent; t != null; t = t.parent) if (t.GetComponent<Canvas>() is Canvas p) c = p; return c; } }

        void Awake() => Center();
        /// <summary>
        /// Unity drives a root screen-space canvas's rect itself; here only its position is set, to
        /// half of RectTransform.RootSize.
        /// </summary>
        void Center()
        {
            if (mode != RenderMode.WorldSpace && transform is RectTransform && isRootCanvas)
                transform.position = new Vector3(RectTransform.RootSize.x * .5f, RectTransform.RootSize.y * .5f, transform.position.z);
        }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
        public bool ignoreParentGroups { get; set; }
    }

    public sealed class CanvasRenderer : Component { }

    public interface ICanvasRaycastFilter
    {
        bool IsRaycastLocationValid(Vector2 sp, Camera eventCamera);
    }

    [Serializable]
    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    }

    public class Font : Object { }
}
