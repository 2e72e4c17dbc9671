/*
 * Builds the real-estate section of an inventory menu. It merges properties from the property
 * storage, the catalog and the scene's farm components into one list keyed by property id, spawns
 * one card per property in a grid, and shows details and a task list for the selected property.
 * Update watches whether the section is visible, meaning active in the hierarchy with CanvasGroup
 * alpha above 0.5. On each change it hides or restores two shared inventory objects and refreshes.
 * Wherever a live farm component exists, it takes priority over saved state for name, level,
 * yield, tasks and image.
 */
using System;
using System.Collections.Generic;
using PixelCrushers.DialogueSystem;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Child lookups by name search beneath this object, including itself. Shared-object lookups search
/// the ancestors' subtrees but skip anything inside this section.
/// </summary>
public class RealEstateSectionController : MonoBehaviour
{
    /// <summary>
    /// When left unset, this is filled from the storage's Catalog, or else from the
    /// "PropertyCatalog" resource.
    /// </summary>
    [SerializeField] private PropertyCatalogSO propertyCatalog;
    /// <summary>
    /// When left unset, this is filled from PropertiesStorage.GetOrCreate on Awake and on every
    /// Refresh.
    /// </summary>
    [SerializeField] private PropertiesStorage propertiesStorage;

    [Header("Data")]
    [SerializeField] private List<FarmUpgradeManager> farms = new List<FarmUpgradeManager>();
    [SerializeField] private bool autoFindFarms = true;
    /// <summary>
    /// When true, catalog entries are not added and farms whose IsOwned is false are skipped. Owned
    /// properties from storage are listed either way.
    /// </summary>
    [SerializeField] private bool showOnlyOwnedProperties = true;

    [Header("Shared Inventory UI")]
    [Tooltip("The general inventory Information object. It is hidden while this section is selected.")]
    [SerializeField] private GameObject informationObjectToHide;
    [Tooltip("The general inventory Cash Profile object. It is hidden while this section is selected.")]
    [SerializeField] private GameObject cashProfileObjectToHide;

    [Header("Property Grid")]
    [SerializeField] private Transform propertiesGrid;
    [SerializeField] private RealEstatePropertyCardView propertyCardTemplate;

    [Header("Farm Info")]
    [SerializeField] private TextMeshProUGUI farmNameText;
    [SerializeField] private TextMeshProUGUI farmLevelText;
    [SerializeField] private TextMeshProUGUI yieldValueText;
    [SerializeField] private TextMeshProUGUI descriptionText;
    [SerializeField] private RawImage farmRawImage;
    [SerializeField] private Image farmImage;

    [Header("Task List")]
    [SerializeField] private Transform taskContent;
    [Tooltip("Only used as a font/color style source for the task name rows. It is never spawned, and it is hidden at runtime.")]
    [SerializeField] private FarmTaskDisplayTemplate taskTemplate;
    /// <summary>
    /// These three values feed the code-built task rows and their VerticalLayoutGroup. For example,
    /// 3 rows at 32 height with 4 spacing give a content height of 3*32 + 2*4 = 104.
    /// </summary>
    [SerializeField] private float taskRowSpacing = 4f;
    [SerializeField] private float taskTextRowHeight = 32f;
    [SerializeField] private float taskTextFontSize = 24f;
    [Tooltip("Alpha multiplier applied to the name of tasks that are already completed.")]
    [SerializeField] private float completedTaskTextAlpha = 0.6f;

    [Header("Formatting")]
    [SerializeField] private string levelFormat = "lvl {0}";
    [SerializeField] private string yieldFormat = "$ {0}";
    [SerializeField] private string emptyNameText = "Sin propiedades";
    [SerializeField] private string emptyDescriptionText = "Compra una propiedad para verla aqui.";

    /// <summary>
    /// Cards and task rows are tracked so the next rebuild can destroy them. The visible list holds
    /// at most one entry per property id, sorted by display name.
    /// </summary>
    private readonly List<RealEstatePropertyCardView> _spawnedCards = new List<RealEstatePropertyCardView>();
    private readonly List<GameObject> _spawnedTaskTextRows = new List<GameObject>();
    private readonly List<PropertyDisplayData> _visibleProperties = new List<PropertyDisplayData>();
    private CanvasGroup _canvasGroup;
    /// <summary>
    /// Farm of the current selection. It is null when nothing is selected or when the selected
    /// entry has no live farm.
    /// </summary>
    private FarmUpgradeManager _selectedFarm;
    /// <summary>
    /// Kept across refreshes, so the selection survives a rebuild as long as the id is still
    /// visible.
    /// </summary>
    private string _selectedPropertyId;
    /// <summary>
    /// Last visibility state seen by Update. Only a change from this value triggers
    /// SetMenuSectionVisible.
    /// </summary>
    private bool _isMenuSectionVisible;
    /// <summary>
    /// The stored flags make sure a shared object's original active state is recorded only on the
    /// first hide. Repeated hides therefore cannot overwrite it with false.
    /// </summary>
    private bool _hasStoredInformationState;
    private bool _informationWasActive;
    private bool _hasStoredCashProfileState;
    private bool _cashProfileWasActive;

    private void Awake()
    {
        AutoResolveReferences();
        // Templates are deactivated before any card is cloned. Clones are then explicitly
        // activated in PopulatePropertyGrid.
        HideTemplates();
    }

    private void OnEnable()
    {
        Refresh();
        // The flag is reset after the refresh. If the section is visible, the next Update sees a
        // change, hides the shared objects and refreshes once more.
        _isMenuSectionVisible = false;

    }

    private void OnDisable()
    {
        // Update stops running once this object is disabled, so the shared objects are restored
        // here instead.
        RestoreInformationVisibility();
    }

    private void Update()
    {
        // Polled every frame because visibility can change through the CanvasGroup alpha without
        // any enable or disable event.
        bool isNowVisible = IsVisible();
        if (isNowVisible == _isMenuSectionVisible)
        {
            return;
        }

        SetMenuSectionVisible(isNowVisible);
    }

    /// <summary>
    /// Public entry for callers that switch sections. Hiding restores the shared objects; showing
    /// hides them and rebuilds everything.
    /// </summary>
    public void SetMenuSectionVisible(bool visible)
    {
        _isMenuSectionVisible = visible;
        ApplyInformationVisibility(visible);

        if (visible)
        {
            Refresh();
        }
    }

    public void Refresh()
    {
        // The order matters. References and storage must exist before the data merge, the cards
        // must exist before selection highlights them, and selection reads the freshly merged
        // list.
        AutoResolveReferences();
        HideTemplates();
        RefreshFarmList();
        RefreshPropertyData();
        PopulatePropertyGrid();

        // Falls back to the first property by sorted name. With an empty list this yields an empty
        // string, which makes SelectProperty show the placeholder texts.
        if (string.IsNullOrEmpty(_selectedPropertyId) || GetVisibleProperty(_selectedPropertyId) == null)
        {
            _selectedPropertyId = GetFirstVisiblePropertyId();
        }

        SelectProperty(_selectedPropertyId);
    }

    private void RefreshFarmList()
    {
        if (!autoFindFarms)
        {
            return;
        }

        // Unity's FindObjectsOfType returns only active objects, so inactive farms are not picked
        // up here.
        FarmUpgradeManager[] foundFarms = FindObjectsOfType<FarmUpgradeManager>();
        for (int i = 0; i < foundFarms.Length; i++)
        {
            if (foundFarms[i] != null && !farms.Contains(foundFarms[i]))
            {
                farms.Add(foundFarms[i]);
            }
        }
    }

    private void PopulatePropertyGrid()
    {
        // Old cards are destroyed and dropped from the list first. Destroy takes effect at the end
        // of the frame, but the list no longer references them.
        ClearPropertyCards();

        // Without a grid or template, no cards are shown, but Refresh still selects a property and
        // fills the details.
        if (propertiesGrid == null || propertyCardTemplate == null)
        {
            return;
        }

        for (int i = 0; i < _visibleProperties.Count; i++)
        {
            PropertyDisplayData property = _visibleProperties[i];
            RealEstatePropertyCardView card = Instantiate(propertyCardTemplate, propertiesGrid);
            card.gameObject.SetActive(true);
            // Each card calls HandlePropertyCardSelected back when clicked.
            card.Bind(property.farm, property.settings, property.propertyId, GetPropertyIcon(property), FormatLevel(property), FormatYield(property), HandlePropertyCardSelected);
            _spawnedCards.Add(card);
        }
    }

    private void HandlePropertyCardSelected(RealEstatePropertyCardView card)
    {
        if (card == null)
        {
            return;
        }

        SelectProperty(card.PropertyId);
    }

    private void SelectProperty(string propertyId)
    {
        PropertyDisplayData selectedProperty = GetVisibleProperty(propertyId);
        // An unknown or empty id normalizes to an empty string and a null farm.
        _selectedPropertyId = selectedProperty != null ? selectedProperty.propertyId : string.Empty;
        _selectedFarm = selectedProperty != null ? selectedProperty.farm : null;

        for (int i = 0; i < _spawnedCards.Count; i++)
        {
            // Ids in the visible list are unique and never empty, so at most one card is
            // highlighted.
            _spawnedCards[i].SetSelected(_spawnedCards[i].PropertyId == _selectedPropertyId);
        }

        PopulateFarmInfo(selectedProperty);
        PopulateTaskList(selectedProperty);
    }

    private void PopulateFarmInfo(PropertyDisplayData property)
    {
        if (property == null)
        {
            // Placeholder state: name and description show the empty texts, while level and yield
            // are blank.
            SetText(farmNameText, emptyNameText);
            SetText(farmLevelText, string.Empty);
            SetText(yieldValueText, string.Empty);
            SetText(descriptionText, emptyDescriptionText);
            SetFarmVisual(null);
            return;
        }

        FarmSettingsSO settings = property.settings;
        SetText(farmNameText, GetPropertyName(property));
        SetText(farmLevelText, FormatLevel(property));
        SetText(yieldValueText, FormatYield(property));
        SetText(descriptionText, settings != null ? settings.farmDescription : string.Empty);
        SetFarmVisual(property);
    }

    private void PopulateTaskList(PropertyDisplayData property)
    {
        ClearTasks();

        // Settings are required even when a live farm exists. Without them the list stays empty.
        if (property == null || property.settings == null || taskContent == null)
        {
            return;
        }

        EnsureTaskListLayout();
        List<FarmTaskSO> tasks = GetTasksForDisplay(property);
        for (int i = 0; i < tasks.Count; i++)
        {
            FarmTaskSO task = tasks[i];
            if (task == null)
            {
                continue;
            }

            // Each row shows the task's state as decided by GetTaskState.
            CreateTaskTextRow(task, GetTaskState(property, task));
        }

        // Forces the layout group and size fitter to compute the content height now, not on the
        // next layout pass.
        LayoutRebuilder.ForceRebuildLayoutImmediate(taskContent as RectTransform);
    }

    private void CreateTaskTextRow(FarmTaskSO task, FarmTaskState state)
    {
        // Rows are built in code rather than cloned from taskTemplate; the template only lends
        // font and color.
        GameObject rowObject = new GameObject("TaskTextRow", typeof(RectTransform), typeof(TextMeshProUGUI), typeof(LayoutElement));
        rowObject.transform.SetParent(taskContent, false);

        RectTransform rowRect = rowObject.GetComponent<RectTransform>();
        // The row is anchored to the top with full stretch. Its actual size is set by the parent's
        // VerticalLayoutGroup.
        rowRect.anchorMin = new Vector2(0f, 1f);
        rowRect.anchorMax = new Vector2(1f, 1f);
        rowRect.pivot = new Vector2(0.5f, 1f);
        rowRect.anchoredPosition = Vector2.zero;

        LayoutElement layoutElement = rowObject.GetComponent<LayoutElement>();
        // Read by the VerticalLayoutGroup because childControlHeight is true.
        layoutElement.preferredHeight = taskTextRowHeight;
        layoutElement.flexibleHeight = 0f;

        bool isCompleted = state == FarmTaskState.Completed;
        TextMeshProUGUI rowText = rowObject.GetComponent<TextMeshProUGUI>();
        ApplyTaskTextStyle(rowText, isCompleted);
        rowText.text = task != null ? task.taskName : string.Empty;
        // Completed tasks get both the faded alpha and a strikethrough.
        rowText.fontStyle = isCompleted ? FontStyles.Strikethrough : FontStyles.Normal;

        _spawnedTaskTextRows.Add(rowObject);
    }

    private void ApplyTaskTextStyle(TextMeshProUGUI text, bool isCompleted)
    {
        if (text == null)
        {
            return;
        }

        Color resolvedColor = Color.white;
        // Style source priority is descriptionText first, then the first TextMeshProUGUI under the
        // template (including inactive ones). With neither, the default font and white are used.
        TextMeshProUGUI styleSource = descriptionText != null
            ? descriptionText
            : (taskTemplate != null ? taskTemplate.GetComponentInChildren<TextMeshProUGUI>(true) : null);
        if (styleSource != null)
        {
            text.font = styleSource.font;
            text.fontSharedMaterial = styleSource.fontSharedMaterial;
            resolvedColor = styleSource.color;
        }

        if (isCompleted)
        {
            // Only alpha is scaled. For example, source alpha 0.8 with 0.6 gives 0.48.
            resolvedColor.a *= Mathf.Clamp01(completedTaskTextAlpha);
        }

        text.color = resolvedColor;
        text.alignment = TextAlignmentOptions.Left;
        text.fontSize = taskTextFontSize;
        text.enableAutoSizing = false;
        text.raycastTarget = false;
        text.margin = Vector4.zero;
        text.textWrappingMode = TextWrappingModes.NoWrap;
        // Rows stay on one line and cut long task names with an ellipsis.
        text.overflowMode = TextOverflowModes.Ellipsis;
    }

    private void EnsureTaskListLayout()
    {
        // A taskContent that is not a RectTransform skips layout setup entirely.
        RectTransform contentRect = taskContent as RectTransform;
        if (contentRect == null)
        {
            return;
        }

        // The layout group and size fitter are added if missing and reconfigured on every task
        // rebuild.
        VerticalLayoutGroup layoutGroup = taskContent.GetComponent<VerticalLayoutGroup>();
        if (layoutGroup == null)
        {
            layoutGroup = taskContent.gameObject.AddComponent<VerticalLayoutGroup>();
        }

        // Adds 12 units of left and right padding and no top or bottom padding.
        layoutGroup.padding = new RectOffset(12, 12, 0, 0);
        layoutGroup.spacing = taskRowSpacing;
        layoutGroup.childAlignment = TextAnchor.UpperLeft;
        layoutGroup.childControlWidth = true;
        layoutGroup.childControlHeight = true;
        layoutGroup.childForceExpandWidth = true;
        layoutGroup.childForceExpandHeight = false;

        ContentSizeFitter sizeFitter = taskContent.GetComponent<ContentSizeFitter>();
        if (sizeFitter == null)
        {
            sizeFitter = taskContent.gameObject.AddComponent<ContentSizeFitter>();
        }

        sizeFitter.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
        // The content height follows its rows, while the width stays as anchored.
        sizeFitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
        contentRect.anchorMin = new Vector2(0f, 1f);
        contentRect.anchorMax = new Vector2(1f, 1f);
        contentRect.pivot = new Vector2(0.5f, 1f);
        contentRect.anchoredPosition = Vector2.zero;
    }

    private void RefreshPropertyData()
    {
        _visibleProperties.Clear();

        // Merging by id means later sources fill or overwrite fields of earlier entries instead of
        // adding duplicates.
        Dictionary<string, PropertyDisplayData> propertiesById = new Dictionary<string, PropertyDisplayData>();

        // Applies the same fallbacks as AutoResolveReferences, repeated here in case a reference
        // was lost.
        propertiesStorage = propertiesStorage != null ? propertiesStorage : PropertiesStorage.GetOrCreate();
        propertyCatalog = propertyCatalog != null
            ? propertyCatalog
            : propertiesStorage != null
                ? propertiesStorage.Catalog
                : Resources.Load<PropertyCatalogSO>("PropertyCatalog");

        if (propertiesStorage != null)
        {
            // Stored owned properties come first, with no farm attached yet.
            List<PropertyDataSave> ownedProperties = propertiesStorage.GetOwnedProperties();
            for (int i = 0; i < ownedProperties.Count; i++)
            {
                PropertyDataSave state = ownedProperties[i];
                if (state == null || string.IsNullOrEmpty(state.propertyId))
                {
                    continue;
                }

                FarmSettingsSO settings = propertiesStorage.GetSettings(state.propertyId);
                AddOrUpdateProperty(propertiesById, state.propertyId, settings, state.state, null);
            }
        }

        // Catalog entries are only added when not owned ones are shown too. Ids already collected
        // are skipped so their stored state is kept.
        if (!showOnlyOwnedProperties && propertyCatalog != null && propertyCatalog.Properties != null)
        {
            for (int i = 0; i < propertyCatalog.Properties.Count; i++)
            {
                FarmSettingsSO settings = propertyCatalog.Properties[i] != null ? propertyCatalog.Properties[i].settings : null;
                string propertyId = PropertyCatalogSO.GetPropertyId(settings);
                if (string.IsNullOrEmpty(propertyId) || propertiesById.ContainsKey(propertyId))
                {
                    continue;
                }

                // Without storage, the entry uses a default state built from the settings.
                FarmDataSave state = propertiesStorage != null ? propertiesStorage.GetState(settings) : CreateDefaultState(settings);
                AddOrUpdateProperty(propertiesById, propertyId, settings, state, null);
            }
        }

        // Scene farms are merged last, so their farm reference and state win over the stored entry
        // with the same id.
        for (int i = 0; i < farms.Count; i++)
        {
            FarmUpgradeManager farm = farms[i];
            if (farm == null || (showOnlyOwnedProperties && !farm.IsOwned))
            {
                continue;
            }

            // With storage, state comes from the storage via farm.Settings; otherwise it is a
            // snapshot read from the farm.
            FarmDataSave state = propertiesStorage != null ? propertiesStorage.GetState(farm.Settings) : CreateStateFromFarm(farm);
            AddOrUpdateProperty(propertiesById, farm.PropertyId, farm.Settings, state, farm);
        }

        _visibleProperties.AddRange(propertiesById.Values);
        // Sorted by the same name the cards and details show. GetFirstVisiblePropertyId depends on
        // this order.
        _visibleProperties.Sort((a, b) => string.Compare(GetPropertyName(a), GetPropertyName(b)));
    }

    /// <summary>
    /// Null arguments never clear existing fields. For example, storage adds settings and state,
    /// then the farm pass adds the farm, and a later null state keeps the stored one.
    /// </summary>
    private void AddOrUpdateProperty(Dictionary<string, PropertyDisplayData> propertiesById, string propertyId, FarmSettingsSO settings, FarmDataSave state, FarmUpgradeManager farm)
    {
        if (string.IsNullOrEmpty(propertyId))
        {
            return;
        }

        if (!propertiesById.TryGetValue(propertyId, out PropertyDisplayData property))
        {
            property = new PropertyDisplayData();
            propertiesById[propertyId] = property;
        }

        property.propertyId = propertyId;
        property.settings = settings != null ? settings : property.settings;
        property.state = state != null ? state : property.state;
        property.farm = farm != null ? farm : property.farm;
    }

    private string GetFirstVisiblePropertyId()
    {
        // An empty list yields an empty string, which every lookup treats as no selection.
        if (_visibleProperties.Count <= 0)
        {
            return string.Empty;
        }

        return _visibleProperties[0].propertyId;
    }

    private PropertyDisplayData GetVisibleProperty(string propertyId)
    {
        if (string.IsNullOrEmpty(propertyId))
        {
            return null;
        }

        for (int i = 0; i < _visibleProperties.Count; i++)
        {
            // Linear search; the first entry with a matching id is returned.
            if (_visibleProperties[i] != null && _visibleProperties[i].propertyId == propertyId)
            {
                return _visibleProperties[i];
            }
        }

        return null;
    }

    private Sprite GetPropertyIcon(PropertyDisplayData property)
    {
        if (property == null)
        {
            return null;
        }

        FarmSettingsSO settings = property.settings;
        // An explicit property icon in the settings is preferred over the level sprite.
        if (settings != null && settings.propertyIcon != null)
        {
            return settings.propertyIcon;
        }

        return GetCurrentFarmSprite(property);
    }

    private Sprite GetCurrentFarmSprite(PropertyDisplayData property)
    {
        if (property == null || property.settings == null)
        {
            return null;
        }

        if (property.farm != null)
        {
            // A live farm picks its own sprite.
            return property.farm.GetCurrentFarmSprite();
        }

        if (property.settings.farmLevelSprites == null || property.settings.farmLevelSprites.Length == 0)
        {
            return null;
        }

        // The completed task count is used as an index into the level sprites, clamped to the
        // array. For example, 5 completed with 3 sprites gives index 2.
        int level = Mathf.Clamp(GetCompletedTaskCount(property), 0, property.settings.farmLevelSprites.Length - 1);
        return property.settings.farmLevelSprites[level];
    }

    private void SetFarmVisual(PropertyDisplayData property)
    {
        // The current visibility is passed to the farm's GetPreviewTexture.
        bool showRenderTexture = IsVisible();
        // Live farms provide their own preview. Other properties use the cache that
        // FarmUpgradeManager keeps by property id.
        Texture previewTexture = property != null && property.farm != null
            ? property.farm.GetPreviewTexture(showRenderTexture)
            : GetCachedPreviewTexture(property);
        // A preview texture wins. The icon sprite is only looked up when there is no texture.
        Sprite sprite = previewTexture == null ? GetPropertyIcon(property) : null;
        SetFarmImage(sprite, previewTexture);
    }

    private Texture GetCachedPreviewTexture(PropertyDisplayData property)
    {
        return property != null ? FarmUpgradeManager.GetCachedPreviewTexture(property.propertyId) : null;
    }

    private void SetFarmImage(Sprite sprite, Texture texture = null)
    {
        if (farmImage != null)
        {
            farmImage.sprite = sprite;
            // The Image shows only a sprite and only when no texture is present.
            farmImage.enabled = sprite != null && texture == null;
            farmImage.preserveAspect = true;
        }

        if (farmRawImage != null)
        {
            farmRawImage.texture = texture != null ? texture : sprite != null ? sprite.texture : null;
            // The RawImage shows a texture. It also shows a sprite's texture, but only when there
            // is no Image to display it.
            farmRawImage.enabled = texture != null || (farmImage == null && sprite != null);
            Rect spriteRect = sprite != null ? sprite.rect : default;
            // The UVs crop to the sprite's region of its texture. A 64x64 sprite at (128,0) in a
            // 256x256 texture gives (0.5, 0, 0.25, 0.25). A real texture uses the full 0..1 rect.
            farmRawImage.uvRect = texture == null && sprite != null
                ? new Rect(spriteRect.x / sprite.texture.width, spriteRect.y / sprite.texture.height, spriteRect.width / sprite.texture.width, spriteRect.height / sprite.texture.height)
                : new Rect(0f, 0f, 1f, 1f);
        }
    }

    private string FormatLevel(PropertyDisplayData property)
    {
        if (property == null)
        {
            return string.Empty;
        }

        // For live farms the count is farm.FarmLevel, so FarmLevel 0 displays as "lvl 1".
        int level = GetCompletedTaskCount(property) + 1;
        return string.Format(levelFormat, level);
    }

    private string FormatYield(PropertyDisplayData property)
    {
        if (property == null)
        {
            return string.Empty;
        }

        // Falls back from the farm, to the stored state, to the base yield in the settings.
        int yield = GetCurrentYield(property);
        return string.Format(yieldFormat, yield);
    }

    private string GetPropertyName(PropertyDisplayData property)
    {
        if (property == null)
        {
            return string.Empty;
        }

        // Name priority is the farm's PropertyName, then the settings' farmName, then the raw
        // property id.
        if (property.farm != null)
        {
            return property.farm.PropertyName;
        }

        return property.settings != null ? property.settings.farmName : property.propertyId;
    }

    private int GetCompletedTaskCount(PropertyDisplayData property)
    {
        if (property == null)
        {
            return 0;
        }

        if (property.farm != null)
        {
            // For a live farm, its FarmLevel stands in for the completed task count.
            return property.farm.FarmLevel;
        }

        // Otherwise this is the number of stored completed task ids, or 0 without state.
        return property.state != null && property.state.completedTaskIds != null ? property.state.completedTaskIds.Count : 0;
    }

    private int GetCurrentYield(PropertyDisplayData property)
    {
        if (property == null)
        {
            return 0;
        }

        if (property.farm != null)
        {
            return property.farm.CurrentYield;
        }

        if (property.state != null)
        {
            return property.state.currentDailyYield;
        }

        // Reached only when there is neither a farm nor a state.
        return property.settings != null ? property.settings.baseDailyEarned : 0;
    }

    private List<FarmTaskSO> GetTasksForDisplay(PropertyDisplayData property)
    {
        if (property == null)
        {
            return new List<FarmTaskSO>();
        }

        if (property.farm != null)
        {
            // A live farm decides which tasks it lists.
            return property.farm.GetTasksForDisplay();
        }

        return GetTasksFromStoredProperty(property);
    }

    /// <summary>
    /// Lists every task whose prerequisite tasks are completed, including tasks that are completed
    /// themselves. Quest prerequisites are not checked here, so GetTaskState may still report such
    /// a task as Locked.
    /// </summary>
    private List<FarmTaskSO> GetTasksFromStoredProperty(PropertyDisplayData property)
    {
        List<FarmTaskSO> tasks = new List<FarmTaskSO>();
        if (property == null || property.settings == null || property.settings.allTasks == null)
        {
            return tasks;
        }

        for (int i = 0; i < property.settings.allTasks.Count; i++)
        {
            FarmTaskSO task = property.settings.allTasks[i];
            if (task == null || !HasCompletedTaskPrerequisites(property, task))
            {
                continue;
            }

            tasks.Add(task);
        }

        return tasks;
    }

    /// <summary>
    /// Checks run in order: live farm; no state, not owned or null task gives Locked; a completed
    /// id gives Completed; an in-progress entry gives InProgress; then Available if all
    /// prerequisites hold, otherwise Locked.
    /// </summary>
    private FarmTaskState GetTaskState(PropertyDisplayData property, FarmTaskSO task)
    {
        if (property != null && property.farm != null)
        {
            return property.farm.GetTaskState(task);
        }

        if (property == null || property.state == null || !property.state.isOwned || task == null)
        {
            return FarmTaskState.Locked;
        }

        if (property.state.completedTaskIds != null && property.state.completedTaskIds.Contains(task.taskId))
        {
            return FarmTaskState.Completed;
        }

        if (TryGetInProgressTask(property, task.taskId, out _))
        {
            return FarmTaskState.InProgress;
        }

        return ArePrerequisitesMet(property, task) ? FarmTaskState.Available : FarmTaskState.Locked;
    }

    private bool TryGetInProgressTask(PropertyDisplayData property, string taskId, out FarmTaskInProgress progress)
    {
        progress = null;
        if (property == null || property.state == null || property.state.inProgressTasks == null)
        {
            return false;
        }

        for (int i = 0; i < property.state.inProgressTasks.Count; i++)
        {
            FarmTaskInProgress candidate = property.state.inProgressTasks[i];
            // The first non-null entry with a matching id counts.
            if (candidate == null || candidate.taskId != taskId)
            {
                continue;
            }

            progress = candidate;
            return true;
        }

        return false;
    }

    private bool ArePrerequisitesMet(PropertyDisplayData property, FarmTaskSO task)
    {
        if (task == null)
        {
            return false;
        }

        // An empty quest name means no quest requirement. Otherwise the Dialogue System quest must
        // be in the Success state, and the task prerequisites must also be met.
        return (string.IsNullOrEmpty(task.prerequisiteQuestName) || QuestLog.GetQuestState(task.prerequisiteQuestName) == QuestState.Success)
               && HasCompletedTaskPrerequisites(property, task);
    }

    private bool HasCompletedTaskPrerequisites(PropertyDisplayData property, FarmTaskSO task)
    {
        // A task without prerequisite tasks is always unlocked by this check.
        if (task == null || task.prerequisiteTasks == null || task.prerequisiteTasks.Count == 0)
        {
            return true;
        }

        for (int i = 0; i < task.prerequisiteTasks.Count; i++)
        {
            FarmTaskSO prerequisite = task.prerequisiteTasks[i];
            if (prerequisite == null)
            {
                continue;
            }

            // Null prerequisites are ignored. Any missing completion, including having no stored
            // state at all, fails the check.
            if (property == null || property.state == null || property.state.completedTaskIds == null || !property.state.completedTaskIds.Contains(prerequisite.taskId))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Snapshot used when no storage exists. lastYieldDay is set to -1, and tasks are copied from
    /// the farm's completed and in-progress lists.
    /// </summary>
    private FarmDataSave CreateStateFromFarm(FarmUpgradeManager farm)
    {
        FarmDataSave state = new FarmDataSave
        {
            isOwned = farm != null && farm.IsOwned,
            currentDailyYield = farm != null ? farm.CurrentYield : 0,
            unpaidMaintenanceDebt = farm != null ? farm.UnpaidMaintenanceDebt : 0,
            lastYieldDay = -1,
            completedTaskIds = new List<string>(),
            inProgressTasks = new List<FarmTaskInProgress>()
        };

        if (farm == null)
        {
            return state;
        }

        List<FarmTaskSO> completedTasks = farm.GetCompletedTasks();
        for (int i = 0; i < completedTasks.Count; i++)
        {
            if (completedTasks[i] != null)
            {
                state.completedTaskIds.Add(completedTasks[i].taskId);
            }
        }

        List<FarmTaskSO> inProgressTasks = farm.GetInProgressTasks();
        for (int i = 0; i < inProgressTasks.Count; i++)
        {
            FarmTaskSO task = inProgressTasks[i];
            if (task == null)
            {
                continue;
            }

            FarmTaskInProgress progress = farm.GetTaskProgress(task);
            if (progress != null)
            {
                // The progress object is added as the farm returns it.
                state.inProgressTasks.Add(progress);
            }
        }

        return state;
    }

    /// <summary>
    /// State for a catalog property with no storage: ownership and yield come from the settings
    /// defaults, and no tasks are done.
    /// </summary>
    private FarmDataSave CreateDefaultState(FarmSettingsSO settings)
    {
        return new FarmDataSave
        {
            isOwned = settings != null && settings.ownedByDefault,
            currentDailyYield = settings != null ? settings.baseDailyEarned : 0,
            unpaidMaintenanceDebt = 0,
            lastYieldDay = -1,
            completedTaskIds = new List<string>(),
            inProgressTasks = new List<FarmTaskInProgress>()
        };
    }

    private void ApplyInformationVisibility(bool realEstateVisible)
    {
        if (realEstateVisible)
        {
            // Each object's original active state is recorded before hiding, so restoring returns
            // it to what it was rather than forcing it on.
            HideSharedObject(informationObjectToHide, ref _hasStoredInformationState, ref _informationWasActive);
            HideSharedObject(cashProfileObjectToHide, ref _hasStoredCashProfileState, ref _cashProfileWasActive);
            return;
        }

        RestoreInformationVisibility();
    }

    private void RestoreInformationVisibility()
    {
        RestoreSharedObject(informationObjectToHide, ref _hasStoredInformationState, _informationWasActive);
        RestoreSharedObject(cashProfileObjectToHide, ref _hasStoredCashProfileState, _cashProfileWasActive);
    }

    /// <summary>
    /// Only the first hide records activeSelf; later hides just deactivate the object again.
    /// </summary>
    private void HideSharedObject(GameObject target, ref bool hasStoredState, ref bool wasActive)
    {
        if (target == null)
        {
            return;
        }

        if (!hasStoredState)
        {
            wasActive = target.activeSelf;
            hasStoredState = true;
        }

        target.SetActive(false);
    }

    private void RestoreSharedObject(GameObject target, ref bool hasStoredState, bool wasActive)
    {
        if (!hasStoredState || target == null)
        {
            return;
        }

        // The flag is cleared after restoring, so the next hide records a fresh original state.
        target.SetActive(wasActive);
        hasStoredState = false;
    }

    private bool IsVisible()
    {
        if (!gameObject.activeInHierarchy)
        {
            return false;
        }

        if (_canvasGroup == null)
        {
            _canvasGroup = GetComponent<CanvasGroup>();
        }

        // With no CanvasGroup, an active object counts as visible. With one, alpha 0.4 counts as
        // hidden and 0.6 as visible.
        return _canvasGroup == null || _canvasGroup.alpha > 0.5f;
    }

    private void ClearPropertyCards()
    {
        for (int i = 0; i < _spawnedCards.Count; i++)
        {
            if (_spawnedCards[i] != null)
            {
                Destroy(_spawnedCards[i].gameObject);
            }
        }

        _spawnedCards.Clear();
    }

    private void ClearTasks()
    {
        for (int i = 0; i < _spawnedTaskTextRows.Count; i++)
        {
            if (_spawnedTaskTextRows[i] != null)
            {
                Destroy(_spawnedTaskTextRows[i]);
            }
        }

        _spawnedTaskTextRows.Clear();
    }

    /// <summary>
    /// Templates stay inactive so they neither appear in the grid or list nor take layout space.
    /// </summary>
    private void HideTemplates()
    {
        if (propertyCardTemplate != null)
        {
            propertyCardTemplate.gameObject.SetActive(false);
        }

        if (taskTemplate != null)
        {
            taskTemplate.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Fills only references that are still null. Because this runs on Awake and on every Refresh,
    /// lookups that never succeed are repeated each time.
    /// </summary>
    private void AutoResolveReferences()
    {
        if (_canvasGroup == null)
        {
            _canvasGroup = GetComponent<CanvasGroup>();
        }

        if (propertiesStorage == null)
        {
            propertiesStorage = PropertiesStorage.GetOrCreate();
        }

        if (propertyCatalog == null)
        {
            propertyCatalog = propertiesStorage != null ? propertiesStorage.Catalog : Resources.Load<PropertyCatalogSO>("PropertyCatalog");
        }

        if (propertiesGrid == null)
        {
            propertiesGrid = FindChildTransform(transform, "PropertiesGrid");
        }

        if (propertyCardTemplate == null)
        {
            Transform templateTransform = FindChildTransform(transform, "PropertyCardTemplate");
            if (templateTransform != null)
            {
                propertyCardTemplate = templateTransform.GetComponent<RealEstatePropertyCardView>();
                if (propertyCardTemplate == null)
                {
                    // A template found by name gets the card component added if it lacks one.
                    propertyCardTemplate = templateTransform.gameObject.AddComponent<RealEstatePropertyCardView>();
                }
            }
        }

        if (farmNameText == null)
        {
            farmNameText = FindText("FarmNameText");
        }

        if (farmLevelText == null)
        {
            farmLevelText = FindText("FarmLevelText");
        }

        if (yieldValueText == null)
        {
            // Names are tried in order, and the first one found anywhere in the subtree wins.
            yieldValueText = FindText("YieldValue", "YieldText");
        }

        if (descriptionText == null)
        {
            descriptionText = FindText("DescriptionText");
        }

        if (farmRawImage == null)
        {
            farmRawImage = FindRawImage("FarmImage (RawImage)", "FarmImage");
        }

        if (farmImage == null)
        {
            farmImage = FindImage("FarmImage", "FarmIcon");
        }

        if (taskContent == null)
        {
            // The first object named "Content" in depth-first order under this section is used.
            taskContent = FindChildTransform(transform, "Content");
        }

        if (taskTemplate == null)
        {
            Transform taskTemplateTransform = FindChildTransform(transform, "TaskTemplate");
            if (taskTemplateTransform != null)
            {
                taskTemplate = taskTemplateTransform.GetComponent<FarmTaskDisplayTemplate>();
            }
        }

        if (informationObjectToHide == null)
        {
            // Searched among ancestors' subtrees so that the shared object outside this section is
            // found.
            Transform information = FindSiblingOrAncestorChild("Information");
            if (information != null)
            {
                informationObjectToHide = information.gameObject;
            }
        }

        if (cashProfileObjectToHide == null)
        {
            Transform cashProfile = FindSiblingOrAncestorChild("Cash_Portrait", "Cash Portrait", "CashProfile", "Cash Profile");
            if (cashProfile != null)
            {
                cashProfileObjectToHide = cashProfile.gameObject;
            }
        }
    }

    private void SetText(TextMeshProUGUI text, string value)
    {
        if (text != null)
        {
            text.text = value;
        }
    }

    private TextMeshProUGUI FindText(params string[] names)
    {
        Transform found = FindChildTransform(transform, names);
        return found != null ? found.GetComponent<TextMeshProUGUI>() : null;
    }

    private Image FindImage(params string[] names)
    {
        Transform found = FindChildTransform(transform, names);
        return found != null ? found.GetComponent<Image>() : null;
    }

    private RawImage FindRawImage(params string[] names)
    {
        Transform found = FindChildTransform(transform, names);
        return found != null ? found.GetComponent<RawImage>() : null;
    }

    /// <summary>
    /// Walks up one parent at a time and tries every name at each level before climbing. The
    /// ancestor itself matches if its name fits, since it is not inside this object.
    /// </summary>
    private Transform FindSiblingOrAncestorChild(params string[] childNames)
    {
        Transform parent = transform.parent;
        while (parent != null)
        {
            for (int i = 0; i < childNames.Length; i++)
            {
                Transform found = FindChildRecursive(parent, childNames[i]);
                if (found != null && !found.IsChildOf(transform))
                {
                    return found;
                }
            }

            parent = parent.parent;
        }

        return null;
    }

    /// <summary>
    /// Each name's whole subtree is searched before trying the next name, so earlier names take
    /// priority.
    /// </summary>
    private Transform FindChildTransform(Transform root, params string[] names)
    {
        if (root == null || names == null)
        {
            return null;
        }

        for (int i = 0; i < names.Length; i++)
        {
            Transform found = FindChildRecursive(root, names[i]);
            if (found != null)
            {
                return found;
            }
        }

        return null;
    }

    /// <summary>
    /// Depth-first search in child order that includes the root. It returns the first object whose
    /// name matches exactly.
    /// </summary>
    private Transform FindChildRecursive(Transform root, string childName)
    {
        if (root == null || string.IsNullOrEmpty(childName))
        {
            return null;
        }

        if (root.name == childName)
        {
            return root;
        }

        for (int i = 0; i < root.childCount; i++)
        {
            Transform found = FindChildRecursive(root.GetChild(i), childName);
            if (found != null)
            {
                return found;
            }
        }

        return null;
    }

    /// <summary>
    /// Merged view of one property. The id is always set, while settings, state and farm may each
    /// be null depending on which sources supplied it.
    /// </summary>
    private class PropertyDisplayData
    {
        public string propertyId;
        public FarmSettingsSO settings;
        public FarmDataSave state;
        public FarmUpgradeManager farm;
    }
}
