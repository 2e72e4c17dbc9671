/*
 * Fills the details panel for an investment item after the given delay, showing its name, short
 * description and description without the rarity line. The quantity field shows the investment
 * data's projected return estimate, and the rarity field shows the Spanish name of the resolved
 * rarity. A panel that hides on empty slots fades out once when the item's quantity is zero.
 */
using System.Collections;
using MoreMountains.InventoryEngine;
using MoreMountains.Tools;
using UnityEngine;

public class InventoryDetailsInvestmentExtended : InventoryDetails
{
    protected override IEnumerator FillDetailFields(InventoryItem item, float initialDelay)
    {
        yield return new WaitForSeconds(initialDelay);
        InvestmentItem investment = item as InvestmentItem;
        SetTitle(investment.ItemName); SetShortDescription(investment.ShortDescription);
        ItemRarity value = ResolveRarity(investment);
        SetDescription(RemoveRarityLine(investment.Description));
        // The quantity field is reused to show the return estimate rather than a count.
        SetQuantity(investment.investData.GetProjectedReturnEstimate().ToString()); SetRarity(ItemRarityUtility.GetSpanishDisplayName(value));
        if (Icon != null) Icon.sprite = investment.Icon;

        if (HideOnEmptySlot && !Hidden && investment.Quantity == 0)
        {
            StartCoroutine(MMFade.FadeCanvasGroup(_canvasGroup, _fadeDelay, 0f, true));
            Hidden = true;
        }
    }
}
