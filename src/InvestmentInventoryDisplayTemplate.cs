/*
 * Extends the investment card with a contribute button and a progress bar that shows daily
 * contribution against its cap. Each override runs the base version first, then adjusts the
 * contribute button. The money amount stored through SetCurrentMoney gates contributing until
 * DesactivateMortgage or DesactiveInvestmentInteraction resets it to 0.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class InvestmentInventoryDisplayTemplate : InvestmentDisplayTemplate {
    [SerializeField] protected BaseElementInteractable contributeButton;

    [Header("ProgressBar")]
    [SerializeField] protected Image progressBar;
    [SerializeField] protected TextMeshProUGUI progressInvestmentText;

    //----------------
    #region Awake / Start


    protected override void Awake() {
        base.Awake();
        // Overrides the base start state, so the mortgage and contribute buttons are both visible
        // until an item is shown.
        SetActiveMortgageButton(true);
        SetActiveContributeButton(true);
    }

    #endregion
    //----------------
    #region Control


    public override void DisplayInvestmentData(InvestData item) {
        base.DisplayInvestmentData(item);
        SetProgressBar();
        SetProgressText();
    }
    public override void ActivateMortgage() {
        base.ActivateMortgage();
        // Contribute shows only when money has been set above zero, the item is Bought, and
        // MaxContributeReached returns true.
        bool currentMoneyMoreThanZero = _currentMoney > 0;
        bool reachedMaxContribute = _item.MaxContributeReached();
        bool isInvestmentBought = _item.InvestState == InvestStates.Bought;
        bool activeContribuiteButton = currentMoneyMoreThanZero && isInvestmentBought && reachedMaxContribute;

        SetActiveContributeButton(activeContribuiteButton);
    }

    public override void DesactivateMortgage() {
        base.DesactivateMortgage();
        bool isInvestmentBought = _item.InvestState == InvestStates.Bought;
        bool isStarter = _item != null && _item.starterInvestment;
        bool isLockedForInvestmentStage = _item != null && _item.disableMortgage;
        // As in the base version, starter and mortgage-locked assets get no mortgage button.
        bool activeMortgageButton = isInvestmentBought && !isStarter && !isLockedForInvestmentStage;
        SetActiveMortgageButton(activeMortgageButton);
        SetActiveContributeButton(isInvestmentBought);
        // Money resets to 0, so the next ActivateMortgage needs a fresh SetCurrentMoney call
        // before contributing is offered.
        SetCurrentMoney(0);
    }

    public override void DesactiveInvestmentInteraction() {
        base.DesactiveInvestmentInteraction();
        SetActiveContributeButton(false);
        SetCurrentMoney(0);
    }

    protected virtual void SetActiveContributeButton(bool isActive) {
        if (contributeButton != null) {
            contributeButton.gameObject.SetActive(isActive);
            contributeButton.SetActive(isActive);
        }
    }

    protected virtual void SetProgressBar() {
        float currentContribution = _item.DailyContribute;
        float maxContribution = _item.maxDailyContribute;
        // Example: a contribution of 25 out of 100 fills a quarter of the bar, and the text reads
        // "25/100". A zero cap leaves the bar empty.
        float progress = maxContribution != 0 ? currentContribution / maxContribution : 0;

        progressBar.fillAmount = progress;
    }

    protected virtual void SetProgressText() {
        progressInvestmentText.text = $"{_item.DailyContribute}/{_item.maxDailyContribute}";
    }

    #endregion
}
