/*
 * Fills one investment's UI card from an InvestData item and controls which of its select and
 * mortgage buttons are visible. DisplayInvestmentData caches the item in _item and passes each
 * value through an overridable Show method, so later button calls act on the last item shown.
 * ActivateMortgage, DesactivateMortgage and SetActiveButton share one rule: the mortgage button
 * appears only for a bought item that is neither a starter investment nor mortgage-disabled.
 * Subclasses extend each step by overriding it and calling the base version first.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class InvestmentDisplayTemplate : MonoBehaviour {
    /// <summary>
    /// investmentMortgagedMessage is the label placed before the elapsed-days counter in the
    /// mortgaged text.
    /// </summary>
    [Header("Settings")]
    [SerializeField] protected string investmentMortgagedMessage;

    [Header("ImageBox")]
    [SerializeField] protected Image investmentImage;

    [Header("TextBox")]
    [SerializeField] protected TextMeshProUGUI investmentNameText;
    [SerializeField] protected TextMeshProUGUI shortDescriptionText;
    [SerializeField] protected TextMeshProUGUI longDescriptionText;
    [SerializeField] protected TextMeshProUGUI investmentValueText;
    [SerializeField] protected TextMeshProUGUI performanceText;
    [SerializeField] protected TextMeshProUGUI grossPercentageText;
    [SerializeField] protected TextMeshProUGUI investmentMorgagedText;

    [Header("Buttons")]
    [SerializeField] protected BaseElementInteractable selectButton;
    [SerializeField] protected BaseElementInteractable mortgageButton;

    /// <summary>
    /// Set by DisplayInvestmentData and read afterwards by every button method.
    /// </summary>
    protected InvestData _item;
    /// <summary>
    /// Only stored here; InvestmentInventoryDisplayTemplate.ActivateMortgage reads it to decide
    /// whether contributing is offered.
    /// </summary>
    protected int _currentMoney;

    public InvestData Item => _item;

    //----------------
    #region Awake / Start


    protected virtual void Awake() {
        // Starts with selection available and mortgage hidden until an item's state is known.
        SetActiveSelectButton(true);
        SetActiveMortgageButton(false);
    }

    #endregion
    //----------------
    #region Control


    public virtual void DisplayInvestmentData(InvestData item) {
        _item = item;
        ShowInvestmentSprite(item.ItemSprite);
        ShowInvestmentName(item.ItemName);
        ShowShortDescription(item.ItemShortDescription);
        ShowLongDescription(item.ItemLongDescription);
        // The value field shows the mortgage expense, not the purchase price.
        ShowInvestmentValue(item.GetMortgagedExpense().ToString());
        ShowPerformanceValue(item.GetDailyEarnedContributed().ToString());
        // The debt-days text appears only while the item is in the Mortgaged state and is cleared
        // otherwise.
        ShowInvestmentAlreadyMortgagedText(_item.InvestState == InvestStates.Mortgaged);
        ShowGrossPercentage();
    }

    public virtual void ActivateMortgage() {
        // Starter and mortgage-locked items keep the select button and hide mortgage. Other items
        // swap the select button for the mortgage button.
        if (_item != null && (_item.starterInvestment || _item.disableMortgage)) {
            SetActiveSelectButton(true);
            SetActiveMortgageButton(false);
            return;
        }
        SetActiveSelectButton(false);
        // The mortgage button appears only in the Bought state, so an item in any other state
        // shows neither button.
        SetActiveMortgageButton(_item.InvestState == InvestStates.Bought);
    }

    public virtual void DesactivateMortgage() {
        // Restores selection and applies the shared rule: bought, not a starter and not locked.
        bool isBought = _item.InvestState == InvestStates.Bought;
        bool canShowMortgage = isBought && !_item.disableMortgage && !_item.starterInvestment;
        SetActiveSelectButton(true);
        SetActiveMortgageButton(canShowMortgage);
    }

    public virtual void DesactiveInvestmentInteraction() {
        SetActiveSelectButton(false);
        SetActiveMortgageButton(false);
    }

    public virtual void SetCurrentMoney(int currentMoney) {
        _currentMoney = currentMoney;
    }

    #endregion
    //----------------
    #region Auxiliar


    protected virtual void ShowInvestmentSprite(Sprite investmentSprite) {
        investmentImage.sprite = investmentSprite;
    }

    protected virtual void ShowInvestmentName(string investmentName) {
        investmentNameText.text = investmentName;
    }

    protected virtual void ShowShortDescription(string shortDescription) {
        shortDescriptionText.text = shortDescription;
    }

    protected virtual void ShowLongDescription(string longDescription) {
        longDescriptionText.text = longDescription;
    }

    protected virtual void ShowInvestmentValue(string investmentValue) {
        investmentValueText.text = investmentValue;
    }

    protected virtual void ShowPerformanceValue(string investmentValue) {
        performanceText.text = investmentValue;
    }

    protected virtual void ShowInvestmentAlreadyMortgagedText(bool isMortgaged) {
        // Elapsed days count up from the remaining days. With InitialDaysInDebt 10 and DaysInDebt
        // 7, the text reads "<message>: 3/10".
        int currentDays = _item.InitialDaysInDebt - _item.DaysInDebt;
        string txt = $"{investmentMortgagedMessage}: {currentDays}/{_item.InitialDaysInDebt}";

        investmentMorgagedText.text = isMortgaged ? txt : "";
    }

    protected virtual void ShowGrossPercentage() {
        // The "00.00" format pads to two integer digits, so 5.5 shows as "05.50%". With no
        // invested capital, a dash is shown instead of a yield.
        string yield = _item.InvestedCapital > 0
            ? $"{_item.GetCurrentIncomeYieldPercent():00.00}%"
            : "—";
        grossPercentageText.text = $"{_item.GetCurrentStateLabel()} {yield}";
    }

    #endregion
    //----------------
    #region Buttons


    protected virtual void SetActiveSelectButton(bool isActive) {
        selectButton.SetActive(isActive);
    }

    protected virtual void SetActiveMortgageButton(bool isActive) {
        // The mortgage button may be unassigned. When it is present, both its GameObject and its
        // interactable state follow isActive.
        if (mortgageButton != null) {
            mortgageButton.gameObject.SetActive(isActive);
            mortgageButton.SetActive(isActive);
        }
    }

    public virtual void SetActiveButton() {
        // Same visibility rule as DesactivateMortgage, but the select button is left untouched.
        bool showMortgage = _item.InvestState == InvestStates.Bought && !_item.disableMortgage && !_item.starterInvestment;
        SetActiveMortgageButton(showMortgage);
    }

    #endregion
}
