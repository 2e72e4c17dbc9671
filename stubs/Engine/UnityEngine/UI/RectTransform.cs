// Stand-in for Unity's UI: RectTransform with rects computed from anchors, pivot and the parent, and screen/local conversions.
using System.Collections.Generic;

namespace UnityEngine
{
    public class RectTransform : Transform
    {
        public enum Axis { Horizontal, Vertical }
        internal static Vector2 RootSize => new Vector2(Screen.width, Screen.height);
        Vector2 aMin = new Vector2(.5f, .5f), aMax = new Vector2(.5f, .5f), piv = new Vector2(.5f, .5f), size = new Vector2(100f, 100f);

        Rect ParentRect => parent is RectTransform p ? p.rect : new Rect(-RootSize * .5f, RootSize);
        bool DrivenByCanvas => GetComponent<Canvas>() is Canvas c && c.renderMode != RenderMode.WorldSpace && c.isRootCanvas;
        Vector2 AnchorRef { get { var r = ParentRect; return r.min + Vector2.Scale(r.size, aMin + Vector2.Scale(aMax - aMin, piv)); } }

        void Keep(bool self, System.Action change)
        {
            var kept = new List<(RectTransform, Vector2)>();
            Collect(this, kept, self);
            change();
            foreach (var (t, ap) in kept) t.anchoredPosition = ap;
        }
        static void Collect(RectTransform t, List<(RectTransform, Vector2)> list, bool self)
        {
            if (self) list.Add((t, t.anchoredPosition));
            foreach (Transform c in t) if (c is RectTransform r) Collect(r, list, true);
        }

        public Vector2 anchorMin { get => aMin; set => Keep(true, () => aMin = value); }
        public Vector2 anchorMax { get => aMax; set => Keep(true, () => aMax = value); }
        public Vector2 pivot { get => piv; set => Keep(true, () => piv = value); }
        public Vector2 sizeDelta { get => size; set => Keep(false, () => size = value); }
        public Vector2 anchoredPosition
        {
            get => (Vector2)localPosition - AnchorRef;
            set { var a = AnchorRef + value; localPosition = new Vector3(a.x, a.y, localPosition.z); }
        }
        public Vector3 anchoredPosition3D
        {
            get { var a = anchoredPosition; return new Vector3(a.x, a.y, localPosition.z); }
            set { anchoredPosition = value; var l = localPosition; localPosition = new Vector3(l.x, l.y, value.z); }
        }
        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(size, piv);
            set { var d = value - offsetMin; sizeDelta = size - d; anchoredPosition += Vector2.Scale(d, Vector2.one - piv); }
        }
        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(size, Vector2.one - piv);
            set { var d = value - offsetMax; sizeDelta = size + d; anchoredPosition += Vector2.Scale(d, piv); }
        }
        public Rect rect
        {
            get
            {
                // A root screen-space canvas gets the full screen size with no CanvasScaler scale
                // factor applied, while Unity divides the screen size by the canvas scale factor.
                var s = DrivenByCanvas ? RootSize : Vector2.Scale(ParentRect.size, aMax - aMin) + size;
                return new Rect(-Vector2.Scale(piv, s), s);
            }
        }

        public override void SetParent(Transform p, bool worldPositionStays)
        {
            if (worldPositionStays) Keep(false, () => base.SetParent(p, true));
            else Keep(true, () => base.SetParent(p, false));
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float value)
        {
            int i = (int)axis; var s = size;
            s[i] = value - ParentRect.size[i] * (aMax[i] - aMin[i]);
            sizeDelta = s;
        }

        public void GetWorldCorners(Vector3[] corners)
        {
            var r = rect;
            corners[0] = TransformPoint(new Vector3(r.xMin, r.yMin)); corners[1] = TransformPoint(new Vector3(r.xMin, r.yMax));
            corners[2] = TransformPoint(new Vector3(r.xMax, r.yMax)); corners[3] = TransformPoint(new Vector3(r.xMax, r.yMin));
        }
    }

    public static class RectTransformUtility
    {
        static Vector3 ScreenToWorld(RectTransform rect, Vector2 screen, Camera cam)
        {
            float z = rect.position.z;
            if (cam == null) return new Vector3(screen.x, screen.y, z);
            // With a camera, the point is put at the rect's depth along the camera's z axis rather
            // than where the screen ray meets the rect's plane as in Unity, so tilted rects map
            // differently.
            return cam.ScreenToWorldPoint(new Vector3(screen.x, screen.y, z - cam.transform.position.z));
        }

        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = rect.InverseTransformPoint(ScreenToWorld(rect, screenPoint, cam));
            // Always reports a hit, whereas Unity returns false when the screen ray misses the
            // rect's plane.
            return true;
        }

        public static bool ScreenPointToWorldPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector3 worldPoint)
        {
            worldPoint = ScreenToWorld(rect, screenPoint, cam);
            return true;
        }

        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
        {
            ScreenPointToLocalPointInRectangle(rect, screenPoint, cam, out var local);
            return rect.rect.Contains(local);
        }

        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) => cam == null ? (Vector2)worldPoint : (Vector2)cam.WorldToScreenPoint(worldPoint);

        public static Bounds CalculateRelativeRectTransformBounds(Transform root, Transform child)
        {
            var corners = new Vector3[4];
            bool any = false;
            var b = new Bounds();
            foreach (var r in child.GetComponentsInChildren<RectTransform>())
            {
                r.GetWorldCorners(corners);
                foreach (var c in corners)
                {
                    var p = root.InverseTransformPoint(c);
                    if (any) b.Encapsulate(p); else { b = new Bounds(p, Vector3.zero); any = true; }
                }
            }
            return b;
        }
    }
}
