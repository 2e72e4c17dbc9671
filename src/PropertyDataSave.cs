/*
 * Serializable save records. Each property entry pairs an id and preview string with its farm
 * state, and the storage save lists those entries with shared flags.
 */
using System.Collections.Generic;

[System.Serializable]
public class PropertyDataSave
{
    public string propertyId;
    public string previewPng;
    public FarmDataSave state = new FarmDataSave();
}

[System.Serializable]
public class PropertiesStorageSave
{
    public List<PropertyDataSave> properties = new List<PropertyDataSave>();
    public bool taskFinancingNetWorthGateReached;
    public WealthPricingHistory wealthPricingHistory = new WealthPricingHistory();
}
