using System.Collections.Generic;
using GallaTix.GarsaTo.Gameplay;
using MoreMountains.InventoryEngine;
using UnityEngine;

/// <summary>
/// Defines how a store item's Shop Slots authored stock count is handled.
/// </summary>
public enum StoreStockMode
{
	/// <summary>
	/// The catalogue value is ignored. The item can be purchased repeatedly without stock decrements.
	/// </summary>
	Infinite = 0,
	/// <summary>
	/// The catalogue value becomes a persistent local-save stock quantity.
	/// </summary>
	LimitedStock = 1,
	/// <summary>
	/// The item can be purchased once per save, regardless of its catalogue quantity.
	/// </summary>
	OneTimePurchase = 2
}

[System.Serializable]
public class StoreItemData
{
	/// <summary>
	/// Maximum purchase units accepted by legacy storefront presentation before this field existed.
	/// Keeping the exact 99-unit ceiling preserves authored catalogues that relied on the old
	/// shared StoreController display and checkout clamp.
	/// </summary>
	public const int LegacyDefaultMaxQuantityPerPurchase = 99;

	public InventoryItem item;
	[Tooltip("Use an exact buy price, independent of inflation and regional premiums.")]
	public bool overrideBuyPrice = false;
	[Min(0)] public int buyUnitPrice = 0;
	[Tooltip("Use an exact resale price for this item ID at this store.")]
	public bool overrideSellPrice = false;
	[Min(0)] public int sellUnitPrice = 0;
	[Tooltip("Infinite items never run out. Limited Stock persists the purchased quantity. One Time Purchase can only be bought once per save.")]
	public StoreStockMode stockMode = StoreStockMode.Infinite;
	[Min(0), Tooltip("Maximum catalogue units allowed in one checkout. Zero preserves the legacy default of 99. One Time Purchase always uses 1.")]
	public int maxQuantityPerPurchase = 0;
	[Min(0), Tooltip("Total catalogue units available for this save when Stock Mode is Limited Stock.")]
	public int totalStock = 0;
	[Min(0), Tooltip("Inventory units granted for each catalogue unit purchased. Zero preserves the legacy value of 1.")]
	public int quantityGrantedPerUnit = 0;
	[Tooltip("Migration option for previously hard-coded unique items. If the player already owns the item, its persistent stock is treated as purchased.")]
	public bool existingOwnershipCountsAsPurchase = false;

	/// <summary>
	/// Worked values: OneTimePurchase gives 1; a maximum of 0 gives 99; a maximum of 5 gives 5.
	/// </summary>
	public int EffectiveMaxQuantityPerPurchase
	{
		get
		{
			if (stockMode == StoreStockMode.OneTimePurchase)
			{
				return 1;
			}

			return maxQuantityPerPurchase <= 0
				? LegacyDefaultMaxQuantityPerPurchase
				: maxQuantityPerPurchase;
		}
	}

	/// <summary>
	/// Only meaningful for persistent modes; OneTimePurchase is always treated as one unit,
	/// whatever totalStock says.
	/// </summary>
	public int EffectiveTotalStock => stockMode == StoreStockMode.OneTimePurchase
		? 1
		: Mathf.Max(0, totalStock);

	/// <summary>
	/// Zero or a negative value grants 1 inventory unit per catalogue unit; 3 means buying 2 units
	/// grants 6.
	/// </summary>
	public int EffectiveQuantityGrantedPerUnit => quantityGrantedPerUnit <= 0
		? 1
		: quantityGrantedPerUnit;

	public bool UsesPersistentStock => stockMode != StoreStockMode.Infinite;
}

[CreateAssetMenu(fileName = "Shop", menuName = "ScriptableObjects/Store/Items")]
public class StorageSettingsSO : ScriptableObject
{
	[Tooltip("Stable identifier used to persist limited stock. Set this before shipping a store; when empty, the asset name is used.")]
	public string storeId;
	public List<StoreItemData> items;
	public MoneyType storeMoney;
	[Tooltip("Only accept items listed in this store when selling.")]
	public bool restrictSellingToCatalog = false;
	public InflationProfileSO inflationProfile;
	[Tooltip("Optional regional demand profile. When assigned, eligible imported trade goods receive demand-aware sell premiums.")]
	public RegionalMarketProfileSO regionalMarketProfile;
	[Tooltip("Additional payout applied only to regional premium sales. Use this for a controlled local-market bonus, not general store pricing.")]
	[Min(1f)] public float regionalPremiumPayoutMultiplier = 1f;
	public float moneyScalizerMultiplier;
	public int itemScalizationMultiplier;
	public int orcItemPrizeMultiplier;

	/// <summary>
	/// The trimmed storeId keys persisted stock. Renaming the asset changes the key whenever
	/// storeId is blank.
	/// </summary>
	public string PersistentStoreId
	{
		get
		{
			if (!string.IsNullOrWhiteSpace(storeId))
			{
				return storeId.Trim();
			}

			return name;
		}
	}

	public StoreItemData FindEntry(InventoryItem item)
	{
		if (item == null || string.IsNullOrEmpty(item.ItemID) || items == null)
		{
			return null;
		}

		// Matches by ItemID, not by reference. With duplicate IDs only the first entry is
		// returned.
		return items.Find((StoreItemData entry) =>
			entry != null && entry.item != null && entry.item.ItemID == item.ItemID);
	}

	public bool TryGetFixedUnitPrice(InventoryItem item, bool buying, out int price)
	{
		var entry = FindEntry(item);
		price = 0;
		// An entry exists but fixes no price unless its override flag for this direction is set.
		if (entry == null || !(buying ? entry.overrideBuyPrice : entry.overrideSellPrice))
		{
			return false;
		}

		// Negative authored prices are raised to 0.
		price = Mathf.Max(0, buying ? entry.buyUnitPrice : entry.sellUnitPrice);
		return true;
	}
}
