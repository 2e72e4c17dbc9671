/*
 * Touch button that lets one pointer hold it at a time and forcibly releases that pointer whenever
 * input should stop. Input stops when this button is not interactable or active, time is paused,
 * the input manager has detection off or an enabled parent CanvasGroup hides or blocks it.
 * Disabling, losing focus or pausing the application also releases it. Pointer enter and exit do
 * nothing, so sliding a finger off does not release the button. A cancel sets the state to Off,
 * raises the release events and tells an extended input manager to cancel its special weapon
 * input.
 */
using System.Collections.Generic;
using GallaTix.GarsaTo.Controls;
using UnityEngine;
using UnityEngine.EventSystems;
using MoreMountains.Tools;
using MoreMountains.TopDownEngine;

[DefaultExecutionOrder(-90)]
public sealed class SpecialWeaponTouchButton : MMTouchButton
{
    /// <summary>
    /// Reused for each parent lookup so the per-frame check doesn't allocate a new list.
    /// </summary>
    private readonly List<CanvasGroup> _groups = new List<CanvasGroup>();
    /// <summary>
    /// Id of the pointer holding the button; null when free.
    /// </summary>
    private int? _pointerId;

    public override void OnPointerDown(PointerEventData data)
    {
        // Ignores non-left buttons and any second pointer while one is held.
        if (data == null || data.button != PointerEventData.InputButton.Left || _pointerId.HasValue || CurrentState == ButtonStates.Disabled || !CanReceiveInput())
            return;

        if (CurrentState == ButtonStates.ButtonUp)
            CurrentState = ButtonStates.Off;

        _pointerId = data.pointerId;
        base.OnPointerDown(data);
        // If the base press didn't reach a down or pressed state, the pointer is forgotten so it
        // can't block later presses.
        if (CurrentState != ButtonStates.ButtonDown && CurrentState != ButtonStates.ButtonPressed)
            _pointerId = null;
    }

    public override void OnPointerUp(PointerEventData data)
    {
        // Only the pointer that pressed can release.
        if (data == null || _pointerId != data.pointerId)
            return;

        if (!CanReceiveInput())
        {
            CancelTouch();
            return;
        }

        _pointerId = null;
        base.OnPointerUp(data);
    }

    public override void OnPointerEnter(PointerEventData data) { }
    public override void OnPointerExit(PointerEventData data) { }

    protected override void Update()
    {
        // Checked every frame, so a held touch ends as soon as input becomes unavailable.
        if (!CanReceiveInput())
        {
            CancelTouch();
            return;
        }

        base.Update();
    }

    private bool CanReceiveInput()
    {
        // A timescale of zero counts as paused.
        if (!isActiveAndEnabled || !Interactable || Time.timeScale <= 0f)
            return false;

        if (MMSingleton<InputManager>.HasInstance && !MMSingleton<InputManager>.Instance.InputDetectionActive)
            return false;

        // Collects CanvasGroups on this object and its parents; disabled groups are skipped, and
        // any other group that is non-interactable, non-blocking or fully transparent blocks
        // input.
        GetComponentsInParent(false, _groups);
        foreach (var group in _groups)
        {
            if (!group.enabled)
                continue;

            if (!group.interactable || !group.blocksRaycasts || group.alpha <= 0f)
                return false;
        }

        return true;
    }

    private void CancelTouch()
    {
        // No-op without a held pointer, so the repeated calls from Update, OnDisable and focus
        // loss are harmless.
        if (!_pointerId.HasValue)
            return;

        _pointerId = null;
        CancelInvoke();
        CurrentState = ButtonStates.Off;
        InvokeButtonStateChange(PointerEventData.FramePressState.Released, null);
        ButtonReleased?.Invoke();

        var input = MMSingleton<InputManager>.HasInstance
            ? MMSingleton<InputManager>.Instance as FuryInputSystemManagerExtended
            : null;
        input?.CancelSpecialWeaponInput();
    }

    public override void DisableButton()
    {
        CancelTouch();
        base.DisableButton();
    }

    private void OnDisable()
    {
        CancelTouch();
        CancelInvoke();
        // Resets the state even when no pointer was held.
        CurrentState = ButtonStates.Off;
    }

    private void OnApplicationFocus(bool focused)
    {
        if (!focused)
            CancelTouch();
    }

    private void OnApplicationPause(bool paused)
    {
        if (paused)
            CancelTouch();
    }
}
