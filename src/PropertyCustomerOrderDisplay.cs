/*
 * Shows the delivered-stock object only while its property is owned and at least one customer
 * order has a delivery. Production-change events for this property's id set a dirty flag, and
 * LateUpdate rereads the stored state once per flag.
 */
using UnityEngine;

public sealed class PropertyCustomerOrderDisplay : MonoBehaviour
{
    [SerializeField] private FarmUpgradeManager farmUpgradeManager;
    [SerializeField] private GameObject deliveredStock;
    private bool _refresh = true;
    private void OnEnable() { PropertyProductionChanged.Changed += Changed; _refresh = true; }
    private void OnDisable() { PropertyProductionChanged.Changed -= Changed; }
    private void Changed(string id) { if (farmUpgradeManager != null && id == PropertyCatalogSO.GetPropertyId(farmUpgradeManager.Settings)) _refresh = true; }
    private void LateUpdate()
    {
        if (!_refresh || farmUpgradeManager == null || PropertiesStorage.Instance == null) return;
        _refresh = false;
        var s = PropertiesStorage.Instance.GetState(farmUpgradeManager.Settings);
        if (deliveredStock != null) deliveredStock.SetActive(s.isOwned && s.customerOrders?.Exists(o => o != null && o.deliveries > 0) == true);
    }
}
