/*
 * Limits UI raycasts on this RectTransform to the ellipse inscribed in its rect, so clicks on a
 * round button's corners miss.
 */
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(RectTransform))]
public sealed class RoundButtonRaycastFilter : MonoBehaviour, ICanvasRaycastFilter
{
    public bool IsRaycastLocationValid(Vector2 screenPoint, Camera eventCamera)
    {
        // A disabled filter passes every raycast instead of blocking clicks.
        if (!isActiveAndEnabled)
            return true;

        var rect = (RectTransform)transform;
        if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(rect, screenPoint, eventCamera, out var localPoint))
            return false;

        var bounds = rect.rect;
        if (bounds.width <= 0f || bounds.height <= 0f)
            return false;

        var delta = localPoint - bounds.center;
        var normalizedX = delta.x / (bounds.width * 0.5f);
        var normalizedY = delta.y / (bounds.height * 0.5f);
        // For a 200x100 rect, a point 50,25 from the center gives 0.25+0.25=0.5 and hits; a point
        // 90,45 gives 0.81+0.81 and misses.
        return normalizedX * normalizedX + normalizedY * normalizedY <= 1f;
    }
}
