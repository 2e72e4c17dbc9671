/*
 * Broadcasts a daily exchange-rate change with the day, the previous and current rates and their
 * display strings. Trigger fills one static instance and sends it through MMEventManager.
 */
using MoreMountains.Tools;
using UnityEngine;

/// <summary>
/// Evento emitido después de recalcular la tasa CASH/PesGamer del día.
/// </summary>
public struct Level3ExchangeRateChangedEvent
{
    public int CurrentDay;
    public float PreviousRate;
    public float CurrentRate;
    public string PreviousDisplayValue;
    public string CurrentDisplayValue;

    /// <summary>
    /// One shared static instance is reused for every trigger; Trigger overwrites all five fields
    /// each time, so no stale values carry over.
    /// </summary>
    static Level3ExchangeRateChangedEvent e;

    public static void Trigger(int currentDay,
        float previousRate,
        float currentRate,
        string previousDisplayValue,
        string currentDisplayValue)
    {
        e.CurrentDay = currentDay;
        e.PreviousRate = previousRate;
        e.CurrentRate = currentRate;
        e.PreviousDisplayValue = previousDisplayValue;
        e.CurrentDisplayValue = currentDisplayValue;

        MMEventManager.TriggerEvent(e);
    }
}
