/*
 * Shows details for the highest-level shoe in the target inventory at start, and again on pick,
 * load and content-change events. On a use request it shows the used shoe, or the best owned shoe
 * when the event item is not a shoe. Level, run speed, rarity and icon are written into the panel,
 * which fades out when the shown item has zero quantity.
 */
using System.Collections;
using MoreMountains.InventoryEngine;
using MoreMountains.Tools;
using UnityEngine;
using UnityEngine.UI;

public class InventoryDetailsShoeExtended : InventoryDetails
{
    [SerializeField] private Text runSpeedText;

    protected override void Start()
    {
        base.Start();
        ShowBestOwnedShoes();
    }

    public override void OnMMEvent(MMInventoryEvent inventoryEvent)
    {
        // Events for other inventories pass only when `Global` is set; the player ID must always
        // match.
        if (!Global && inventoryEvent.TargetInventoryName != TargetInventoryName)
            return;
        if (inventoryEvent.PlayerID != PlayerID) return;

        switch (inventoryEvent.InventoryEventType)
        {
            case MMInventoryEventType.Pick:
            case MMInventoryEventType.InventoryLoaded:
                ShowBestOwnedShoes();
                break;
            case MMInventoryEventType.UseRequest:
                ShowDetails(inventoryEvent.EventItem as ShoeInventory);
                break;
            case MMInventoryEventType.ContentChanged:
                ShowBestOwnedShoes();
                break;
        }
    }

    private void ShowDetails(ShoeInventory shoes)
    {
        // The fallback may also be null when the inventory holds no shoes.
        DisplayDetails(shoes != null ? shoes : (InventoryItem)FindBestOwnedShoes());
    }

    protected override IEnumerator FillDetailFields(InventoryItem item, float initialDelay)
    {
        yield return new WaitForSeconds(initialDelay);
        ShoeInventory shoes = item as ShoeInventory;
        // Any item that is not a shoe, including null, leaves the panel unchanged.
        if (shoes == null) yield break;

        SetTitle(shoes.ItemName); SetShortDescription(shoes.ShortDescription);
        ItemRarity shoeRarity = ResolveRarity(shoes);
        SetDescription(RemoveRarityLine(shoes.Description)); SetQuantity(shoes.shoeLevel.ToString());
        SetRarity(ItemRarityUtility.GetSpanishDisplayName(shoeRarity));
        // Shows up to two decimals, trimming trailing zeros: 5.0 becomes "5" and 5.25 stays
        // "5.25".
        if (runSpeedText != null) runSpeedText.text = shoes.runSpeed.ToString("0.##");
        if (Icon != null) Icon.sprite = shoes.Icon;

        if (HideOnEmptySlot && !Hidden && shoes.Quantity == 0)
        {
            StartCoroutine(MMFade.FadeCanvasGroup(_canvasGroup, _fadeDelay, 0f, true));
            Hidden = true;
        }
    }

    private void ShowBestOwnedShoes()
    {
        DisplayDetails(FindBestOwnedShoes());
    }

    private ShoeInventory FindBestOwnedShoes()
    {
        Inventory shoesInventory = Inventory.FindInventory(TargetInventoryName, PlayerID);
        if (shoesInventory == null || shoesInventory.Content == null) return null;

        ShoeInventory best = null;
        for (int i = 0; i < shoesInventory.Content.Length; i++)
        {
            ShoeInventory shoes = shoesInventory.Content[i] as ShoeInventory;
            if (shoes == null) continue;
            // A strict comparison keeps the earliest slot on ties. Two level-3 shoes in slots 1
            // and 4 give slot 1.
            if (best == null || shoes.shoeLevel > best.shoeLevel)
                best = shoes;
        }
        return best;
    }
}
