/*
 * UI card for one property that shows its name, level, yield, icon and mortgage state, and reports
 * clicks to a callback. Bind stores the farm, settings, id and callback, then fills the texts and
 * refreshes selection, input, the mortgage indicator and label visibility. The owner calls
 * SetSelected to mark the chosen card. References left unset in the inspector are filled by
 * searching children for a list of candidate names. Clicks from the pointer, a Button or a
 * BaseElementInteractable all go through Select to the callback. Hover and navigation selection
 * only show the name label.
 */
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class RealEstatePropertyCardView : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler, ISelectHandler, IDeselectHandler
{
    [Header("Display")]
    [SerializeField] private TextMeshProUGUI propertyNameText;
    [SerializeField] private TextMeshProUGUI propertyLevelText;
    [SerializeField] private TextMeshProUGUI propertyYieldText;
    [SerializeField] private Image propertyIconImage;
    [SerializeField] private RawImage propertyIconRawImage;
    [SerializeField] private GameObject propertyNameContainer;
    [SerializeField] private GameObject selectedState;
    [SerializeField] private GameObject mortgagedIndicator;
    [SerializeField] private TextMeshProUGUI mortgageText;

    [Header("Input")]
    [SerializeField] private Button button;
    [SerializeField] private BaseElementInteractable interactableButton;

    /// <summary>
    /// Found once in the scene and used to look up an active loan against this card's property id.
    /// </summary>
    private BankLoanManager _bankLoanManager;
    private FarmUpgradeManager _farm;
    private FarmSettingsSO _settings;
    private string _propertyId;
    /// <summary>
    /// The owner's selection callback; while it is null, clicks do nothing.
    /// </summary>
    private System.Action<RealEstatePropertyCardView> _onSelected;
    private bool _isSelected;
    private bool _isHovered;

    public FarmUpgradeManager Farm => _farm;
    public FarmSettingsSO Settings => _settings;
    public string PropertyId => _propertyId;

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

    public void Bind(FarmUpgradeManager farm, Sprite icon, string levelText, string yieldText, System.Action<RealEstatePropertyCardView> onSelected)
    {
        // Takes settings and id from the farm. A null farm gives null settings and an empty id, so
        // the name then comes from nowhere and is empty.
        Bind(farm, farm != null ? farm.Settings : null, farm != null ? farm.PropertyId : string.Empty, icon, levelText, yieldText, onSelected);
    }

    public void Bind(FarmUpgradeManager farm, FarmSettingsSO settings, string propertyId, Sprite icon, string levelText, string yieldText, System.Action<RealEstatePropertyCardView> onSelected)
    {
        // Resolving here covers a Bind that runs before Awake, as happens on a card that has not
        // been active yet.
        AutoResolveReferences();

        _farm = farm;
        _settings = settings;
        _propertyId = propertyId;
        _onSelected = onSelected;
        // Hover is cleared because a reused card may still carry hover state from its previous
        // binding.
        _isHovered = false;

        if (propertyNameText != null)
        {
            propertyNameText.text = GetPropertyName();
        }

        if (propertyLevelText != null)
        {
            propertyLevelText.text = levelText;
        }

        if (propertyYieldText != null)
        {
            propertyYieldText.text = yieldText;
        }

        SetIcon(icon);
        // Every Bind starts the card unselected; the owner marks the chosen one afterwards.
        SetSelected(false);
        SetInputActive(true);
        UpdateMortgageIndicator();
        UpdateLabelVisibility();
    }

    public void SetSelected(bool selected)
    {
        _isSelected = selected;

        if (selectedState != null)
        {
            selectedState.SetActive(selected);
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
        Select();
    }

    /// <summary>
    /// Navigation selection is treated like hover: it shows the label without invoking the
    /// callback. Only clicks select.
    /// </summary>
    public void OnSelect(BaseEventData eventData)
    {
        _isHovered = true;
        UpdateLabelVisibility();
    }

    public void OnDeselect(BaseEventData eventData)
    {
        _isHovered = false;
        UpdateLabelVisibility();
    }

    private void SetIcon(Sprite icon)
    {
        if (propertyIconImage != null)
        {
            propertyIconImage.sprite = icon;
            // A null icon disables the Image rather than showing an empty sprite.
            propertyIconImage.enabled = icon != null;
            propertyIconImage.preserveAspect = true;
        }

        if (propertyIconRawImage != null)
        {
            propertyIconRawImage.texture = icon != null ? icon.texture : null;
            propertyIconRawImage.enabled = icon != null;
        }
    }

    private void SetInputActive(bool active)
    {
        if (button != null)
        {
            button.interactable = active;
        }

        if (interactableButton != null)
        {
            interactableButton.SetActive(active);
        }
    }

    private void UpdateLabelVisibility()
    {
        // The label is visible while the card is selected or hovered. The container is toggled if
        // present, otherwise the text object itself.
        bool shouldShow = _isSelected || _isHovered;

        if (propertyNameContainer != null)
        {
            propertyNameContainer.SetActive(shouldShow);
        }
        else if (propertyNameText != null)
        {
            propertyNameText.gameObject.SetActive(shouldShow);
        }
    }

    /// <summary>
    /// Registered in OnEnable and removed in OnDisable, so listeners never stack across enable
    /// cycles.
    /// </summary>
    private void RegisterCallbacks()
    {
        if (button != null)
        {
            button.onClick.AddListener(HandleButtonClicked);
        }

        if (interactableButton != null)
        {
            interactableButton.OnButtonClicked += HandleInteractableClicked;
        }
    }

    private void UnregisterCallbacks()
    {
        if (button != null)
        {
            button.onClick.RemoveListener(HandleButtonClicked);
        }

        if (interactableButton != null)
        {
            interactableButton.OnButtonClicked -= HandleInteractableClicked;
        }
    }

    private void HandleButtonClicked()
    {
        Select();
    }

    private void HandleInteractableClicked(BaseElementInteractable sender)
    {
        Select();
    }

    private void Select()
    {
        _onSelected?.Invoke(this);
    }

    private string GetPropertyName()
    {
        // The farm's name takes precedence over settings.farmName; with neither, the name is
        // empty.
        if (_farm != null)
        {
            return _farm.PropertyName;
        }

        return _settings != null ? _settings.farmName : string.Empty;
    }

    private void AutoResolveReferences()
    {
        if (propertyNameText == null)
        {
            // Names are tried in order and the first match wins. If the matched object has no
            // TextMeshProUGUI, the result is null rather than a try with the next name. Generic
            // names such as "Text" come last.
            propertyNameText = FindText("PropertyNameText", "PropertyNameText (TMP)", "FarmNameText", "FarmNameText (TMP)", "NameText", "Title", "Text");
        }

        if (propertyNameContainer == null)
        {
            propertyNameContainer = FindChild("PropertyNameContainer", "FarmNameContainer", "NameContainer", "PropertyLabel", "FarmLabel");
        }

        if (propertyLevelText == null)
        {
            propertyLevelText = FindText("PropertyLevelText", "FarmLevelText", "LevelText");
        }

        if (propertyYieldText == null)
        {
            propertyYieldText = FindText("PropertyYieldText", "YieldValue", "YieldText");
        }

        if (propertyIconImage == null)
        {
            // If no name matches, FindImage falls back to the first Image anywhere under this
            // card, which can be this object's own Image.
            propertyIconImage = FindImage("PropertyIcon", "FarmIcon", "Icon", "Image");
        }

        if (propertyIconRawImage == null)
        {
            propertyIconRawImage = FindRawImage("PropertyIcon", "FarmIcon", "Icon", "Image");
        }

        if (selectedState == null)
        {
            selectedState = FindChild("SelectedState", "Selected", "Active", "Highlight", "Selection");
        }

        if (mortgagedIndicator == null)
        {
            mortgagedIndicator = FindChild("Mortgaged_Indicator");
        }

        if (mortgageText == null)
        {
            mortgageText = FindText("MortgageText", "MortgageText (TMP)");
        }

        if (button == null)
        {
            // GetComponentInChildren looks on this object first, then its children.
            button = GetComponentInChildren<Button>(true);
        }

        if (interactableButton == null)
        {
            interactableButton = GetComponentInChildren<BaseElementInteractable>(true);
        }

        if (_bankLoanManager == null)
        {
            // Passing true includes inactive objects in the search.
            _bankLoanManager = FindObjectOfType<BankLoanManager>(true);
        }
    }

    private void UpdateMortgageIndicator()
    {
        if (mortgagedIndicator == null)
        {
            return;
        }

        // With no manager or no active loan, the card counts as not mortgaged, and the indicator
        // is hidden.
        var loan = _bankLoanManager != null
            ? _bankLoanManager.FindActiveLoan(BankCollateralType.Property, _propertyId)
            : null;

        bool isMortgaged = loan != null;
        bool isMarginCalled = loan != null && loan.status == BankLoanStatus.MarginCalled;
        mortgagedIndicator.SetActive(isMortgaged);

        if (mortgageText != null)
        {
            // The margin-called label replaces the plain mortgaged label.
            mortgageText.text = isMarginCalled ? "RIESGO DE LIQUIDACION" : "HIPOTECADO";
        }

        var images = mortgagedIndicator.GetComponentsInChildren<Image>(true);
        foreach (var image in images)
        {
            // Every image under the indicator is tinted red on a margin call and reset to white
            // otherwise, so an earlier tint never lingers.
            image.color = isMarginCalled ? new Color(1f, 0.18f, 0.12f, 1f) : Color.white;
        }
    }

    private TextMeshProUGUI FindText(params string[] names)
    {
        var found = FindChildTransform(transform, names);
        return found != null ? found.GetComponent<TextMeshProUGUI>() : null;
    }

    private Image FindImage(params string[] names)
    {
        var found = FindChildTransform(transform, names);
        return found != null ? found.GetComponent<Image>() : GetComponentInChildren<Image>(true);
    }

    private RawImage FindRawImage(params string[] names)
    {
        var found = FindChildTransform(transform, names);
        return found != null ? found.GetComponent<RawImage>() : GetComponentInChildren<RawImage>(true);
    }

    private GameObject FindChild(params string[] names)
    {
        var found = FindChildTransform(transform, names);
        return found != null ? found.gameObject : null;
    }

    private Transform FindChildTransform(Transform root, params string[] names)
    {
        if (root == null || names == null)
        {
            return null;
        }

        // Each name is searched through the whole subtree before the next name is tried. For
        // example, with names ("Icon", "Image"), a child "Image" and a grandchild "Icon", the
        // result is the "Icon" transform.
        for (int i = 0; i < names.Length; i++)
        {
            Transform found = FindChildRecursive(root, names[i]);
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

        // Depth-first pre-order search that includes root itself. Among siblings, the first match
        // in child order is returned.
        if (root.name == childName)
        {
            return root;
        }

        for (int i = 0; i < root.childCount; i++)
        {
            Transform found = FindChildRecursive(root.GetChild(i), childName);
            if (found != null)
            {
                return found;
            }
        }

        return null;
    }
}
