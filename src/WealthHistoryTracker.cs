/*
 * Records net worth once per in-game night. While enabled it listens for TimeOfDayEvent, and on
 * each Night event it waits one frame before writing PlayerWealthService's net worth for that day
 * into the PropertiesStorage on this GameObject.
 */
using System.Collections;
using GallaTix.GarsaTo.Handlers;
using MoreMountains.Tools;
using UnityEngine;

/// <summary>Records one snapshot after the night has settled.</summary>
public class WealthHistoryTracker : MonoBehaviour, MMEventListener<TimeOfDayEvent>
{
    private void OnEnable()
    {
        this.MMEventStartListening<TimeOfDayEvent>();
    }

    private void OnDisable()
    {
        this.MMEventStopListening<TimeOfDayEvent>();
        StopAllCoroutines();
    }

    public void OnMMEvent(TimeOfDayEvent evt)
    {
        if (evt.EventType != TimeOfDay.Night) return;
        var time = Object.FindFirstObjectByType<TimeOfDayHandler>();
        // The day is whole game minutes divided by 1440, capped at int.MaxValue, so 4320 minutes
        // gives day 3. When there is no TimeOfDayHandler, the event's own day is used instead.
        int day = time != null
            ? (int)System.Math.Min(int.MaxValue, System.Math.Floor(time.TotalGameMinutes / 1440d))
            : evt.CurrentDay;
        StartCoroutine(RecordAfterSettlement(day, ManagerLogin.UserEmail, GameDataSaveLoaderController.SaveId));
    }

    private IEnumerator RecordAfterSettlement(int day, string user, string saveId)
    {
        yield return null;
        // The user and save id are captured when the event fires, so the record is dropped if
        // either one changed during the wait.
        if (user != ManagerLogin.UserEmail || saveId != GameDataSaveLoaderController.SaveId) yield break;
        var storage = GetComponent<PropertiesStorage>();
        if (storage != null && MoneyHandler.instance != null)
        {
            storage.RecordWealthNight(day, PlayerWealthService.Capture().NetWorth);
        }
    }
}
