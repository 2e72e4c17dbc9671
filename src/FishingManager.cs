/*
 * Scene-level coordinator for fishing. On Awake it finds the FishingPoints, initializes each with
 * the shared settings and mobile buttons, and subscribes to the events of each point and of its
 * FishingHandler. Sequence-start, timer, single-success and completion events are forwarded to
 * FishingUIController when one exists. When a point reports success or failure, a result message
 * is shown and a two-second TimerCounter starts. Update advances that timer while _fishingFinished
 * is set, and its TimerEnded event calls EndFishing, which unfreezes the player, closes the
 * fishing UI and hands control back to the dialogue system.
 */
using MoreMountains.Tools;
using PixelCrushers.DialogueSystem;
using UnityEngine;

public class FishingManager : MonoBehaviour, MMEventListener<TimeCounterEvent>
{
    private const string sequenceCompletedMessage = "�Secuencia completada!";
    private const string failedFishingMessage = "Pesca fallida";
    private const string succesFishingMessage = "�xito de pesca";
    private const string finishFishingMessage = "Pesca finalizada";
    private const string fishingEnded = "FishingEnded";

    [Header("Dependencies")]
    [SerializeField] private Transform fishingPointParent;
    [SerializeField] private FishingUIController fishingUIController;

    [Header("Settings")]
    [SerializeField] private FishingSettingsSO settings;
    
    private FishingCharacterHandler _characterHandler;
    private FishingPoint[] _fishingPoints;
    private TimerCounter _timerCounter;

    private bool _fishingFinished;
    private bool _fishingSequenceRightPressed;

    private void Awake()
    {
        ResolveDependencies();
        // With no parent found, every FishingPoint in the scene is collected; the true arguments
        // include inactive objects in both searches.
        _fishingPoints = fishingPointParent != null
            ? fishingPointParent.GetComponentsInChildren<FishingPoint>(true)
            : FindObjectsOfType<FishingPoint>(true);
        _timerCounter = new TimerCounter();
        for(int i = 0; i < _fishingPoints.Length; i++)
        {
            if (_fishingPoints[i] == null)
                continue;

            // A missing UI controller passes null buttons, which FishingHandler turns into an
            // empty array.
            _fishingPoints[i].Initialize(settings, fishingUIController != null ? fishingUIController.FishingMobileButtons : null);
            _fishingPoints[i].FishingStarted += OnStartedFishing;
            // Handler events are hooked only if the point has a FishingHandler, which
            // FishingPoint.Initialize has just looked up unless its settings were missing.
            if (_fishingPoints[i].FishingHandler != null)
            {
                _fishingPoints[i].FishingHandler.SequenceStarted += OnFishingStarted;
                _fishingPoints[i].FishingHandler.SingleSequenceSuccess += OnSingleFishingSequenceSuccess;
                _fishingPoints[i].FishingHandler.SequenceCompleted += OnSequenceCompleted;
                _fishingPoints[i].FishingHandler.TimeUpdated += OnTimeUpdated;
            }
            
            _fishingPoints[i].FishingFailed += OnFishingFailed;
            _fishingPoints[i].FishingSuccessed += OnFishingSuccessed;
        }
    }

    private void OnStartedFishing()
    {
        // The character handler is created on the first fishing start, so EndFishing skips
        // unfreezing if no fishing has started yet.
        if (_characterHandler == null)
        {
            _characterHandler = new FishingCharacterHandler();
            _characterHandler.Initialize();
        }
        
        _characterHandler.StartFishing();
    }

    private void Update()
    {
        if(_fishingFinished)
        {
            _timerCounter.UpdateTimer();
        }
    }

    private void OnFishingStarted(FishingData currentSequence)
    {
        if (fishingUIController == null)
        {
            return;
        }

        fishingUIController.StartFishing(currentSequence);
    }

    private void OnTimeUpdated(float currentTime)
    {
        if (fishingUIController == null)
        {
            return;
        }

        fishingUIController.UpdateTimeGauge(currentTime);
    }

    private void OnSingleFishingSequenceSuccess(int singleSequence)
    {
        if (fishingUIController == null)
        {
            return;
        }

        fishingUIController.FishingSingleSequenceSuccess(singleSequence);
    }

    private void OnSequenceCompleted()
    {
        if (fishingUIController == null)
        {
            return;
        }

        fishingUIController.FishingSequenceCompleted(sequenceCompletedMessage);
    }

    private void OnFishingFailed()
    {
        // Listening covers only the end delay and stops in EndFishing; the sender check in
        // OnMMEvent ignores the handlers' own timers.
        this.MMEventStartListening<TimeCounterEvent>();
        if (fishingUIController != null)
        {
            fishingUIController.FishingSequenceCompleted(failedFishingMessage);
        }
        
        _fishingFinished = true;
        // The result message stays up for two seconds before EndFishing runs.
        _timerCounter.StartCounting(2f);
    }

    private void OnFishingSuccessed()
    {
        this.MMEventStartListening<TimeCounterEvent>();
        if (fishingUIController != null)
        {
            fishingUIController.FishingSequenceCompleted(succesFishingMessage);
        }
        
        _fishingFinished = true;
        _timerCounter.StartCounting(2f);
    }

    private void EndFishing()
    {
        this.MMEventStopListening<TimeCounterEvent>();
        _fishingFinished = false;
        _characterHandler?.FishingEnded();

        if (fishingUIController != null)
        {
            fishingUIController.EndFishing();
        }
        
        // Sends the FishingEnded sequencer message to the Dialogue System and shows its dialogue
        // panel again.
        Sequencer.Message(fishingEnded);
        DialogueManager.SetDialoguePanel(true, false);
    }

    private void ResolveDependencies()
    {
        if (fishingPointParent == null)
        {
            // Falls back to a GameObject named FishingPoints when no parent is assigned in the
            // Inspector.
            GameObject fishingPoints = GameObject.Find("FishingPoints");
            if (fishingPoints != null)
            {
                fishingPointParent = fishingPoints.transform;
            }
        }

        if (fishingUIController == null)
        {
            // The true argument lets the search find an inactive UI controller too.
            fishingUIController = FindObjectOfType<FishingUIController>(true);
        }
    }

    public void OnMMEvent(TimeCounterEvent eventType)
    {
        if (eventType.EventSender != _timerCounter) return;
        if (eventType.EventType == TimeCounterTypes.TimerEnded)
        {
            EndFishing();
        }
    }
}
