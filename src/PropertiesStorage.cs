/*
 * Keeps one FarmDataSave state per property, keyed by property id without regard to case, and
 * fills in default states for catalog properties that have none. It saves and loads them through
 * MMSaveLoadManager in a per-user folder. Every public accessor first calls EnsureLoaded, which
 * reloads whenever the login email or save id changes, so callers never call LoadProperties
 * themselves. States go in and out as copies made by CloneState, so editing a returned state
 * changes nothing until SetState. It also turns owned properties' maintenance and task financing
 * into DebtSnapshot entries, records wealth pricing history, and keeps small PNG thumbnails as
 * base64 text with a decoded texture cache.
 */
using System;
using System.Collections.Generic;
using MoreMountains.Tools;
using UnityEngine;

/// <summary>
/// Singleton that survives scene loads; it also serves as the debt provider for property
/// maintenance and for task financing.
/// </summary>
public class PropertiesStorage : MonoBehaviour, MMEventListener<MMGameEvent>, IDebtProvider
{
    /// <summary>
    /// Static and writable, so changing it moves every later save and load to another folder.
    /// </summary>
    public static string SaveFolderName = "InventoryEngine/";
    public static string SaveFileExtension = ".properties";

    /// <summary>
    /// Set in Awake by the first instance and cleared in OnDestroy only by that same instance.
    /// </summary>
    public static PropertiesStorage Instance { get; private set; }

    [SerializeField] private PropertyCatalogSO catalog;
    [SerializeField] private bool persistent = true;

    /// <summary>
    /// Holds both states loaded or set explicitly and catalog defaults added by
    /// EnsureCatalogDefaults; keys that differ only in case share one entry.
    /// </summary>
    private readonly Dictionary<string, FarmDataSave> _propertyStates = new Dictionary<string, FarmDataSave>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Ids loaded from the file or given a meaningful state through SetState. Together with
    /// isOwned, this set decides which entries SaveProperties writes. Ids are added here but only
    /// removed by a full reload.
    /// </summary>
    private readonly HashSet<string> _explicitPropertyIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Not readonly because LoadProperties swaps in a fresh or loaded instance.
    /// </summary>
    private WealthPricingHistory _wealthPricingHistory = new WealthPricingHistory();
    /// <summary>
    /// Base64 PNG text per property id; it is written into the save next to each state.
    /// </summary>
    private readonly Dictionary<string, string> _propertyPreviews = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Textures decoded from _propertyPreviews, kept only at runtime and destroyed on reload or
    /// destroy.
    /// </summary>
    private readonly Dictionary<string, Texture2D> _previewTextures = new Dictionary<string, Texture2D>(StringComparer.OrdinalIgnoreCase);
    private SaveFileAndFolderGetter _saveFileAndFolderGetter;
    /// <summary>
    /// With the two strings below, this records which user and save slot the in-memory data belongs
    /// to, so EnsureLoaded can spot a switch.
    /// </summary>
    private bool _loaded;
    private string _loadedUserEmail;
    private string _loadedSaveId;
    private bool _taskFinancingNetWorthGateReached;
    /// <summary>
    /// Starting longest edge in pixels for captured thumbnails; StorePreview halves it while the
    /// PNG is too big.
    /// </summary>
    private const int PreviewMaxEdge = 192;
    /// <summary>
    /// Size limit for an encoded PNG: 24 * 1024 = 24576 bytes.
    /// </summary>
    private const int PreviewMaxBytes = 24 * 1024;

    public PropertyCatalogSO Catalog
    {
        get { return ResolveCatalog(); }
    }

    public bool TaskFinancingNetWorthGateReached
    {
        get { return _taskFinancingNetWorthGateReached; }
    }

    /// <summary>
    /// Appends to the caller's list and never clears it; a null list is ignored. Walks owned
    /// properties in id order. The name falls back to the id, and the currency falls back to Common
    /// when the catalog has no settings for the id.
    /// </summary>
    public void GetActiveDebts(List<DebtSnapshot> debts)
    {
        if (debts == null)
        {
            return;
        }

        var properties = GetOwnedProperties();
        for (int i = 0; i < properties.Count; i++)
        {
            var property = properties[i];
            if (property == null || property.state == null)
            {
                continue;
            }

            var settings = GetSettings(property.propertyId);
            string propertyName = settings != null && !string.IsNullOrWhiteSpace(settings.farmName)
                ? settings.farmName
                : property.propertyId;
            MoneyType currency = settings != null ? settings.payoutCurrency : MoneyType.Common;
            AddMaintenanceDebt(debts, property.propertyId, propertyName, currency, property.state);
            AddLegacyTaskDebts(debts, property.propertyId, settings, property.state);
        }
    }

    /// <summary>
    /// A second instance destroys its own GameObject and leaves the existing singleton untouched.
    /// The first one adds the payout and wealth-history components if missing, resolves the catalog
    /// before loading so catalog defaults can be filled, then loads.
    /// </summary>
    void Awake()
    {
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }

        Instance = this;
        DontDestroyOnLoad(gameObject);
        if (GetComponent<StoredPropertyPayoutProcessor>() == null)
        {
            gameObject.AddComponent<StoredPropertyPayoutProcessor>();
        }
        if (GetComponent<WealthHistoryTracker>() == null)
        {
            gameObject.AddComponent<WealthHistoryTracker>();
        }
        _saveFileAndFolderGetter = new SaveFileAndFolderGetter(gameObject.name);
        ResolveCatalog();
        EnsureLoaded();
    }

    /// <summary>
    /// Prefers the static Instance, then any instance in the scene; otherwise it creates a new
    /// GameObject, whose Awake registers the new component as Instance.
    /// </summary>
    public static PropertiesStorage GetOrCreate()
    {
        if (Instance != null)
        {
            return Instance;
        }

        var existing = FindObjectOfType<PropertiesStorage>();
        if (existing != null)
        {
            return existing;
        }

        GameObject go = new GameObject("PropertiesStorage");
        return go.AddComponent<PropertiesStorage>();
    }

    /// <summary>
    /// An empty id gets a default state that is not stored. A known id without a state gets a
    /// default that is stored but not marked explicit, so it is not saved unless owned. Either way
    /// the caller receives a copy.
    /// </summary>
    public FarmDataSave GetState(FarmSettingsSO settings)
    {
        EnsureLoaded();

        string id = PropertyCatalogSO.GetPropertyId(settings);
        if (string.IsNullOrEmpty(id))
        {
            return CreateDefaultState(settings);
        }

        if (!_propertyStates.TryGetValue(id, out var state) || state == null)
        {
            state = CreateDefaultState(settings);
            _propertyStates[id] = state;
        }

        return CloneState(state);
    }

    /// <summary>
    /// With includeDefaults false, only states that were loaded from the file or set meaningfully
    /// count. A catalog default that was never touched then returns false even though an entry
    /// exists.
    /// </summary>
    public bool TryGetState(FarmSettingsSO settings, out FarmDataSave state, bool includeDefaults = true)
    {
        EnsureLoaded();
        state = null;

        string id = PropertyCatalogSO.GetPropertyId(settings);
        if (string.IsNullOrEmpty(id))
        {
            return false;
        }

        if (_propertyStates.TryGetValue(id, out var storedState) && storedState != null)
        {
            if (includeDefaults || _explicitPropertyIds.Contains(id))
            {
                state = CloneState(storedState);
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Null settings, a null state, or an id that resolves to empty leave storage unchanged. The
    /// debt listeners are notified even when nothing is written to disk.
    /// </summary>
    public void SetState(FarmSettingsSO settings, FarmDataSave state, bool saveImmediately = false)
    {
        if (settings == null || state == null)
        {
            return;
        }

        EnsureLoaded();

        string id = PropertyCatalogSO.GetPropertyId(settings);
        if (string.IsNullOrEmpty(id))
        {
            return;
        }

        // Stores a copy so later edits to the caller's object don't leak into storage.
        _propertyStates[id] = CloneState(state);
        // A state equal to the defaults is kept in memory but not marked explicit. An id already
        // marked stays marked, even if the new state is empty.
        if (HasMeaningfulState(state))
        {
            _explicitPropertyIds.Add(id);
        }
        if (saveImmediately)
        {
            SaveProperties();
        }

        DebtOverviewService.NotifyDebtChanged();
    }

    /// <summary>
    /// Adds catalog defaults first, so properties with ownedByDefault count as owned even before
    /// any save. The result is sorted by id, ignoring case, so the order stays stable.
    /// </summary>
    public List<PropertyDataSave> GetOwnedProperties()
    {
        EnsureLoaded();
        EnsureCatalogDefaults();

        var result = new List<PropertyDataSave>();
        foreach (var pair in _propertyStates)
        {
            if (pair.Value != null && pair.Value.isOwned)
            {
                result.Add(new PropertyDataSave
                {
                    propertyId = pair.Key,
                    state = CloneState(pair.Value)
                });
            }
        }

        result.Sort((a, b) => string.Compare(a.propertyId, b.propertyId, StringComparison.OrdinalIgnoreCase));
        return result;
    }

    /// <summary>
    /// Same ownership test as GetOwnedProperties, but it stops at the first match without copying
    /// anything.
    /// </summary>
    public bool HasOwnedProperty()
    {
        EnsureLoaded();
        EnsureCatalogDefaults();

        foreach (var pair in _propertyStates)
        {
            if (pair.Value != null && pair.Value.isOwned)
            {
                return true;
            }
        }
        return false;
    }

    public int GetOwnedPropertyCount()
    {
        EnsureLoaded();
        EnsureCatalogDefaults();

        int count = 0;
        foreach (var pair in _propertyStates)
        {
            if (pair.Value != null && pair.Value.isOwned)
            {
                count++;
            }
        }
        return count;
    }

    /// <summary>
    /// Does nothing after the first call. The flag stays true until a reload reads a save where it
    /// is false.
    /// </summary>
    public void MarkTaskFinancingNetWorthGateReached(bool saveImmediately = true)
    {
        EnsureLoaded();
        if (_taskFinancingNetWorthGateReached)
        {
            return;
        }

        _taskFinancingNetWorthGateReached = true;
        if (saveImmediately)
        {
            SaveProperties();
        }
    }

    public FarmSettingsSO GetSettings(string propertyId)
    {
        var resolvedCatalog = ResolveCatalog();
        return resolvedCatalog != null ? resolvedCatalog.GetSettings(propertyId) : null;
    }

    public long GetPricingWealth(long currentNetWorth)
    {
        EnsureLoaded();
        return _wealthPricingHistory.Resolve(currentNetWorth);
    }

    /// <summary>
    /// Saves only when the history reports a change and the component is persistent.
    /// </summary>
    public void RecordWealthNight(int day, long netWorth)
    {
        EnsureLoaded();
        if (_wealthPricingHistory.Record(day, netWorth) && persistent)
        {
            SaveProperties();
        }
    }

    /// <summary>
    /// Writes owned or explicit entries only; untouched catalog defaults are left out and rebuilt
    /// on the next load. This method itself doesn't check persistent.
    /// </summary>
    public void SaveProperties()
    {
        EnsureLoaded();
        EnsureCatalogDefaults();

        var save = new PropertiesStorageSave();
        save.taskFinancingNetWorthGateReached = _taskFinancingNetWorthGateReached;
        // The live history instance is placed in the save object, not a copy.
        save.wealthPricingHistory = _wealthPricingHistory;
        foreach (var pair in _propertyStates)
        {
            if (pair.Value != null && (pair.Value.isOwned || _explicitPropertyIds.Contains(pair.Key)))
            {
                string preview;
                save.properties.Add(new PropertyDataSave
                {
                    propertyId = pair.Key,
                    state = CloneState(pair.Value),
                    previewPng = _propertyPreviews.TryGetValue(pair.Key, out preview) ? preview : null
                });
            }
        }

        // Both names come from the getter, so they follow the current user and save slot.
        string fileName = _saveFileAndFolderGetter.DetermineSaveName(SaveFileExtension);
        string userFolder = _saveFileAndFolderGetter.DetermineUserNameFolder(SaveFolderName);
        MMSaveLoadManager.Save(save, fileName, userFolder);
    }

    /// <summary>
    /// Clears all in-memory data first, so a missing or empty file leaves clean defaults and no
    /// stale data from the last user. The getter is rebuilt so that file and folder names are
    /// worked out again.
    /// </summary>
    public void LoadProperties()
    {
        _saveFileAndFolderGetter = new SaveFileAndFolderGetter(gameObject.name);
        ClearPreviewCache();
        _propertyPreviews.Clear();
        _propertyStates.Clear();
        _explicitPropertyIds.Clear();
        _taskFinancingNetWorthGateReached = false;
        _wealthPricingHistory = new WealthPricingHistory();

        string fileName = _saveFileAndFolderGetter.DetermineSaveName(SaveFileExtension);
        string userFolder = _saveFileAndFolderGetter.DetermineUserNameFolder(SaveFolderName);
        var save = (PropertiesStorageSave)MMSaveLoadManager.Load(typeof(PropertiesStorageSave), fileName, userFolder);
        // When there is no save or it has no property list, the gate flag and wealth history keep
        // the reset values set above.
        if (save != null && save.properties != null)
        {
            _taskFinancingNetWorthGateReached = save.taskFinancingNetWorthGateReached;
            _wealthPricingHistory = save.wealthPricingHistory ?? new WealthPricingHistory();
            for (int i = 0; i < save.properties.Count; i++)
            {
                var data = save.properties[i];
                if (data == null || string.IsNullOrWhiteSpace(data.propertyId))
                {
                    continue;
                }

                // Every loaded id is marked explicit, so it is written again on the next save even
                // if it is not owned.
                _propertyStates[data.propertyId] = CloneState(data.state);
                _explicitPropertyIds.Add(data.propertyId);
                if (!string.IsNullOrEmpty(data.previewPng))
                {
                    _propertyPreviews[data.propertyId] = data.previewPng;
                }
            }
        }

        // The user and save snapshot is taken after loading, and _loaded is set last.
        EnsureCatalogDefaults();
        _loadedUserEmail = ManagerLogin.UserEmail;
        _loadedSaveId = GameDataSaveLoaderController.SaveId;
        _loaded = true;
    }

    /// <summary>
    /// pastDue is the stored debt clamped at zero. With a negative yield, the next charge is the
    /// debt plus the loss: debt 50 and yield -20 give 70. With a positive yield, it is the smaller
    /// of debt and yield: debt 50 and yield 30 give 30, and debt 50 and yield 80 give 50. With no
    /// debt and a positive yield, nothing is added.
    /// </summary>
    private static void AddMaintenanceDebt(List<DebtSnapshot> debts, string propertyId, string propertyName, MoneyType currency, FarmDataSave state)
    {
        int pastDue = Mathf.Max(0, state.unpaidMaintenanceDebt);
        int next = 0;
        if (state.currentDailyYield < 0)
        {
            next = pastDue + Mathf.Abs(state.currentDailyYield);
        }
        else if (state.currentDailyYield > 0 && pastDue > 0)
        {
            next = Mathf.Min(pastDue, state.currentDailyYield);
        }

        if (pastDue == 0 && next == 0)
        {
            return;
        }

        debts.Add(new DebtSnapshot
        {
            Id = "property-maintenance:" + propertyId,
            DisplayName = "Mantenimiento: " + propertyName,
            SourceType = DebtSourceType.PropertyMaintenance,
            Currency = currency,
            RemainingBalance = pastDue,
            NextInstallment = next,
            CollectionTime = TimeOfDay.Night
        });
    }

    /// <summary>
    /// Balances of zero or less are skipped. The installment is at least 1 and at most the balance:
    /// balance 5 with daily 0 gives 1, and balance 5 with daily 10 gives 5. The currency is always
    /// Common and collection happens at dawn.
    /// </summary>
    private static void AddLegacyTaskDebts(List<DebtSnapshot> debts, string propertyId, FarmSettingsSO settings, FarmDataSave state)
    {
        if (state.activeTaskDebts == null)
        {
            return;
        }

        for (int i = 0; i < state.activeTaskDebts.Count; i++)
        {
            var debt = state.activeTaskDebts[i];
            if (debt == null || debt.remainingBalance <= 0)
            {
                continue;
            }

            // When the task can't be found, the display falls back to the raw task id.
            var task = FindTask(settings, debt.taskId);
            string taskName = task != null && !string.IsNullOrWhiteSpace(task.taskName)
                ? task.taskName
                : debt.taskId;
            debts.Add(new DebtSnapshot
            {
                Id = "farm-task-financing:" + propertyId + ":" + debt.taskId,
                DisplayName = "Financiacion: " + taskName,
                SourceType = DebtSourceType.FarmTaskFinancing,
                Currency = MoneyType.Common,
                RemainingBalance = debt.remainingBalance,
                NextInstallment = Mathf.Min(Mathf.Max(1, debt.dailyInstallment), debt.remainingBalance),
                CollectionTime = TimeOfDay.Dawn
            });
        }
    }

    /// <summary>
    /// Returns the first task whose id matches ignoring case; blank ids or missing settings give
    /// null.
    /// </summary>
    private static FarmTaskSO FindTask(FarmSettingsSO settings, string taskId)
    {
        if (settings == null || settings.allTasks == null || string.IsNullOrWhiteSpace(taskId))
        {
            return null;
        }

        for (int i = 0; i < settings.allTasks.Count; i++)
        {
            var task = settings.allTasks[i];
            if (task != null && string.Equals(task.taskId, taskId, StringComparison.OrdinalIgnoreCase))
            {
                return task;
            }
        }
        return null;
    }

    /// <summary>
    /// Both events are handled only when persistent. "Load" reloads only if nothing is loaded yet
    /// or the user or save id changed, then fills defaults and refreshes debt listeners.
    /// </summary>
    public void OnMMEvent(MMGameEvent eventType)
    {
        if (eventType.EventName == "Save" && persistent)
        {
            SaveProperties();
        }

        if (eventType.EventName == "Load" && persistent)
        {
            EnsureLoaded();
            EnsureCatalogDefaults();
            DebtOverviewService.NotifyDebtChanged();
        }
    }

    /// <summary>
    /// The listener is tied to the enabled state, so a disabled component ignores save and load
    /// events.
    /// </summary>
    void OnEnable()
    {
        this.MMEventStartListening<MMGameEvent>();
    }

    void OnDisable()
    {
        this.MMEventStopListening<MMGameEvent>();
    }

    /// <summary>
    /// Compares the email and save id ordinally. Any difference triggers a full LoadProperties,
    /// which throws away in-memory changes that were never saved.
    /// </summary>
    private void EnsureLoaded()
    {
        if (_saveFileAndFolderGetter == null)
        {
            _saveFileAndFolderGetter = new SaveFileAndFolderGetter(gameObject.name);
        }

        if (!_loaded || !string.Equals(_loadedUserEmail, ManagerLogin.UserEmail, StringComparison.Ordinal)
            || !string.Equals(_loadedSaveId, GameDataSaveLoaderController.SaveId, StringComparison.Ordinal))
        {
            LoadProperties();
        }
    }

    /// <summary>
    /// Caches the asset found at Resources path "PropertyCatalog". If none exists, it returns null
    /// and tries again on every call.
    /// </summary>
    private PropertyCatalogSO ResolveCatalog()
    {
        if (catalog == null)
        {
            catalog = Resources.Load<PropertyCatalogSO>("PropertyCatalog");
        }

        return catalog;
    }

    /// <summary>
    /// Only adds ids that are missing and never overwrites existing states. Null entries and
    /// entries whose id resolves to empty are skipped.
    /// </summary>
    private void EnsureCatalogDefaults()
    {
        var resolvedCatalog = ResolveCatalog();
        if (resolvedCatalog == null || resolvedCatalog.Properties == null)
        {
            return;
        }

        for (int i = 0; i < resolvedCatalog.Properties.Count; i++)
        {
            var settings = resolvedCatalog.Properties[i] != null ? resolvedCatalog.Properties[i].settings : null;
            string id = PropertyCatalogSO.GetPropertyId(settings);
            if (!string.IsNullOrEmpty(id) && !_propertyStates.ContainsKey(id))
            {
                _propertyStates[id] = CreateDefaultState(settings);
            }
        }
    }

    /// <summary>
    /// The -1 day values are the ones HasMeaningfulState treats as unset, so a fresh default is not
    /// saved unless ownedByDefault makes it owned.
    /// </summary>
    private FarmDataSave CreateDefaultState(FarmSettingsSO settings)
    {
        return new FarmDataSave
        {
            isOwned = settings != null && settings.ownedByDefault,
            currentDailyYield = settings != null ? settings.baseDailyEarned : 0,
            unpaidMaintenanceDebt = 0,
            lastYieldDay = -1,
            lockedOrcPerCommonRate = 0f,
            lockedLevel3EconomyDay = -1,
            completedTaskIds = new List<string>(),
            inProgressTasks = new List<FarmTaskInProgress>(),
            activeTaskDebts = new List<FarmTaskDebtSave>(),
            productionMode = PropertyProductionMode.LocalStock,
            lastProductionDay = -1,
            lastProductionRevenue = 0,
            productionRecipes = new List<PropertyProductionRecipeSave>(),
            activeSupplyContracts = new List<PropertySupplyContractSave>()
        };
    }

    /// <summary>
    /// A null source yields a bare new FarmDataSave, not a catalog default. Every list in the copy
    /// is a new list, and its elements are copied field by field. A field added to FarmDataSave or
    /// its element types must also be copied here, or it is lost on every get, set and save.
    /// </summary>
    private FarmDataSave CloneState(FarmDataSave source)
    {
        if (source == null)
        {
            return new FarmDataSave();
        }

        var clone = new FarmDataSave
        {
            isOwned = source.isOwned,
            currentDailyYield = source.currentDailyYield,
            unpaidMaintenanceDebt = source.unpaidMaintenanceDebt,
            lastYieldDay = source.lastYieldDay,
            lockedOrcPerCommonRate = source.lockedOrcPerCommonRate,
            lockedLevel3EconomyDay = source.lockedLevel3EconomyDay,
            productionMode = source.productionMode,
            lastProductionDay = source.lastProductionDay,
            lastProductionRevenue = source.lastProductionRevenue,
            selectedProductionRecipeId = source.selectedProductionRecipeId,
            productionGoalPropertyId = source.productionGoalPropertyId,
            productionGoalTaskId = source.productionGoalTaskId,
            lastSupplyTransferDay = source.lastSupplyTransferDay,
            enabledIngredientRoutes = source.enabledIngredientRoutes != null
                ? new List<string>(source.enabledIngredientRoutes)
                : new List<string>(),
            productionIngredients = new List<SupplyChainStock>(),
            customerOrders = new List<PropertyCustomerOrderSave>(),
            completedTaskIds = source.completedTaskIds != null
                ? new List<string>(source.completedTaskIds)
                : new List<string>(),
            inProgressTasks = new List<FarmTaskInProgress>(),
            activeTaskDebts = new List<FarmTaskDebtSave>(),
            productionRecipes = new List<PropertyProductionRecipeSave>(),
            activeSupplyContracts = new List<PropertySupplyContractSave>()
        };

        // Null elements are dropped from every list, so a copy can be shorter than its source.
        if (source.productionIngredients != null)
        {
            foreach (var stock in source.productionIngredients)
            {
                if (stock != null)
                {
                    clone.productionIngredients.Add(new SupplyChainStock
                    {
                        itemId = stock.itemId,
                        quantity = stock.quantity
                    });
                }
            }
        }

        if (source.customerOrders != null)
        {
            foreach (var order in source.customerOrders)
            {
                if (order != null)
                {
                    clone.customerOrders.Add(new PropertyCustomerOrderSave
                    {
                        orderId = order.orderId,
                        deliveries = order.deliveries,
                        lastDeliveryDay = order.lastDeliveryDay
                    });
                }
            }
        }

        if (source.inProgressTasks != null)
        {
            for (int i = 0; i < source.inProgressTasks.Count; i++)
            {
                var task = source.inProgressTasks[i];
                if (task != null)
                {
                    clone.inProgressTasks.Add(new FarmTaskInProgress
                    {
                        taskId = task.taskId,
                        daysRemaining = task.daysRemaining,
                        paidAmount = task.paidAmount,
                        paidCurrency = task.paidCurrency,
                        financed = task.financed
                    });
                }
            }
        }

        if (source.activeTaskDebts != null)
        {
            for (int i = 0; i < source.activeTaskDebts.Count; i++)
            {
                var debt = source.activeTaskDebts[i];
                if (debt != null)
                {
                    clone.activeTaskDebts.Add(new FarmTaskDebtSave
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

        if (source.productionRecipes != null)
        {
            for (int i = 0; i < source.productionRecipes.Count; i++)
            {
                var recipe = source.productionRecipes[i];
                if (recipe != null)
                {
                    clone.productionRecipes.Add(new PropertyProductionRecipeSave
                    {
                        recipeId = recipe.recipeId,
                        localStock = recipe.localStock,
                        cycleProgress = recipe.cycleProgress
                    });
                }
            }
        }

        if (source.activeSupplyContracts != null)
        {
            for (int i = 0; i < source.activeSupplyContracts.Count; i++)
            {
                var contract = source.activeSupplyContracts[i];
                if (contract != null)
                {
                    clone.activeSupplyContracts.Add(new PropertySupplyContractSave
                    {
                        contractId = contract.contractId,
                        recipeId = contract.recipeId,
                        quantityPerDelivery = contract.quantityPerDelivery,
                        deliveriesRemaining = contract.deliveriesRemaining,
                        fixedUnitPrice = contract.fixedUnitPrice
                    });
                }
            }
        }

        return clone;
    }

    /// <summary>
    /// True when any tracked field differs from what CreateDefaultState produces. currentDailyYield
    /// and the locked rate fields are not checked, so a state that differs only in those isn't
    /// marked explicit.
    /// </summary>
    private bool HasMeaningfulState(FarmDataSave state)
    {
        if (state == null)
        {
            return false;
        }

        return state.isOwned
            || state.unpaidMaintenanceDebt != 0
            || state.lastYieldDay >= 0
            || state.lastProductionDay >= 0
            || state.lastProductionRevenue != 0
            || state.productionMode != PropertyProductionMode.LocalStock
            || !string.IsNullOrEmpty(state.productionGoalTaskId)
            || !string.IsNullOrEmpty(state.selectedProductionRecipeId)
            || state.lastSupplyTransferDay >= 0
            || (state.productionIngredients != null && state.productionIngredients.Count > 0)
            || (state.customerOrders != null && state.customerOrders.Count > 0)
            || (state.enabledIngredientRoutes != null && state.enabledIngredientRoutes.Count > 0)
            || (state.productionRecipes != null && state.productionRecipes.Count > 0)
            || (state.activeSupplyContracts != null && state.activeSupplyContracts.Count > 0)
            || (state.completedTaskIds != null && state.completedTaskIds.Count > 0)
            || (state.inProgressTasks != null && state.inProgressTasks.Count > 0)
            || (state.activeTaskDebts != null && state.activeTaskDebts.Count > 0);
    }

    /// <summary>
    /// Returns the cached texture when present; otherwise it decodes the stored base64 PNG. Base64
    /// text longer than 32 * 1024 = 32768 characters, or data that fails to decode, is removed from
    /// memory, so the next save drops that preview.
    /// </summary>
    public Texture GetPreviewTexture(string propertyId)
    {
        EnsureLoaded();
        if (string.IsNullOrWhiteSpace(propertyId))
        {
            return null;
        }

        Texture2D existing;
        if (_previewTextures.TryGetValue(propertyId, out existing) && existing != null)
        {
            return existing;
        }

        string encoded;
        if (!_propertyPreviews.TryGetValue(propertyId, out encoded))
        {
            return null;
        }

        Texture2D texture = null;
        try
        {
            if (encoded.Length > 32 * 1024)
            {
                _propertyPreviews.Remove(propertyId);
                return null;
            }

            // The 2x2 size is replaced by the image size once LoadImage succeeds.
            texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            if (!ImageConversion.LoadImage(texture, Convert.FromBase64String(encoded), true))
            {
                _propertyPreviews.Remove(propertyId);
                return null;
            }

            texture.name = propertyId + "_PreviewThumbnail";
            texture.hideFlags = HideFlags.DontSave;
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.filterMode = FilterMode.Point;
            _previewTextures[propertyId] = texture;
            // Clearing the local stops the finally block from destroying the texture that is now
            // cached; on the failure paths it is still set and gets destroyed.
            texture = null;
            return _previewTextures[propertyId];
        }
        catch (Exception exception)
        {
            Debug.LogWarning("Could not load property preview '" + propertyId + "': " + exception.Message);
            _propertyPreviews.Remove(propertyId);
            return null;
        }
        finally
        {
            if (texture != null)
            {
                Destroy(texture);
            }
        }
    }

    /// <summary>
    /// Scales the source down to fit the edge limit, never scaling up, and tries edges of 192, 96
    /// and 48 until the PNG fits in 24576 bytes. A 1920x1080 source gives 192x108, then 96x54, then
    /// 48x27. If it still doesn't fit, nothing is stored. A new preview discards the cached texture
    /// and saves at once.
    /// </summary>
    public void StorePreview(FarmSettingsSO settings, RenderTexture source)
    {
        EnsureLoaded();
        string propertyId = PropertyCatalogSO.GetPropertyId(settings);
        if (string.IsNullOrEmpty(propertyId) || source == null || !source.IsCreated())
        {
            return;
        }

        var previousTexture = RenderTexture.active;
        RenderTexture thumbnail = null;
        Texture2D readback = null;
        try
        {
            int maxEdge = PreviewMaxEdge;
            byte[] encodedBytes;
            do
            {
                // Dividing by the longer side keeps the aspect ratio; Mathf.Min caps the scale at
                // 1.
                float scale = Mathf.Min(1f, maxEdge / (float)Mathf.Max(source.width, source.height));
                int width = Mathf.Max(1, Mathf.RoundToInt(source.width * scale));
                int height = Mathf.Max(1, Mathf.RoundToInt(source.height * scale));
                thumbnail = RenderTexture.GetTemporary(width, height, 0, RenderTextureFormat.ARGB32);
                Graphics.Blit(source, thumbnail);

                RenderTexture.active = thumbnail;
                readback = new Texture2D(width, height, TextureFormat.RGBA32, false);
                readback.ReadPixels(new Rect(0, 0, width, height), 0, 0, false);
                readback.Apply(false, false);
                encodedBytes = ImageConversion.EncodeToPNG(readback);
                // The previous active render texture is restored before the temporary is released,
                // and locals are nulled so the finally block doesn't free them a second time.
                RenderTexture.active = previousTexture;
                RenderTexture.ReleaseTemporary(thumbnail);
                thumbnail = null;
                Destroy(readback);
                readback = null;
                maxEdge /= 2;
            }
            while (encodedBytes.Length > PreviewMaxBytes && maxEdge >= 48);

            if (encodedBytes.Length > PreviewMaxBytes)
            {
                return;
            }

            string encoded = Convert.ToBase64String(encodedBytes);
            string existing;
            // An identical encoding skips both the texture reset and the disk write.
            if (_propertyPreviews.TryGetValue(propertyId, out existing) && existing == encoded)
            {
                return;
            }

            _propertyPreviews[propertyId] = encoded;
            Texture2D existingTexture;
            if (_previewTextures.TryGetValue(propertyId, out existingTexture))
            {
                Destroy(existingTexture);
            }
            _previewTextures.Remove(propertyId);
            SaveProperties();
        }
        catch (Exception exception)
        {
            Debug.LogWarning("Could not capture property preview '" + propertyId + "': " + exception.Message);
        }
        finally
        {
            // Covers exceptions thrown partway through a pass, where the temporary texture and
            // readback would otherwise be left alive.
            RenderTexture.active = previousTexture;
            if (thumbnail != null)
            {
                RenderTexture.ReleaseTemporary(thumbnail);
            }
            if (readback != null)
            {
                Destroy(readback);
            }
        }
    }

    /// <summary>
    /// Destroys every decoded texture; the base64 strings in _propertyPreviews are left untouched.
    /// </summary>
    private void ClearPreviewCache()
    {
        foreach (var texture in _previewTextures.Values)
        {
            if (texture != null)
            {
                Destroy(texture);
            }
        }
        _previewTextures.Clear();
    }

    /// <summary>
    /// Only the singleton clears Instance, so a duplicate destroyed in Awake can't unset it.
    /// </summary>
    void OnDestroy()
    {
        ClearPreviewCache();
        if (Instance == this)
        {
            Instance = null;
        }
    }
}

/// <summary>
/// One catalog row; its id comes from its settings through GetPropertyId.
/// </summary>
[Serializable]
public class PropertyCatalogEntry
{
    public FarmSettingsSO settings;
    public string sceneName;
    public int displayOrder;
}

[CreateAssetMenu(fileName = "PropertyCatalog", menuName = "ScriptableObjects/Investment/Farm/PropertyCatalog")]
public class PropertyCatalogSO : ScriptableObject
{
    [SerializeField]
    private List<PropertyCatalogEntry> properties = new List<PropertyCatalogEntry>();

    public IReadOnlyList<PropertyCatalogEntry> Properties
    {
        get { return properties; }
    }

    /// <summary>
    /// Linear search ignoring case; when two entries resolve to the same id, the first one wins.
    /// </summary>
    public FarmSettingsSO GetSettings(string propertyId)
    {
        if (string.IsNullOrWhiteSpace(propertyId))
        {
            return null;
        }

        for (int i = 0; i < properties.Count; i++)
        {
            var settings = properties[i] != null ? properties[i].settings : null;
            if (settings != null && string.Equals(GetPropertyId(settings), propertyId, StringComparison.OrdinalIgnoreCase))
            {
                return settings;
            }
        }

        return null;
    }

    /// <summary>
    /// Prefers the trimmed propertyId, then the trimmed farmName, then the asset name, which is not
    /// trimmed. A propertyId of " farm_a " gives "farm_a". Null settings give an empty string,
    /// which callers treat as having no id.
    /// </summary>
    public static string GetPropertyId(FarmSettingsSO settings)
    {
        if (settings == null)
        {
            return string.Empty;
        }

        if (!string.IsNullOrWhiteSpace(settings.propertyId))
        {
            return settings.propertyId.Trim();
        }

        return string.IsNullOrWhiteSpace(settings.farmName) ? settings.name : settings.farmName.Trim();
    }
}

[Serializable]
public struct PropertyCurrencySettlement
{
    public int nativeAmount;
    public MoneyType nativeCurrency;
    public int creditedAmount;
    public MoneyType creditedCurrency;
    public float exchangeRate;
    public int commonEquivalent;
    public float inflationMultiplier;

    public bool HasOrcResult
    {
        // True if either side of the settlement is in Orc.
        get { return nativeCurrency == MoneyType.Orc || creditedCurrency == MoneyType.Orc; }
    }
}

public readonly struct PropertyMoneyAmount
{
    public readonly int amount;
    public readonly MoneyType currency;

    public PropertyMoneyAmount(int amount, MoneyType currency)
    {
        // Negative amounts are clamped, so -5 is stored as 0.
        this.amount = Mathf.Max(0, amount);
        this.currency = currency;
    }
}
