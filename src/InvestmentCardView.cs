/*
 * UI card for one investment: Bind fills the name and icon from an InvestData, clears selection
 * and shows whether a bank loan holds the investment as collateral. Child objects and the Button
 * are found by name or component at runtime, and clicks report back through the callback passed to
 * Bind. Hover, event-system selection and the selected flag together decide whether the name label
 * is shown.
 */
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class InvestmentCardView : MonoBehaviour,
                               IPointerEnterHandler,
                               IPointerExitHandler,
                               IPointerClickHandler,
                               ISelectHandler,
                               IDeselectHandler
{
    private TextMeshProUGUI _nameText;
    private Image _iconImage;
    private GameObject _mortgagedIndicator;
    private TextMeshProUGUI _mortgageText;
    private GameObject _nameContainer;
    private Button _button;
    private BankLoanManager _bankLoanManager;

    private InvestData _item;
    private System.Action<InvestmentCardView> _onSelected;
    private bool _isSelected;
    private bool _isHovered;
    /// <summary>
    /// Guards against adding the Select listener twice, since RegisterCallbacks runs from both
    /// OnEnable and Bind.
    /// </summary>
    private bool _callbacksRegistered;

    public InvestData Item => _item;

    private void Awake()
    {
        AutoResolveReferences();
    }

    private void OnEnable()
    {
        RegisterCallbacks();
    }

    private void OnDisable()
    {
        UnregisterCallbacks();
    }

    public void Bind(InvestData item, System.Action<InvestmentCardView> onSelected)
    {
        // Resolving and registering here lets a card be bound before Awake or OnEnable have run;
        // both calls do nothing for references already found or a listener already added.
        AutoResolveReferences();
        RegisterCallbacks();

        _item = item;
        _onSelected = onSelected;
        // Hover is cleared on rebind so the label state does not carry over from the previous
        // item.
        _isHovered = false;

        if (_nameText != null)
        {
            _nameText.text = item != null ? item.ItemName : string.Empty;
        }

        if (_iconImage != null)
        {
            _iconImage.sprite = item != null ? item.ItemSprite : null;
            _iconImage.enabled = _iconImage.sprite != null;
            _iconImage.preserveAspect = true;
        }

        SetSelected(false);
        UpdateMortgageIndicator();
    }

    public void SetSelected(bool selected)
    {
        _isSelected = selected;

        // The highlight is an optional Outline on this same object; without one, only the label
        // visibility changes.
        var outline = GetComponent<Outline>();
        if (outline != null)
        {
            outline.enabled = selected;
        }

        UpdateLabelVisibility();
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        _isHovered = true;
        UpdateLabelVisibility();
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        _isHovered = false;
        UpdateLabelVisibility();
    }

    public void OnPointerClick(PointerEventData eventData)
    {
        // When a Button exists, its onClick listener already calls Select, so handling the click
        // here too would report the selection twice.
        if (_button == null)
        {
            Select();
        }
    }

    public void OnSelect(BaseEventData eventData)
    {
        // Gaining event-system selection is treated like hover, so navigating to the card also
        // reveals its name.
        _isHovered = true;
        UpdateLabelVisibility();
    }

    public void OnDeselect(BaseEventData eventData)
    {
        _isHovered = false;
        UpdateLabelVisibility();
    }

    private void RegisterCallbacks()
    {
        if (_button != null && !_callbacksRegistered)
        {
            _button.onClick.AddListener(Select);
            _callbacksRegistered = true;
        }
    }

    private void UnregisterCallbacks()
    {
        if (_button != null && _callbacksRegistered)
        {
            _button.onClick.RemoveListener(Select);
            _callbacksRegistered = false;
        }
    }

    private void Select()
    {
        _onSelected?.Invoke(this);
    }

    private void UpdateLabelVisibility()
    {
        // The name shows while hovered, or while selected only when the card is not under an
        // InvestmentDashboardLayout; inside that layout a selected card hides its name once hover
        // ends.
        bool shouldShowName =
            _isHovered ||
            (_isSelected && GetComponentInParent<InvestmentDashboardLayout>() == null);

        if (_nameContainer != null)
        {
            // The whole label group is toggled when a container exists; the text object itself is
            // toggled only as a fallback.
            _nameContainer.SetActive(shouldShowName);
        }
        else if (_nameText != null)
        {
            _nameText.gameObject.SetActive(shouldShowName);
        }
    }

    void AutoResolveReferences()
    {
        // Each lookup tries its names in order and keeps the first match, so earlier names take
        // priority; fields already set are kept.
        if (_nameText == null)
            _nameText = FindText("InvestmentNameText (TMP)", "InvestmentNameText", "NameText", "Text");

        if (_iconImage == null)
            _iconImage = FindImage("InvestmentIcon", "Icon");

        if (_nameContainer == null)
            _nameContainer = FindChild("InvestmentNameContainer", "InvestmentName_Container", "NameContainer");

        if (_mortgagedIndicator == null)
            _mortgagedIndicator = FindChild("Mortgaged_Indicator");

        if (_mortgageText == null)
            _mortgageText = FindText("MortgageText", "MortgageText (TMP)");

        // Includes inactive children, so a hidden button is still found and wired.
        if (_button == null)
            _button = GetComponentInChildren<Button>(true);

        if (_bankLoanManager == null)
            _bankLoanManager = FindFirstObjectByType<BankLoanManager>(FindObjectsInactive.Include);
    }

    /// <summary>
    /// Called only from Bind, so the indicator reflects loan state at bind time and changes only
    /// when the card is bound again.
    /// </summary>
    void UpdateMortgageIndicator()
    {
        if (_mortgagedIndicator == null)
            return;

        BankLoanSave loan = null;
        if (_bankLoanManager != null && _item != null && _item.npc != null)
        {
            // Loans are matched by collateral type Investment and the investment's npc name; an
            // item with no npc is shown as not mortgaged.
            loan = _bankLoanManager.FindActiveLoan(BankCollateralType.Investment, _item.npc.npcName);
        }

        bool isMortgaged = loan != null;
        // Any missed payment strike switches to the at-risk label and red tint; with zero strikes
        // the mortgaged label and white are used.
        bool isAtRisk = loan != null && loan.missedPaymentStrikes > 0;
        _mortgagedIndicator.SetActive(isMortgaged);

        if (_mortgageText != null)
        {
            _mortgageText.text = isAtRisk ? "RIESGO DE LIQUIDACION" : "HIPOTECADO";
        }

        var images = _mortgagedIndicator.GetComponentsInChildren<Image>(true);
        foreach (var image in images)
        {
            image.color = isAtRisk ? new Color(1f, 0.18f, 0.12f, 1f) : Color.white;
        }
    }

    private TextMeshProUGUI FindText(params string[] names)
    {
        var child = FindChildTransform(transform, names);
        return child != null ? child.GetComponent<TextMeshProUGUI>() : null;
    }

    private Image FindImage(params string[] names)
    {
        var child = FindChildTransform(transform, names);
        return child != null ? child.GetComponent<Image>() : null;
    }

    private GameObject FindChild(params string[] names)
    {
        var child = FindChildTransform(transform, names);
        return child != null ? child.gameObject : null;
    }

    private Transform FindChildTransform(Transform root, params string[] names)
    {
        if (root == null || names == null)
        {
            return null;
        }

        for (int i = 0; i < names.Length; i++)
        {
            // Each name is searched over the whole subtree before the next is tried, so a deep
            // match for an earlier name beats a shallow match for a later one.
            var found = FindChildRecursive(root, names[i]);
            if (found != null)
            {
                return found;
            }
        }

        return null;
    }

    private Transform FindChildRecursive(Transform root, string childName)
    {
        if (root == null || string.IsNullOrEmpty(childName))
        {
            return null;
        }

        // The root itself is checked first, so the card's own object can match; children are then
        // searched depth-first in child order.
        if (root.name == childName)
        {
            return root;
        }

        for (int i = 0; i < root.childCount; i++)
        {
            var found = FindChildRecursive(root.GetChild(i), childName);
            if (found != null)
            {
                return found;
            }
        }

        return null;
    }
}
