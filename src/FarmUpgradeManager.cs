/*
 * Runs one ownable property: its purchase, its upgrade tasks with multi-day progress paid upfront
 * or through bank financing, the nightly yield or maintenance settlement, dawn collection of
 * per-property task debts, and a preview camera that renders a single frame into a texture.
 * Control enters through the Unity lifecycle, through public queries and actions called by UI and
 * dialogue, and through TimeOfDayEvent: Night pays the yield and then advances tasks, while Dawn
 * collects task debts. Task and money state lives in the id-keyed collections and is mirrored into
 * PropertiesStorage through BuildSaveData and SetState. Loading prefers the storage record, then
 * the persisted JSON, then defaults. Each action that changes state ends in
 * SavePersistentStateNow, so storage, wallet and persistence manager are written together.
 */
using System.Collections;
using System.Collections.Generic;
using GallaTix.GarsaTo.Gameplay;
using GallaTix.GarsaTo.Handlers;
using MoreMountains.InventoryEngine;
using MoreMountains.Tools;
using PixelCrushers.DialogueSystem;
using UnityEngine;
using UnityEngine.Serialization;

/// <summary>
/// Inherits MMPersistentBase so OnSave and OnLoad take part in the persistence manager's save
/// cycle; it receives TimeOfDayEvent only between OnEnable and OnDisable, so a disabled manager
/// neither pays yield nor advances tasks.
/// </summary>
public class FarmUpgradeManager : MMPersistentBase, MMEventListener<TimeOfDayEvent>
{
    [Header("Settings")]
    [SerializeField] private FarmSettingsSO farmSettings;

    [Header("World Effects (assign scene objects here)")]
    [SerializeField] private List<FarmTaskWorldEffect> taskWorldEffects;

    [Header("Dependencies")]
    [SerializeField] private InvestmentsStorage investmentsStorage;
    /// <summary>
    /// Resolved through PropertiesStorage.GetOrCreate when unassigned; it holds the property's
    /// persisted state record and its preview snapshot.
    /// </summary>
    [SerializeField] private PropertiesStorage propertiesStorage;
    [SerializeField] private Sprite taskFinancingIcon;

    [Header("Task Financing")]
    [Tooltip("Interest rate and installments come from the level's BankLoanManager (credit-card style markup over the bank rate).")]
    [SerializeField] private int taskFinancingNetWorthGate = 1000;
    /// <summary>
    /// Compared against the task's base coinsCost, clamped to at least 1, so a value of 0 behaves
    /// like 1 and a task costing 0 can never be financed.
    /// </summary>
    [SerializeField] private int taskFinancingMinimumTaskCost = 1;

    [Header("Preview Camera")]
    [Tooltip("Camera used to render this property's UI preview. It is kept disabled and only enabled for one frame when a fresh preview is requested.")]
    [FormerlySerializedAs("farmCamera")]
    [SerializeField] private Camera previewCamera;
    [Tooltip("Finds the preview camera by matching FarmSettings.farmLiveViewTexture or the FICamera_* naming convention if no camera is assigned.")]
    [SerializeField] private bool autoFindPreviewCamera = true;
    [Tooltip("Fallback preview texture size used when the settings asset does not provide a RenderTexture.")]
    [SerializeField] private Vector2Int previewRenderTextureSize = new Vector2Int(512, 512);

    private InvestData _farmInvestData;
    private bool _isOwned = false;
    /// <summary>
    /// Base yield plus the increases of completed productive tasks. A negative value is a nightly
    /// maintenance cost rather than income.
    /// </summary>
    private int _currentDailyYield = 0;
    /// <summary>
    /// Kept in the property's native currency units. A positive night pays it down before anything
    /// is credited, and a negative night adds whatever could not be paid.
    /// </summary>
    private int _unpaidMaintenanceDebt = 0;
    /// <summary>
    /// Not computed here: after each settlement call it is copied back from the FarmDataSave handed
    /// to the calculator, then persisted again by BuildSaveData.
    /// </summary>
    private float _lockedOrcPerCommonRate = 0f;
    /// <summary>
    /// Updated on every TimeOfDayEvent. It serves as the fallback day for economy pricing and as
    /// the start day passed to the bank when a task is financed.
    /// </summary>
    private int _lastKnownDay = 0;
    /// <summary>
    /// Set by OnLoad or a successful storage import, so Start does not overwrite state that the
    /// persistence manager already restored.
    /// </summary>
    private bool _hasLoadedPersistentState;
    private RenderTexture _runtimePreviewTexture;
    /// <summary>
    /// Non-null while a one-frame render is in flight. It blocks a second render and makes
    /// LateUpdate wait until the camera has been switched off again.
    /// </summary>
    private Coroutine _disablePreviewCameraCoroutine;
    /// <summary>
    /// Becomes true after the first frame is captured; from then on GetPreviewTexture(false) may
    /// return the live texture instead of the stored snapshot.
    /// </summary>
    private bool _hasRenderedPreviewFrame;

    // Task financing: bank debt opened by paying for the task over days instead of upfront.
    private readonly Dictionary<string, PropertyMoneyAmount> _inProgressTaskPayments = new Dictionary<string, PropertyMoneyAmount>();
    /// <summary>
    /// Ids of in-progress tasks whose cost the bank carries. StartTask and StartFinancedTask keep a
    /// task either here or in _inProgressTaskPayments, never in both.
    /// </summary>
    private readonly HashSet<string> _financedTaskIds = new HashSet<string>();
    /// <summary>
    /// Per-property debts collected each dawn. Entries with no remaining balance are dropped during
    /// collection, save and load. It is filled only from loaded save data.
    /// </summary>
    private readonly List<FarmTaskDebtSave> _activeTaskDebts = new List<FarmTaskDebtSave>();

    #region Estado interno

    private Dictionary<string, FarmTaskState> _taskStates = new Dictionary<string, FarmTaskState>();
    /// <summary>
    /// Presence of a key is what makes a task InProgress. The value is the number of nights left
    /// and drops by one each night in TickInProgressTasks.
    /// </summary>
    private Dictionary<string, int> _inProgressDaysRemaining = new Dictionary<string, int>();
    /// <summary>
    /// Its count is FarmLevel, and its order is completion order, which ReapplyAllWorldEffects
    /// follows.
    /// </summary>
    private List<string> _completedTaskIds = new List<string>();
    /// <summary>
    /// -1 means no payout yet. It stops this instance from settling twice on the same day.
    /// </summary>
    private int _lastYieldDay = -1;
    private int _lockedLevel3EconomyDay = -1;
    /// <summary>
    /// Static, so it is shared by every instance for the life of the process. Keyed by user, save
    /// and property, it makes two managers for the same property pay only once per day.
    /// </summary>
    private static readonly Dictionary<string, int> LastPaidYieldDayByScope = new Dictionary<string, int>();
    /// <summary>
    /// When true, the next captured frame is stored even inside the 10-second snapshot throttle.
    /// </summary>
    private bool _previewSnapshotDirty = true;
    /// <summary>
    /// Stays false until Start has run, so LateUpdate cannot render before the state has been
    /// loaded.
    /// </summary>
    private bool _previewStarted;
    private bool _previewRefreshPending;
    private float _scheduledPreviewTime;
    private float _nextPreviewSnapshotTime;

    #endregion

    #region Propiedades Públicas

    /// <summary>
    /// Counts completed tasks of every type; for example, three completed tasks give level 3 and
    /// select sprite index 3 when that many sprites exist.
    /// </summary>
    public int FarmLevel => _completedTaskIds.Count;
    public int CurrentYield => _currentDailyYield;
    /// <summary>
    /// Base price before PropertyCostCalculator applies the economy day; GetAcquisitionCost returns
    /// the amount actually charged.
    /// </summary>
    public int PurchaseCost => farmSettings != null ? farmSettings.acquisitionCost : 0;
    public MoneyType PropertyCurrency => farmSettings != null ? farmSettings.payoutCurrency : MoneyType.Common;
    public int UnpaidMaintenanceDebt => _unpaidMaintenanceDebt;
    public IReadOnlyList<FarmTaskDebtSave> ActiveTaskDebts => _activeTaskDebts;
    public bool IsOwned => _isOwned;
    public string PropertyName => farmSettings != null ? farmSettings.farmName : name;
    /// <summary>
    /// Falls back to PropertyName, which falls back to the GameObject name. The id keys the payout
    /// scope, bank financing lookups, preview snapshots and camera name matching.
    /// </summary>
    public string PropertyId => farmSettings != null && !string.IsNullOrEmpty(farmSettings.propertyId) ? farmSettings.propertyId : PropertyName;
    public FarmSettingsSO Settings => farmSettings;
    public InvestmentsStorage Investments => investmentsStorage;
    public PropertiesStorage Properties => ResolvePropertiesStorage();

    #endregion

    /// <summary>
    /// Switches the preview camera off as early as possible so it does not render every frame
    /// before Start runs.
    /// </summary>
    private void Awake()
    {
        DisablePreviewCamera();
    }

    /// <summary>
    /// Order matters: storage is resolved first so the import can read it, and state is imported or
    /// defaulted only when OnLoad has not already restored it. Preview scheduling comes last, so
    /// the first render sees the final ownership.
    /// </summary>
    protected virtual void Start()
    {
        ResolvePropertiesStorage();

        // Passing true lets the storage hand back its default record; only when even that fails
        // does the settings asset decide ownership.
        if (!_hasLoadedPersistentState && !TryImportPropertyStateFromStorage(true))
        {
            InitializeDefaultPropertyState();
        }

        CacheFarmInvestData();
        DisablePreviewCamera();
        _previewStarted = true;
        SchedulePreviewRefresh();
    }

    private void LateUpdate()
    {
        // A refresh runs only when one is pending, Start has finished, the property is owned, no
        // render is in flight and the staggered time has come; otherwise the request stays pending
        // for a later frame.
        if (!_previewRefreshPending || !_previewStarted || !_isOwned || _disablePreviewCameraCoroutine != null || Time.realtimeSinceStartup < _scheduledPreviewTime)
        {
            return;
        }

        _previewRefreshPending = false;
        // Passing true enables the camera for one frame, and the coroutine then stores the
        // snapshot.
        GetPreviewTexture(true);
    }

    private void SchedulePreviewRefresh()
    {
        _previewSnapshotDirty = true;
        _previewRefreshPending = true;
        // Delay of 0.25 s plus 0 to 0.99 s taken from the instance id, so several managers do not
        // render on the same frame; for example, id 12345 gives 45 × 0.01 = 0.45, so the refresh
        // runs 0.70 s later. The cast to uint keeps negative ids in range.
        _scheduledPreviewTime = Time.realtimeSinceStartup + 0.25f + ((uint)GetInstanceID() % 100u * 0.01f);
    }

    private void InitializeDefaultPropertyState()
    {
        // Ownership comes only from the settings flag here, and the yield is rebuilt from whatever
        // tasks are currently completed.
        _isOwned = farmSettings != null && farmSettings.ownedByDefault;
        RecalculateYieldOnLoad();
        _unpaidMaintenanceDebt = 0;
        _lastYieldDay = -1;
    }

    private void CacheFarmInvestData()
    {
        if (investmentsStorage == null || farmSettings == null)
        {
            return;
        }

        var investmentsDataMap = investmentsStorage.InvestDataMap;
        // When the npc name has no entry, the earlier cached value is left as it was.
        if (investmentsDataMap != null && investmentsDataMap.TryGetValue(farmSettings.farmNpcName, out var investData))
        {
            _farmInvestData = investData;
        }
    }

    #region Compra de la Propiedad

    /// <summary>
    /// Checks the economy-adjusted cost against the balance of that cost's own currency, so an
    /// Orc-priced property is compared with Orc coins.
    /// </summary>
    public bool CanPurchase(int costOverride = -1)
    {
        var cost = GetAcquisitionCost(costOverride);
        return !_isOwned && MoneyHandler.instance != null && GetWalletBalance(cost.currency) >= cost.amount;
    }

    public bool PurchaseProperty(int costOverride = -1)
    {
        var cost = GetAcquisitionCost(costOverride);

        // Repeats the CanPurchase checks so a stale UI cannot buy twice or buy without funds.
        if (_isOwned || MoneyHandler.instance == null || GetWalletBalance(cost.currency) < cost.amount)
        {
            return false;
        }

        DebitWallet(cost);
        _isOwned = true;
        // Ownership must be set before the yield is rebuilt, because later nightly payouts check
        // _isOwned.
        RecalculateYieldOnLoad();
        SavePersistentStateNow();
        SchedulePreviewRefresh();
        return true;
    }

    /// <summary>
    /// An override of 0 or more replaces the base price, so 0 means free; the default -1 uses the
    /// settings price. The result is then adjusted for the current economy day.
    /// </summary>
    public PropertyMoneyAmount GetAcquisitionCost(int costOverride = -1)
    {
        var baseCost = costOverride >= 0 ? costOverride : PurchaseCost;
        return PropertyCostCalculator.ResolveCost(farmSettings, baseCost, ResolveCurrentEconomyDay());
    }

    public PropertyMoneyAmount GetTaskCost(FarmTaskSO task)
    {
        // A null task prices a base of 0 instead of throwing.
        var baseCost = task != null ? task.coinsCost : 0;
        return PropertyCostCalculator.ResolveCost(farmSettings, baseCost, ResolveCurrentEconomyDay());
    }

    private int ResolveCurrentEconomyDay()
    {
        // Uses the inflation controller's day when it has one; otherwise it uses the day from the
        // last TimeOfDayEvent.
        return Level3InflationController.GetCurrentDayOrFallback(_lastKnownDay);
    }

    private static int GetWalletBalance(MoneyType currency)
    {
        if (MoneyHandler.instance == null)
        {
            return 0;
        }

        // Every currency other than Orc reads the common coin balance.
        return currency == MoneyType.Orc
            ? MoneyHandler.instance.OrcCoinsQuantity
            : MoneyHandler.instance.CoinsQuantity;
    }

    /// <summary>
    /// Does not check the balance; callers compare it first. Zero or negative amounts and a missing
    /// MoneyHandler do nothing.
    /// </summary>
    private static void DebitWallet(PropertyMoneyAmount value)
    {
        if (value.amount <= 0 || MoneyHandler.instance == null)
        {
            return;
        }

        if (value.currency == MoneyType.Orc)
        {
            MoneyHandler.instance.LessOrcMoney(value.amount, MoreMountains.InventoryEngine.ItemSourceType.BUSINESS);
            return;
        }

        MoneyHandler.LessMoneyToPlayer(value.amount, MoreMountains.InventoryEngine.ItemSourceType.BUSINESS);
    }

    /// <summary>
    /// Mirror of DebitWallet, used to refund an upfront task payment on cancel.
    /// </summary>
    private static void CreditWallet(PropertyMoneyAmount value)
    {
        if (value.amount <= 0 || MoneyHandler.instance == null)
        {
            return;
        }

        if (value.currency == MoneyType.Orc)
        {
            MoneyHandler.instance.AddOrcMoney(value.amount, MoreMountains.InventoryEngine.ItemSourceType.BUSINESS);
            return;
        }

        MoneyHandler.AddCommonMoneyToPlayer(value.amount, MoreMountains.InventoryEngine.ItemSourceType.BUSINESS);
    }

    public string FormatTaskCost(FarmTaskSO task)
    {
        return PropertyCostCalculator.Format(GetTaskCost(task), true);
    }

    public string FormatCurrentYield()
    {
        // The sign is kept apart because the native-amount conversion works on the absolute value;
        // for example, a yield of -40 converts 40 and then gets a "-" prefix.
        var sign = _currentDailyYield < 0 ? -1 : 1;
        var nativeAmount = PropertyCurrencySettlementCalculator.ResolveNativeAmount(
            farmSettings,
            Mathf.Abs(_currentDailyYield),
            ResolveCurrentEconomyDay());
        var amount = PropertyCostCalculator.Format(new PropertyMoneyAmount(nativeAmount, PropertyCurrency), true);
        return sign >= 0 ? amount : $"-{amount}";
    }

    public string FormatTaskYieldIncrease(FarmTaskSO task)
    {
        // Always formatted as a positive amount, even when the task's increase is negative.
        var amount = task != null ? Mathf.Abs(task.dailyEarnedIncrease) : 0;
        var nativeAmount = PropertyCurrencySettlementCalculator.ResolveNativeAmount(
            farmSettings,
            amount,
            ResolveCurrentEconomyDay());
        return PropertyCostCalculator.Format(new PropertyMoneyAmount(nativeAmount, PropertyCurrency), true);
    }

    /// <summary>
    /// Drops only ownership and the yield. Completed tasks, in-progress work and debts remain, so a
    /// later purchase rebuilds the yield from the same completed list.
    /// </summary>
    public void ApplyBankForeclosure()
    {
        if (!_isOwned)
        {
            return;
        }

        _isOwned = false;
        _currentDailyYield = 0;
        SavePersistentStateNow();
    }

    /// <summary>
    /// Writes the storage record immediately, asks the wallet to persist so the money change and
    /// the property change are saved together, then saves this object through the extended
    /// persistence manager.
    /// </summary>
    private void SavePersistentStateNow()
    {
        SavePropertyState(true);

        if (MoneyHandler.instance != null)
        {
            MoneyHandler.instance.RequestWalletPersistence();
        }

        // If the singleton is not the extended manager, the object save is skipped, but the
        // storage record and the wallet have already been written.
        var persistenceManager = MMPersistentSingleton<MMPersistenceManager>.Instance as MMPersistanceManagerExtended;
        if (persistenceManager == null)
        {
            return;
        }

        persistenceManager.SavePersistentObject(this);
    }

    #endregion

    #region Tareas — Consultas

    public List<FarmTaskSO> GetAvailableTasks()
    {
        // Returns an empty list for an unowned property, since GetTaskState reports Locked for
        // every task.
        List<FarmTaskSO> result = new List<FarmTaskSO>();
        foreach (var task in farmSettings.allTasks)
        {
            if (GetTaskState(task) == FarmTaskState.Available)
            {
                result.Add(task);
            }
        }
        return result;
    }

    public List<FarmTaskSO> GetCompletedTasks()
    {
        // Lists tasks in settings order, not in the order they were completed.
        List<FarmTaskSO> result = new List<FarmTaskSO>();
        foreach (var task in farmSettings.allTasks)
        {
            if (_completedTaskIds.Contains(task.taskId))
            {
                result.Add(task);
            }
        }
        return result;
    }

    /// <summary>True while any task still has days of work left.</summary>
    public bool HasTaskInProgress() => _inProgressDaysRemaining.Count > 0;

    public List<FarmTaskSO> GetInProgressTasks()
    {
        List<FarmTaskSO> result = new List<FarmTaskSO>();
        foreach (var task in farmSettings.allTasks)
        {
            if (_inProgressDaysRemaining.ContainsKey(task.taskId))
            {
                result.Add(task);
            }
        }
        return result;
    }

    public List<FarmTaskSO> GetAllTasks() => farmSettings.allTasks;

    /// <summary>
    /// Ignores ownership, quests and task state; it hides only tasks whose prerequisite tasks are
    /// not all completed, so completed and in-progress tasks still appear.
    /// </summary>
    public List<FarmTaskSO> GetTasksForDisplay()
    {
        var result = new List<FarmTaskSO>();

        if (farmSettings == null || farmSettings.allTasks == null)
        {
            return result;
        }

        foreach (var task in farmSettings.allTasks)
        {
            if (task == null || !HasCompletedTaskPrerequisites(task))
            {
                continue;
            }

            result.Add(task);
        }

        return result;
    }

    #endregion

    #region Tareas — Estado y Prerequisitos

    /// <summary>
    /// Precedence is ownership, completed, in progress, prerequisites. An unowned property
    /// therefore reports even its completed tasks as Locked.
    /// </summary>
    public FarmTaskState GetTaskState(FarmTaskSO task)
    {
        if (!_isOwned)
        {
            return FarmTaskState.Locked;
        }

        if (_completedTaskIds.Contains(task.taskId))
        {
            return FarmTaskState.Completed;
        }

        if (_inProgressDaysRemaining.ContainsKey(task.taskId))
        {
            return FarmTaskState.InProgress;
        }

        if (ArePrerequisitesMet(task))
        {
            return FarmTaskState.Available;
        }

        return FarmTaskState.Locked;
    }

    public int GetDaysRemaining(FarmTaskSO task)
    {
        // Returns 0 for any task that is not in progress, including completed ones.
        return _inProgressDaysRemaining.TryGetValue(task.taskId, out var days) ? days : 0;
    }

    public FarmTaskInProgress GetTaskProgress(FarmTaskSO task)
    {
        if (task == null || !_inProgressDaysRemaining.TryGetValue(task.taskId, out int daysRemaining))
        {
            return null;
        }

        var progress = new FarmTaskInProgress
        {
            taskId = task.taskId,
            daysRemaining = daysRemaining,
            financed = _financedTaskIds.Contains(task.taskId)
        };

        // Financed tasks have no payment entry, so paidAmount stays at its default for them.
        if (_inProgressTaskPayments.TryGetValue(task.taskId, out PropertyMoneyAmount payment))
        {
            progress.paidAmount = payment.amount;
            progress.paidCurrency = payment.currency;
        }

        return progress;
    }

    /// <summary>
    /// Ignores ownership and task state; it checks only the economy-adjusted cost in its currency
    /// and each material's held quantity.
    /// </summary>
    public bool CanAffordTask(FarmTaskSO task)
    {
        if (task == null)
        {
            return false;
        }

        if (MoneyHandler.instance == null)
        {
            return false;
        }

        var cost = GetTaskCost(task);
        if (GetWalletBalance(cost.currency) < cost.amount)
        {
            return false;
        }

        if (task.materials != null)
        {
            foreach (var material in task.materials)
            {
                if (!HasMaterial(material))
                {
                    return false;
                }
            }
        }

        return true;
    }

    public bool IsTaskFinancingUnlocked => HasReachedTaskFinancingNetWorthGate();

    /// <summary>
    /// Task-cost financing only: materials still have to be held in full.
    /// </summary>
    public bool CanFinanceTask(FarmTaskSO task)
    {
        if (task == null || !_isOwned)
        {
            return false;
        }

        if (GetTaskState(task) != FarmTaskState.Available)
        {
            return false;
        }

        if (BankLoanManager.Instance == null)
        {
            return false;
        }

        // Financing is offered only for properties priced in common money, because the bank debt
        // and dawn collections are in common coins.
        if (PropertyCurrency == MoneyType.Orc)
        {
            return false;
        }

        // Uses the base coinsCost, while the quote and the bank debt use the economy-adjusted
        // cost.
        if (task.coinsCost < Mathf.Max(1, taskFinancingMinimumTaskCost))
        {
            return false;
        }

        if (HasActiveDebtForTask(task))
        {
            return false;
        }

        // Checking the gates can latch the net-worth flag and post the unlock message as a side
        // effect.
        if (!AreTaskFinancingGatesMet())
        {
            return false;
        }

        if (task.materials != null)
        {
            foreach (var material in task.materials)
            {
                if (!HasMaterial(material))
                {
                    return false;
                }
            }
        }

        return true;
    }

    /// <summary>
    /// Walks the same checks as CanFinanceTask in the same order, but without the task-state check;
    /// when nothing listed fails, for example when the task is not Available, it returns the
    /// generic message.
    /// </summary>
    public string GetTaskFinancingBlockedReason(FarmTaskSO task)
    {
        if (task == null)
        {
            return "No se pudo financiar la tarea";
        }

        if (!_isOwned)
        {
            return "Necesitas ser dueño de una propiedad para financiar tareas";
        }

        if (BankLoanManager.Instance == null)
        {
            return "El banco no esta disponible para financiar tareas";
        }

        if (PropertyCurrency == MoneyType.Orc)
        {
            return "La financiacion bancaria de tareas solo esta disponible en dinero comun";
        }

        if (task.coinsCost < Mathf.Max(1, taskFinancingMinimumTaskCost))
        {
            return "Esta tarea no califica para financiacion";
        }

        if (HasActiveDebtForTask(task))
        {
            return "Ya debes dinero por esta tarea";
        }

        if (!HasAnyOwnedInvestmentOrProperty())
        {
            return "La financiacion aparece cuando ya tienes inversiones o propiedades";
        }

        if (!HasOwnedProperty())
        {
            return "Necesitas al menos una propiedad para respaldar la deuda";
        }

        if (!HasReachedTaskFinancingNetWorthGate())
        {
            return $"Necesitas haber alcanzado un patrimonio neto de ${taskFinancingNetWorthGate}";
        }

        if (task.materials != null)
        {
            foreach (var material in task.materials)
            {
                if (!HasMaterial(material))
                {
                    return "La financiacion solo cubre dinero, no materiales";
                }
            }
        }

        return "No se pudo financiar la tarea";
    }

    /// <summary>Quotes the task cost against the active level's BankLoanManager (bank rate + credit-card markup).</summary>
    public bool TryGetTaskFinancingQuote(FarmTaskSO task, out TaskFinancingQuote quote)
    {
        quote = default;

        if (task == null || BankLoanManager.Instance == null)
        {
            return false;
        }

        // The bank quotes the economy-adjusted cost, and its IsValid flag decides whether the
        // offer text shows figures.
        quote = BankLoanManager.Instance.GetTaskFinancingQuote(GetTaskCost(task).amount);
        return quote.IsValid;
    }

    public string GetTaskFinancingOfferText(FarmTaskSO task)
    {
        if (!TryGetTaskFinancingQuote(task, out TaskFinancingQuote quote))
        {
            // Without a valid quote only a plain question is shown, with no amounts.
            return "¿Quieres financiar esta tarea?";
        }

        return $"Costo: ${quote.Principal}\n" +
               $"Interes: {quote.InterestPercent}%\n" +
               $"Cobro: ${quote.DailyPayment} cada noche por {quote.Installments} noche(s)\n" +
               $"Con {quote.MissedPaymentLimit} pagos fallidos pierdes la tarea y lo pagado";
    }

    /// <summary>
    /// Looks the item up in its target inventory for the first player; any missing link gives 0.
    /// </summary>
    public int GetOwnedMaterialQuantity(FarmTaskMaterial material)
    {
        if (material == null || material.item == null)
        {
            return 0;
        }

        Inventory inventory = FindMaterialInventory(material.item);
        if (inventory == null)
        {
            return 0;
        }

        return inventory.GetQuantity(material.item.ItemID);
    }

    public bool CanCompleteTask(FarmTaskSO task)
    {
        // The gate used by StartTask: owned, Available and affordable.
        return _isOwned && GetTaskState(task) == FarmTaskState.Available && CanAffordTask(task);
    }

    /// <summary>
    /// Completes a task for free, without cost, materials or prerequisite checks. A task that is
    /// already completed returns true without saving again.
    /// </summary>
    public bool CompleteTaskByIdFromDialogue(string taskId)
    {
        if (string.IsNullOrWhiteSpace(taskId))
        {
            Debug.LogWarning($"[FarmUpgradeManager] Cannot complete an empty task id for property '{PropertyId}'.", this);
            return false;
        }

        // Desde Marzo la propiedad se compra en Mercadoria: la fila del property registry llega ya
        // marcada como owned y el manager todavía no lo sabe (su _isOwned arranca en false). Import
        // perezoso para no exigir recargar la escena tras el login.
        if (!_isOwned && farmSettings != null && farmSettings.ownedByDefault)
        {
            // This ownership change is saved only when a task is then actually completed.
            _isOwned = true;
        }

        if (!_isOwned)
        {
            Debug.LogWarning($"[FarmUpgradeManager] Cannot complete task '{taskId}' because property '{PropertyId}' is not owned.", this);
            return false;
        }

        FarmTaskSO task = FindTaskById(taskId);
        if (task == null)
        {
            Debug.LogWarning($"[FarmUpgradeManager] Cannot complete missing task '{taskId}' on property '{PropertyId}'.", this);
            return false;
        }

        if (_completedTaskIds.Contains(task.taskId))
        {
            return true;
        }

        // FinalizeTask also clears any in-progress, payment or financing record for this id
        // without refunding it.
        FinalizeTask(task);
        SavePersistentStateNow();
        return true;
    }

    public bool CanCancelTask(FarmTaskSO task)
    {
        // Only in-progress tasks can be cancelled; completed ones cannot be undone this way.
        return task != null && GetTaskState(task) == FarmTaskState.InProgress;
    }

    #endregion

    #region Tareas — Completar / Cancelar

    public void StartTask(FarmTaskSO task)
    {
        if (!CanCompleteTask(task))
        {
            return;
        }

        // The cost is taken before the materials, both after CanCompleteTask confirmed they are
        // available.
        var cost = GetTaskCost(task);
        DebitWallet(cost);
        RemoveMaterials(task);

        // A task with zero or negative duration completes at once and keeps no refundable payment.
        if (task.daysToComplete <= 0)
        {
            FinalizeTask(task);
        }
        else
        {
            _inProgressDaysRemaining[task.taskId] = task.daysToComplete;
            // The recorded payment is the economy-adjusted amount and currency charged now, which
            // CancelTask refunds exactly.
            _inProgressTaskPayments[task.taskId] = cost;
            _financedTaskIds.Remove(task.taskId);
        }

        SavePersistentStateNow();
    }

    /// <summary>
    /// Takes the task cost as bank debt instead of paying it upfront.
    /// </summary>
    public void StartFinancedTask(FarmTaskSO task)
    {
        if (!CanFinanceTask(task))
        {
            return;
        }

        var cost = GetTaskCost(task);
        var manager = BankLoanManager.Instance;

        // The bank debt has to open first; if it is refused, nothing is taken, so materials and
        // state stay untouched. No wallet debit happens here, and this method does not add to
        // _activeTaskDebts.
        if (manager == null || !manager.TryStartTaskFinancing(PropertyId, task.taskId, cost.amount, _lastKnownDay, out BankLoanSave debt))
        {
            return;
        }

        RemoveMaterials(task);

        if (task.daysToComplete <= 0)
        {
            FinalizeTask(task);
        }
        else
        {
            _inProgressDaysRemaining[task.taskId] = task.daysToComplete;
            _inProgressTaskPayments.Remove(task.taskId);
            _financedTaskIds.Add(task.taskId);
        }

        InvestmentMessageEvent.Trigger($"Tarea financiada: {task.taskName}. Deuda total ${debt.remainingBalance}, ${debt.dailyPayment} cada noche.", taskFinancingIcon);
        SavePersistentStateNow();
    }

    /// <summary>
    /// Refunds only a recorded upfront payment and returns the materials in full. Financed tasks
    /// get no refund here, and their bank debt is not touched by this method.
    /// </summary>
    public bool CancelTask(FarmTaskSO task)
    {
        if (!CanCancelTask(task))
        {
            return false;
        }

        _inProgressDaysRemaining.Remove(task.taskId);

        if (_inProgressTaskPayments.TryGetValue(task.taskId, out PropertyMoneyAmount payment) && payment.amount > 0)
        {
            CreditWallet(payment);
        }

        _inProgressTaskPayments.Remove(task.taskId);
        _financedTaskIds.Remove(task.taskId);
        AddMaterials(task);
        SavePersistentStateNow();
        return true;
    }

    /// <summary>
    /// Unpaid financing: the property returns to its pre-task state (task, world effect, yield) and the player pays again from scratch.
    /// </summary>
    public bool RevertFinancedTask(string taskId)
    {
        var task = FindTaskById(taskId);
        if (task == null)
        {
            return false;
        }

        bool reverted = _inProgressDaysRemaining.Remove(task.taskId);
        // Non-short-circuit OR, so every collection is cleared even after an earlier removal has
        // succeeded.
        reverted |= _inProgressTaskPayments.Remove(task.taskId);
        reverted |= _financedTaskIds.Remove(task.taskId);

        if (_completedTaskIds.Remove(task.taskId))
        {
            reverted = true;
            RevertWorldEffects(task);
            // Reverting can switch off objects that another completed task also enables, so all
            // remaining completed tasks reapply their effects in order.
            ReapplyAllWorldEffects();
            // Rebuilding from the completed list removes the reverted task's yield increase.
            RecalculateYieldOnLoad();
        }

        if (!reverted)
        {
            return false;
        }

        InvestmentMessageEvent.Trigger($"Financiacion impaga: la tarea {task.taskName} se ha revertido. Deberas pagarla de nuevo.", taskFinancingIcon);
        SavePersistentStateNow();
        return true;
    }

    /// <summary>
    /// Exact inverse of ApplyWorldEffects: enabled objects are switched off and disabled ones
    /// switched on again.
    /// </summary>
    private void RevertWorldEffects(FarmTaskSO task)
    {
        var effect = FindWorldEffect(task);
        if (effect == null)
        {
            return;
        }

        if (effect.objectsToEnable != null)
        {
            foreach (var obj in effect.objectsToEnable)
            {
                WorldObjectActivation.SetActive(obj, false);
            }
        }

        if (effect.objectsToDisable != null)
        {
            foreach (var obj in effect.objectsToDisable)
            {
                WorldObjectActivation.SetActive(obj, true);
            }
        }
    }

    private bool HasActiveDebtForTask(FarmTaskSO task)
    {
        if (task == null || string.IsNullOrEmpty(task.taskId))
        {
            return false;
        }

        // The bank's record is checked first; the local debts count only while they still have a
        // balance.
        if (BankLoanManager.Instance != null && BankLoanManager.Instance.HasActiveTaskFinancing(PropertyId, task.taskId))
        {
            return true;
        }

        for (int i = 0; i < _activeTaskDebts.Count; i++)
        {
            var debt = _activeTaskDebts[i];
            if (debt != null && debt.remainingBalance > 0 && debt.taskId == task.taskId)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>Gates before financing is offered: an investment or owned property, an owned property as collateral, and the net worth gate.</summary>
    private bool AreTaskFinancingGatesMet()
    {
        return HasAnyOwnedInvestmentOrProperty() && HasOwnedProperty() && HasReachedTaskFinancingNetWorthGate();
    }

    /// <summary>
    /// An owned property is enough; otherwise the player needs at least one current investment.
    /// </summary>
    private bool HasAnyOwnedInvestmentOrProperty()
    {
        if (HasOwnedProperty())
        {
            return true;
        }

        var storage = ResolveInvestmentsStorage();
        return storage != null && storage.DisplayCurrentInvestments().Count > 0;
    }

    private bool HasOwnedProperty()
    {
        var storage = ResolvePropertiesStorage();
        // True when any property in storage is owned, this one included.
        return storage != null && storage.HasOwnedProperty();
    }

    /// <summary>
    /// Latches in storage once net worth reaches the gate, posting the unlock message only on that
    /// first crossing; later calls return true without recomputing net worth.
    /// </summary>
    private bool HasReachedTaskFinancingNetWorthGate()
    {
        var storage = ResolvePropertiesStorage();
        if (storage == null)
        {
            return false;
        }

        if (storage.TaskFinancingNetWorthGateReached)
        {
            return true;
        }

        if (CalculateCurrentNetWorth() < taskFinancingNetWorthGate)
        {
            return false;
        }

        storage.MarkTaskFinancingNetWorthGateReached(true);
        InvestmentMessageEvent.Trigger($"Financiacion desbloqueada: alcanzaste ${taskFinancingNetWorthGate} de patrimonio.", taskFinancingIcon);
        return true;
    }

    private long CalculateCurrentNetWorth()
    {
        return PlayerWealthService.Capture().NetWorth;
    }

    private InvestmentsStorage ResolveInvestmentsStorage()
    {
        if (investmentsStorage == null)
        {
            // Scene search runs only while the field is empty; the result is cached.
            investmentsStorage = FindObjectOfType<InvestmentsStorage>();
        }

        return investmentsStorage;
    }

    /// <summary>
    /// Idempotent: a task already completed is ignored. It does not save, so callers save
    /// afterwards.
    /// </summary>
    private void FinalizeTask(FarmTaskSO task)
    {
        if (task == null || _completedTaskIds.Contains(task.taskId))
        {
            return;
        }

        _completedTaskIds.Add(task.taskId);
        _inProgressDaysRemaining.Remove(task.taskId);
        _inProgressTaskPayments.Remove(task.taskId);
        _financedTaskIds.Remove(task.taskId);

        // Only productive tasks change the yield; for example, base 10 plus a productive +5 gives
        // 15, while a non-productive task leaves 10.
        if (task.taskType == FarmTaskType.Productive)
        {
            _currentDailyYield += task.dailyEarnedIncrease;
        }

        ApplyWorldEffects(task);
    }

    private void ApplyWorldEffects(FarmTaskSO task)
    {
        var effect = FindWorldEffect(task);
        if (effect == null)
        {
            return;
        }

        // A refresh is scheduled only when the task has a world effect, because only then can the
        // view change.
        SchedulePreviewRefresh();

        if (effect.objectsToEnable != null)
        {
            foreach (var obj in effect.objectsToEnable)
            {
                WorldObjectActivation.SetActive(obj, true);
            }
        }

        if (effect.objectsToDisable != null)
        {
            foreach (var obj in effect.objectsToDisable)
            {
                WorldObjectActivation.SetActive(obj, false);
            }
        }
    }

    private FarmTaskWorldEffect FindWorldEffect(FarmTaskSO task)
    {
        if (taskWorldEffects == null)
        {
            return null;
        }

        foreach (var effect in taskWorldEffects)
        {
            if (effect.task == task)
            {
                return effect;
            }
        }

        return null;
    }

    /// <summary>
    /// Runs in completion order, so when two tasks toggle the same object, the later one decides
    /// its final state.
    /// </summary>
    private void ReapplyAllWorldEffects()
    {
        foreach (var taskId in _completedTaskIds)
        {
            var task = FindTaskById(taskId);
            if (task != null)
            {
                ApplyWorldEffects(task);
            }
        }
    }

    #endregion

    #region Visuales — Sprite y Preview

    /// <summary>
    /// Farm sprite for the current level, clamped to the last sprite, or null if the settings define none.
    /// </summary>
    public Sprite GetCurrentFarmSprite()
    {
        if (farmSettings.farmLevelSprites == null || farmSettings.farmLevelSprites.Length == 0)
        {
            return null;
        }

        // Clamped so levels beyond the sprite list reuse the last sprite; for example, 5 completed
        // tasks with 3 sprites use index 2.
        int spriteIndex = Mathf.Clamp(FarmLevel, 0, farmSettings.farmLevelSprites.Length - 1);
        return farmSettings.farmLevelSprites[spriteIndex];
    }

    /// <summary>
    /// Falls back to the stored snapshot when the camera is missing or inactive or this component
    /// is disabled. With refresh it returns the live texture at once, even though the frame is
    /// drawn only at the end of this frame.
    /// </summary>
    public Texture GetPreviewTexture(bool refresh = true)
    {
        Camera camera = ResolvePreviewCamera();
        if (camera == null || !camera.gameObject.activeInHierarchy || !isActiveAndEnabled)
        {
            return GetCachedPreviewTexture(PropertyId);
        }

        RenderTexture previewTexture = ResolvePreviewRenderTexture();
        if (previewTexture == null)
        {
            return GetCachedPreviewTexture(PropertyId);
        }

        // The target is set on every call, so a camera found by name is pointed at the correct
        // texture.
        camera.targetTexture = previewTexture;
        DisablePreviewAudioListener(camera);

        if (refresh)
        {
            RenderPreviewForOneFrame(camera);
        }

        // Without refresh, the live texture is returned only after a frame has been captured and
        // the texture still exists on the GPU.
        return refresh || (_hasRenderedPreviewFrame && previewTexture.IsCreated())
            ? previewTexture
            : GetCachedPreviewTexture(PropertyId);
    }

    public static Texture GetCachedPreviewTexture(string propertyId)
    {
        if (string.IsNullOrEmpty(propertyId))
        {
            return null;
        }

        // Static, so UI can show a property's snapshot even when no manager for it is loaded.
        return PropertiesStorage.GetOrCreate().GetPreviewTexture(propertyId);
    }

    public void DisablePreviewCamera()
    {
        // Stopping a pending render means its frame is not captured, and the handle is cleared so
        // new renders can start.
        if (_disablePreviewCameraCoroutine != null)
        {
            StopCoroutine(_disablePreviewCameraCoroutine);
            _disablePreviewCameraCoroutine = null;
        }

        Camera camera = ResolvePreviewCamera();
        if (camera == null)
        {
            return;
        }

        camera.enabled = false;
        DisablePreviewAudioListener(camera);
    }

    private void RenderPreviewForOneFrame(Camera camera)
    {
        if (camera == null || !camera.gameObject.activeInHierarchy)
        {
            return;
        }

        // A render is already pending; it will release the camera at the end of its frame.
        if (_disablePreviewCameraCoroutine != null)
        {
            // Only one render is in flight at a time; a second request is dropped, not queued.
            return;
        }

        camera.enabled = true;
        _disablePreviewCameraCoroutine = StartCoroutine(DisablePreviewCameraAfterFrame(camera));
    }

    private IEnumerator DisablePreviewCameraAfterFrame(Camera camera)
    {
        // Waits for the end of the frame so the camera has already drawn into its target before
        // the snapshot is read.
        yield return new WaitForEndOfFrame();

        // The finally block switches the camera off and clears the handle even if the snapshot
        // throws, so later renders are not blocked.
        try
        {
            if (camera != null && camera.isActiveAndEnabled && camera.targetTexture != null && camera.targetTexture.IsCreated())
            {
                _hasRenderedPreviewFrame = true;
                CachePreviewSnapshot(camera.targetTexture);
            }
        }
        finally
        {
            if (camera != null)
            {
                camera.enabled = false;
            }

            _disablePreviewCameraCoroutine = null;
        }
    }

    /// <summary>
    /// Search order is the assigned field, then a camera whose target is the settings texture, then
    /// the naming match; inactive cameras are included, and a match is cached in the field.
    /// </summary>
    private Camera ResolvePreviewCamera()
    {
        if (previewCamera != null)
        {
            return previewCamera;
        }

        if (!autoFindPreviewCamera)
        {
            return null;
        }

        RenderTexture assignedTexture = farmSettings != null ? farmSettings.farmLiveViewTexture : null;
        Camera[] cameras = FindObjectsOfType<Camera>(true);

        for (int i = 0; i < cameras.Length; i++)
        {
            Camera candidate = cameras[i];
            if (candidate != null && assignedTexture != null && candidate.targetTexture == assignedTexture)
            {
                previewCamera = candidate;
                return previewCamera;
            }
        }

        for (int i = 0; i < cameras.Length; i++)
        {
            Camera candidate = cameras[i];
            if (candidate != null && IsPreviewCameraNameMatch(candidate.name))
            {
                previewCamera = candidate;
                return previewCamera;
            }
        }

        return null;
    }

    private RenderTexture ResolvePreviewRenderTexture()
    {
        // The settings texture may be shared, so only the runtime texture is released in
        // OnDestroy.
        if (farmSettings != null && farmSettings.farmLiveViewTexture != null)
        {
            return farmSettings.farmLiveViewTexture;
        }

        // Built once and reused for the life of the component.
        if (_runtimePreviewTexture == null)
        {
            int width = Mathf.Max(1, previewRenderTextureSize.x);
            int height = Mathf.Max(1, previewRenderTextureSize.y);
            _runtimePreviewTexture = new RenderTexture(width, height, 16);
            _runtimePreviewTexture.name = PropertyId + "_PreviewTexture";
        }

        return _runtimePreviewTexture;
    }

    /// <summary>
    /// The readback into storage is throttled to once every 10 seconds unless a task change marked
    /// the snapshot dirty.
    /// </summary>
    private void CachePreviewSnapshot(RenderTexture source)
    {
        if (!_isOwned || !_hasRenderedPreviewFrame || source == null || !source.IsCreated())
        {
            return;
        }

        // The shop refreshes active tiles continuously; other surfaces only refresh when a farm
        // task changes the view. Keep the expensive Texture2D readback away from normal nights.
        if (!_previewSnapshotDirty && Time.realtimeSinceStartup < _nextPreviewSnapshotTime)
        {
            return;
        }

        ResolvePropertiesStorage()?.StorePreview(farmSettings, source);
        _previewSnapshotDirty = false;
        _nextPreviewSnapshotTime = Time.realtimeSinceStartup + 10f;
        // Clears a pending refresh, since this frame already satisfies it.
        _previewRefreshPending = false;
    }

    private bool IsPreviewCameraNameMatch(string cameraName)
    {
        if (string.IsNullOrWhiteSpace(cameraName))
        {
            return false;
        }

        // Normalizing drops case, spaces and underscores, so "FICamera_North Farm" becomes
        // "ficameranorthfarm" and matches a property named "North Farm".
        string normalizedCameraName = NormalizePreviewKey(cameraName);
        return normalizedCameraName == "ficamera" + NormalizePreviewKey(PropertyId)
            || normalizedCameraName == "ficamera" + NormalizePreviewKey(PropertyName);
    }

    private static string NormalizePreviewKey(string value)
    {
        return string.IsNullOrWhiteSpace(value)
            ? string.Empty
            : value.Trim().ToLowerInvariant().Replace(" ", string.Empty).Replace("_", string.Empty);
    }

    private static void DisablePreviewAudioListener(Camera camera)
    {
        if (camera == null)
        {
            return;
        }

        // Disables any AudioListener on the camera so enabling it for a frame does not add a
        // second active listener.
        AudioListener audioListener = camera.GetComponent<AudioListener>();
        if (audioListener != null)
        {
            audioListener.enabled = false;
        }
    }

    #endregion

    #region Utilidades Internas

    /// <summary>
    /// Unlike HasCompletedTaskPrerequisites, a named quest must also have reached Success.
    /// </summary>
    private bool ArePrerequisitesMet(FarmTaskSO task)
    {
        if (!string.IsNullOrEmpty(task.prerequisiteQuestName) &&
            QuestLog.GetQuestState(task.prerequisiteQuestName) != QuestState.Success)
        {
            return false;
        }

        if (task.prerequisiteTasks != null)
        {
            foreach (var prereq in task.prerequisiteTasks)
            {
                if (!_completedTaskIds.Contains(prereq.taskId))
                {
                    return false;
                }
            }
        }

        return true;
    }

    /// <summary>
    /// True when every task prerequisite has been completed; independent of asset/quest findability.
    /// </summary>
    private bool HasCompletedTaskPrerequisites(FarmTaskSO task)
    {
        // No prerequisites means visible; null entries in the list are skipped.
        if (task == null || task.prerequisiteTasks == null || task.prerequisiteTasks.Count == 0)
        {
            return true;
        }

        foreach (var prereq in task.prerequisiteTasks)
        {
            if (prereq == null)
            {
                continue;
            }

            if (!_completedTaskIds.Contains(prereq.taskId))
            {
                return false;
            }
        }

        return true;
    }

    private bool HasMaterial(FarmTaskMaterial material)
    {
        // An entry with no item counts as held; an item whose inventory cannot be found counts as
        // missing.
        if (material.item == null)
        {
            return true;
        }

        Inventory inventory = FindMaterialInventory(material.item);
        if (inventory == null)
        {
            return false;
        }

        return inventory.GetQuantity(material.item.ItemID) >= material.quantity;
    }

    /// <summary>
    /// Removes quantities without checking them; the callers verified them through CanAffordTask or
    /// CanFinanceTask.
    /// </summary>
    private void RemoveMaterials(FarmTaskSO task)
    {
        if (task.materials == null)
        {
            return;
        }

        foreach (var material in task.materials)
        {
            if (material.item == null)
            {
                continue;
            }

            Inventory inventory = FindMaterialInventory(material.item);
            if (inventory != null)
            {
                inventory.RemoveItemByID(material.item.ItemID, material.quantity);
            }
        }
    }

    /// <summary>
    /// Used on cancel to return the same quantities that RemoveMaterials took.
    /// </summary>
    private void AddMaterials(FarmTaskSO task)
    {
        if (task.materials == null)
        {
            return;
        }

        foreach (var material in task.materials)
        {
            if (material.item == null)
            {
                continue;
            }

            Inventory inventory = FindMaterialInventory(material.item);
            if (inventory != null)
            {
                inventory.AddItem(material.item, material.quantity);
            }
        }
    }

    /// <summary>
    /// Returns true when any task is still in progress or finished on this tick.
    /// </summary>
    private bool TickInProgressTasks()
    {
        if (!_isOwned)
        {
            return false;
        }

        List<string> completedNow = new List<string>();

        // The keys are copied because values change in the loop, and finalizing, which removes
        // keys, waits for the second loop.
        var keys = new List<string>(_inProgressDaysRemaining.Keys);
        foreach (var taskId in keys)
        {
            // For example, a 2-day task started today reads 1 after the first night and 0 after
            // the second, when it is finalized.
            _inProgressDaysRemaining[taskId] -= 1;

            if (_inProgressDaysRemaining[taskId] <= 0)
            {
                completedNow.Add(taskId);
            }
        }

        foreach (var taskId in completedNow)
        {
            var task = FindTaskById(taskId);
            if (task != null)
            {
                FinalizeTask(task);
            }
        }

        return _inProgressDaysRemaining.Count > 0 || completedNow.Count > 0;
    }

    /// <summary>
    /// Linear search over allTasks that returns null for an unknown id.
    /// </summary>
    private FarmTaskSO FindTaskById(string taskId)
    {
        foreach (var task in farmSettings.allTasks)
        {
            if (task.taskId == taskId)
            {
                return task;
            }
        }

        return null;
    }

    /// <summary>
    /// Rebuilds from scratch instead of adjusting: base yield plus each completed productive task's
    /// increase, skipping unknown ids; for example, base -5 with +8 and +4 gives 7. Null settings
    /// leave the value unchanged.
    /// </summary>
    private void RecalculateYieldOnLoad()
    {
        if (farmSettings == null)
        {
            return;
        }

        int productiveYield = 0;

        foreach (var taskId in _completedTaskIds)
        {
            var task = FindTaskById(taskId);
            if (task != null && task.taskType == FarmTaskType.Productive)
            {
                productiveYield += task.dailyEarnedIncrease;
            }
        }

        _currentDailyYield = farmSettings.baseDailyEarned + productiveYield;
    }

    private void ApplyNightlyPropertyYield(int currentDay)
    {
        // Telemetry is written before any check, so skipped nights are traced too.
        ApiManager.TraceWalletTelemetry($"FarmNightEvent property={PropertyId} object={name} instance={GetInstanceID()} day={currentDay} owned={_isOwned} yield={_currentDailyYield} lastYieldDay={_lastYieldDay} balanceBefore={(MoneyHandler.instance != null ? MoneyHandler.instance.CoinsQuantity : -1)}");

        if (!_isOwned || MoneyHandler.instance == null)
        {
            return;
        }

        string payoutScope = GetPayoutScopeKey();
        // Two guards: this instance's last day, and the static scope shared by every instance for
        // the same user, save and property.
        if (_lastYieldDay == currentDay || HasPropertyAlreadyPaid(payoutScope, currentDay))
        {
            ApiManager.TraceWalletTelemetry($"FarmNightEvent skipped property={PropertyId} object={name} instance={GetInstanceID()} day={currentDay} payoutScope={payoutScope}");
            return;
        }

        // Both markers are set before any settlement, so a repeated event on the same day is
        // skipped even when the yield is zero.
        _lastYieldDay = currentDay;
        LastPaidYieldDayByScope[payoutScope] = currentDay;

        if (_currentDailyYield > 0)
        {
            FarmDataSave state = BuildSaveData();
            PropertyCurrencySettlement grossSettlement = PropertyCurrencySettlementCalculator.SettleIncome(
                farmSettings,
                _currentDailyYield,
                state,
                currentDay);

            // Maintenance debt is taken from the gross native amount first; for example, gross 50
            // with a debt of 20 clears the debt and settles 30.
            int remainingNativeAmount = grossSettlement.nativeAmount;
            int debtPaidNative = 0;
            if (_unpaidMaintenanceDebt > 0)
            {
                debtPaidNative = Mathf.Min(_unpaidMaintenanceDebt, remainingNativeAmount);
                _unpaidMaintenanceDebt -= debtPaidNative;
                remainingNativeAmount -= debtPaidNative;
            }

            PropertyCurrencySettlement netSettlement = PropertyCurrencySettlementCalculator.SettleResolvedNativeAmount(
                grossSettlement.nativeCurrency,
                remainingNativeAmount,
                state,
                currentDay,
                farmSettings);
            // The calculators receive the built state, and the locked rate and day are read back
            // from it here so they are persisted.
            ApplyLockedRateFromState(state);

            if (netSettlement.creditedAmount > 0)
            {
                ApiManager.TraceWalletTelemetry($"FarmPayout property={PropertyId} object={name} instance={GetInstanceID()} day={currentDay} nativeCurrency={netSettlement.nativeCurrency} creditedCurrency={netSettlement.creditedCurrency} creditedAmount={netSettlement.creditedAmount} balanceBefore={(MoneyHandler.instance != null ? MoneyHandler.instance.CoinsQuantity : -1)}");
                CreditPropertySettlement(netSettlement);
                ApiManager.TraceWalletTelemetry($"FarmPayoutAfterAdd property={PropertyId} object={name} instance={GetInstanceID()} day={currentDay} creditedAmount={netSettlement.creditedAmount} balanceAfter={(MoneyHandler.instance != null ? MoneyHandler.instance.CoinsQuantity : -1)}");
            }

            TriggerPropertyFinancialAlert(currentDay, grossSettlement, debtPaidNative, netSettlement);

            SavePersistentStateNow();
        }
        else if (_currentDailyYield < 0)
        {
            FarmDataSave state = BuildSaveData();
            // Due amount is tonight's maintenance in native units plus the debt carried over; for
            // example, a yield of -10 with 5 owed gives 15.
            int maintenanceNativeAmount = PropertyCurrencySettlementCalculator.ResolveNativeAmount(
                farmSettings,
                Mathf.Abs(_currentDailyYield),
                currentDay) + _unpaidMaintenanceDebt;
            PropertyCurrencySettlement dueSettlement = PropertyCurrencySettlementCalculator.SettleResolvedNativeAmount(
                farmSettings != null ? farmSettings.payoutCurrency : MoneyType.Common,
                maintenanceNativeAmount,
                state,
                currentDay,
                farmSettings);
            ApplyLockedRateFromState(state);

            MoneyType walletCurrency = dueSettlement.creditedCurrency;
            int availableBalance = walletCurrency == MoneyType.Orc
                ? MoneyHandler.instance.OrcCoinsQuantity
                : MoneyHandler.instance.CoinsQuantity;
            // Pays what the wallet allows, in the currency the settlement resolved to, instead of
            // pushing the balance below zero.
            int amountPaid = Mathf.Min(availableBalance, dueSettlement.creditedAmount);

            if (amountPaid > 0)
            {
                DebitPropertySettlement(walletCurrency, amountPaid);
                // A common payment is converted back to native Orc through the settlement rate so
                // the remaining debt stays in native units; an Orc payment counts one to one.
                int maintenancePaidNative = walletCurrency == MoneyType.Orc
                    ? amountPaid
                    : PropertyCurrencySettlementCalculator.ConvertCommonCreditToNativeOrc(amountPaid, dueSettlement.exchangeRate);
                // For example, 15 Orc due with 12 Orc in the wallet pays 12 and leaves a debt of
                // 3.
                _unpaidMaintenanceDebt = Mathf.Max(0, maintenanceNativeAmount - maintenancePaidNative);
                TriggerPropertyFinancialAlert(currentDay, dueSettlement, amountPaid, walletCurrency, -amountPaid);
            }
            else
            {
                // Assigned rather than added, because the due amount already includes the old
                // debt.
                _unpaidMaintenanceDebt = maintenanceNativeAmount;
            }

            SavePersistentStateNow();
        }
    }

    /// <summary>
    /// Pays in the settlement's credited currency, which can differ from the property's native
    /// currency.
    /// </summary>
    private void CreditPropertySettlement(PropertyCurrencySettlement settlement)
    {
        if (settlement.creditedAmount <= 0)
        {
            return;
        }

        if (settlement.creditedCurrency == MoneyType.Orc)
        {
            MoneyHandler.instance.AddOrcMoney(settlement.creditedAmount, MoreMountains.InventoryEngine.ItemSourceType.BUSINESS);
            return;
        }

        MoneyHandler.AddCommonMoneyToPlayer(settlement.creditedAmount, MoreMountains.InventoryEngine.ItemSourceType.BUSINESS);
    }

    private void DebitPropertySettlement(MoneyType currency, int amount)
    {
        if (amount <= 0 || MoneyHandler.instance == null)
        {
            return;
        }

        if (currency == MoneyType.Orc)
        {
            MoneyHandler.instance.LessOrcMoney(amount, MoreMountains.InventoryEngine.ItemSourceType.BUSINESS);
            return;
        }

        MoneyHandler.LessMoneyToPlayer(amount, MoreMountains.InventoryEngine.ItemSourceType.BUSINESS);
    }

    /// <summary>
    /// Collects the daily installment of each per-property task debt at dawn.
    /// </summary>
    private void ApplyDawnTaskFinancingCollections(int currentDay)
    {
        if (!_isOwned || _activeTaskDebts.Count == 0)
        {
            return;
        }

        bool changed = false;

        // Iterates backwards so RemoveAt does not skip the next entry.
        for (int i = _activeTaskDebts.Count - 1; i >= 0; i--)
        {
            var debt = _activeTaskDebts[i];
            if (debt == null || debt.remainingBalance <= 0)
            {
                _activeTaskDebts.RemoveAt(i);
                changed = true;
                continue;
            }

            debt.daysActive++;
            // Charges at least 1 and at most the remaining balance; for example, an installment of
            // 40 with 25 left charges 25, and an installment of 0 charges 1.
            int installment = Mathf.Min(Mathf.Max(1, debt.dailyInstallment), debt.remainingBalance);
            int wallet = MoneyHandler.instance != null ? MoneyHandler.instance.CoinsQuantity : 0;

            // Installments are charged only in common coins and only in full; a short wallet pays
            // nothing that dawn.
            if (MoneyHandler.instance != null && wallet >= installment)
            {
                MoneyHandler.LessMoneyToPlayer(installment, MoreMountains.InventoryEngine.ItemSourceType.BUSINESS);
                debt.remainingBalance -= installment;
                debt.installmentsRemaining = Mathf.Max(0, debt.installmentsRemaining - 1);
                changed = true;

                if (debt.remainingBalance <= 0)
                {
                    _activeTaskDebts.RemoveAt(i);
                    InvestmentMessageEvent.Trigger("Financiacion de tarea pagada.", taskFinancingIcon);
                }
                else
                {
                    InvestmentMessageEvent.Trigger($"Financiacion: cobro de ${installment}. Restan ${debt.remainingBalance}.", taskFinancingIcon);
                }
            }
            else
            {
                debt.missedPayments++;
                // A missed payment keeps at least one installment pending so the debt cannot look
                // settled while a balance remains.
                debt.installmentsRemaining = Mathf.Max(1, debt.installmentsRemaining);
                changed = true;
                InvestmentMessageEvent.Trigger($"No tienes los ${installment} de la financiacion. Se intentara cobrar manana.", taskFinancingIcon);
            }
        }

        if (changed)
        {
            SavePersistentStateNow();
        }
    }

    #endregion

    #region Wrappers de InventoryEngine

    private Inventory FindMaterialInventory(InventoryItem item)
    {
        // Inventories are found by name and player id, so until the first player is registered in
        // LevelManager no material can be found.
        string playerId = GetPlayerID();
        if (string.IsNullOrEmpty(playerId) || item == null)
        {
            return null;
        }

        return Inventory.FindInventory(item.TargetInventoryName, playerId);
    }

    private string GetPlayerID()
    {
        if (MoreMountains.TopDownEngine.LevelManager.Instance == null ||
            MoreMountains.TopDownEngine.LevelManager.Instance.Players == null ||
            MoreMountains.TopDownEngine.LevelManager.Instance.Players.Count == 0 ||
            MoreMountains.TopDownEngine.LevelManager.Instance.Players[0] == null)
        {
            return null;
        }

        return MoreMountains.TopDownEngine.LevelManager.Instance.Players[0].PlayerID;
    }

    private bool HasPropertyAlreadyPaid(string payoutScope, int currentDay)
    {
        // An empty scope never counts as already paid.
        return !string.IsNullOrEmpty(payoutScope) &&
               LastPaidYieldDayByScope.TryGetValue(payoutScope, out int paidDay) &&
               paidDay == currentDay;
    }

    private void TriggerPropertyPayoutAlert(int amount)
    {
        if (amount <= 0 || farmSettings == null)
        {
            return;
        }

        InvestmentMessageEvent.Trigger($"recibiste ${amount} de {farmSettings.farmName}", farmSettings.propertyIcon);
    }

    private void TriggerPropertyFinancialAlert(
        int currentDay,
        PropertyCurrencySettlement grossSettlement,
        int debtPaidNative,
        PropertyCurrencySettlement netSettlement)
    {
        // Skipped when nothing was earned, paid or credited.
        if (farmSettings == null || (grossSettlement.creditedAmount == 0 && debtPaidNative == 0 && netSettlement.creditedAmount == 0))
        {
            return;
        }

        int debtPaidCommon = debtPaidNative;
        if (grossSettlement.nativeCurrency == MoneyType.Orc)
        {
            // Native Orc debt is turned into common by the exchange rate, which is treated as at
            // least 1; for example, 30 Orc at a rate of 3 reports 10.
            debtPaidCommon = Mathf.FloorToInt(debtPaidNative / Mathf.Max(1f, grossSettlement.exchangeRate));
        }

        FinancialAlertPayoutEvent.Trigger(
            currentDay,
            new FinancialAlertEntry
            {
                EntryType = FinancialAlertEntryType.Property,
                PropertyId = PropertyId,
                Name = farmSettings.farmName,
                Icon = farmSettings.propertyIcon,
                GrossCommon = grossSettlement.commonEquivalent,
                DebtCommon = Mathf.Max(0, debtPaidCommon),
                NetCommon = netSettlement.commonEquivalent,
                ResultOrc = netSettlement.creditedCurrency == MoneyType.Orc ? netSettlement.creditedAmount : netSettlement.nativeAmount,
                HasOrcResult = netSettlement.HasOrcResult,
                IsOrcContext = netSettlement.creditedCurrency == MoneyType.Orc,
                CompletedTasks = _completedTaskIds != null ? _completedTaskIds.Count : 0,
                TotalTasks = farmSettings.allTasks != null ? farmSettings.allTasks.Count : 0
            });
    }

    /// <summary>
    /// Maintenance form of the alert: gross is 0 and the net is negative.
    /// </summary>
    private void TriggerPropertyFinancialAlert(
        int currentDay,
        PropertyCurrencySettlement dueSettlement,
        int amountPaid,
        MoneyType paidCurrency,
        int signedNet)
    {
        if (farmSettings == null || amountPaid == 0)
        {
            return;
        }

        // An Orc payment is turned into common and negated; for example, 12 Orc at a rate of 4
        // gives -3. A common payment uses the signed amount as it is.
        int signedNetCommon = paidCurrency == MoneyType.Orc
            ? -Mathf.FloorToInt(amountPaid / Mathf.Max(1f, dueSettlement.exchangeRate))
            : signedNet;

        FinancialAlertPayoutEvent.Trigger(
            currentDay,
            new FinancialAlertEntry
            {
                EntryType = FinancialAlertEntryType.Property,
                PropertyId = PropertyId,
                Name = farmSettings.farmName,
                Icon = farmSettings.propertyIcon,
                GrossCommon = 0,
                DebtCommon = Mathf.Max(0, Mathf.Abs(signedNetCommon)),
                NetCommon = signedNetCommon,
                ResultOrc = paidCurrency == MoneyType.Orc ? -amountPaid : -dueSettlement.nativeAmount,
                HasOrcResult = dueSettlement.HasOrcResult,
                IsOrcContext = paidCurrency == MoneyType.Orc,
                CompletedTasks = _completedTaskIds != null ? _completedTaskIds.Count : 0,
                TotalTasks = farmSettings.allTasks != null ? farmSettings.allTasks.Count : 0
            });
    }

    /// <summary>
    /// A null state leaves the current locked values in place.
    /// </summary>
    private void ApplyLockedRateFromState(FarmDataSave state)
    {
        if (state == null)
        {
            return;
        }

        _lockedOrcPerCommonRate = state.lockedOrcPerCommonRate;
        _lockedLevel3EconomyDay = state.lockedLevel3EconomyDay;
    }

    private string GetPayoutScopeKey()
    {
        // Falls back from the API user id to the stored email preference and then to "unknown", so
        // the static guard still separates users that have no id.
        string userKey = !string.IsNullOrEmpty(ApiManager.UserId)
            ? ApiManager.UserId
            : PlayerPrefs.GetString("UserEmail", "unknown");
        string saveKey = string.IsNullOrEmpty(GameDataSaveLoaderController.SaveId)
            ? "unknown"
            : GameDataSaveLoaderController.SaveId;

        // Joins normalized user, save and property parts with colons; for example, save "Slot 1"
        // becomes "slot_1".
        return $"{NormalizeScopeKey(userKey)}:{NormalizeScopeKey(saveKey)}:{NormalizeScopeKey(PropertyId)}";
    }

    private static string NormalizeScopeKey(string value)
    {
        // Replaces "@" and "." so keys made from email-like values contain neither character.
        return string.IsNullOrWhiteSpace(value)
            ? "unknown"
            : value.Trim()
                .ToLowerInvariant()
                .Replace("@", "_at_")
                .Replace(".", "_dot_")
                .Replace(" ", "_");
    }

    #endregion

    #region Persistencia

    public override string OnSave()
    {
        FarmDataSave saveData = BuildSaveData();
        // Updates the storage record without forcing a write, then returns the same data as JSON
        // for the persistence manager.
        SavePropertyState(saveData, false);
        return JsonUtility.ToJson(saveData);
    }

    public override void OnLoad(string data)
    {
        // Everything is cleared first so no state survives from before the load, and the flag
        // stops Start from reinitializing afterwards.
        _completedTaskIds.Clear();
        _inProgressDaysRemaining.Clear();
        _inProgressTaskPayments.Clear();
        _financedTaskIds.Clear();
        _activeTaskDebts.Clear();
        _hasLoadedPersistentState = true;

        // A storage record, without defaults, takes priority over the JSON blob.
        if (TryImportPropertyStateFromStorage(false))
        {
            return;
        }

        if (string.IsNullOrEmpty(data))
        {
            if (!TryImportPropertyStateFromStorage(true))
            {
                InitializeDefaultPropertyState();
            }
            return;
        }

        // A parsed blob is applied and then written back to storage, so storage catches up with
        // older saves.
        FarmDataSave loadedData = JsonUtility.FromJson<FarmDataSave>(data);

        if (loadedData == null)
        {
            if (!TryImportPropertyStateFromStorage(true))
            {
                InitializeDefaultPropertyState();
            }
            return;
        }

        ApplySaveData(loadedData);
        SavePropertyState(false);
    }

    private FarmDataSave BuildSaveData()
    {
        // Starts from the record already in storage, so any fields this manager does not set are
        // kept.
        FarmDataSave saveData = ResolvePropertiesStorage()?.GetState(farmSettings) ?? new FarmDataSave();
        saveData.isOwned = _isOwned;
        saveData.currentDailyYield = _currentDailyYield;
        saveData.unpaidMaintenanceDebt = _unpaidMaintenanceDebt;
        saveData.lastYieldDay = _lastYieldDay;
        saveData.lockedOrcPerCommonRate = _lockedOrcPerCommonRate;
        saveData.lockedLevel3EconomyDay = _lockedLevel3EconomyDay;
        saveData.completedTaskIds = new List<string>(_completedTaskIds);
        // Rebuilt from the dictionaries, so the saved list matches their current contents and
        // order.
        saveData.inProgressTasks = new List<FarmTaskInProgress>();

        foreach (var kvp in _inProgressDaysRemaining)
        {
            var progress = new FarmTaskInProgress
            {
                taskId = kvp.Key,
                daysRemaining = kvp.Value,
                financed = _financedTaskIds.Contains(kvp.Key)
            };

            if (_inProgressTaskPayments.TryGetValue(kvp.Key, out PropertyMoneyAmount payment))
            {
                progress.paidAmount = payment.amount;
                progress.paidCurrency = payment.currency;
            }

            saveData.inProgressTasks.Add(progress);
        }

        saveData.activeTaskDebts = new List<FarmTaskDebtSave>();
        for (int i = 0; i < _activeTaskDebts.Count; i++)
        {
            var debt = _activeTaskDebts[i];
            // Paid-off debts are not written, and each kept debt is saved as a new object.
            if (debt != null && debt.remainingBalance > 0)
            {
                saveData.activeTaskDebts.Add(new FarmTaskDebtSave
                {
                    taskId = debt.taskId,
                    principal = debt.principal,
                    remainingBalance = debt.remainingBalance,
                    dailyInstallment = debt.dailyInstallment,
                    installmentsRemaining = debt.installmentsRemaining,
                    missedPayments = debt.missedPayments,
                    daysActive = debt.daysActive
                });
            }
        }

        return saveData;
    }

    /// <summary>
    /// Replaces every field from the record. The saved yield is ignored and rebuilt from the
    /// completed tasks, and world effects and the preview are refreshed to match.
    /// </summary>
    private void ApplySaveData(FarmDataSave loadedData)
    {
        _completedTaskIds.Clear();
        _inProgressDaysRemaining.Clear();
        _inProgressTaskPayments.Clear();
        _financedTaskIds.Clear();
        _activeTaskDebts.Clear();
        _isOwned = loadedData.isOwned;
        _unpaidMaintenanceDebt = loadedData.unpaidMaintenanceDebt;
        _lastYieldDay = loadedData.lastYieldDay;
        _lockedOrcPerCommonRate = loadedData.lockedOrcPerCommonRate;
        _lockedLevel3EconomyDay = loadedData.lockedLevel3EconomyDay;

        if (loadedData.completedTaskIds != null)
        {
            _completedTaskIds = new List<string>(loadedData.completedTaskIds);
        }

        if (loadedData.inProgressTasks != null)
        {
            foreach (var progress in loadedData.inProgressTasks)
            {
                if (progress == null || string.IsNullOrWhiteSpace(progress.taskId))
                {
                    continue;
                }

                _inProgressDaysRemaining[progress.taskId] = progress.daysRemaining;

                // Tasks with an open bank financing stay flagged as financed; the bank owns their payment state.
                bool financed = progress.financed;
                // The bank's open financing marks the task as financed even when the saved flag is
                // missing, so it gets no refund record.
                if (!financed && BankLoanManager.Instance != null && BankLoanManager.Instance.HasActiveTaskFinancing(PropertyId, progress.taskId))
                {
                    financed = true;
                }

                if (financed)
                {
                    _financedTaskIds.Add(progress.taskId);
                }
                else if (progress.paidAmount > 0)
                {
                    _inProgressTaskPayments[progress.taskId] = new PropertyMoneyAmount(progress.paidAmount, progress.paidCurrency);
                }
                else
                {
                    // A record with neither a financing flag nor a payment falls back to the
                    // task's base cost in common money as its refundable payment.
                    var knownTask = FindTaskById(progress.taskId);
                    if (knownTask != null && knownTask.coinsCost > 0)
                    {
                        _inProgressTaskPayments[progress.taskId] = new PropertyMoneyAmount(knownTask.coinsCost, MoneyType.Common);
                    }
                }
            }
        }

        if (loadedData.activeTaskDebts != null)
        {
            for (int i = 0; i < loadedData.activeTaskDebts.Count; i++)
            {
                var debt = loadedData.activeTaskDebts[i];
                if (debt != null && debt.remainingBalance > 0)
                {
                    _activeTaskDebts.Add(new FarmTaskDebtSave
                    {
                        taskId = debt.taskId,
                        principal = debt.principal,
                        remainingBalance = debt.remainingBalance,
                        dailyInstallment = debt.dailyInstallment,
                        installmentsRemaining = debt.installmentsRemaining,
                        missedPayments = debt.missedPayments,
                        daysActive = debt.daysActive
                    });
                }
            }
        }

        if (!_isOwned && farmSettings != null)
        {
            // An unowned record still counts as owned when settings say so or when any task is
            // completed or in progress; for example, one completed task gives ownership.
            _isOwned = farmSettings.ownedByDefault || _completedTaskIds.Count > 0 || _inProgressDaysRemaining.Count > 0;
        }

        CacheFarmInvestData();
        RecalculateYieldOnLoad();
        ReapplyAllWorldEffects();
        SchedulePreviewRefresh();
    }

    private bool TryImportPropertyStateFromStorage(bool includeDefaults)
    {
        PropertiesStorage storage = ResolvePropertiesStorage();
        if (storage == null || farmSettings == null)
        {
            return false;
        }

        // The storage decides whether a record exists; with includeDefaults it may also return its
        // default record.
        if (!storage.TryGetState(farmSettings, out FarmDataSave stateData, includeDefaults))
        {
            return false;
        }

        ApplySaveData(stateData);
        _hasLoadedPersistentState = true;
        return true;
    }

    private void SavePropertyState(bool saveImmediately)
    {
        SavePropertyState(BuildSaveData(), saveImmediately);
    }

    private void SavePropertyState(FarmDataSave saveData, bool saveImmediately)
    {
        PropertiesStorage storage = ResolvePropertiesStorage();
        if (storage == null || farmSettings == null || saveData == null)
        {
            return;
        }

        // saveImmediately decides whether storage writes now or waits for its next save.
        storage.SetState(farmSettings, saveData, saveImmediately);
    }

    private PropertiesStorage ResolvePropertiesStorage()
    {
        if (propertiesStorage == null)
        {
            propertiesStorage = PropertiesStorage.GetOrCreate();
        }

        return propertiesStorage;
    }

    #endregion

    #region Eventos

    /// <summary>
    /// The day is stored on every event type before anything else runs.
    /// </summary>
    public void OnMMEvent(TimeOfDayEvent eventType)
    {
        _lastKnownDay = eventType.CurrentDay;

        if (eventType.EventType == TimeOfDay.Night)
        {
            // The yield is paid before tasks advance, so a task that finishes tonight raises the
            // yield starting the next night.
            ApplyNightlyPropertyYield(eventType.CurrentDay);

            // Saves only when a task is still running or has just finished, because otherwise the
            // tick changed nothing.
            if (TickInProgressTasks())
            {
                SavePersistentStateNow();
            }
        }

        if (eventType.EventType == TimeOfDay.Dawn)
        {
            // Dawn collects only the per-property task debts; the yield is settled only at night.
            ApplyDawnTaskFinancingCollections(eventType.CurrentDay);
        }
    }

    protected virtual void OnEnable()
    {
        this.MMEventStartListening<TimeOfDayEvent>();
        DisablePreviewCamera();
        // Re-enabling disables the camera again and schedules a fresh snapshot, since the world
        // may have changed while this object was disabled.
        SchedulePreviewRefresh();
    }

    protected virtual void OnDisable()
    {
        this.MMEventStopListening<TimeOfDayEvent>();
        // Stopping the camera also cancels any pending capture.
        DisablePreviewCamera();
    }

    private void OnDestroy()
    {
        // Only the texture built at runtime is released and destroyed; the settings texture
        // belongs to the asset.
        if (_runtimePreviewTexture != null)
        {
            _runtimePreviewTexture.Release();
            Destroy(_runtimePreviewTexture);
        }
    }

    #endregion
}
