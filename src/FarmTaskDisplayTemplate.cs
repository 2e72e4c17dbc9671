/*
 * Fills one farm task row from a task, its state and its nights left, then keeps that state up to
 * date on request. DisplayTask can run before Awake, for example on a row that is still inactive,
 * so both of them look up the child references and hook up the buttons, and a guard makes sure the
 * buttons are hooked up only once. Selecting a row first shows its buttons and then tells
 * listeners. In dashboard mode the row's own click is unhooked and the row stops drawing its state
 * texts, but it still keeps State current.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// One task row of the farm panel: name, icon, cost, state and, while in progress, the nights left.
/// Clicking or submitting the row raises OnSelected. A row that carries its own action buttons
/// shows them on selection and raises the activate, finance, cancel and close requests from them.
/// On the dashboard, FarmDashboardLayout rebuilds the row's look and only selection is used.
/// Unassigned children are found by name, inactive ones included.
/// </summary>
public class FarmTaskDisplayTemplate : MonoBehaviour
{
    [Header("Display")]
    [SerializeField] private TextMeshProUGUI taskNameText;
    [SerializeField] private TextMeshProUGUI costText;
    [SerializeField] private TextMeshProUGUI stateText;
    [SerializeField] private TextMeshProUGUI countdownText;
    [SerializeField] private Image taskIconImage;
    [SerializeField] private GameObject focusHighlight;

    [Header("Buttons")]
    [SerializeField] private Button rowButton;
    [SerializeField] private GameObject buttonsRoot;
    [SerializeField] private Button activateButton;
    [SerializeField] private Button financeButton;
    [SerializeField] private Button cancelButton;
    [SerializeField] private Button closeButton;

    public event Action<FarmTaskDisplayTemplate> OnSelected;
    public event Action<FarmTaskDisplayTemplate> OnActivateRequested;
    public event Action<FarmTaskDisplayTemplate> OnFinanceRequested;
    public event Action<FarmTaskDisplayTemplate> OnCancelRequested;
    public event Action<FarmTaskDisplayTemplate> OnCloseButtonsRequested;

    private FarmUpgradeManager _manager;
    /// <summary>
    /// Clamped to zero or more wherever it is set, so the countdown never shows a negative number.
    /// </summary>
    private int _daysRemaining;
    private bool _dashboard;
    /// <summary>
    /// Set once the handlers are added; without it, each DisplayTask would add more handlers and
    /// one click would raise each event several times.
    /// </summary>
    private bool _listenersAdded;

    public FarmTaskSO Task { get; private set; }
    public FarmTaskState State { get; private set; }

    public string DashboardCountdown => $"Tiempo restante: {_daysRemaining} noche(s)";

    private void Awake()
    {
        ResolveReferences();
        AddListeners();
    }

    public void DisplayTask(FarmTaskSO task, FarmTaskState state, FarmUpgradeManager manager, int daysRemaining)
    {
        ResolveReferences();
        AddListeners();
        Task = task;
        _manager = manager;
        State = state;
        _daysRemaining = Mathf.Max(0, daysRemaining);

        SetText(taskNameText, task != null ? task.taskName : string.Empty);
        // Without a manager the cost is the raw coins, so a task costing 150 reads "$ 150"; with
        // no task the text is left empty.
        SetText(costText, task == null ? string.Empty : manager != null ? manager.FormatTaskCost(task) : "$ " + task.coinsCost);
        if (taskIconImage != null)
        {
            taskIconImage.sprite = task != null ? task.taskIcon : null;
            // Hidden when the task has no icon, since a UI Image with no sprite draws a plain
            // rectangle.
            taskIconImage.enabled = taskIconImage.sprite != null;
            taskIconImage.preserveAspect = true;
        }

        RefreshStateTexts();
        // A reused row starts with its buttons closed and no focus highlight, whatever it showed
        // for its previous task.
        HideButtons();
        ClearFocus();
    }

    /// <summary>
    /// Re-reads the state and nights left from the farm, for rows left on screen while tasks
    /// progress.
    /// </summary>
    public void RefreshDashboardState()
    {
        if (_manager == null || Task == null)
        {
            return;
        }

        State = _manager.GetTaskState(Task);
        _daysRemaining = Mathf.Max(0, _manager.GetDaysRemaining(Task));
        // On the dashboard the layout draws the texts, so only State and the nights left are
        // updated here for it to read.
        if (!_dashboard)
        {
            RefreshStateTexts();
        }
    }

    /// <summary>
    /// The dashboard draws the row itself and adds its own click handler, so the row's buttons are
    /// hidden and its own click no longer selects.
    /// </summary>
    public void UseDashboardPresentation()
    {
        _dashboard = true;
        HideButtons();
        if (rowButton != null)
        {
            // Removing by method group works because delegates are compared by target and method.
            // After this, selection comes only from SelectFromDashboard or TriggerRow.
            rowButton.onClick.RemoveListener(Select);
        }
    }

    public void SelectFromDashboard()
    {
        Select();
    }

    /// <summary>
    /// Submit on the focused row acts as a click on it.
    /// </summary>
    public void TriggerRow()
    {
        Select();
    }

    public void FocusRow()
    {
        SetActive(focusHighlight, true);
    }

    public void ClearFocus()
    {
        SetActive(focusHighlight, false);
    }

    public void HideButtons()
    {
        SetActive(buttonsRoot, false);
    }

    private void Select()
    {
        // A row that was never given a task neither opens its buttons nor raises OnSelected.
        if (Task == null)
        {
            return;
        }

        // Listeners run after the buttons are shown, so a listener that calls HideButtons on this
        // row has the last word.
        ShowButtons();
        OnSelected?.Invoke(this);
    }

    /// <summary>
    /// Completed and locked tasks get no buttons; activate and finance only while available.
    /// </summary>
    private void ShowButtons()
    {
        // In these cases buttonsRoot is left as it was; DisplayTask has already hidden it.
        if (_dashboard || buttonsRoot == null || State == FarmTaskState.Completed || State == FarmTaskState.Locked)
        {
            return;
        }

        bool available = State == FarmTaskState.Available;
        SetActive(activateButton != null ? activateButton.gameObject : null, available);
        // Finance needs three things: the task is Available, there is a manager, and the manager
        // allows financing this task.
        SetActive(financeButton != null ? financeButton.gameObject : null, available && _manager != null && _manager.CanFinanceTask(Task));
        // For example, an InProgress row shows only cancel and close.
        SetActive(cancelButton != null ? cancelButton.gameObject : null, true);
        SetActive(closeButton != null ? closeButton.gameObject : null, true);
        buttonsRoot.SetActive(true);
    }

    private void RefreshStateTexts()
    {
        SetText(stateText, StateName(State));
        if (countdownText != null)
        {
            // The countdown text is refreshed even while hidden, so it is already correct when the
            // row becomes InProgress.
            countdownText.gameObject.SetActive(State == FarmTaskState.InProgress);
            countdownText.text = DashboardCountdown;
        }
    }

    private void AddListeners()
    {
        if (_listenersAdded)
        {
            return;
        }

        _listenersAdded = true;
        if (rowButton != null) rowButton.onClick.AddListener(Select);
        // These lambdas are never removed, which is why the guard above stops them from being
        // added twice.
        if (activateButton != null) activateButton.onClick.AddListener(() => OnActivateRequested?.Invoke(this));
        if (financeButton != null) financeButton.onClick.AddListener(() => OnFinanceRequested?.Invoke(this));
        if (cancelButton != null) cancelButton.onClick.AddListener(() => OnCancelRequested?.Invoke(this));
        if (closeButton != null) closeButton.onClick.AddListener(() => OnCloseButtonsRequested?.Invoke(this));
    }

    private void ResolveReferences()
    {
        if (taskNameText == null) taskNameText = FindChild<TextMeshProUGUI>("TaskName_VALUE");
        if (costText == null) costText = FindChild<TextMeshProUGUI>("TaskCost_VALUE");
        if (stateText == null) stateText = FindChild<TextMeshProUGUI>("TaskState_VALUE");
        if (countdownText == null) countdownText = FindChild<TextMeshProUGUI>("Countdown_VALUE");
        if (taskIconImage == null) taskIconImage = FindChild<Image>("TaskIcon");
        // The row's button sits on the row itself, not on a child.
        if (rowButton == null) rowButton = GetComponent<Button>();
        if (focusHighlight == null) focusHighlight = FindChild<Transform>("Focus")?.gameObject;
        if (buttonsRoot == null) buttonsRoot = FindChild<Transform>("TaskButtons")?.gameObject;
        if (activateButton == null) activateButton = FindChild<Button>("Activate_Button");
        if (financeButton == null) financeButton = FindChild<Button>("Finance_Button");
        if (cancelButton == null) cancelButton = FindChild<Button>("Cancel_Button");
        if (closeButton == null) closeButton = FindChild<Button>("Close_Button");
    }

    private T FindChild<T>(string childName) where T : Component
    {
        foreach (Transform child in GetComponentsInChildren<Transform>(true))
        {
            // The row's own transform is skipped. The first child with that name, inactive ones
            // included, is used even if it lacks T, in which case the result is null.
            if (child != transform && child.name == childName)
            {
                return child.GetComponent<T>();
            }
        }

        return null;
    }

    private static string StateName(FarmTaskState state)
    {
        // Any state other than these three, Locked included, reads as "Bloqueada".
        return state == FarmTaskState.InProgress ? "En progreso" : state == FarmTaskState.Completed ? "Completada" : state == FarmTaskState.Available ? "Disponible" : "Bloqueada";
    }

    private static void SetText(TMP_Text text, string value)
    {
        if (text != null)
        {
            text.text = value;
        }
    }

    private static void SetActive(GameObject target, bool active)
    {
        if (target != null)
        {
            target.SetActive(active);
        }
    }
}
