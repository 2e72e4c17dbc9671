/*
 * Runs a modal farm-investment panel. It opens for an owned farm, either from a FarmEvent or a
 * direct call, fills the view with farm status and task rows, and turns row clicks, view buttons
 * and gamepad input into requests to activate, finance or cancel a task. Each request is checked
 * against the farm first, then stored as a pending action behind a confirmation panel; confirming
 * runs the matching Execute method, which calls the farm, shows an alert or completion transition
 * and rebuilds the status and task list. A static flag blocks a second canvas from opening, and
 * while open the controller pauses enemies through a game event and holds the modal gameplay lock.
 */
using System.Collections.Generic;
using GallaTix.GarsaTo.Controls;
using MoreMountains.InventoryEngine;
using MoreMountains.Tools;
using MoreMountains.TopDownEngine;
using UnityEngine;
using UnityEngine.UI;

public class FarmInvestCanvasController : MonoBehaviour, MMEventListener<UIEvent>, MMEventListener<FarmEvent>
{
    /// <summary>
    /// Records which confirmation the decision panel is showing, so ConfirmDecision knows which
    /// Execute method to run; None makes a confirm only hide the panel.
    /// </summary>
    private enum PendingAction
    {
        None,
        Activar,
        Financiar,
        Cancelar
    }

    // ------------------------------------------------------------------ //
    // Dependencies                                                          //
    // ------------------------------------------------------------------ //

    [Header("Dependencies")]
    [SerializeField] private FarmInvestCanvasView view;

    /// <summary>
    /// Any clip left unassigned is skipped by PlaySfx, so each sound is optional.
    /// </summary>
    [Header("Audio")]
    [SerializeField] private AudioSource audioSource;
    [SerializeField] private AudioClip sfxOpen;
    [SerializeField] private AudioClip sfxClose;
    [SerializeField] private AudioClip sfxSelect;
    [SerializeField] private AudioClip sfxConfirm;
    [SerializeField] private AudioClip sfxCancel;
    [SerializeField] private AudioClip sfxSpendCoins;
    [SerializeField] private AudioClip sfxTaskComplete;

    // ------------------------------------------------------------------ //
    // Runtime state                                                         //
    // ------------------------------------------------------------------ //

    private FarmUpgradeManager _activeFarm;
    /// <summary>
    /// Set together with _selectedTemplate; the Request methods read only these two fields, so
    /// whichever path set them last decides what gets activated, financed or cancelled.
    /// </summary>
    private FarmTaskSO _selectedTask;
    private FarmTaskDisplayTemplate _selectedTemplate;
    private PendingAction _pendingAction = PendingAction.None;
    /// <summary>
    /// Task id removed from the rows shown here by RemovePanelOnlyHiddenTasks; it is removed only
    /// from the list this panel displays.
    /// </summary>
    private const string HiddenPanelTaskWaterFlowRestored = "solaria_water_flow_restored";
    /// <summary>
    /// Per-instance open state, unlike the static IsAnyCanvasOpen, which is shared by every
    /// instance of this controller.
    /// </summary>
    private bool _isOpen;
    /// <summary>
    /// Tracks the last pause state sent so SetEnemyPause raises each open or close game event only
    /// once per change.
    /// </summary>
    private bool _enemiesPaused;
    /// <summary>
    /// Index into _taskItems of the row with keyboard or gamepad focus; it is clamped whenever the
    /// list is rebuilt.
    /// </summary>
    private int _focusedTaskIndex;
    private int _focusedActionButtonIndex;
    private int _focusedDecisionButtonIndex;
    /// <summary>
    /// Raw direction from the previous GetNavigationDirectionDown call, used to report a direction
    /// only on the frame it starts.
    /// </summary>
    private Vector2Int _lastNavigationDirection;
    [Header("Navigation")]
    [SerializeField] private float navigationThreshold = 0.5f;
    /// <summary>
    /// Set on open so the submit press that opened the canvas is not also read as a submit; Update
    /// ignores input until the button is released.
    /// </summary>
    private bool _waitingForSubmitRelease;

    /// <summary>
    /// Shared across all instances and checked by OpenFarmCanvas, so only one farm canvas can be
    /// opened at a time.
    /// </summary>
    public static bool IsAnyCanvasOpen { get; private set; }

    private const string TaskFinancingTutorialId = "COMMON_FarmTaskFinancing";

    /// <summary>
    /// Rows returned by the view's last PopulateTaskList, in display order, so _focusedTaskIndex
    /// indexes straight into it.
    /// </summary>
    private readonly List<FarmTaskDisplayTemplate> _taskItems = new List<FarmTaskDisplayTemplate>();

    // ------------------------------------------------------------------ //
    // MonoBehaviour lifecycle                                              //
    // ------------------------------------------------------------------ //

    private void Awake()
    {
        // Falls back to a view component on the same GameObject when none is assigned in the
        // inspector.
        if (view == null)
        {
            view = GetComponent<FarmInvestCanvasView>();
        }

        if (view != null)
        {
            // Subscribes to the view's button events once; OnDestroy removes exactly these
            // handlers.
            view.OnCloseButtonClicked += CloseFarmCanvas;
            view.OnDecisionConfirmed += ConfirmDecision;
            view.OnDecisionDeclined += DeclineDecision;
            view.OnTaskActivateRequested += HandleTaskActivateRequested;
            view.OnTaskFinanceRequested += HandleTaskFinanceRequested;
            view.OnTaskCancelRequested += HandleTaskCancelRequested;
            view.OnTaskCloseButtonsRequested += HandleTaskCloseButtonsRequested;
        }
    }

    private void OnDestroy()
    {
        // Releases the pause, static flag and character lock first, so destroying the canvas while
        // it is open does not leave the game frozen.
        ForceReleaseCanvasState();
        if (view != null)
        {
            view.OnCloseButtonClicked -= CloseFarmCanvas;
            view.OnDecisionConfirmed -= ConfirmDecision;
            view.OnDecisionDeclined -= DeclineDecision;
            view.OnTaskActivateRequested -= HandleTaskActivateRequested;
            view.OnTaskFinanceRequested -= HandleTaskFinanceRequested;
            view.OnTaskCancelRequested -= HandleTaskCancelRequested;
            view.OnTaskCloseButtonsRequested -= HandleTaskCloseButtonsRequested;
        }
    }

    // ------------------------------------------------------------------ //
    // Public API                                                           //
    // ------------------------------------------------------------------ //

    public virtual void OpenFarmCanvas(FarmUpgradeManager farm)
    {
        // Refuses a null farm, a farm the player does not own, or any call made while some canvas
        // is already open.
        if (farm == null || IsAnyCanvasOpen || !farm.IsOwned) return;

        _activeFarm = farm;
        _isOpen = true;
        IsAnyCanvasOpen = true;
        _selectedTask = null;
        _selectedTemplate = null;
        _pendingAction = PendingAction.None;
        _focusedActionButtonIndex = 0;
        _focusedDecisionButtonIndex = 0;
        _lastNavigationDirection = Vector2Int.zero;
        // Blocks submit handling until the interact button has been released, see Update.
        _waitingForSubmitRelease = true;

        // Pauses enemies, locks gameplay input and plays the open sound before the view is shown.
        SetEnemyPause(true);
        FreezeCharacter();
        PlaySfx(sfxOpen);

        // Assigns the farm's live preview texture before the view opens so the first visible frame
        // shows the farm.
        view.SetFarmLiveViewTexture(farm.GetPreviewTexture(true));

        view.Open();
        // Status, then task list, which also focuses a row, then the tutorial, so the tutorial
        // appears over a filled panel.
        RefreshFarmStatus();
        RefreshTaskList();
        TryShowTaskFinancingTutorial(farm);
    }

    public void OpenFarmCanvasTask(FarmUpgradeManager farm, FarmTaskSO task)
    {
        // OpenFarmCanvas may refuse; if the canvas is already open on this same farm it returns
        // early but the check below still passes, so the task gets selected.
        OpenFarmCanvas(farm);

        if (_activeFarm != farm || !_isOpen)
        {
            return;
        }

        // Matches the row by task reference; when no row matches, for example a hidden or missing
        // task, the canvas stays open with nothing selected.
        FarmTaskDisplayTemplate targetTemplate = _taskItems.Find(item => item != null && item.Task == task);
        if (targetTemplate != null)
        {
            SelectTask(targetTemplate);
        }
    }

    private void TryShowTaskFinancingTutorial(FarmUpgradeManager farm)
    {
        // Shows only when financing is unlocked for this farm and the tutorial has not been marked
        // seen.
        if (farm == null || TutorialPanelSeenState.HasSeen(TaskFinancingTutorialId) || !farm.IsTaskFinancingUnlocked)
        {
            return;
        }

        // Marks the tutorial seen before showing it, so later openings skip it.
        TutorialPanelSeenState.MarkSeen(TaskFinancingTutorialId);
        TutorialPanelEvent.Show(TaskFinancingTutorialId);
    }

    public virtual void CloseFarmCanvas()
    {
        // Ignores close requests while the view is animating, so a close cannot overlap the open
        // or close transition.
        if (!_isOpen || view.IsTransitioning) return;

        _isOpen = false;
        IsAnyCanvasOpen = false;

        // Deselects while _activeFarm is still set, hiding buttons and the reward panel before the
        // reference is cleared.
        DeselectTask();

        // Disable the preview camera before clearing the reference
        if (_activeFarm != null)
        {
            _activeFarm.DisablePreviewCamera();
        }

        _activeFarm = null;

        PlaySfx(sfxClose);

        // Closes the view, then gives back the gameplay lock and unpauses enemies, the reverse of
        // the order used on open.
        view.Close();
        UnFreezeCharacter();
        SetEnemyPause(false);
    }

    /// <summary>
    /// Emergency teardown used by OnDestroy and OnDisable; unlike CloseFarmCanvas it skips the
    /// transition check, the close sound and view.Close, and resets the view directly instead.
    /// </summary>
    private void ForceReleaseCanvasState()
    {
        // These two steps run even when this instance is not open, so the pause event and static
        // flag are cleared unconditionally.
        SetEnemyPause(false);
        IsAnyCanvasOpen = false;

        if (view != null)
        {
            view.ForceResetState();
        }

        // The rest applies only to an open canvas, since it touches the selection, the preview
        // camera and the gameplay lock.
        if (!_isOpen)
        {
            return;
        }

        _isOpen = false;
        DeselectTask();

        if (_activeFarm != null)
        {
            _activeFarm.DisablePreviewCamera();
        }

        _activeFarm = null;

        UnFreezeCharacter();
    }

    private void Update()
    {
        // No input is handled while closed, without a view, or during a view transition.
        if (!_isOpen || view == null || view.IsTransitioning) return;

        // Consumes frames until submit is released; the release frame also returns, so navigation
        // starts on the frame after it.
        if (_waitingForSubmitRelease)
        {
            if (!IsSubmitHeld())
            {
                _waitingForSubmitRelease = false;
            }

            return;
        }

        HandleNavigationInput();
    }

    // ------------------------------------------------------------------ //
    // Control helpers                                                       //
    // ------------------------------------------------------------------ //

    private void SetEnemyPause(bool paused)
    {
        // Skips redundant calls, for example ForceReleaseCanvasState after CloseFarmCanvas has
        // already unpaused.
        if (_enemiesPaused == paused) return;

        _enemiesPaused = paused;
        // The pause itself is done by listeners of these game event names; the names must match
        // what those listeners expect.
        MMGameEvent.Trigger(paused ? "FarmInvestOpened" : "FarmInvestClosed");
    }

    private void FreezeCharacter()
    {
        // Takes the modal gameplay lock with this controller as owner; UnFreezeCharacter releases
        // it under the same owner.
        ModalGameplayUI.Acquire(this, true);
    }

    private void UnFreezeCharacter()
    {
        ModalGameplayUI.Release(this);
    }

    // ------------------------------------------------------------------ //
    // Audio                                                                 //
    // ------------------------------------------------------------------ //

    private void PlaySfx(AudioClip clip)
    {
        // Looks up an AudioSource on this GameObject the first time one is needed and keeps it.
        if (clip == null) return;
        if (audioSource == null)
        {
            audioSource = GetComponent<AudioSource>();
        }

        if (audioSource == null) return;

        audioSource.playOnAwake = false;
        // PlayOneShot lets sounds overlap, for example the select and spend sounds played on the
        // same confirm.
        audioSource.PlayOneShot(clip);
    }

    // ------------------------------------------------------------------ //
    // Farm status                                                          //
    // ------------------------------------------------------------------ //

    private void RefreshFarmStatus()
    {
        // Logs and bails out when there is no farm or no settings asset, leaving the previous
        // status on screen.
        if (_activeFarm == null)
        {
            Debug.LogWarning("[FarmCanvas] _activeFarm is null");
            return;
        }

        if (_activeFarm.Settings == null)
        {
            Debug.LogWarning("[FarmCanvas] FarmSettings SO is null on FarmUpgradeManager");
            return;
        }

        var farmName = _activeFarm.Settings.farmName;
        var farmDescription = _activeFarm.Settings.farmDescription;
        var farmLevel = _activeFarm.FarmLevel;
        var farmYield = _activeFarm.CurrentYield;
        // Uses the farm's current sprite, falling back to the settings' property icon when the
        // farm returns none.
        var farmSprite = _activeFarm.GetCurrentFarmSprite() ?? _activeFarm.Settings.propertyIcon;

        // Refreshes the live preview texture, since refreshes after a task may change what the
        // farm renders.
        view.SetFarmLiveViewTexture(_activeFarm.GetPreviewTexture(true));

        Debug.Log($"[FarmCanvas] RefreshFarmStatus: name={farmName}, level={farmLevel}, yield={farmYield}, sprite={farmSprite != null}");

        view.UpdateFarmStatus(
            farmName,
            farmLevel,
            _activeFarm.FormatCurrentYield(),
            farmSprite,
            farmDescription);

        // The task total counts every configured task in settings, including any that the list
        // below hides.
        view.UpdatePropertySummary(
            GetActivePropertyValue(),
            farmLevel,
            _activeFarm.Settings.allTasks.Count);
    }

    private void RefreshTaskList()
    {
        if (_activeFarm == null)
        {
            Debug.LogWarning("[FarmCanvas] _activeFarm is null for task list");
            return;
        }

        // The hidden task is stripped from the list returned by the farm before the view builds
        // rows from it.
        var tasks = _activeFarm.GetTasksForDisplay();
        RemovePanelOnlyHiddenTasks(tasks);

        Debug.Log($"[FarmCanvas] RefreshTaskList: {tasks.Count} visible tasks found");

        // The view builds new rows; _taskItems is replaced with them so indices match the rows on
        // screen.
        var spawnedTasks = view.PopulateTaskList(tasks, _activeFarm);
        _taskItems.Clear();
        _taskItems.AddRange(spawnedTasks);
        // Keeps focus in range after the list changes: focus 5 with three rows becomes 2, and an
        // empty list gives 0.
        _focusedTaskIndex = Mathf.Clamp(_focusedTaskIndex, 0, Mathf.Max(0, _taskItems.Count - 1));

        // Handlers are added to each row PopulateTaskList returns; row clicks reach the controller
        // through these delegates.
        foreach (var taskDisplayTemplate in spawnedTasks)
        {
            taskDisplayTemplate.OnSelected += HandleTemplateSelected;
            taskDisplayTemplate.OnActivateRequested += HandleTemplateActivateRequested;
            taskDisplayTemplate.OnFinanceRequested += HandleTemplateFinanceRequested;
            taskDisplayTemplate.OnCancelRequested += HandleTemplateCancelRequested;
            taskDisplayTemplate.OnCloseButtonsRequested += HandleTemplateCloseButtonsRequested;
        }

        FocusCurrentTaskRow();
    }

    private void RemovePanelOnlyHiddenTasks(List<FarmTaskSO> tasks)
    {
        if (tasks == null)
        {
            return;
        }

        // Null entries are kept; only tasks whose id equals the hidden id are removed.
        tasks.RemoveAll(task => task != null && task.taskId == HiddenPanelTaskWaterFlowRestored);
    }

    private void SelectTask(UIEvent eventType)
    {
        if (_activeFarm == null) return;

        // The sender may be a child of a row, so the search walks up the parents to find its
        // template.
        var templateComponent = eventType.EventSender.GetComponentInParent<FarmTaskDisplayTemplate>();
        if (templateComponent == null || templateComponent.Task == null) return;

        SelectTask(templateComponent);
    }

    private void SelectTask(FarmTaskDisplayTemplate template)
    {
        if (_activeFarm == null || template == null || template.Task == null) return;

        // Hides the previous row's action buttons when switching to a different row; reselecting
        // the same row keeps them.
        if (_selectedTemplate != null && _selectedTemplate != template)
        {
            view.HideTaskActionButtons();
        }

        _selectedTask = template.Task;
        _selectedTemplate = template;
        _pendingAction = PendingAction.None;
        // IndexOf returns -1 for a row not in _taskItems, which is clamped to 0.
        _focusedTaskIndex = Mathf.Max(0, _taskItems.IndexOf(template));
        _focusedActionButtonIndex = 0;

        // State, affordability and financing are read before the view is updated and passed to
        // ShowTaskActionButtons to decide which buttons to show.
        var state = _activeFarm.GetTaskState(_selectedTask);
        bool canAfford = _activeFarm.CanAffordTask(_selectedTask);
        bool canFinance = _activeFarm.CanFinanceTask(_selectedTask);
        PlaySfx(sfxSelect);
        view.ShowTaskReward(_selectedTask, GetActivePropertyValue(), _activeFarm);
        view.FocusTask(template);

        // A completed task still shows its reward but gets no action buttons.
        if (state == FarmTaskState.Completed)
        {
            view.HideTaskActionButtons();
            return;
        }

        view.ShowTaskActionButtons(template, state, canAfford, canFinance);
        view.FocusTaskActionButtonByIndex(_focusedActionButtonIndex);
    }

    private void HandleTemplateSelected(FarmTaskDisplayTemplate template)
    {
        SelectTask(template);
    }

    /// <summary>
    /// Row buttons adopt the row as the selection directly, without going through SelectTask, so
    /// the focus index and reward panel are not updated here.
    /// </summary>
    private void HandleTemplateActivateRequested(FarmTaskDisplayTemplate template)
    {
        if (template == null) return;

        _selectedTemplate = template;
        _selectedTask = template.Task;
        PlaySfx(sfxSelect);
        RequestActivateTask();
    }

    private void HandleTemplateFinanceRequested(FarmTaskDisplayTemplate template)
    {
        if (template == null) return;

        _selectedTemplate = template;
        _selectedTask = template.Task;
        PlaySfx(sfxSelect);
        RequestFinanceTask();
    }

    private void HandleTemplateCancelRequested(FarmTaskDisplayTemplate template)
    {
        if (template == null) return;

        _selectedTemplate = template;
        _selectedTask = template.Task;
        PlaySfx(sfxCancel);
        RequestCancelTask();
    }

    /// <summary>
    /// Behaves like the view-level close: cancel sound, then a full deselect.
    /// </summary>
    private void HandleTemplateCloseButtonsRequested(FarmTaskDisplayTemplate template)
    {
        PlaySfx(sfxCancel);
        DeselectTask();
    }

    private void DeselectTask()
    {
        // Hides the row's own buttons and the view's, restores all rows, clears selection and
        // pending action, and returns focus to the current row.
        if (_selectedTemplate != null)
        {
            _selectedTemplate.HideButtons();
        }

        view.HideTaskActionButtons();
        view.ShowAllTasks();
        _selectedTask = null;
        _selectedTemplate = null;
        _pendingAction = PendingAction.None;
        view.HideTaskReward();
        FocusCurrentTaskRow();
    }

    // ------------------------------------------------------------------ //
    // Task actions                                                          //
    // ------------------------------------------------------------------ //

    private void HandleTaskActivateRequested()
    {
        PlaySfx(sfxSelect);
        RequestActivateTask();
    }

    private void HandleTaskFinanceRequested()
    {
        PlaySfx(sfxSelect);
        RequestFinanceTask();
    }

    private void HandleTaskCancelRequested()
    {
        PlaySfx(sfxCancel);
        RequestCancelTask();
    }

    private void HandleTaskCloseButtonsRequested()
    {
        PlaySfx(sfxCancel);
        DeselectTask();
    }

    private void RequestActivateTask()
    {
        if (_selectedTask == null || _activeFarm == null) return;

        var state = _activeFarm.GetTaskState(_selectedTask);

        // Completed and in-progress tasks are rejected with an alert before any cost check.
        if (state == FarmTaskState.Completed)
        {
            view.ShowAlert("oh no...", "Esta tarea ya fue completada", false);
            return;
        }

        if (state == FarmTaskState.InProgress)
        {
            view.ShowAlert("oh no...", "Esta tarea ya está en progreso", false);
            return;
        }

        // When the player cannot pay but financing is allowed, activation falls through to the
        // financing flow instead of failing.
        if (!_activeFarm.CanAffordTask(_selectedTask))
        {
            if (_activeFarm.CanFinanceTask(_selectedTask))
            {
                RequestFinanceTask();
                return;
            }

            view.ShowAlert("oh no...", "No tienes los recursos suficientes", false);
            return;
        }

        // The pending action is set only after every check passes, so confirming always runs an
        // action that was valid when asked.
        _pendingAction = PendingAction.Activar;
        _focusedDecisionButtonIndex = 0;
        view.ShowDecisionPanel(_selectedTask, "¿Quieres entregar el requerimiento?", _activeFarm, true);
        view.FocusDecisionButtonByIndex(_focusedDecisionButtonIndex);
    }

    private void RequestFinanceTask()
    {
        if (_selectedTask == null || _activeFarm == null) return;

        var state = _activeFarm.GetTaskState(_selectedTask);

        if (state == FarmTaskState.Completed)
        {
            view.ShowFinancingAlert("oh no...", "Esta tarea ya fue completada");
            return;
        }

        if (state == FarmTaskState.InProgress)
        {
            view.ShowFinancingAlert("oh no...", "Esta tarea ya está en progreso");
            return;
        }

        // The farm supplies the text explaining why financing is blocked.
        if (!_activeFarm.CanFinanceTask(_selectedTask))
        {
            view.ShowFinancingAlert("oh no...", _activeFarm.GetTaskFinancingBlockedReason(_selectedTask));
            return;
        }

        _pendingAction = PendingAction.Financiar;
        _focusedDecisionButtonIndex = 0;
        TaskFinancingQuote quote;
        // With a financing quote the view shows a detailed finance panel; without one it shows the
        // farm's offer text in the generic panel and applies financing branding.
        if (_activeFarm.TryGetTaskFinancingQuote(_selectedTask, out quote))
        {
            view.ShowFinanceDecisionPanel(_selectedTask, _activeFarm, quote);
        }
        else
        {
            view.ShowDecisionPanel(_selectedTask, _activeFarm.GetTaskFinancingOfferText(_selectedTask), _activeFarm, true);
            view.SetFinancingDecisionBrand();
        }
        view.FocusDecisionButtonByIndex(_focusedDecisionButtonIndex);
    }

    private void RequestCancelTask()
    {
        if (_selectedTask == null || _activeFarm == null) return;

        // Only tasks the farm allows to be cancelled reach the confirmation; the alert states this
        // is for tasks in progress.
        if (!_activeFarm.CanCancelTask(_selectedTask))
        {
            view.ShowAlert("oh no...", "Solo puedes cancelar tareas en progreso", false);
            return;
        }

        _pendingAction = PendingAction.Cancelar;
        _focusedDecisionButtonIndex = 0;
        view.ShowDecisionPanel(_selectedTask, "¿Quieres cancelar la tarea?", _activeFarm, false);
        view.FocusDecisionButtonByIndex(_focusedDecisionButtonIndex);
    }

    private void ConfirmDecision()
    {
        // With nothing selected, a confirm just closes the panel.
        if (_selectedTask == null)
        {
            view.HideDecisionPanel();
            return;
        }

        switch (_pendingAction)
        {
            case PendingAction.Activar:
                ExecuteActivateTask();
                break;
            case PendingAction.Financiar:
                ExecuteFinanceTask();
                break;
            case PendingAction.Cancelar:
                ExecuteCancelTask();
                break;
            default:
                view.HideDecisionPanel();
                break;
        }

        // Cleared after every branch so a second confirm click does nothing.
        _pendingAction = PendingAction.None;
    }

    private void DeclineDecision()
    {
        // Declining only closes the panel; the selected task and its buttons stay.
        _pendingAction = PendingAction.None;
        PlaySfx(sfxCancel);
        view.HideDecisionPanel();
    }

    // ------------------------------------------------------------------ //
    // Execute task actions (called after confirmation)                      //
    // ------------------------------------------------------------------ //

    private void ExecuteActivateTask()
    {
        // Checks again with CanCompleteTask at confirm time; on failure the panel closes and an
        // alert is shown.
        if (_activeFarm == null || !_activeFarm.CanCompleteTask(_selectedTask))
        {
            view.HideDecisionPanel();
            view.ShowAlert("oh no...", "No tienes los recursos suficientes", false);
            return;
        }

        // A task with zero or negative daysToComplete finishes at once; for example 0 days plays
        // the completion transition, while 3 days starts it and shows a three-night alert.
        var isImmediateCompletion = _selectedTask.daysToComplete <= 0;

        PlaySfx(sfxSpendCoins);

        if (isImmediateCompletion)
        {
            var taskToComplete = _selectedTask;
            var farmToUpdate = _activeFarm;
            var message = taskToComplete.completionMessage;

            farmToUpdate.StartTask(taskToComplete);
            if (_selectedTemplate != null)
            {
                view.HideTaskActionButtons();
            }

            // The status and list refresh run only when the view invokes this callback at the end
            // of the transition.
            view.PlayCompletionTransition(
                "¡Tarea completada!",
                message,
                () =>
                {
                    PlaySfx(sfxTaskComplete);
                    RefreshFarmStatus();
                    RefreshTaskList();
                });
        }
        else
        {
            _activeFarm.StartTask(_selectedTask);
            view.HideDecisionPanel();
            view.HideTaskReward();

            PlaySfx(sfxTaskComplete);

            // With a blank completionMessage the alert shows the night count, for example "en 2
            // noche(s)" for a two-day task.
            var message = string.IsNullOrWhiteSpace(_selectedTask.completionMessage)
                ? $"La tarea comenzara a completarse en {_selectedTask.daysToComplete} noche(s)."
                : _selectedTask.completionMessage;

            view.ShowAlert("¡Tarea iniciada!", message, false);

            if (_selectedTemplate != null)
            {
                view.HideTaskActionButtons();
            }

            // Rebuilds status and rows so the started task shows its new state.
            RefreshFarmStatus();
            RefreshTaskList();
        }

        // Clears the selection fields; the rebuilt rows no longer include the old template
        // instance in _taskItems.
        _selectedTask = null;
        _selectedTemplate = null;
    }

    private void ExecuteFinanceTask()
    {
        // Checks financing again at confirm time; if the farm is gone a generic failure message
        // replaces the farm's reason.
        if (_activeFarm == null || !_activeFarm.CanFinanceTask(_selectedTask))
        {
            view.HideDecisionPanel();
            view.ShowFinancingAlert("oh no...", _activeFarm != null
                ? _activeFarm.GetTaskFinancingBlockedReason(_selectedTask)
                : "No se pudo financiar la tarea");
            return;
        }

        var isImmediateCompletion = _selectedTask.daysToComplete <= 0;

        PlaySfx(sfxSpendCoins);

        if (isImmediateCompletion)
        {
            var taskToComplete = _selectedTask;
            var farmToUpdate = _activeFarm;
            var message = taskToComplete.completionMessage;

            farmToUpdate.StartFinancedTask(taskToComplete);
            if (_selectedTemplate != null)
            {
                view.HideTaskActionButtons();
            }

            view.PlayCompletionTransition(
                "¡Tarea financiada!",
                message,
                () =>
                {
                    PlaySfx(sfxTaskComplete);
                    RefreshFarmStatus();
                    RefreshTaskList();
                },
                financed: true);
        }
        else
        {
            _activeFarm.StartFinancedTask(_selectedTask);
            view.HideDecisionPanel();
            view.HideTaskReward();

            // The delayed financed path plays the confirm sound, where plain activation plays the
            // task-complete sound.
            PlaySfx(sfxConfirm);

            var message = string.IsNullOrWhiteSpace(_selectedTask.completionMessage)
                ? $"La tarea comenzara a completarse en {_selectedTask.daysToComplete} noche(s)."
                : _selectedTask.completionMessage;

            view.ShowFinancingAlert("¡Tarea financiada!", message);

            if (_selectedTemplate != null)
            {
                view.HideTaskActionButtons();
            }

            RefreshFarmStatus();
            RefreshTaskList();
        }

        _selectedTask = null;
        _selectedTemplate = null;
    }

    private void ExecuteCancelTask()
    {
        // Both panels are hidden before the cancel is attempted, so a failed cancel shows only the
        // alert.
        view.HideDecisionPanel();
        view.HideTaskReward();
        // The name is read before cancelling so the success alert can show it.
        var taskName = _selectedTask.taskName;

        // When the farm refuses the cancel, the selection is left as it was.
        if (_activeFarm == null || !_activeFarm.CancelTask(_selectedTask))
        {
            view.ShowAlert("oh no...", "No se pudo cancelar la tarea", false);
            return;
        }

        PlaySfx(sfxCancel);

        if (_selectedTemplate != null)
        {
            view.HideTaskActionButtons();
        }

        view.ShowAlert("¡Tarea cancelada!", taskName, false);
        RefreshFarmStatus();
        RefreshTaskList();

        _selectedTask = null;
        _selectedTemplate = null;
    }

    private void DismissAlert()
    {
        view.HideAlert();
    }

    private void CloseTaskButtons()
    {
        DeselectTask();
    }

    /// <summary>
    /// Looks up the investment entry keyed by the farm's NPC name and returns null when any link in
    /// the chain or the key is missing.
    /// </summary>
    private InvestData GetFarmInvestData()
    {
        if (_activeFarm == null
            || _activeFarm.Settings == null
            || _activeFarm.Investments == null
            || _activeFarm.Investments.InvestDataMap == null)
        {
            return null;
        }

        if (_activeFarm.Investments.InvestDataMap.TryGetValue(
            _activeFarm.Settings.farmNpcName,
            out InvestData investData))
        {
            return investData;
        }

        return null;
    }

    /// <summary>
    /// Uses the bank valuation when the farm has property storage; otherwise the settings'
    /// acquisition cost, clamped so -50 becomes 0, or 0 without settings.
    /// </summary>
    private int GetActivePropertyValue()
    {
        if (_activeFarm == null)
        {
            return 0;
        }

        var propertiesStorage = _activeFarm.Properties;
        if (propertiesStorage != null)
        {
            return BankPropertyValuation.GetPropertyValue(propertiesStorage, _activeFarm.PropertyId);
        }

        return _activeFarm.Settings != null
            ? Mathf.Max(0, _activeFarm.Settings.acquisitionCost)
            : 0;
    }

    public void OnMMEvent(FarmEvent eventType)
    {
        // Any farm event carrying a manager tries to open the canvas; OpenFarmCanvas applies the
        // ownership and single-canvas checks.
        if (eventType.FarmManager != null)
        {
            OpenFarmCanvas(eventType.FarmManager);
        }
    }

    public void OnMMEvent(UIEvent eventType)
    {
        // UI events are ignored while this canvas is closed.
        if (!_isOpen) return;

        // Rows and the view's action buttons already report to this controller through the
        // delegates subscribed in RefreshTaskList and Awake, so events from those senders are
        // skipped below to avoid handling them twice.
        bool isTemplateEvent = IsTemplateEvent(eventType);
        bool isTaskActionButtonEvent = view != null && view.ContainsTaskActionButtonSender(eventType.EventSender);

        switch (eventType.EventType)
        {
            case UIEventTypes.CloseFarm:
                CloseFarmCanvas();
                break;
            case UIEventTypes.SelectFarmTask:
                if (!isTemplateEvent && !isTaskActionButtonEvent)
                {
                    SelectTask(eventType);
                }
                break;
            case UIEventTypes.ActivateFarmTask:
                if (!isTemplateEvent && !isTaskActionButtonEvent)
                {
                    RequestActivateTask();
                }
                break;
            case UIEventTypes.CancelFarmTask:
                if (!isTemplateEvent && !isTaskActionButtonEvent)
                {
                    RequestCancelTask();
                }
                break;
            case UIEventTypes.CloseFarmTaskButtons:
                {
                    if (!isTemplateEvent && !isTaskActionButtonEvent)
                    {
                        CloseTaskButtons();
                    }
                    break;
                }
            // Confirm and decline arrive through the view's OnDecisionConfirmed and
            // OnDecisionDeclined delegates, so these UI events do nothing here.
            case UIEventTypes.ConfirmFarmTask:
                break;
            case UIEventTypes.DeclineFarmTask:
                break;
        }
    }

    private bool IsTemplateEvent(UIEvent eventType)
    {
        // True when the sender or one of its parents carries a task row template.
        return eventType.EventSender != null && eventType.EventSender.GetComponentInParent<FarmTaskDisplayTemplate>() != null;
    }

    private void HandleNavigationInput()
    {
        // Input goes to one layer per frame, by priority: close, then alert, then decision panel,
        // then action buttons, then the task list.
        if (WasClosePressed())
        {
            CloseFarmCanvas();
            return;
        }

        if (view.IsAlertVisible)
        {
            if (WasSubmitPressed())
            {
                DismissAlert();
                return;
            }

            // While an alert is up, a vertical navigation edge scrolls it instead of moving focus.
            view.ScrollAlert(GetNavigationDirectionDown().y);
            return;
        }

        if (view.IsDecisionPanelOpen)
        {
            HandleDecisionNavigation();
            return;
        }

        if (_selectedTemplate != null && view.AreTaskActionButtonsVisible)
        {
            HandleActionButtonNavigation();
            return;
        }

        HandleTaskNavigation();
    }

    private void HandleDecisionNavigation()
    {
        Vector2Int direction = GetNavigationDirectionDown();
        int availableButtons = view.GetAvailableDecisionButtonCount();
        // Left and right cycle through the decision buttons with wraparound: with two buttons,
        // index 1 plus right becomes 0.
        if (availableButtons > 0 && direction.x != 0)
        {
            _focusedDecisionButtonIndex = WrapIndex(_focusedDecisionButtonIndex + direction.x, availableButtons);
            view.FocusDecisionButtonByIndex(_focusedDecisionButtonIndex);
            PlaySfx(sfxSelect);
        }

        if (WasSubmitPressed())
        {
            view.TriggerDecisionButtonByIndex(_focusedDecisionButtonIndex);
        }
    }

    private void HandleActionButtonNavigation()
    {
        Vector2Int direction = GetNavigationDirectionDown();
        int availableButtons = view.GetAvailableTaskActionButtonCount();
        if (availableButtons > 0 && direction.x != 0)
        {
            _focusedActionButtonIndex = WrapIndex(_focusedActionButtonIndex + direction.x, availableButtons);
            view.FocusTaskActionButtonByIndex(_focusedActionButtonIndex);
            PlaySfx(sfxSelect);
        }

        // Up or down leaves the action buttons, deselects the task and moves row focus; submit is
        // not read on that frame.
        if (direction.y != 0)
        {
            DeselectTask();
            MoveTaskFocus(direction.y);
        }
        else if (WasSubmitPressed())
        {
            view.TriggerTaskActionButtonByIndex(_focusedActionButtonIndex);
        }
    }

    private void HandleTaskNavigation()
    {
        Vector2Int direction = GetNavigationDirectionDown();
        if (direction.y != 0)
        {
            MoveTaskFocus(direction.y);
        }

        // Submit activates the focused row as if it had been clicked, which leads to SelectTask
        // through its OnSelected delegate.
        if (WasSubmitPressed() && _taskItems.Count > 0)
        {
            _taskItems[_focusedTaskIndex].TriggerRow();
        }
    }

    private void MoveTaskFocus(int verticalStep)
    {
        if (_taskItems.Count == 0)
        {
            return;
        }

        // Up gives +1 but moves to a lower index, hence the subtraction: at index 0, up gives -1,
        // which wraps to the last row.
        _focusedTaskIndex = WrapIndex(_focusedTaskIndex - verticalStep, _taskItems.Count);
        FocusCurrentTaskRow();
    }

    private void FocusCurrentTaskRow()
    {
        if (_taskItems.Count == 0)
        {
            return;
        }

        // Clears focus on every row first so only one row ends up highlighted.
        for (int i = 0; i < _taskItems.Count; i++)
        {
            if (_taskItems[i] != null)
            {
                _taskItems[i].ClearFocus();
            }
        }

        _focusedTaskIndex = Mathf.Clamp(_focusedTaskIndex, 0, _taskItems.Count - 1);
        _taskItems[_focusedTaskIndex].FocusRow();
        // Scrolls the list so the focused row is visible, passing the row count for the scroll
        // position.
        view.ScrollToTaskIndex(_focusedTaskIndex, _taskItems.Count);
    }

    private Vector2Int GetNavigationDirectionDown()
    {
        // Without an InputManager the stick reads as zero and only discrete navigate presses
        // count.
        Vector2 stickMovement = Vector2.zero;
        if (InputManager.Instance != null)
        {
            stickMovement = InputManager.Instance.PrimaryMovement;
        }

        Vector2Int currentDirection = Vector2Int.zero;

        // Right is tested before left and up before down, so each axis gets exactly one sign per
        // call.
        if (stickMovement.x >= navigationThreshold || FuryInput.WasPressed(FuryInputAction.NavigateRight))
        {
            currentDirection.x = 1;
        }
        else if (stickMovement.x <= -navigationThreshold || FuryInput.WasPressed(FuryInputAction.NavigateLeft))
        {
            currentDirection.x = -1;
        }

        if (stickMovement.y >= navigationThreshold || FuryInput.WasPressed(FuryInputAction.NavigateUp))
        {
            currentDirection.y = 1;
        }
        else if (stickMovement.y <= -navigationThreshold || FuryInput.WasPressed(FuryInputAction.NavigateDown))
        {
            currentDirection.y = -1;
        }

        // Reports an axis only on the call where it becomes non-zero: holding the stick right at
        // 0.8 returns x=1 once, then 0 until it drops below the threshold.
        Vector2Int directionDown = Vector2Int.zero;
        if (currentDirection.x != 0 && _lastNavigationDirection.x == 0)
        {
            directionDown.x = currentDirection.x;
        }
        if (currentDirection.y != 0 && _lastNavigationDirection.y == 0)
        {
            directionDown.y = currentDirection.y;
        }

        // Each call updates the stored direction, so each handler reads it once per frame to keep
        // the edge detection correct.
        _lastNavigationDirection = currentDirection;
        return directionDown;
    }

    private bool WasSubmitPressed()
    {
        // Submit is the Interact action or the X key.
        return FuryInput.WasPressed(FuryInputAction.Interact, KeyCode.X);
    }

    private bool IsSubmitHeld()
    {
        return FuryInput.IsHeld(FuryInputAction.Interact, KeyCode.X);
    }

    private bool WasClosePressed()
    {
        return FuryInput.WasPressed(FuryInputAction.Cancel);
    }

    /// <summary>
    /// Wraps by one step only: -1 becomes count-1 and any index at or past count becomes 0, so with
    /// 3 items both 3 and 5 give 0; a count of 0 gives 0.
    /// </summary>
    private int WrapIndex(int index, int count)
    {
        if (count <= 0)
        {
            return 0;
        }

        if (index < 0)
        {
            return count - 1;
        }

        if (index >= count)
        {
            return 0;
        }

        return index;
    }

    // ------------------------------------------------------------------ //
    // MMEventListener                                                      //
    // ------------------------------------------------------------------ //

    protected virtual void OnEnable()
    {
        // Listens for farm and UI events only while the component is enabled.
        this.MMEventStartListening<FarmEvent>();
        this.MMEventStartListening<UIEvent>();
    }

    protected virtual void OnDisable()
    {
        this.MMEventStopListening<FarmEvent>();
        this.MMEventStopListening<UIEvent>();
        // Disabling the component also tears down an open canvas, so the game is not left paused
        // or locked.
        ForceReleaseCanvasState();
    }
}
