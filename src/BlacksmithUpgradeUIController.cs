using System;
using System.Collections;
using System.Collections.Generic;
using MoreMountains.InventoryEngine;
using UnityEngine;

/// <summary>
/// Blacksmith weapon upgrade store flow:
/// Step01 the weapon row (pick a weapon) and its upgrade tree, Step02 the
/// checkout (current vs upgraded item with stats and the coin cost), Step03 a
/// short confirmation before going back to Step01.
/// This controller owns only the flow and the button wiring; every event
/// carries the player's choice up to the listener that handles receipts and
/// inventory.
/// </summary>
[RequireComponent(typeof(BlacksmithUpgradeUIView))]
public class BlacksmithUpgradeUIController : MonoBehaviour
{
    /// <summary>The flow steps of the store.</summary>
    private enum FlowState
    {
        Closed,
        WeaponSelection,
        TreeShown,
        UpgradeSelected,
        Checkout,
        Confirmation
    }

    [Header("Settings")]
    [Tooltip("Seconds Step03 stays on screen before returning to the weapon selection.")]
    [SerializeField, Min(0.5f)] private float confirmationSeconds = 2.5f;

    private BlacksmithUpgradeUIView _view;
    private FlowState _state = FlowState.Closed;
    private BlacksmithWeaponFamily _selectedFamily;
    private int _selectedTierIndex = -1;
    private bool _buttonsWired;
    private Coroutine _confirmationRoutine;

    /// <summary>True while the checkout screen is awaiting confirmation.</summary>
    public bool IsCheckout => _state == FlowState.Checkout;

    /// <summary>Raised when a weapon column is clicked. Carries the family.</summary>
    public event Action<BlacksmithWeaponFamily> WeaponSelected;

    /// <summary>Raised when a tree node is clicked. Carries family and tier index.</summary>
    public event Action<BlacksmithWeaponFamily, int> UpgradeNodeSelected;

    /// <summary>Raised when the player asks to check out the upgrade.</summary>
    public event Action ForgeRequested;

    /// <summary>Raised when the player confirms the purchase on the checkout screen.</summary>
    public event Action PurchaseConfirmed;

    /// <summary>Raised every time the flow returns to the weapon selection.</summary>
    public event Action RefreshRequested;

    /// <summary>Raised when the whole flow closes.</summary>
    public event Action StoreClosed;

    /// <summary>
    /// Raised by every accepted player press on a store button.
    /// </summary>
    public event Action ButtonPressed;

    /// <summary>The view this controller drives.</summary>
    public BlacksmithUpgradeUIView View => _view;

    /// <summary>Family of the weapon whose tree is currently shown.</summary>
    public BlacksmithWeaponFamily SelectedFamily => _selectedFamily;

    /// <summary>Index of the upgrade node the player selected, -1 while none.</summary>
    public int SelectedTierIndex => _selectedTierIndex;

    private void Awake()
    {
        // Cached here, and fetched again in EnsureInitialized for when OpenStore is called before
        // Awake has run.
        _view = GetComponent<BlacksmithUpgradeUIView>();
    }

    /// <summary>
    /// Opens the store flow and shows the weapon row (Step01), with its wave
    /// animation.
    /// </summary>
    public void OpenStore()
    {
        EnsureInitialized();
        _view.SetCanvasActive(true);

        // Resets to Step01 before the wave starts, so the animation plays on the visible weapon
        // row.
        EnterWeaponSelection();
        _view.PlayWeaponRowWave();
    }

    // Disabling the object mid-flow skips the normal close path, so it is
    // mirrored here to keep the StoreClosed contract.
    private void OnDisable()
    {
        if (_state != FlowState.Closed)
        {
            CloseStore();
        }
    }

    /// <summary>
    /// Closes the store from any step and raises StoreClosed.
    /// </summary>
    public void CloseStore()
    {
        // Stops a pending auto-dismiss so it cannot run against a closed store.
        if (_confirmationRoutine != null)
        {
            StopCoroutine(_confirmationRoutine);
            _confirmationRoutine = null;
        }

        _state = FlowState.Closed;
        _view.SetCanvasActive(false);
        StoreClosed?.Invoke();
    }

    /// <summary>
    /// Shows the upgrade tree of the chosen weapon and plays its wave animation.
    /// </summary>
    public void ShowTree(BlacksmithWeaponFamily family, IList<BlacksmithUpgradeUIView.TierNodeState> states, IList<string> tierNames)
    {
        _view.ShowTree(family, states, tierNames);
        _view.HideRequirementsPanels();
        _view.PlayTreeWave(family);
        // A freshly shown tree starts with no node selected. Node clicks are accepted only from
        // TreeShown onward.
        _selectedTierIndex = -1;
        _state = FlowState.TreeShown;
    }

    /// <summary>
    /// Shows the selected upgrade's decision panel with the visible material
    /// requirements. quotedCost is the coin cost for this tier; negative hides it.
    /// </summary>
    public void ShowRequirements(BlacksmithReceipts receipt, IList<ReceiptItem> visibleMaterials, int quotedCost = -1)
    {
        _view.ShowRequirements(receipt, visibleMaterials, quotedCost);
        // UpgradeSelected is the only state in which the forge buttons respond.
        _state = FlowState.UpgradeSelected;
    }

    /// <summary>
    /// Navigates to the checkout (Step02): current vs upgraded item, stats and
    /// the coin cost.
    /// </summary>
    public void ShowCheckout(Sprite currentSprite, string currentName, string currentStats, Sprite upgradedSprite, string upgradedName, string upgradedStats, int coinCost)
    {
        _view.ShowStep02(currentSprite, currentName, currentStats, upgradedSprite, upgradedName, upgradedStats, coinCost);
        _state = FlowState.Checkout;
    }

    /// <summary>
    /// Shows the short purchase confirmation (Step03), then returns to the
    /// weapon selection after confirmationSeconds.
    /// </summary>
    public void ShowConfirmation(Sprite upgradedSprite, string upgradedName)
    {
        _view.ShowStep03(upgradedSprite, upgradedName);
        _state = FlowState.Confirmation;

        // Restarting keeps a single timer running and gives a repeated confirmation the full
        // delay.
        if (_confirmationRoutine != null)
        {
            StopCoroutine(_confirmationRoutine);
        }
        _confirmationRoutine = StartCoroutine(DismissConfirmationAfterDelay());
    }

    /// <summary>Shows a material or stock shortage alert. Does not change the state.</summary>
    public void ShowMissingMaterialsAlert(string text)
    {
        _view.ShowMissingMaterialsAlert(text);
    }

    /// <summary>Shows a coin shortage alert. Does not change the state.</summary>
    public void ShowMissingMoneyAlert(string text)
    {
        _view.ShowMissingMoneyAlert(text);
    }

    private void EnsureInitialized()
    {
        // Covers OpenStore running on an object that has not yet run Awake.
        if (_view == null)
        {
            _view = GetComponent<BlacksmithUpgradeUIView>();
        }

        // Initialize runs on every open. Listener wiring below is guarded so it happens once.
        _view.Initialize();
        WireButtons();
    }

    private void WireButtons()
    {
        // Without this guard, each reopen would add another set of listeners and every click would
        // fire its handler several times.
        if (_buttonsWired)
        {
            return;
        }
        _buttonsWired = true;

        foreach (KeyValuePair<BlacksmithWeaponFamily, BlacksmithUpgradeUIView.WeaponEntry> entry in _view.WeaponEntries)
        {
            // A per-iteration local gives each lambda its own family value.
            BlacksmithWeaponFamily family = entry.Key;
            if (entry.Value.Button != null)
            {
                entry.Value.Button.onClick.AddListener(() => HandleWeaponClicked(family));
            }
        }

        foreach (KeyValuePair<BlacksmithWeaponFamily, List<BlacksmithUpgradeUIView.TierNode>> nodesPair in _view.TreeNodes)
        {
            BlacksmithWeaponFamily family = nodesPair.Key;
            List<BlacksmithUpgradeUIView.TierNode> nodes = nodesPair.Value;
            for (int i = 0; i < nodes.Count; i++)
            {
                // Copying the loop index gives each listener its own tier. Capturing i directly
                // would hand every node the final count.
                int tierIndex = i;
                if (nodes[i].Button != null)
                {
                    nodes[i].Button.onClick.AddListener(() => HandleTierNodeClicked(family, tierIndex));
                }
            }
        }

        if (_view.ItemsForgeButton != null)
        {
            _view.ItemsForgeButton.onClick.AddListener(HandleForgeClicked);
        }
        if (_view.CoinForgeButton != null)
        {
            _view.CoinForgeButton.onClick.AddListener(HandleForgeClicked);
        }

        if (_view.BuyButton != null)
        {
            _view.BuyButton.onClick.AddListener(HandleBuyClicked);
        }
        if (_view.CancelButton != null)
        {
            _view.CancelButton.onClick.AddListener(HandleCancelClicked);
        }
        if (_view.BackButton != null)
        {
            _view.BackButton.onClick.AddListener(HandleBackClicked);
        }

        if (_view.Step03BackButton != null)
        {
            _view.Step03BackButton.onClick.AddListener(HandleStep03BackClicked);
        }
    }

    /// <summary>
    /// Manual exit from the confirmation step: raises ButtonPressed, cancels the
    /// auto-dismissal coroutine and goes straight back to the weapon selection
    /// (Step01). The store stays open.
    /// </summary>
    private void HandleStep03BackClicked()
    {
        if (_state != FlowState.Confirmation)
        {
            return;
        }

        // ButtonPressed is raised only after the state check, so ignored presses raise nothing.
        ButtonPressed?.Invoke();
        if (_confirmationRoutine != null)
        {
            StopCoroutine(_confirmationRoutine);
            _confirmationRoutine = null;
        }
        EnterWeaponSelection();
    }

    /// <summary>
    /// Base state of the flow: Step01 shown, no tree, requirements, alerts,
    /// checkout or confirmation. Shared by OpenStore and the cancel/back/
    /// auto-dismiss returns.
    /// </summary>
    private void EnterWeaponSelection()
    {
        _selectedTierIndex = -1;

        _view.ShowStep01();
        _view.HideAllTrees();
        _view.HideRequirementsPanels();
        _view.HideAlerts();
        _view.HideStep02();
        _view.HideStep03();
        _state = FlowState.WeaponSelection;

        // Raised last, after every panel is hidden and the state is WeaponSelection, so listeners
        // see the settled base state.
        RefreshRequested?.Invoke();
    }

    private void HandleWeaponClicked(BlacksmithWeaponFamily family)
    {
        // The weapon row stays clickable while a tree or decision panel is open, so switching
        // weapons needs no back press. It is ignored during checkout and confirmation.
        if (_state != FlowState.WeaponSelection && _state != FlowState.TreeShown && _state != FlowState.UpgradeSelected)
        {
            return;
        }

        _selectedFamily = family;
        ButtonPressed?.Invoke();
        WeaponSelected?.Invoke(family);
    }

    private void HandleTierNodeClicked(BlacksmithWeaponFamily family, int tierIndex)
    {
        // Nodes respond only while a tree is shown, including re-picking another node after one is
        // already selected.
        if (_state != FlowState.TreeShown && _state != FlowState.UpgradeSelected)
        {
            return;
        }

        _selectedFamily = family;
        _selectedTierIndex = tierIndex;
        ButtonPressed?.Invoke();
        UpgradeNodeSelected?.Invoke(family, tierIndex);
    }

    private void HandleForgeClicked()
    {
        if (_state != FlowState.UpgradeSelected)
        {
            return;
        }

        ButtonPressed?.Invoke();
        ForgeRequested?.Invoke();
    }

    private void HandleBuyClicked()
    {
        if (_state != FlowState.Checkout)
        {
            return;
        }

        ButtonPressed?.Invoke();
        PurchaseConfirmed?.Invoke();
    }

    private void HandleCancelClicked()
    {
        if (_state != FlowState.Checkout)
        {
            return;
        }

        ButtonPressed?.Invoke();
        _view.HideStep02();
        // Only Step02 is hidden. The decision panel underneath stays shown, which matches
        // returning to UpgradeSelected.
        _state = FlowState.UpgradeSelected;
    }

    /// <summary>
    /// Back button per current step: the checkout goes back to the selected
    /// node's decision screen, the decision screen and the tree go back to the
    /// weapon row, the weapon row closes the store.
    /// </summary>
    private void HandleBackClicked()
    {
        // Back on a closed store raises nothing and changes nothing.
        if (_state != FlowState.Closed)
        {
            ButtonPressed?.Invoke();
        }

        switch (_state)
        {
            case FlowState.Checkout:
                // Checkout goes back one step to the decision panel instead of to the weapon row.
                HandleCancelClicked();
                break;
            case FlowState.TreeShown:
            case FlowState.UpgradeSelected:
                EnterWeaponSelection();
                break;
            case FlowState.WeaponSelection:
                CloseStore();
                break;
        }
    }

    private IEnumerator DismissConfirmationAfterDelay()
    {
        yield return new WaitForSeconds(confirmationSeconds);
        // Cleared first so the handle never refers to a finished routine.
        _confirmationRoutine = null;

        // Skips the return when the player already left Step03 through the back button or by
        // closing the store.
        if (_state == FlowState.Confirmation)
        {
            EnterWeaponSelection();
        }
    }
}
