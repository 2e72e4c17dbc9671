/*
 * Shows a property's saved per-recipe stock in the scene as a few pickup objects, each standing
 * for a share of that stock. Enabling the component, or a PropertyProductionChanged event for this
 * property, only sets a flag. LateUpdate clears the flag and calls RefreshCollectables, which
 * destroys everything it spawned before and rebuilds from current stock. Recipes with their own
 * anchor group always start at its first anchor, while the other recipes share collectableAnchors
 * and take the next unused anchors in recipe order. Spawned objects go under
 * runtimeCollectablesRoot and are tracked in _spawned so the next rebuild can remove them.
 */
using System.Collections.Generic;
using MoreMountains.InventoryEngine;
using MoreMountains.TopDownEngine;
using GallaTix.GarsaTo.Gameplay.LevelTransitions;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// Rebuilds bounded visual collectables from pending stock after each nightly production pass.
/// This preserves aggregate stock state instead of spawning one object per unit.
/// </summary>
[DisallowMultipleComponent]
public sealed class PropertyProductionSceneController : MonoBehaviour
{
    /// <summary>
    /// Supplies Settings and IsOwned; when left unassigned, Awake looks for one on the same
    /// GameObject.
    /// </summary>
    [SerializeField] private FarmUpgradeManager farmUpgradeManager;
    [Tooltip("Place these only on walkable ground around the property.")]
    [SerializeField] private Transform[] collectableAnchors;
    [Tooltip("Optional dedicated spawn points per recipe. Unlisted recipes use Collectable Anchors.")]
    [SerializeField] private PropertyProductionRecipeAnchors[] recipeAnchors;
    [SerializeField] private Transform runtimeCollectablesRoot;

    /// <summary>
    /// Objects created by the last rebuild; ClearSpawned destroys them and empties the list at the
    /// start of every rebuild.
    /// </summary>
    private readonly List<GameObject> _spawned = new List<GameObject>();
    /// <summary>
    /// Folds any number of change notifications in one frame into a single rebuild in LateUpdate.
    /// </summary>
    private bool _refreshRequested;

    private FarmSettingsSO Settings =>
        farmUpgradeManager != null ? farmUpgradeManager.Settings : null;

    private void Awake()
    {
        if (farmUpgradeManager == null)
            farmUpgradeManager = GetComponent<FarmUpgradeManager>();

        EnsureRuntimeRoot();
    }

    private void OnEnable()
    {
        PropertyProductionChanged.Changed += OnProductionChanged;
        // Rebuild on enable so the scene matches saved stock even when no change event arrives
        // afterwards.
        _refreshRequested = true;
    }

    private void OnDisable()
    {
        PropertyProductionChanged.Changed -= OnProductionChanged;
    }

    private void LateUpdate()
    {
        if (!_refreshRequested) return;
        _refreshRequested = false;
        RefreshCollectables();
    }

    public void RefreshCollectables()
    {
        // Clearing first means every early return below leaves the property with no collectables,
        // e.g. when it is not owned.
        ClearSpawned();

        FarmSettingsSO settings = Settings;
        // A non-null settings implies farmUpgradeManager is non-null, so IsOwned is reached only
        // when the manager exists.
        if (settings == null || !farmUpgradeManager.IsOwned || settings.productionRecipes == null)
            return;

        if ((collectableAnchors == null || collectableAnchors.Length == 0)
            && (recipeAnchors == null || recipeAnchors.Length == 0))
        {
            Debug.LogWarning(
                "[PropertyProductionSceneController] " + settings.farmName
                + " has stock support but no walkable collectable anchors.",
                this);
            return;
        }

        // Next free index in collectableAnchors; shared anchors are handed out in recipe order so
        // two recipes never use the same one.
        int nextAnchor = 0;

        for (int r = 0; r < settings.productionRecipes.Count; r++)
        {
            var recipe = settings.productionRecipes[r];
            if (recipe == null || recipe.outputItem == null) continue;

            int stock = PropertyProductionService.GetLocalStock(settings, recipe.recipeId);

            // Picks the first group whose recipeId matches exactly and has at least one anchor; a
            // null recipeAnchors array is searched as empty.
            var dedicated = System.Array.Find(
                recipeAnchors ?? System.Array.Empty<PropertyProductionRecipeAnchors>(),
                group => group != null
                    && group.recipeId == recipe.recipeId
                    && group.anchors != null
                    && group.anchors.Length > 0);

            Transform[] candidates;
            int anchorOffset;
            if (dedicated != null)
            {
                candidates = dedicated.anchors;
                anchorOffset = 0;
            }
            else
            {
                candidates = collectableAnchors;
                anchorOffset = nextAnchor;
            }

            // The visible count is capped by stock, by maxVisibleCollectables (at least 1) and by
            // the anchors left. Example: stock 7, max 3, ten shared anchors with nextAnchor 8
            // gives min(7,3)=3, then min(3,10-8)=2. Zero stock, null candidates or used-up shared
            // anchors give 0 or less, and the recipe is skipped.
            int visible = Mathf.Min(
                stock,
                Mathf.Max(1, recipe.maxVisibleCollectables));
            visible = Mathf.Min(
                visible,
                (candidates != null ? candidates.Length : 0) - anchorOffset);
            if (visible <= 0) continue;

            // Splits stock so the pieces add up to it exactly, e.g. stock 7 over 3 objects gives
            // base 2, remainder 1, quantities 3, 2, 2.
            int baseQuantity = stock / visible;
            int remainder = stock % visible;
            for (int i = 0; i < visible; i++)
            {
                int quantity = baseQuantity + (i < remainder ? 1 : 0);
                SpawnCollectable(recipe, candidates[anchorOffset + i], quantity);
            }

            // Only shared anchors advance; nextAnchor moves by visible even if a null anchor slot
            // spawned nothing.
            if (dedicated == null) nextAnchor += visible;
        }
    }

    private void SpawnCollectable(
        PropertyProductionRecipe recipe,
        Transform anchor,
        int representedQuantity)
    {
        // A null anchor slot spawns nothing, and its share of the stock is not shown on another
        // object.
        if (anchor == null) return;

        GameObject instance;
        if (recipe.outputItem.Prefab != null)
        {
            instance = Instantiate(
                recipe.outputItem.Prefab,
                anchor.position,
                anchor.rotation,
                runtimeCollectablesRoot);

            // The source prefab may inherit a ready ItemPicker from its catalogue.
            var inheritedPickers = instance.GetComponentsInChildren<ItemPicker>(true);
            foreach (var picker in inheritedPickers) Destroy(picker);
        }
        else
        {
            // Fallback when the item has no prefab: a bare object showing the item's icon.
            instance = new GameObject("Production_" + recipe.recipeId);
            instance.transform.SetParent(runtimeCollectablesRoot, false);
            instance.transform.SetPositionAndRotation(anchor.position, anchor.rotation);
            var spriteRenderer = instance.AddComponent<SpriteRenderer>();
            spriteRenderer.sprite = recipe.outputItem.Icon;
            spriteRenderer.sortingOrder = 10;
        }

        // An existing Collider2D is reused; otherwise a CircleCollider2D is added. Either way it
        // becomes a trigger.
        var collider = instance.GetComponent<Collider2D>();
        if (collider == null) collider = instance.AddComponent<CircleCollider2D>();
        collider.isTrigger = true;

        var productionPicker = instance.AddComponent<PropertyProductionItemPicker>();
        // The picker is told how many units this one object represents.
        productionPicker.Configure(Settings, recipe.recipeId, recipe.outputItem, representedQuantity);
        AddQuantityLabel(instance, representedQuantity);

        _spawned.Add(instance);
    }

    private static void AddQuantityLabel(GameObject instance, int quantity)
    {
        // Single units get no label.
        if (quantity <= 1) return;

        // Presentation only. Actual quantity comes from the saved recipe stock.
        var label = new GameObject("QuantityLabel");
        label.transform.SetParent(instance.transform, false);
        // Places the label above the object; sortingOrder 100 draws it over the fallback sprite at
        // order 10.
        label.transform.localPosition = new Vector3(0f, 0.55f, 0f);

        var text = label.AddComponent<TextMeshPro>();
        text.text = $"x{quantity}";
        text.fontSize = 2.5f;
        text.alignment = TextAlignmentOptions.Center;
        text.sortingOrder = 100;
    }

    private void OnProductionChanged(string propertyId)
    {
        // Property ids are compared case-insensitively, and events for other properties are
        // ignored. The rebuild itself waits for LateUpdate.
        if (Settings != null && string.Equals(
                PropertyCatalogSO.GetPropertyId(Settings),
                propertyId,
                System.StringComparison.OrdinalIgnoreCase))
        {
            _refreshRequested = true;
        }
    }

    private void EnsureRuntimeRoot()
    {
        // Awake calls this before any spawn, so a folder is created under this object when none is
        // assigned.
        if (runtimeCollectablesRoot != null) return;
        var folder = new GameObject("Runtime Production Collectables");
        runtimeCollectablesRoot = folder.transform;
        runtimeCollectablesRoot.SetParent(transform, false);
    }

    private void ClearSpawned()
    {
        for (int i = 0; i < _spawned.Count; i++)
        {
            // Skips entries that are already destroyed.
            if (_spawned[i] != null) Destroy(_spawned[i]);
        }
        _spawned.Clear();
    }
}
