/*
 * Drives a bank store panel: opening it shows the frame, enables its buttons, rebuilds one display
 * row per InvestData and hides the HUD, and closing reverses the frame, buttons and HUD. The frame
 * is hidden through its CanvasGroup rather than deactivated, so its object stays active.
 */
using UnityEngine;

public class BankStoreUIController : MonoBehaviour
{
    [Header("Dependencies")]
    [SerializeField] protected Transform investmentParent;
    [SerializeField] protected CanvasGroup bankStoreFrame;
    [SerializeField] protected BaseElementInteractable[] storeButtons;
    [SerializeField] private GameObject hud;

    [Header("Template")]
    [SerializeField] protected InvestmentDisplayTemplate investmentDisplayTemplate;

    /// <summary>
    /// The store starts closed, and the template is hidden so that only its clones appear as rows.
    /// Each clone is switched on one by one in ShowInvestmentInfo.
    /// </summary>
    protected virtual void Awake() {
        CloseStore();
        investmentDisplayTemplate.gameObject.SetActive(false);
    }

    public virtual void OpenStore(System.Collections.Generic.List<InvestData> items) {
        SetActiveBankStore(true);
        SetActiveButtons(true);
        ShowInvestmentInfo(items);
        hud.SetActive(false);
    }

    protected virtual void ShowInvestmentInfo(System.Collections.Generic.List<InvestData> items) {
        // Old rows are cleared before rebuilding, so reopening the store never stacks duplicates.
        // Unity destroys them at the end of the frame.
        foreach (Transform child in investmentParent.transform)
        {
            Destroy(child.gameObject);   
        }
        
        foreach (var item in items)
        {
            InvestmentDisplayTemplate investmentDisplay =  Instantiate(investmentDisplayTemplate, investmentParent);
            investmentDisplay.DisplayInvestmentData(item);
            investmentDisplay.gameObject.SetActive(true);
            investmentDisplay.SetActiveButton();
        }
    }

    public virtual void CloseStore() {
        SetActiveBankStore(false);
        SetActiveButtons(false);
        hud.SetActive(true);
    }

    protected virtual void SetActiveBankStore(bool isActive) {
        if (bankStoreFrame != null)
        {
            // With alpha 0 and raycasts off, the frame is invisible and lets clicks pass through
            // to whatever is beneath it.
            bankStoreFrame.alpha = isActive ? 1f : 0f;
            bankStoreFrame.blocksRaycasts = isActive;
        }
    }

    protected virtual void SetActiveButtons(bool isActive) {
        // Null slots in the array are skipped, but the array itself must be assigned.
        foreach (var button in storeButtons)
        {
            if (button != null)
            {
                button.SetActive(isActive);
            }
        }
    }
}
