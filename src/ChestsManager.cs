/*
 * Counts opened chests and shows the count as "opened/total" on the HUD. It also shows a timed
 * popup when the inventory is full. ChestEvent messages drive all of it. Open and OpenSave recount
 * the chests. OpenSave also schedules a save flush to disk with a delay, and a newer OpenSave
 * restarts that delay. InventoryFilled shows the popup once and hides it after the time set in
 * settings.
 */
using System.Collections;
using GallaTix.GarsaTo.Gameplay;
using MoreMountains.InventoryEngine;
using MoreMountains.Tools;
using UnityEngine;

/// <summary>
/// Keeps chest HUD state synchronized with live scene chests and shared save state.
/// Editor setup still lives here, but runtime counting resolves chests directly from the current scene.
/// </summary>
public class ChestsManager : MonoBehaviour, MMEventListener<ChestEvent>
{
    #region Inspector Variables
    [Header("Dependencies")]
    [SerializeField] protected ChestsHUDView hudView;
    /// <summary>
    /// When set, only chests under this transform are counted, inactive ones included. When unset,
    /// every Chest in the scene is used.
    /// </summary>
    [SerializeField] protected Transform chestParent;

    [Header("Settings")]
    [SerializeField]
    protected ChestManagerSettingsSO settings;
    #endregion

    [Tooltip("How long chest-triggered local persistence waits before flushing PlayerPrefs to disk.")]
    [SerializeField] protected float playerPrefsFlushDelay = 0.5f;

    #region Private Variables
    /// <summary>
    /// Resolved once in Awake, so chests created later are not counted and the total does not
    /// change.
    /// </summary>
    protected Chest[] _levelChests;
    protected int _maxChest;
    protected int _chestCount;
    /// <summary>
    /// Stops popups from stacking. It is cleared only when the hide coroutine finishes.
    /// </summary>
    protected bool _showingChestPopUp;
    /// <summary>
    /// Handle to the pending flush, kept so a new OpenSave or OnDisable can stop it.
    /// </summary>
    protected Coroutine _deferredFlushCoroutine;

    #endregion

    #region Unity methods

    protected void Awake()
    {
        ResolveDependencies();
        _levelChests = ResolveLevelChests();
        _maxChest = _levelChests.Length;
        RefreshChestCounter();

        if (hudView != null && settings != null)
        {
            hudView.SetChestIconImage(settings.chestSprite);
        }

        _showingChestPopUp = false;
    }

    protected void Start()
    {
        // HUD text is also set in Start, because the view may only be found after other objects
        // have woken.
        UpdateUI();
    }


    protected void OnEnable()
    {
        this.MMEventStartListening<ChestEvent>();
    }
    #endregion

    #region Chests
    protected void UpdateChestCounter(Chest chestOpened)
    {
        // The count is rebuilt from every chest's IsUsed flag instead of being incremented, so
        // repeated events for the same chest cannot inflate it.
        RefreshChestCounter();
        UpdateUI();
    }

    /// <summary>
    /// Counts opened chests directly from the currently resolved scene chests.
    /// No static cache keeps alive between loads.
    /// </summary>
    protected void RefreshChestCounter()
    {
        _chestCount = 0;

        if (_levelChests == null)
        {
            return;
        }

        for (var i = 0; i < _levelChests.Length; i++)
        {
            var chest = _levelChests[i];
            if (chest != null && chest.IsUsed)
            {
                _chestCount++;
            }
        }

        _chestCount = Mathf.Clamp(_chestCount, 0, _maxChest);
    }

    protected void UpdateUI()
    {
        ResolveDependencies();

        if(hudView == null)
        {
            return;
        }
        // For example, 3 opened out of 10 resolved chests shows "3/10".
        var animeMessage = $"{_chestCount}/{_maxChest}"; ;
        hudView.SetChestCounterText(animeMessage);
    }
    #endregion

    #region Chest PopUp
    protected void ShowChestPopUp()
    {
        ResolveDependencies();

        if (!_showingChestPopUp && hudView != null)
        {
            _showingChestPopUp = true;
            hudView.ShowChestPopUp();
            // The hide timer starts right after the popup is shown.
            HideChestPopUp();
        }

    }

    protected void HideChestPopUp()
    {
        StartCoroutine(SubHidePopUp());
    }

    protected IEnumerator SubHidePopUp()
    {
        // With no settings asset the wait is zero, so the popup hides almost at once.
        var showTime = settings != null ? settings.timeShowingPopUp : 0f;
        yield return new WaitForSeconds(showTime);

        if (hudView != null)
        {
            hudView.HideChestPopUp();
        }
        _showingChestPopUp = false;

    }


    #endregion

    #region OnEvent

    public void OnMMEvent(ChestEvent eventType)
    {
        switch(eventType.EventType)
        {
            // A plain Open only refreshes the counter. Only OpenSave leads to a disk flush.
            case ChestActionType.Open:
                UpdateChestCounter(eventType.ItemChest);
                 break;


            case ChestActionType.OpenSave:
                UpdateChestCounter(eventType.ItemChest);
                ScheduleDeferredFlush();
                break;


            case ChestActionType.InventoryFilled:
                ShowChestPopUp();
                break;

        }
    }
    #endregion

    // Flushes are deferred — if another chest interaction happens
    // within the delay window, the pending flush is cancelled and re-scheduled,
    // collapsing multiple writes into a single disk operation.
    private void ScheduleDeferredFlush()
    {
        // Example: with a 0.5 second delay, two OpenSave events 0.2 seconds apart give one flush
        // about 0.7 seconds after the first event.
        if (_deferredFlushCoroutine != null)
        {
            StopCoroutine(_deferredFlushCoroutine);
        }

        _deferredFlushCoroutine = StartCoroutine(DeferredFlush());
    }

    private IEnumerator DeferredFlush()
    {
        if (playerPrefsFlushDelay > 0f)
        {
            // Real time is used, so a paused timeScale does not hold the flush back. A zero or
            // negative delay flushes during the scheduling call itself.
            yield return new WaitForSecondsRealtime(playerPrefsFlushDelay);
        }

        // Route through the debounce queue instead of writing synchronously.
        MMSaveLoadManagerMethodJson.FlushPendingWrites();

        // Ensure all PlayerPrefs state is persisted to disk.
        PlayerPrefs.Save();

        _deferredFlushCoroutine = null;
    }

    private void ResolveDependencies()
    {
        if (hudView == null)
        {
            // Inactive objects are searched too. While no view is found, the search repeats on
            // each call.
            hudView = FindFirstObjectByType<ChestsHUDView>(FindObjectsInactive.Include);
        }

    }

    private Chest[] ResolveLevelChests()
    {
        if (chestParent != null)
        {
            // The true argument includes chests on inactive children.
            return chestParent.GetComponentsInChildren<Chest>(true);
        }

        var sceneChests = FindObjectsByType<Chest>(FindObjectsInactive.Include, FindObjectsSortMode.None);
        if (sceneChests.Length == 0)
        {
            Debug.LogWarning($"ChestsManager on {name} couldn't find a chest parent or any chests in the scene.", this);
            return sceneChests;
        }

        Debug.LogWarning($"ChestsManager on {name} is missing its chest parent reference. Falling back to all scene chests.", this);
        return sceneChests;
    }



    protected void OnDisable()
    {
        // A flush still waiting when the object is disabled is cancelled, not run early.
        if (_deferredFlushCoroutine != null)
        {
            StopCoroutine(_deferredFlushCoroutine);
            _deferredFlushCoroutine = null;
        }

        this.MMEventStopListening<ChestEvent>();

    }



}
