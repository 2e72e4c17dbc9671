/*
 * Times how long the game stays paused and posts each finished pause as a "Breaks" time entry
 * through ApiManager. Pause and PauseNoMenu engine events and the configured inventory-open event
 * record a start time. UnPause and the inventory-close event compute the elapsed span, report it,
 * and clear the start. The debug string fields show the last start, end and duration in the
 * inspector.
 */
using System;
using MoreMountains.InventoryEngine;
using MoreMountains.Tools;
using MoreMountains.TopDownEngine;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.Serialization;

/// <summary>
/// Measures how long the game stays paused and reports it as break time
/// </summary>
public class PauseGameEventListener : MonoBehaviour, MMEventListener<MMGameEvent>,
    MMEventListener<TopDownEngineEvent>
{
    [Header("Settings")]
    [SerializeField]
    protected SaveDataEventsSO inventoryOpenEvent;
    [SerializeField]
    protected SaveDataEventsSO inventoryClosesEvent;


    [Header("Debug")]
    [MMReadOnly]
    [SerializeField]
    protected string decisionStartTimeText;
    [MMReadOnly]
    [SerializeField]
    protected string decisionEndTimeText;
    [MMReadOnly]
    [SerializeField]
    protected string decisionLastText;


    protected DateTime _decisionStartTime;
    protected DateTime _decisionEndTime;
    protected TimeSpan _decisionLast;


    protected virtual void OnEnable()
    {
        this.MMEventStartListening<MMGameEvent>();
        this.MMEventStartListening<TopDownEngineEvent>();

    }

    protected virtual void PauseGame()
    {
        // A second pause before any resume overwrites the start, so only the time since the latest
        // pause is reported.
        _decisionStartTime = DateTime.Now;
        
        UpdateStartTime();

    }

    protected virtual void ContinueGame()
    {
        // A resume with no recorded start, such as UnPause after a pause this listener never saw,
        // is ignored.
        if (_decisionStartTime == default(DateTime))
            return;
        
        _decisionEndTime = DateTime.Now;
        _decisionLast = _decisionEndTime - _decisionStartTime;

        ReportPauseGameTime(_decisionLast);
        // Cleared only after reporting, because ReportPauseGameTime reads _decisionStartTime for
        // the init timestamp.
        _decisionStartTime = default(DateTime);

        UpdateEndTime();
        UpdateLastTime();
    }
    
    public void OnMMEvent(MMGameEvent eventType)
    {
        // Both event assets must be assigned before events arrive. The two checks are independent,
        // so if both use the same name, one event pauses and then immediately resumes.
        if (eventType.EventName == inventoryOpenEvent.eventName)
        {
            PauseGame();
        }
        if (eventType.EventName == inventoryClosesEvent.eventName)
        {
            ContinueGame();
        }
    }


       
    public void OnMMEvent(TopDownEngineEvent eventType)
        {
            switch (eventType.EventType)
            {
                case TopDownEngineEventTypes.Pause:
                    PauseGame();
                    break;
                
                case TopDownEngineEventTypes.UnPause:
                    ContinueGame();
                    break;
                
                // PauseNoMenu starts timing in the same way; only UnPause or the inventory-close
                // event ends it.
                case TopDownEngineEventTypes.PauseNoMenu:
                    PauseGame();
                    break;
            }

        }

        #region Debug
        protected virtual void UpdateStartTime()
        {
            decisionStartTimeText = _decisionStartTime.ToString();
        }

        protected virtual void UpdateEndTime()
        {
            decisionEndTimeText    = _decisionEndTime.ToString();
        }

        protected virtual void UpdateLastTime()
        {
            decisionLastText = _decisionLast.ToString();
        }
        #endregion

    private void ReportPauseGameTime(System.TimeSpan decisionTime)
    {
        // Timestamps use the round-trip "o" format. end is read again from DateTime.Now, so it can
        // be slightly later than _decisionEndTime. Minutes are fractional: a 90 s pause reports
        // 1.5.
        var timeData = new TimeData
        {
            type = "Breaks",
            init = _decisionStartTime.ToString("o"),
            end = DateTime.Now.ToString("o"),
            minutes = (float)decisionTime.TotalMinutes,
            scene = SceneManager.GetActiveScene().name,
            save_id = GameDataSaveLoaderController.SaveId
        };
        
        string json = JsonUtility.ToJson(timeData);
        ApiManager.Instance.PostRequest("time", json, null, true);
    }


    protected virtual void OnDisable()
    {
        this.MMEventStopListening<MMGameEvent>();
        this.MMEventStopListening<TopDownEngineEvent>();
    }
    
 
}
