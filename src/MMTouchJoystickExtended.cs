/*
 * Drives an on-screen joystick knob from one tracked pointer, measuring each drag against a rest
 * position in the parent's local space and producing a value whose length is at most 1. Initialize
 * captures that rest position and the component references; until it succeeds, Update and
 * OnPointerDown do nothing. Release, end of drag, disable, focus loss, pause and the CanvasGroup
 * and timeScale cancel rules all go through ResetJoystick, which snaps the knob home and emits
 * zero values.
 */
using MoreMountains.Tools;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public sealed class MMTouchJoystickExtended : MMTouchJoystick
{
    private RectTransform _rect;
    private RectTransform _parentRect;
    private Canvas _canvas;
    private CanvasGroup _baseGroup;
    private Vector3 _restPosition;
    private bool _hasRestPosition;
    private int? _pointerId;
    private bool _preserveActiveDragWhileHidden;

    /// <summary>
    /// The flag is kept only while a pointer is owned, so a call with no drag active stores false;
    /// ResetJoystick clears it, so it lasts one drag. The cancel rules are then checked at once.
    /// </summary>
    public void SetPreserveActiveDragWhileHidden(bool preserve)
    {
        _preserveActiveDragWhileHidden = preserve && _pointerId.HasValue;

        if (_pointerId.HasValue && ShouldCancelDrag())
        {
            ResetJoystick();
        }
    }

    private bool IsBaseHidden
    {
        get
        {
            // With no CanvasGroup on the parent, the base never counts as hidden.
            return _baseGroup != null && (_baseGroup.alpha <= 0f || !_baseGroup.blocksRaycasts);
        }
    }

    /// <summary>
    /// A non-interactable base always cancels. A visible base cancels only while preserving with
    /// timeScale at or below zero. A hidden base cancels unless preserving, and preserving still
    /// cancels at timeScale zero, so with preservation off, hiding the base ends the drag.
    /// </summary>
    private bool ShouldCancelDrag()
    {
        if (_baseGroup != null && !_baseGroup.interactable)
        {
            return true;
        }

        if (!IsBaseHidden)
        {
            return _preserveActiveDragWhileHidden && Time.timeScale <= 0f;
        }

        return !_preserveActiveDragWhileHidden || Time.timeScale <= 0f;
    }

    public override void Initialize()
    {
        _rect = transform as RectTransform;
        _parentRect = transform.parent as RectTransform;
        _canvas = GetComponentInParent<Canvas>();
        _baseGroup = _parentRect != null ? _parentRect.GetComponent<CanvasGroup>() : null;

        if (_rect == null || _parentRect == null || _canvas == null)
        {
            return;
        }

        // The rest position is captured once, so a later Initialize after the knob moved still
        // restores the original spot.
        if (!_hasRestPosition)
        {
            _restPosition = _rect.anchoredPosition3D;
            _hasRestPosition = true;
        }

        _rect.anchoredPosition3D = _restPosition;
        base.Initialize();
        _targetOpacity = _initialOpacity;
        RawValue = Vector2.zero;
    }

    protected override void Update()
    {
        if (!_hasRestPosition)
        {
            return;
        }

        // Checking every frame ends a held drag when the base is hidden or time is paused, even if
        // no drag event arrives.
        if (_pointerId.HasValue && ShouldCancelDrag())
        {
            ResetJoystick();
        }

        base.Update();
    }

    public override void OnPointerDown(PointerEventData data)
    {
        // A second pointer is ignored while one is owned, and presses on a hidden or
        // non-interactable base never start a drag.
        if (!isActiveAndEnabled ||
            !_hasRestPosition ||
            _pointerId.HasValue ||
            IsBaseHidden ||
            (_baseGroup != null && !_baseGroup.interactable))
        {
            return;
        }

        _pointerId = data.pointerId;
        base.OnPointerDown(data);
    }

    public override void OnDrag(PointerEventData data)
    {
        if (!isActiveAndEnabled || !_pointerId.HasValue || _pointerId.Value != data.pointerId || _parentRect == null)
        {
            return;
        }

        if (ShouldCancelDrag())
        {
            ResetJoystick();
            return;
        }

        // Screen Space Overlay canvases need a null camera for the conversion; otherwise the press
        // camera is used, falling back to TargetCamera.
        Camera cameraToUse = _canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null :
            data.pressEventCamera != null ? data.pressEventCamera : TargetCamera;

        if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(_parentRect, data.position, cameraToUse, out Vector2 localPoint))
        {
            return;
        }

        // Where the pivot sits within the anchor range; anchoredPosition is measured from this
        // point of the parent rect.
        Vector2 anchorRatio = new Vector2(
            Mathf.Lerp(_rect.anchorMin.x, _rect.anchorMax.x, _rect.pivot.x),
            Mathf.Lerp(_rect.anchorMin.y, _rect.anchorMax.y, _rect.pivot.y));

        // Parent-local point that the rest position occupies. Example: parent rect min
        // (-500,-300), anchors (0,0) and rest (150,150) give origin (-350,-150); a touch at
        // (-250,-150) gives direction (100,0).
        Vector2 anchoredOrigin = _parentRect.rect.min + Vector2.Scale(_parentRect.rect.size, anchorRatio) + (Vector2)_restPosition;
        Vector2 rawDirection = localPoint - anchoredOrigin;

        if (!HorizontalAxisEnabled)
        {
            rawDirection.x = 0f;
        }

        if (!VerticalAxisEnabled)
        {
            rawDirection.y = 0f;
        }

        // The floor keeps the division below from dividing by zero. Continuing the example with
        // MaxRange 50, (100,0) clamps to (50,0) and RawValue becomes (1,0).
        float maxRange = Mathf.Max(0.001f, MaxRange);
        rawDirection = Vector2.ClampMagnitude(rawDirection, maxRange);

        _rect.anchoredPosition3D = _restPosition + (Vector3)rawDirection;
        RawValue = rawDirection / maxRange;
        OnDragEvent?.Invoke();
    }

    public override void OnPointerUp(PointerEventData data)
    {
        if (_pointerId.HasValue && _pointerId.Value == data.pointerId)
        {
            ResetJoystick();
        }
    }

    public override void OnEndDrag(PointerEventData data)
    {
        OnPointerUp(data);
    }

    public override void ResetJoystick()
    {
        bool hadPointer = _pointerId.HasValue;
        _pointerId = null;
        _preserveActiveDragWhileHidden = false;

        if (_rect != null && _hasRestPosition)
        {
            _rect.anchoredPosition3D = _restPosition;
        }

        RawValue = Vector2.zero;
        NormalizedValue = Vector2.zero;
        Magnitude = 0f;
        _targetOpacity = _initialOpacity;

        if (_canvasGroup != null)
        {
            _canvasGroup.alpha = _initialOpacity;
        }

        JoystickValue?.Invoke(Vector2.zero);
        JoystickNormalizedValue?.Invoke(Vector2.zero);
        JoystickMagnitudeValue?.Invoke(0f);

        // The release event fires only when a drag was active, so resets from disable, focus loss
        // or pause with no pointer stay silent.
        if (hadPointer)
        {
            OnPointerUpEvent?.Invoke();
        }
    }

    /// <summary>
    /// Resetting on disable, focus loss and pause keeps a missed pointer-up from leaving the knob
    /// held off-center.
    /// </summary>
    private void OnDisable()
    {
        ResetJoystick();
    }

    private void OnApplicationFocus(bool focused)
    {
        if (!focused)
        {
            ResetJoystick();
        }
    }

    private void OnApplicationPause(bool paused)
    {
        if (paused)
        {
            ResetJoystick();
        }
    }
}
