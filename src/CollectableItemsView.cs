/*
 * Toggles the statue mapped to an item through the settings asset. Initialize must run before
 * UpdateView, and items without a mapped statue are skipped.
 */
using MoreMountains.InventoryEngine;
using UnityEngine;

public class CollectableItemsView : MonoBehaviour
{
    protected CollectableSettingsSO _settings;

    public virtual void Initialize(CollectableSettingsSO settings)
    {
        _settings = settings;
    }

    public virtual void UpdateView(InventoryItem item, bool isActive)
    {
        Transform statue = _settings.GetCollectableStatue(item);

        SetActiveCollectableStatue(statue, isActive);
    }

    protected virtual void SetActiveCollectableStatue(Transform statue, bool isActive)
    {
        if (statue != null) statue.gameObject.SetActive(isActive);
    }
}
