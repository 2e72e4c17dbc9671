/*
 * Fills the inventory details panel for an armor item after the given delay, showing its name,
 * short description and description with the rarity line removed. The quantity field shows
 * `ArmorIndex`, and the rarity field shows the Spanish name of the resolved rarity. When
 * `HideOnEmptySlot` is set and the item has zero quantity, the panel fades out and is marked
 * hidden.
 */
using System.Collections;
using MoreMountains.InventoryEngine;
using MoreMountains.Tools;
using UnityEngine;

public class InventoryDetailsArmorExtended : InventoryDetails
{
    protected override IEnumerator FillDetailFields(InventoryItem item, float initialDelay)
    {
        yield return new WaitForSeconds(initialDelay);
        ArmorItemExtended armor = item as ArmorItemExtended;
        SetTitle(armor.ItemName); SetShortDescription(armor.ShortDescription);
        ItemRarity arrowRarity = ResolveRarity(armor);
        SetDescription(RemoveRarityLine(armor.Description));
        SetQuantity(armor.ArmorIndex.ToString()); SetRarity(ItemRarityUtility.GetSpanishDisplayName(arrowRarity));
        if (Icon != null) Icon.sprite = armor.Icon;

        // The `Hidden` check stops a second fade from starting on a panel that is already hidden.
        if (HideOnEmptySlot && !Hidden && armor.Quantity == 0)
        {
            StartCoroutine(MMFade.FadeCanvasGroup(_canvasGroup, _fadeDelay, 0f, true));
            Hidden = true;
        }
    }
}
