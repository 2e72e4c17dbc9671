/*
 * Store stock policy: infinite, limited stock, or a single purchase; Infinite is the default.
 */
using UnityEngine;

[System.Serializable]
public enum StoreStockMode
{
    Infinite,
    LimitedStock,
    OneTimePurchase
}
