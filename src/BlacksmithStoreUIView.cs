using System.Collections.Generic;
using TMPro;
using UnityEngine;

/// <summary>
/// The forge store canvas: one entry per material of each receipt (selecting an entry selects the
/// receipt's crafted item), the slot of the item chosen to forge, its price and the not-enough-money
/// message. It only renders; BlacksmithStoreUIController drives it.
/// </summary>
public class BlacksmithStoreUIView : MonoBehaviour
{
    private class StoreEntry
    {
        public BlacksmithItemToForgeInteractable View;
        public ReceiptItem Material;
        public ReceiptItem Crafted;
    }

    [Header("Canvas")]
    [SerializeField] private GameObject storeCanvas;

    [Header("Items")]
    [SerializeField] private Transform itemsContainer;
    [SerializeField] private BlacksmithItemToForgeInteractable itemPrefab;

    [Header("Item To Forge")]
    [SerializeField] private GameObject itemToForgeRoot;
    [SerializeField] private BlacksmithItemToForgeInteractable itemToForgeView;
    [SerializeField] private TextMeshProUGUI forgeValueText;
    [SerializeField] private GameObject notEnoughMoneyMessage;

    private readonly List<StoreEntry> _entries = new List<StoreEntry>();

    public void SetActiveStoreCanvas(bool active)
    {
        if (storeCanvas != null)
        {
            storeCanvas.SetActive(active);
        }
    }

    public void CreateBlacksmithItems(ReceiptItem item, ReceiptItem crafted)
    {
        if (itemPrefab == null || item == null || item.inventoryItem == null)
        {
            return;
        }

        BlacksmithItemToForgeInteractable view = Instantiate(itemPrefab, itemsContainer != null ? itemsContainer : itemPrefab.transform.parent);
        // Activated first so the entry's Awake, which blanks it, runs before it is filled.
        view.gameObject.SetActive(true);
        view.ShowImage(item.inventoryItem.Icon, item.inventoryItem.Icon != null);
        view.ShowItemName(item.itemQuantity > 1 ? item.inventoryItem.ItemName + " x" + item.itemQuantity : item.inventoryItem.ItemName);
        view.ItemCrafted(crafted);
        view.SetActive(true);
        // Entries stay hidden until the manager finds the receipt craftable.
        view.gameObject.SetActive(false);
        _entries.Add(new StoreEntry { View = view, Material = item, Crafted = crafted });
    }

    public void DesactiveWholeItems()
    {
        foreach (StoreEntry entry in _entries)
        {
            if (entry.View != null)
            {
                entry.View.gameObject.SetActive(false);
            }
        }

        if (notEnoughMoneyMessage != null)
        {
            notEnoughMoneyMessage.SetActive(false);
        }
    }

    public void ShowItemAvailables(ReceiptItem item, ReceiptItem crafted)
    {
        foreach (StoreEntry entry in _entries)
        {
            if (entry.View != null && entry.Material == item && entry.Crafted == crafted)
            {
                entry.View.gameObject.SetActive(true);
            }
        }
    }

    public void SetItemForgeValue(string value, bool show)
    {
        if (forgeValueText != null)
        {
            forgeValueText.text = value;
            forgeValueText.gameObject.SetActive(show);
        }
    }

    public void ShowNotEnoughMoney()
    {
        if (notEnoughMoneyMessage != null)
        {
            notEnoughMoneyMessage.SetActive(true);
        }
    }

    public void SetItemToForge(ReceiptItem item)
    {
        if (itemToForgeView == null || item == null || item.inventoryItem == null)
        {
            return;
        }

        // Shown before filling so the slot's Awake, which blanks it, can't run afterwards; the
        // controller then sets the slot's visibility.
        SetActiveItemToForge(true);
        itemToForgeView.gameObject.SetActive(true);
        itemToForgeView.ShowImage(item.inventoryItem.Icon, item.inventoryItem.Icon != null);
        itemToForgeView.ShowItemName(item.inventoryItem.ItemName);
        itemToForgeView.ItemCrafted(item);
    }

    public void SetActiveItemToForge(bool active)
    {
        if (itemToForgeRoot != null)
        {
            itemToForgeRoot.SetActive(active);
        }
    }

    public void ClearItemToForge()
    {
        if (itemToForgeView != null)
        {
            itemToForgeView.RestartItem();
        }

        SetActiveItemToForge(false);
    }

    /// <summary>
    /// Hides the entries of the selected item's receipt, as it is being forged, and empties the
    /// forge slot. The next craftable check shows them again if the receipt still qualifies.
    /// </summary>
    public void RemoveFromItemToForge(BlacksmithItemToForgeInteractable item)
    {
        if (item != null && item.ItemToCraft != null)
        {
            foreach (StoreEntry entry in _entries)
            {
                if (entry.View != null && entry.Crafted == item.ItemToCraft)
                {
                    entry.View.gameObject.SetActive(false);
                }
            }
        }

        ClearItemToForge();
    }
}
