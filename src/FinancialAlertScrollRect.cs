using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// Scroll view that reports every press, drag start or wheel scroll on it.
/// </summary>
internal sealed class FinancialAlertScrollRect : ScrollRect, IPointerDownHandler
{
    /// <summary>
    /// Set by the layout to its read callback; null leaves every interaction unreported.
    /// </summary>
    public Action Interacted;

    public void OnPointerDown(PointerEventData eventData)
    {
        Interacted?.Invoke();
    }

    public override void OnBeginDrag(PointerEventData eventData)
    {
        Interacted?.Invoke();
        // Reported before the base call so the read is noted even if scrolling does nothing.
        base.OnBeginDrag(eventData);
    }

    public override void OnScroll(PointerEventData eventData)
    {
        Interacted?.Invoke();
        base.OnScroll(eventData);
    }
}
