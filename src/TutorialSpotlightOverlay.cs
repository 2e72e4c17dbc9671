/*
 * Draws a dim layer over its RectTransform as one quad, or as four strips around a rectangular
 * hole kept in its local space. The hole is set from a UI target's corners, from a projected world
 * position with a pixel size, or directly. Each setter marks vertices dirty so OnPopulateMesh
 * rebuilds the mesh. Raycast lets pointer events pass through the hole unless hole interaction is
 * blocked.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

// Screen-space-camera tutorial overlay that dims the screen and cuts a rectangular hole.
[RequireComponent(typeof(CanvasRenderer))]
public class TutorialSpotlightOverlay : MaskableGraphic
{
    [SerializeField] private bool allowRaycastsThroughHole = true;
    [SerializeField] private bool showHole;
    [SerializeField] private Rect holeLocalRect;

    public bool HasHole => showHole;
    public Rect HoleLocalRect => holeLocalRect;
    /// <summary>
    /// Checked before allowRaycastsThroughHole, so setting it keeps the hole visible but not
    /// clickable.
    /// </summary>
    public bool BlockHoleInteraction { get; set; }

    public void ShowHole(RectTransform target, float padding = 20f)
    {
        if (target == null)
        {
            HideHole();
            return;
        }

        Vector3[] worldCorners = new Vector3[4];
        Vector2[] localCorners = new Vector2[4];
        target.GetWorldCorners(worldCorners);

        // Each canvas gets its own camera, null for Screen Space Overlay as Unity's conversion
        // helpers expect, so the target may sit in a different canvas from the overlay.
        Camera worldCamera = GetCanvasCamera(target.GetComponentInParent<Canvas>());
        Camera overlayCamera = GetCanvasCamera(canvas);

        for (int i = 0; i < worldCorners.Length; i++)
        {
            Vector2 screenCorner = RectTransformUtility.WorldToScreenPoint(
                worldCamera,
                worldCorners[i]);

            RectTransformUtility.ScreenPointToLocalPointInRectangle(
                rectTransform,
                screenCorner,
                overlayCamera,
                out localCorners[i]);
        }

        // Bounding box of the four projected corners, so a rotated target still yields an
        // axis-aligned hole covering it.
        Rect localRect = RectFromPoints(localCorners);
        // Padding grows each side: a 100x50 rect with padding 20 becomes 140x90.
        localRect.xMin -= padding;
        localRect.yMin -= padding;
        localRect.xMax += padding;
        localRect.yMax += padding;

        SetHoleLocalRect(localRect);
    }

    public void ShowHole(Vector3 worldPosition, Camera worldCamera, Vector2 screenSize, float padding = 20f)
    {
        Camera cameraToUse = worldCamera != null ? worldCamera : Camera.main;
        if (cameraToUse == null)
        {
            HideHole();
            return;
        }

        Vector2 screenCenter = RectTransformUtility.WorldToScreenPoint(cameraToUse, worldPosition);
        // screenSize is in pixels around the projected centre: centre (500, 300) with size 160x160
        // spans 420..580 by 220..380 on screen before padding is added in local units.
        Vector2 halfSize = screenSize * 0.5f;
        Camera overlayCamera = GetCanvasCamera(canvas);
        Vector2 minLocal;
        Vector2 maxLocal;

        RectTransformUtility.ScreenPointToLocalPointInRectangle(rectTransform, screenCenter - halfSize, overlayCamera, out minLocal);
        RectTransformUtility.ScreenPointToLocalPointInRectangle(rectTransform, screenCenter + halfSize, overlayCamera, out maxLocal);

        // Min and Max keep the rect valid whichever way the two converted points land.
        Rect holeRect = Rect.MinMaxRect(
            Mathf.Min(minLocal.x, maxLocal.x) - padding,
            Mathf.Min(minLocal.y, maxLocal.y) - padding,
            Mathf.Max(minLocal.x, maxLocal.x) + padding,
            Mathf.Max(minLocal.y, maxLocal.y) + padding);

        SetHoleLocalRect(holeRect);
    }

    public void SetHoleLocalRect(Rect rect)
    {
        holeLocalRect = rect;
        showHole = true;
        SetVerticesDirty();
    }

    public void HideHole()
    {
        showHole = false;
        SetVerticesDirty();
    }

    public override bool Raycast(Vector2 screenPoint, Camera eventCamera)
    {
        if (!base.Raycast(screenPoint, eventCamera))
        {
            return false;
        }

        // True means the overlay takes the event; only a point inside a shown, passable hole
        // returns false, letting the graphic behind receive it.
        if (BlockHoleInteraction || !allowRaycastsThroughHole || !showHole)
        {
            return true;
        }

        RectTransformUtility.ScreenPointToLocalPointInRectangle(rectTransform, screenPoint, eventCamera, out Vector2 localPoint);
        return !holeLocalRect.Contains(localPoint);
    }

    protected override void OnPopulateMesh(VertexHelper vh)
    {
        vh.Clear();

        Rect bounds = rectTransform.rect;
        if (!showHole)
        {
            AddQuad(vh, bounds);
            return;
        }

        // A hole clipped to nothing, such as one lying fully outside the bounds, falls back to a
        // full dim quad.
        Rect hole = ClipRect(holeLocalRect, bounds);
        if (hole.width <= 0f || hole.height <= 0f)
        {
            AddQuad(vh, bounds);
            return;
        }

        // Top and bottom strips span the full width; left and right strips span only the hole's
        // height, so the four never overlap.
        AddQuad(vh, Rect.MinMaxRect(bounds.xMin, hole.yMax, bounds.xMax, bounds.yMax));
        AddQuad(vh, Rect.MinMaxRect(bounds.xMin, bounds.yMin, bounds.xMax, hole.yMin));
        AddQuad(vh, Rect.MinMaxRect(bounds.xMin, hole.yMin, hole.xMin, hole.yMax));
        AddQuad(vh, Rect.MinMaxRect(hole.xMax, hole.yMin, bounds.xMax, hole.yMax));
    }

    /// <summary>
    /// Expects at least one point; both callers pass four corners.
    /// </summary>
    private static Rect RectFromPoints(Vector2[] points)
    {
        float minX = points[0].x;
        float maxX = points[0].x;
        float minY = points[0].y;
        float maxY = points[0].y;

        for (int i = 1; i < points.Length; i++)
        {
            minX = Mathf.Min(minX, points[i].x);
            maxX = Mathf.Max(maxX, points[i].x);
            minY = Mathf.Min(minY, points[i].y);
            maxY = Mathf.Max(maxY, points[i].y);
        }

        return Rect.MinMaxRect(minX, minY, maxX, maxY);
    }

    private static Rect ClipRect(Rect rect, Rect bounds)
    {
        return Rect.MinMaxRect(
            Mathf.Clamp(rect.xMin, bounds.xMin, bounds.xMax),
            Mathf.Clamp(rect.yMin, bounds.yMin, bounds.yMax),
            Mathf.Clamp(rect.xMax, bounds.xMin, bounds.xMax),
            Mathf.Clamp(rect.yMax, bounds.yMin, bounds.yMax));
    }

    private static Camera GetCanvasCamera(Canvas canvasToCheck)
    {
        if (canvasToCheck == null || canvasToCheck.renderMode == RenderMode.ScreenSpaceOverlay)
        {
            return null;
        }

        return canvasToCheck.worldCamera;
    }

    private void AddQuad(VertexHelper vh, Rect rect)
    {
        // Strips with no area, such as when the hole touches a bounds edge, add no vertices.
        if (rect.width <= 0f || rect.height <= 0f)
        {
            return;
        }

        int startVertex = vh.currentVertCount;
        Color32 vertexColor = color;

        vh.AddVert(new Vector3(rect.xMin, rect.yMin), vertexColor, Vector2.zero);
        vh.AddVert(new Vector3(rect.xMin, rect.yMax), vertexColor, Vector2.up);
        vh.AddVert(new Vector3(rect.xMax, rect.yMax), vertexColor, Vector2.one);
        vh.AddVert(new Vector3(rect.xMax, rect.yMin), vertexColor, Vector2.right);

        vh.AddTriangle(startVertex, startVertex + 1, startVertex + 2);
        vh.AddTriangle(startVertex, startVertex + 2, startVertex + 3);
    }
}
