/*
 * Shows the image and name of an item to forge on a UI slot, and keeps the receipt item handed in
 * through ItemCrafted. Awake clears the display, and RestartItem hides the image and blanks the
 * name but leaves the stored receipt item as it was.
 */
using MoreMountains.Feedbacks;
using MoreMountains.Tools;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class BlacksmithItemToForgeInteractable : BaseElementInteractable
{
    [Header("Dependencies")]
    [SerializeField] private Image itemImage;
    [SerializeField] private TextMeshProUGUI itemNametext;
    [MMReadOnly]
    [SerializeField] private ReceiptItem _itemToCraft;

    public ReceiptItem ItemToCraft => _itemToCraft;

    private void Awake()
    {
        RestartItem();
    }
    
    public void ShowImage(Sprite image, bool show)
    {
        // The sprite is assigned even when hidden; RestartItem passes null with false.
        itemImage.enabled = show;
        itemImage.sprite = image;
    }

    public void ShowItemName(string itemName)
    {
        itemNametext.text = itemName;
    }
    
    public void ItemCrafted(ReceiptItem item)
    {
        _itemToCraft = item;
    }

    public void RestartItem()
    {
        ShowImage(null, false);
        ShowItemName("");
    }
}
