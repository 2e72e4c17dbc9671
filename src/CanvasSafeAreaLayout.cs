/*
 * Shrinks chosen child RectTransforms of a root screen-space-overlay canvas so they stay inside
 * Screen.safeArea. In play mode it records each root's original offsets on enable. Before every
 * canvas render it converts the safe-area edges from screen pixels into canvas units and adds them
 * to those originals. On disable it puts the originals back, and work is skipped while the safe
 * area, screen size and canvas size match the last applied values.
 */
using UnityEngine;

// Keeps full-screen Canvas content inside the device safe area. Use with MobileAspectCanvasScaler:
// MobileAspectCanvasScaler fits the logical canvas width/height, then this layout moves content inward
// by the notch/status-area amounts that the device reports.
[DisallowMultipleComponent]
[RequireComponent(typeof(Canvas))]
public sealed class CanvasSafeAreaLayout : MonoBehaviour
{
    [Tooltip("Content in unrotated, full-canvas layout containers. Select a container or its descendants, never both. Exclude full-screen backgrounds and overlays.")]
    [SerializeField] private RectTransform[] contentRoots = new RectTransform[0];

    private Canvas _canvas;
    private RectTransform _canvasRect;
    /// <summary>
    /// One entry per contentRoots slot at the same index; slots that fail IsContentTarget keep a
    /// null Target and are skipped later.
    /// </summary>
    private RootLayout[] _originalLayouts;
    /// <summary>
    /// These cached sizes let ApplySafeArea skip frames where nothing changed, since it runs before
    /// every canvas render.
    /// </summary>
    private Rect _lastSafeArea;
    private Vector2 _lastScreenSize;
    private Vector2 _lastCanvasSize;
    private bool _hasAppliedLayout;

    private void OnEnable()
    {
        if (!Application.isPlaying)
        {
            return;
        }

        CaptureLayout();
        // Running before canvases render means offsets are corrected on the first frame and
        // whenever the safe area changes.
        Canvas.preWillRenderCanvases += RefreshLayout;
    }

    private void OnDisable()
    {
        Canvas.preWillRenderCanvases -= RefreshLayout;

        if (_originalLayouts != null)
        {
            for (int i = 0; i < _originalLayouts.Length; i++)
            {
                RootLayout layout = _originalLayouts[i];
                if (layout.Target == null) continue;

                layout.Target.offsetMin = layout.OffsetMin;
                layout.Target.offsetMax = layout.OffsetMax;
            }
        }

        _originalLayouts = null;
        _hasAppliedLayout = false;
    }

    private void CaptureLayout()
    {
        _canvas = GetComponent<Canvas>();
        _canvasRect = transform as RectTransform;
        _originalLayouts = new RootLayout[contentRoots.Length];

        for (int i = 0; i < contentRoots.Length; i++)
        {
            RectTransform root = contentRoots[i];
            if (!IsContentTarget(root)) continue;

            _originalLayouts[i] = new RootLayout
            {
                Target = root,
                OffsetMin = root.offsetMin,
                OffsetMax = root.offsetMax,
            };
        }

        _hasAppliedLayout = false;
    }

    private void RefreshLayout()
    {
        ApplySafeArea(Screen.safeArea, new Vector2(Screen.width, Screen.height));
    }

    private void ApplySafeArea(Rect safeArea, Vector2 screenSize)
    {
        // The pixel-to-canvas mapping below assumes the canvas spans the whole screen, which holds
        // for a root Screen Space Overlay canvas on the first display; non-positive sizes give no
        // usable fractions, so they are skipped.
        if (_canvas == null
            || _canvasRect == null
            || _originalLayouts == null
            || !_canvas.isRootCanvas
            || _canvas.renderMode != RenderMode.ScreenSpaceOverlay
            || _canvas.targetDisplay != 0
            || screenSize.x <= 0f
            || screenSize.y <= 0f
            || safeArea.width <= 0f
            || safeArea.height <= 0f)
        {
            return;
        }

        Vector2 canvasSize = _canvasRect.rect.size;
        if (canvasSize.x <= 0f || canvasSize.y <= 0f)
        {
            return;
        }

        if (_hasAppliedLayout
            && safeArea == _lastSafeArea
            && screenSize == _lastScreenSize
            && canvasSize == _lastCanvasSize)
        {
            return;
        }

        // Edges become screen fractions times canvas size: screen 1000x2000, safe y 100..1900,
        // canvas 1080x2160 gives inset.y = 0.05 * 2160 = 108 and insetMax.y = (0.95 - 1) * 2160 =
        // -108.
        Vector2 inset = new Vector2(
            (Mathf.Clamp01(safeArea.xMin / screenSize.x) * canvasSize.x),
            (Mathf.Clamp01(safeArea.yMin / screenSize.y) * canvasSize.y));
        Vector2 insetMax = new Vector2(
            (Mathf.Clamp01(safeArea.xMax / screenSize.x) - 1f) * canvasSize.x,
            (Mathf.Clamp01(safeArea.yMax / screenSize.y) - 1f) * canvasSize.y);

        for (int i = 0; i < _originalLayouts.Length; i++)
        {
            RootLayout layout = _originalLayouts[i];
            RectTransform target = layout.Target;
            if (!IsContentTarget(target)) continue;

            // Converting canvas-local to world and back into the parent's space gives the insets
            // in the units the target's offsets use, even under scaled parents.
            Vector2 minInset = target.parent.InverseTransformVector(transform.TransformVector(inset));
            Vector2 maxInset = target.parent.InverseTransformVector(transform.TransformVector(insetMax));
            // Offsets are always original plus inset, so repeated applies never accumulate.
            target.offsetMin = layout.OffsetMin + AnchorInset(target.anchorMin, minInset, maxInset);
            target.offsetMax = layout.OffsetMax + AnchorInset(target.anchorMax, minInset, maxInset);
        }

        _lastSafeArea = safeArea;
        _lastScreenSize = screenSize;
        _lastCanvasSize = canvasSize;
        _hasAppliedLayout = true;
    }

    private bool IsContentTarget(RectTransform target)
    {
        return target != null
            && target != _canvasRect
            && target.IsChildOf(transform)
            && target.parent is RectTransform;
    }

    /// <summary>
    /// Blends the two edge insets by anchor: a stretched root (anchors 0 and 1) takes the bottom
    /// inset on offsetMin and the top on offsetMax, while a 0.5 anchor with insets 0 and -100
    /// shifts both offsets by -50 without resizing.
    /// </summary>
    private static Vector2 AnchorInset(Vector2 anchor, Vector2 insetMin, Vector2 insetMax)
    {
        return new Vector2(
            Mathf.Lerp(insetMin.x, insetMax.x, anchor.x),
            Mathf.Lerp(insetMin.y, insetMax.y, anchor.y));
    }

    private struct RootLayout
    {
        public RectTransform Target;
        public Vector2 OffsetMin;
        public Vector2 OffsetMax;
    }
}
