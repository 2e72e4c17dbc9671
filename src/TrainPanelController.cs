/*
 * Runs a three-step train ticket panel: pick a destination card, confirm it, then see a success or
 * failure screen. Initialize runs once and finds child objects by name, wires the buttons, binds
 * each destination card's pointer events by destination id, and loads slogan and failure lines
 * from text files. Which cards show, and their prices, come from a WorldTravelController that is
 * queried with optional station route overrides. _selectedCard and _isTransitioning are shared
 * state that gate almost every handler. Confirming first checks CanTravel, then shows success,
 * fades out and waits on the controller's purchase routine, restoring the panel with a failure
 * message if travel does not start.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using MoreMountains.Feedbacks;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class TrainPanelController : MonoBehaviour
{
    [Header("Behavior")]
    [SerializeField] private bool openOnEnable = true;
    /// <summary>
    /// Real-time seconds the success screen stays up before fading; zero or less skips the wait
    /// entirely.
    /// </summary>
    [SerializeField] private float successMessageSeconds = 0.65f;
    /// <summary>
    /// Shared by the close fade and the post-purchase fade; zero or less makes FadeCanvas set the
    /// final alpha at once.
    /// </summary>
    [SerializeField] private float fadeOutSeconds = 0.35f;
    /// <summary>
    /// Multiplies the card's original scale on hover and is clamped to at least 1, so 1.04 on
    /// (1,1,1) gives (1.04,1.04,1.04) and 0.9 gives no change.
    /// </summary>
    [SerializeField] private float cardHoverScale = 1.04f;
    /// <summary>
    /// Zero or less makes hover scaling snap instead of tweening.
    /// </summary>
    [SerializeField] private float cardHoverSeconds = 0.12f;

    [Header("Sound Effects")]
    [SerializeField] private AudioSource soundEffectsAudioSource;
    [SerializeField] private AudioClip trainOpenSfx;
    [SerializeField] private AudioClip buttonClickSfx;
    [SerializeField] private AudioClip trainCloseSfx;
    [SerializeField] private AudioClip purchaseSuccessSfx;
    [SerializeField] private AudioClip notEnoughMoneySfx;

    [Header("Text Sources")]
    [SerializeField] private string sloganTextRelativePath = "docs/trainslogans.txt";
    [SerializeField] private string failTextRelativePath = "docs/trainFailTexts.txt";

    [Header("Optional Overrides")]
    [SerializeField] private WorldTravelController worldTravelController;

    /// <summary>
    /// One binding per destination id, filled by RegisterCard and never removed; refresh, visual
    /// state and scale resets all iterate it.
    /// </summary>
    private readonly Dictionary<string, DestinationCardBinding> _cardsByDestination =
        new Dictionary<string, DestinationCardBinding>();
    private readonly List<string> _slogans = new List<string>();
    /// <summary>
    /// Failure lines are shown in file order and wrap, tracked by _failTextIndex.
    /// </summary>
    private readonly List<string> _failTexts = new List<string>();

    private CanvasGroup _canvasGroup;
    private GameObject _step1Root;
    private GameObject _step2Root;
    private GameObject _step3Root;
    private GameObject _successElements;
    private GameObject _failElements;
    private Transform _step1CardSearchRoot;
    private Transform _confirmationCardContainer;
    /// <summary>
    /// Set only when the step 2 template is a RectTransform, and ApplyConfirmationCardLayout does
    /// nothing without it.
    /// </summary>
    private bool _hasConfirmationCardLayout;
    private Vector2 _confirmationCardAnchorMin;
    private Vector2 _confirmationCardAnchorMax;
    private Vector2 _confirmationCardAnchoredPosition;
    private Vector2 _confirmationCardSizeDelta;
    private Vector2 _confirmationCardPivot;
    private Vector3 _confirmationCardLocalScale;
    private Quaternion _confirmationCardLocalRotation;
    /// <summary>
    /// Stays -1 when no template card exists, so the clone keeps the position Instantiate gives it.
    /// </summary>
    private int _confirmationCardSiblingIndex = -1;
    private TMP_Text _step1EmpireNameText;
    private TMP_Text _step2EmpireNameText;
    private TMP_Text _sloganText;
    private TMP_Text _failText;
    private Button _step1BuyButton;
    private Button _step1BackButton;
    private Button _step1CloseButton;
    private Button _step2ConfirmButton;
    private Button _step2CancelButton;
    private Button _step2CloseButton;
    private Button _step3CloseButton;
    /// <summary>
    /// Null means nothing is chosen: hover previews work, the Buy button stays disabled and every
    /// card is full strength.
    /// </summary>
    private DestinationCardBinding _selectedCard;
    /// <summary>
    /// The step 2 clone of the selected card; ClearConfirmationCard destroys it before a new one is
    /// built or step 1 is shown.
    /// </summary>
    private GameObject _confirmationCardInstance;
    private int _failTextIndex;
    /// <summary>
    /// Remembers the previous slogan so two opens in a row never repeat it when more than one
    /// slogan exists.
    /// </summary>
    private int _lastSloganIndex = -1;
    private int _lastOpenSfxFrame = -1;
    private bool _isInitialized;
    /// <summary>
    /// True while a close fade or the purchase sequence runs; selection, buy, confirm, back and
    /// Close all ignore input while it is set.
    /// </summary>
    private bool _isTransitioning;
    private bool _debugLogging;
    /// <summary>
    /// Passed through to the travel controller for availability, CanTravel and purchase; null means
    /// none.
    /// </summary>
    private IReadOnlyList<WorldTravelRouteOverride> _stationRouteOverrides;

    private void Awake()
    {
        // Doing the lookups in Awake means OnEnable, which runs after it, can open the panel with
        // everything already wired.
        Initialize();
    }

    private void OnEnable()
    {
        if (!openOnEnable)
            return;

        Open();
    }

    private void OnDisable()
    {
        // Ends fades, the purchase sequence and the pending one-frame selectable routines, since
        // they all run on this object.
        StopAllCoroutines();
        // Releases the hold taken by Acquire in Open, so closing through deactivation always
        // releases it.
        ModalGameplayUI.Release(this);
    }

    public void Open()
    {
        // Initializing before the active check lets Open wire up a panel that is still inactive,
        // even though nothing is shown then.
        Initialize();
        if (!isActiveAndEnabled)
            return;

        // Paired with Release in OnDisable.
        ModalGameplayUI.Acquire(this, true);
        // A new open clears the transition flag and forces alpha back to 1, since a finished
        // success fade leaves the panel transparent and non-interactive.
        _isTransitioning = false;
        if (_canvasGroup != null)
        {
            _canvasGroup.alpha = 1f;
            _canvasGroup.interactable = true;
            _canvasGroup.blocksRaycasts = true;
        }

        RotateSlogan();
        ShowStep1();
        // If Open runs twice in one frame, for example through OnEnable and then a direct call,
        // the open sound still plays once.
        PlayOpenSoundOncePerFrame();
    }

    public void Open(IReadOnlyList<WorldTravelRouteOverride> stationRouteOverrides)
    {
        // The overrides are stored before Open so the refresh inside ShowStep1 already uses them.
        SetStationRouteOverrides(stationRouteOverrides);
        Open();
    }

    public void SetStationRouteOverrides(IReadOnlyList<WorldTravelRouteOverride> stationRouteOverrides)
    {
        _stationRouteOverrides = stationRouteOverrides;
        // Refreshes immediately only on a live, initialized panel; otherwise the next ShowStep1
        // applies the overrides.
        if (_isInitialized && gameObject.activeInHierarchy)
            RefreshDestinationCards();
    }

    public void SetDebugLogging(bool enabled)
    {
        _debugLogging = false;
    }

    public void ClearStationRouteOverrides()
    {
        // No refresh happens here; the cards keep their current availability until the next Open
        // or refresh.
        _stationRouteOverrides = null;
    }

    public void Close()
    {
        // Ignoring Close while transitioning stops double clicks from starting two fades and keeps
        // the panel open during the purchase sequence.
        if (_isTransitioning)
            return;

        StartCoroutine(CloseRoutine());
    }

    private void Initialize()
    {
        if (_isInitialized)
            return;

        // Fading and input blocking rely on this CanvasGroup, so one is added when the object has
        // none.
        _canvasGroup = GetComponent<CanvasGroup>();
        if (_canvasGroup == null)
            _canvasGroup = gameObject.AddComponent<CanvasGroup>();

        if (soundEffectsAudioSource == null)
            soundEffectsAudioSource = GetComponent<AudioSource>();

        // These searches match exact names anywhere under the panel; a missing object leaves its
        // field null and its feature quietly off.
        _step1Root = FindChild(transform, "Step1-ChooseDestination")?.gameObject;
        _step2Root = FindChild(transform, "Step2-ConfirmationDecision")?.gameObject;
        _step3Root = FindChild(transform, "Step3-Success")?.gameObject;
        _successElements = FindChild(transform, "SucessElements")?.gameObject;
        _failElements = FindChild(transform, "FailElements")?.gameObject;

        _step1CardSearchRoot = FindChild(_step1Root != null ? _step1Root.transform : null, "DestinationCardContainer");
        if (_step1CardSearchRoot == null)
            Debug.LogWarning("[TrainPanelController] Missing Step 1 DestinationCardContainer.", this);

        // The step 2 container is resolved in order: a child named DestinationCardContainer, then
        // the parent of the first card-named object, then ConfirmationPanelContainer.
        _confirmationCardContainer = FindChild(_step2Root != null ? _step2Root.transform : null, "DestinationCardContainer");
        Transform confirmationSourceCard = FindFirstDestinationCard(_step2Root != null ? _step2Root.transform : null);
        if (_confirmationCardContainer == null && confirmationSourceCard != null)
            _confirmationCardContainer = confirmationSourceCard.parent;
        // The first card found under step 2 serves as the layout template, so each clone lands
        // where that card sat in the scene.
        if (confirmationSourceCard != null)
            CaptureConfirmationCardLayout(confirmationSourceCard);
        if (_confirmationCardContainer == null)
            _confirmationCardContainer = FindChild(_step2Root != null ? _step2Root.transform : null, "ConfirmationPanelContainer");
        if (_confirmationCardContainer == null)
            Debug.LogWarning("[TrainPanelController] Missing Step 2 confirmation card container.", this);

        // Both steps use the same child name, so each search starts from its step root; searching
        // the whole panel would return the first match for both.
        _step1EmpireNameText = FindTMPText(_step1Root != null ? _step1Root.transform : transform, "EmpireName_Text");
        _step2EmpireNameText = FindTMPText(_step2Root != null ? _step2Root.transform : transform, "EmpireName_Text");
        _sloganText = FindTMPText(transform, "Slogan_Text");
        _failText = FindTMPText(transform, "FailText_Text");

        _step1BuyButton = FindButton(transform, "Step1_BuyButton");
        _step1BackButton = FindButton(transform, "Step1_BackButton");
        _step1CloseButton = FindButton(transform, "Step1_CloseButton");
        _step2ConfirmButton = FindButton(transform, "Step2_Confirm_Button");
        _step2CancelButton = FindButton(transform, "Step2_Cancel_Button");
        _step2CloseButton = FindButton(transform, "Step2_CloseButton");
        _step3CloseButton = FindButton(transform, "Step3_CloseButton");

        // Listeners are added only here, and the _isInitialized guard keeps them from being added
        // twice.
        AddButtonListener(_step1BuyButton, HandleBuyButtonClicked);
        AddButtonListener(_step1BackButton, HandleStep1BackButtonClicked);
        AddButtonListener(_step1CloseButton, Close);
        AddButtonListener(_step2ConfirmButton, ConfirmPurchase);
        AddButtonListener(_step2CancelButton, HandleCancelButtonClicked);
        AddButtonListener(_step2CloseButton, Close);
        AddButtonListener(_step3CloseButton, Close);

        EnsureDestinationCardsRegistered();
        // Text files are read once at initialization, so later edits to them need a fresh run.
        LoadTextList(_slogans, sloganTextRelativePath);
        LoadTextList(_failTexts, failTextRelativePath);

        _isInitialized = true;
    }

    private void RegisterCard(string destinationId, string cardName)
    {
        // Duplicate ids are skipped, so repeat calls from RefreshDestinationCards add nothing; a
        // card that was not found is searched for, and warned about, again on each refresh.
        if (_cardsByDestination.ContainsKey(destinationId))
            return;

        Transform searchRoot = _step1CardSearchRoot != null ? _step1CardSearchRoot : transform;
        // Exact name first, then a loose match that ignores case, underscores, hyphens, spaces and
        // "(Clone)".
        Transform cardTransform = FindChild(searchRoot, cardName) ?? FindChildLoose(searchRoot, cardName);
        if (cardTransform == null)
        {
            Debug.LogWarning($"[TrainPanelController] Missing destination card '{cardName}'.", this);
            return;
        }

        // The scale is recorded here, before any tween runs, because hover growth and every reset
        // are computed from it.
        var binding = new DestinationCardBinding(destinationId, cardTransform.gameObject)
        {
            OriginalScale = cardTransform.localScale
        };

        _cardsByDestination[destinationId] = binding;
        LogDebug($"Registered destination card '{destinationId}' -> '{GetTransformPath(cardTransform)}'.");
        // An existing EventTrigger is reused and its entries are kept; the three entries below are
        // appended to them.
        EventTrigger eventTrigger = cardTransform.GetComponent<EventTrigger>();
        if (eventTrigger == null)
            eventTrigger = cardTransform.gameObject.AddComponent<EventTrigger>();

        // Each lambda captures only the id, so the handlers look up the current binding and its
        // state each time they fire.
        AddPointerEvent(eventTrigger, EventTriggerType.PointerEnter, () => PreviewDestination(destinationId));
        AddPointerEvent(eventTrigger, EventTriggerType.PointerExit, () => StopPreviewDestination(destinationId));
        AddPointerEvent(eventTrigger, EventTriggerType.PointerClick, () => SelectDestination(destinationId));
    }

    private void EnsureDestinationCardsRegistered()
    {
        // Only these three ids get cards; any other destination the controller returns is ignored
        // by the panel.
        RegisterCard("sun_empire", "SunEmpire_DestinationCard");
        RegisterCard("water_empire", "WaterEmpire_DestinationCard");
        RegisterCard("earth_empire", "EarthEmpire_DestinationCard");
    }

    private void ShowStep1()
    {
        // Returning to step 1 always drops the selection and clears the transition flag.
        _selectedCard = null;
        _isTransitioning = false;

        ClearConfirmationCard();

        SetActive(_step1Root, true);
        SetActive(_step2Root, false);
        SetActive(_step3Root, false);
        SetBuyButtonReady(false);
        SetActive(_step1BackButton != null ? _step1BackButton.gameObject : null, false);
        // Cards are refreshed before the visual state is applied, so hidden cards and a dropped
        // selection are already settled.
        RefreshDestinationCards();
        UpdateStep1EmpireName(null);
        UpdateSelectionVisualState();
    }

    private void RefreshDestinationCards()
    {
        EnsureDestinationCardsRegistered();

        var availableIds = new HashSet<string>();
        // If no controller is available or it returns null, availableIds stays empty and every
        // card is hidden below.
        List<WorldTravelDestination> availableDestinations = GetTravelController()?.GetAvailableDestinationsForMode(WorldTravelMode.Train, _stationRouteOverrides);
        if (availableDestinations != null)
        {
            for (int i = 0; i < availableDestinations.Count; i++)
            {
                WorldTravelDestination destination = availableDestinations[i];
                if (destination == null || string.IsNullOrWhiteSpace(destination.destinationId))
                    continue;

                availableIds.Add(destination.destinationId);
                if (_cardsByDestination.TryGetValue(destination.destinationId, out DestinationCardBinding card))
                {
                    // The latest destination data is stored on the binding, so the names shown in
                    // step 1 and step 2 reflect this refresh.
                    card.Destination = destination;
                    UpdateCardPrice(card, destination);
                }
            }
        }

        foreach (KeyValuePair<string, DestinationCardBinding> pair in _cardsByDestination)
        {
            bool isAvailable = availableIds.Contains(pair.Key);
            // For example, if the controller returns only sun_empire and earth_empire, the water
            // card is deactivated and the other two are shown.
            SetActive(pair.Value.CardObject, isAvailable);

            // A selected card that becomes unavailable is deselected, and the block below then
            // disables Buy and hides Back.
            if (!isAvailable && pair.Value == _selectedCard)
                _selectedCard = null;

            LogDebug($"Card '{pair.Key}' active={isAvailable} object='{(pair.Value.CardObject != null ? pair.Value.CardObject.name : "null")}'.");
        }

        if (_selectedCard == null)
        {
            SetBuyButtonReady(false);
            SetActive(_step1BackButton != null ? _step1BackButton.gameObject : null, false);
        }

        UpdateSelectionVisualState();
        LogDebug($"Refresh complete. Available destinations=[{BuildDestinationSummary(availableDestinations)}], registered cards=[{BuildRegisteredCardSummary()}].");
    }

    private void SelectDestination(string destinationId)
    {
        // Clicks during a transition or on hidden cards do nothing; while one card is selected,
        // the others block raycasts, so only that card can be clicked again.
        if (_isTransitioning ||
            !_cardsByDestination.TryGetValue(destinationId, out DestinationCardBinding card) ||
            card.CardObject == null ||
            !card.CardObject.activeInHierarchy)
        {
            return;
        }

        _selectedCard = card;
        PlayButtonClickSound();
        // With a selection, hover growth no longer applies, so every card, including the one just
        // hovered, returns to its original scale.
        ResetAllCardScales();
        UpdateStep1EmpireName(card.Destination);
        SetBuyButtonReady(true);
        SetActive(_step1BackButton != null ? _step1BackButton.gameObject : null, true);
        UpdateSelectionVisualState();
    }

    private void HandleBuyButtonClicked()
    {
        if (_selectedCard == null || _isTransitioning)
            return;

        PlayButtonClickSound();
        ShowConfirmation();
    }

    private void HandleCancelButtonClicked()
    {
        // Cancel goes back to step 1, and ShowStep1 also discards the selection.
        PlayButtonClickSound();
        ShowStep1();
    }

    private void HandleStep1BackButtonClicked()
    {
        if (_isTransitioning || _selectedCard == null)
            return;

        PlayButtonClickSound();
        // Back stays on step 1 and only deselects, which re-enables hover previews.
        ClearStep1Selection();
    }

    private void PreviewDestination(string destinationId)
    {
        // Previews run only while nothing is selected and show the hovered destination's name in
        // step 1.
        if (_isTransitioning ||
            _selectedCard != null ||
            !_cardsByDestination.TryGetValue(destinationId, out DestinationCardBinding card) ||
            card.CardObject == null ||
            !card.CardObject.activeInHierarchy)
        {
            return;
        }

        UpdateStep1EmpireName(card.Destination);
        AnimateCardScale(card, true);
    }

    private void StopPreviewDestination(string destinationId)
    {
        // Exit always scales back to the original size; the name text keeps the last previewed
        // destination.
        if (!_cardsByDestination.TryGetValue(destinationId, out DestinationCardBinding card))
            return;

        AnimateCardScale(card, false);
    }

    private void ShowConfirmation()
    {
        if (_selectedCard == null || _isTransitioning)
            return;

        SetActive(_step1Root, false);
        SetActive(_step2Root, true);
        SetActive(_step3Root, false);
        // The name comes from the Destination stored on the binding during the last refresh.
        UpdateTMPText(_step2EmpireNameText, GetDestinationDisplayName(_selectedCard.Destination));
        BuildConfirmationCard();
    }

    private void ConfirmPurchase()
    {
        if (_selectedCard == null || _isTransitioning)
            return;

        PlayButtonClickSound();
        WorldTravelController travelController = GetTravelController();
        if (travelController == null)
        {
            ShowFail("Travel controller is not ready.");
            return;
        }

        // Availability is checked before any transition starts, so a refusal leaves the panel
        // interactive on the failure screen.
        if (!travelController.CanTravel(_selectedCard.DestinationId, out string failReason, _stationRouteOverrides))
        {
            PlaySound(notEnoughMoneySfx);
            ShowFail(failReason);
            return;
        }

        // The id string is passed instead of the binding, so the sequence does not depend on later
        // changes to _selectedCard.
        StartCoroutine(SuccessAndTravelRoutine(_selectedCard.DestinationId));
    }

    private void ShowSuccess()
    {
        SetActive(_step1Root, false);
        SetActive(_step2Root, false);
        SetActive(_step3Root, true);
        SetActive(_successElements, true);
        SetActive(_failElements, false);
    }

    private void ShowFail(string fallbackReason)
    {
        SetActive(_step1Root, false);
        SetActive(_step2Root, false);
        SetActive(_step3Root, true);
        SetActive(_successElements, false);
        SetActive(_failElements, true);

        // Loaded lines take priority over the given reason, cycling in order.
        string failText = GetNextFailText();
        if (string.IsNullOrWhiteSpace(failText))
            failText = fallbackReason;

        UpdateTMPText(_failText, failText);
    }

    private IEnumerator SuccessAndTravelRoutine(string destinationId)
    {
        // Set first, so all input and Close are ignored through the wait, the fade and the
        // purchase.
        _isTransitioning = true;
        PlaySound(purchaseSuccessSfx);
        ShowSuccess();

        // Real-time waits and unscaledDeltaTime let the whole sequence run even when
        // Time.timeScale is zero.
        if (successMessageSeconds > 0f)
            yield return new WaitForSecondsRealtime(successMessageSeconds);

        yield return FadeCanvas(1f, 0f, fadeOutSeconds);
        // After the fade, the invisible panel stops catching clicks while the travel routine runs.
        if (_canvasGroup != null)
        {
            _canvasGroup.interactable = false;
            _canvasGroup.blocksRaycasts = false;
        }

        WorldTravelController travelController = GetTravelController();
        bool travelStarted = false;
        if (travelController != null)
        {
            // The routine reports its result through the callback; travelStarted stays false if
            // there is no controller or the callback never reports true.
            yield return travelController.PurchaseTicketAndTravelRoutine(
                destinationId,
                _stationRouteOverrides,
                success => travelStarted = success);
        }

        // On success, _isTransitioning stays true and the panel stays transparent until the next
        // Open or ShowStep1 resets them.
        if (!travelStarted)
        {
            _isTransitioning = false;
            PlaySound(notEnoughMoneySfx);
            if (_canvasGroup != null)
            {
                _canvasGroup.alpha = 1f;
                _canvasGroup.interactable = true;
                _canvasGroup.blocksRaycasts = true;
            }

            ShowFail("Travel could not be completed.");
        }
    }

    private IEnumerator CloseRoutine()
    {
        _isTransitioning = true;
        PlaySound(trainCloseSfx);
        // The fade starts from the current alpha, so a partly faded panel does not jump back to
        // full before closing.
        yield return FadeCanvas(_canvasGroup != null ? _canvasGroup.alpha : 1f, 0f, fadeOutSeconds);
        _isTransitioning = false;
        // Deactivating triggers OnDisable, which stops coroutines and releases the hold.
        gameObject.SetActive(false);
    }

    /// <summary>
    /// Linear fade timed in real time. For example, from 1 to 0 over 0.35s, after 0.1s the alpha is
    /// 1 - 0.1/0.35 ≈ 0.714.
    /// </summary>
    private IEnumerator FadeCanvas(float from, float to, float duration)
    {
        if (_canvasGroup == null)
            yield break;

        if (duration <= 0f)
        {
            _canvasGroup.alpha = to;
            yield break;
        }

        float elapsed = 0f;
        while (elapsed < duration)
        {
            elapsed += Time.unscaledDeltaTime;
            // Clamping keeps the last frame's overshoot from going past the target value.
            _canvasGroup.alpha = Mathf.Lerp(from, to, Mathf.Clamp01(elapsed / duration));
            yield return null;
        }

        // Ensures the exact target value, even when the loop ends on a frame that skipped past the
        // duration.
        _canvasGroup.alpha = to;
    }

    private void BuildConfirmationCard()
    {
        ClearConfirmationCard();

        if (_selectedCard == null || _selectedCard.CardObject == null || _confirmationCardContainer == null)
            return;

        // The step 1 card object is cloned, so the confirmation shows the same art and price; the
        // "_Confirmation" suffix keeps the clone recognized by IsDestinationCardName.
        _confirmationCardInstance = Instantiate(_selectedCard.CardObject, _confirmationCardContainer);
        _confirmationCardInstance.name = _selectedCard.CardObject.name + "_Confirmation";
        if (_confirmationCardSiblingIndex >= 0)
            _confirmationCardInstance.transform.SetSiblingIndex(Mathf.Min(_confirmationCardSiblingIndex, _confirmationCardContainer.childCount - 1));
        ApplyConfirmationCardLayout(_confirmationCardInstance.transform);
        _confirmationCardInstance.SetActive(true);
        SetCardVisualState(_confirmationCardInstance, true, false);
        // Each selectable is shown in its normal colors now, then prepared again and disabled one
        // frame later, so the clone looks like the chosen card but cannot be pressed.
        Selectable[] selectables = _confirmationCardInstance.GetComponentsInChildren<Selectable>(true);
        for (int i = 0; i < selectables.Length; i++)
        {
            PrepareSelectableEnabledVisual(selectables[i]);
            StartCoroutine(DisableSelectableAfterEnabledVisualFrame(selectables[i]));
        }

        EventTrigger[] triggers = _confirmationCardInstance.GetComponentsInChildren<EventTrigger>(true);
        // Disabled so pointer events on the clone trigger no preview, hover or selection.
        for (int i = 0; i < triggers.Length; i++)
            triggers[i].enabled = false;

        // Runs last, so every CanvasGroup in the clone, including the one set just above, ends up
        // opaque and non-interactive.
        ResetConfirmationCardVisuals(_confirmationCardInstance);
    }

    private void ClearStep1Selection()
    {
        _selectedCard = null;
        SetBuyButtonReady(false);
        SetActive(_step1BackButton != null ? _step1BackButton.gameObject : null, false);
        UpdateStep1EmpireName(null);
        ResetAllCardScales();
        UpdateSelectionVisualState();
    }

    private void ResetAllCardScales()
    {
        foreach (KeyValuePair<string, DestinationCardBinding> pair in _cardsByDestination)
            AnimateCardScale(pair.Value, false);
    }

    private void AnimateCardScale(DestinationCardBinding card, bool hovered)
    {
        if (card == null || card.CardObject == null)
            return;

        // Hover growth applies only when nothing is selected; in every other case the target is
        // the original scale.
        Vector3 targetScale = hovered && _selectedCard == null
            ? card.OriginalScale * Mathf.Max(1f, cardHoverScale)
            : card.OriginalScale;

        // Cancelling first stops tweens from a quick enter and exit from fighting over the scale.
        LeanTween.cancel(card.CardObject);
        if (cardHoverSeconds <= 0f)
        {
            card.CardObject.transform.localScale = targetScale;
            return;
        }

        // Ignoring time scale lets hover animations play while the game is paused.
        LeanTween.scale(card.CardObject, targetScale, cardHoverSeconds)
            .setIgnoreTimeScale(true)
            .setEase(LeanTweenType.easeOutQuad);
    }

    private void UpdateSelectionVisualState()
    {
        foreach (KeyValuePair<string, DestinationCardBinding> pair in _cardsByDestination)
        {
            DestinationCardBinding card = pair.Value;
            if (card == null || card.CardObject == null)
                continue;

            // With no selection, every card is full strength and clickable; with one, the others
            // drop to 0.42 alpha and block no raycasts, so they cannot be hovered or clicked until
            // deselection.
            bool fullStrength = _selectedCard == null || card == _selectedCard;
            bool blockInteraction = _selectedCard != null && card != _selectedCard;
            SetCardVisualState(card.CardObject, fullStrength, blockInteraction);
        }
    }

    private static void SetCardVisualState(GameObject cardObject, bool fullStrength, bool blockInteraction)
    {
        if (cardObject == null)
            return;

        CanvasGroup group = cardObject.GetComponent<CanvasGroup>();
        if (group == null)
            group = cardObject.AddComponent<CanvasGroup>();

        group.alpha = fullStrength ? 1f : 0.42f;
        group.interactable = !blockInteraction;
        group.blocksRaycasts = !blockInteraction;
    }

    private static void ResetConfirmationCardVisuals(GameObject cardObject)
    {
        if (cardObject == null)
            return;

        // The search includes inactive children, so groups that become active later are also
        // opaque and inert.
        CanvasGroup[] groups = cardObject.GetComponentsInChildren<CanvasGroup>(true);
        for (int i = 0; i < groups.Length; i++)
        {
            groups[i].alpha = 1f;
            groups[i].interactable = false;
            groups[i].blocksRaycasts = false;
        }
    }

    private static void PrepareSelectableEnabledVisual(Selectable selectable)
    {
        if (selectable == null)
            return;

        selectable.enabled = true;
        selectable.interactable = true;

        if (selectable.targetGraphic != null)
        {
            // A zero-duration cross-fade replaces any running transition tint at once, and the
            // color is then also set directly.
            selectable.targetGraphic.CrossFadeColor(selectable.colors.normalColor, 0f, true, true);
            selectable.targetGraphic.color = selectable.colors.normalColor;
            selectable.targetGraphic.raycastTarget = false;
        }

        // Every graphic under the selectable is forced to full alpha and stops receiving raycasts,
        // so nothing in the clone reacts to the pointer.
        Graphic[] graphics = selectable.GetComponentsInChildren<Graphic>(true);
        for (int i = 0; i < graphics.Length; i++)
        {
            if (graphics[i] == null)
                continue;

            Color color = graphics[i].color;
            color.a = 1f;
            graphics[i].color = color;
            graphics[i].raycastTarget = false;
        }
    }

    private IEnumerator DisableSelectableAfterEnabledVisualFrame(Selectable selectable)
    {
        yield return null;

        // The clone may have been destroyed during the frame wait, which Unity's null check
        // catches here.
        if (selectable == null)
            yield break;

        PrepareSelectableEnabledVisual(selectable);
        selectable.enabled = false;
    }

    private void ClearConfirmationCard()
    {
        if (_confirmationCardInstance != null)
        {
            // Destroy takes effect at the end of the frame, so the clone is hidden first to vanish
            // at once.
            _confirmationCardInstance.SetActive(false);
            Destroy(_confirmationCardInstance);
            _confirmationCardInstance = null;
        }

        if (_confirmationCardContainer == null)
            return;

        // Any card-named child of the container is removed as well, which includes a scene
        // template whose layout was already captured in Initialize.
        for (int i = _confirmationCardContainer.childCount - 1; i >= 0; i--)
        {
            GameObject child = _confirmationCardContainer.GetChild(i).gameObject;
            if (!IsDestinationCardObject(child))
                continue;

            child.SetActive(false);
            Destroy(child);
        }
    }

    private void CaptureConfirmationCardLayout(Transform template)
    {
        if (template == null)
            return;

        // Sibling index, scale and rotation are captured for any transform; the rect values and
        // the layout flag need a RectTransform.
        _confirmationCardSiblingIndex = template.GetSiblingIndex();
        _confirmationCardLocalScale = template.localScale;
        _confirmationCardLocalRotation = template.localRotation;

        if (!(template is RectTransform rectTransform))
            return;

        _confirmationCardAnchorMin = rectTransform.anchorMin;
        _confirmationCardAnchorMax = rectTransform.anchorMax;
        _confirmationCardAnchoredPosition = rectTransform.anchoredPosition;
        _confirmationCardSizeDelta = rectTransform.sizeDelta;
        _confirmationCardPivot = rectTransform.pivot;
        _hasConfirmationCardLayout = true;
    }

    private void ApplyConfirmationCardLayout(Transform target)
    {
        if (target == null)
            return;

        if (!_hasConfirmationCardLayout)
            return;

        // A zero template scale is replaced with one, so a template hidden by scaling it to zero
        // still gives a visible clone.
        target.localScale = _confirmationCardLocalScale == Vector3.zero ? Vector3.one : _confirmationCardLocalScale;
        target.localRotation = _confirmationCardLocalRotation;

        if (!(target is RectTransform rectTransform))
            return;

        rectTransform.anchorMin = _confirmationCardAnchorMin;
        rectTransform.anchorMax = _confirmationCardAnchorMax;
        rectTransform.anchoredPosition = _confirmationCardAnchoredPosition;
        rectTransform.sizeDelta = _confirmationCardSizeDelta;
        rectTransform.pivot = _confirmationCardPivot;
    }

    private void UpdateCardPrice(DestinationCardBinding card, WorldTravelDestination destination)
    {
        if (card == null || card.CardObject == null || destination == null)
            return;

        TMP_Text priceText = FindTMPText(card.CardObject.transform, "TicketPrice_Value");
        if (priceText != null)
            priceText.text = $"${Mathf.Max(0, destination.ticketCost)}";
    }

    private void RotateSlogan()
    {
        if (_sloganText == null || _slogans.Count == 0)
            return;

        int count = _slogans.Count;
        int index = 0;
        // Draws until the index differs from the last one. For example, with 3 slogans and last
        // index 1, only 0 or 2 is accepted; with one slogan, index 0 is used every time.
        if (count > 1)
        {
            do
            {
                index = UnityEngine.Random.Range(0, count);
            } while (index == _lastSloganIndex);
        }

        _sloganText.text = _slogans[index];
        _lastSloganIndex = index;
    }

    private string GetNextFailText()
    {
        if (_failTexts.Count == 0)
            return _failText != null ? _failText.text : string.Empty;

        string result = _failTexts[_failTextIndex % _failTexts.Count];
        // Wraps in order. For example, 3 lines give indices 0, 1, 2, 0.
        _failTextIndex = (_failTextIndex + 1) % _failTexts.Count;
        return result;
    }

    private void PlayOpenSoundOncePerFrame()
    {
        if (_lastOpenSfxFrame == Time.frameCount)
            return;

        _lastOpenSfxFrame = Time.frameCount;
        PlaySound(trainOpenSfx);
    }

    private void PlayButtonClickSound()
    {
        PlaySound(buttonClickSfx);
    }

    private void PlaySound(AudioClip clip)
    {
        if (clip == null || soundEffectsAudioSource == null)
            return;

        // PlayOneShot lets clips overlap on the same source.
        soundEffectsAudioSource.PlayOneShot(clip);
    }

    private void LoadTextList(List<string> target, string relativePath)
    {
        target.Clear();

        // The first candidate that exists and can be read wins; read errors move on to the next
        // candidate, and if none succeeds the list stays empty.
        foreach (string path in GetCandidateTextPaths(relativePath))
        {
            if (!File.Exists(path))
                continue;

            string contents;
            try
            {
                contents = File.ReadAllText(path);
            }
            catch (IOException)
            {
                continue;
            }
            catch (System.UnauthorizedAccessException)
            {
                continue;
            }

            // Both CRLF and LF endings are split; lines are trimmed and blank ones dropped.
            string[] lines = contents.Split(new[] { "\r\n", "\n" }, System.StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i].Trim();
                if (!string.IsNullOrWhiteSpace(line))
                    target.Add(line);
            }

            return;
        }
    }

    private IEnumerable<string> GetCandidateTextPaths(string relativePath)
    {
        if (string.IsNullOrWhiteSpace(relativePath))
            yield break;

        // A rooted path is tried alone.
        if (Path.IsPathRooted(relativePath))
        {
            yield return relativePath;
            yield break;
        }

        string projectRoot = Path.GetFullPath(Path.Combine(Application.dataPath, ".."));
        yield return Path.Combine(projectRoot, relativePath);

        // For example, "docs/trainslogans.txt" is tried under the project root as given, then with
        // the folder spelled "Docs", which matters on case-sensitive file systems.
        if (relativePath.StartsWith("docs/", System.StringComparison.OrdinalIgnoreCase))
            yield return Path.Combine(projectRoot, "Docs", relativePath.Substring("docs/".Length));
    }

    private WorldTravelController GetTravelController()
    {
        if (worldTravelController != null)
            return worldTravelController;

        // Lookup order: the assigned field, then WorldTravelController.Instance, then a scene
        // search; the result is stored in the field.
        worldTravelController = WorldTravelController.Instance != null
            ? WorldTravelController.Instance
            : FindObjectOfType<WorldTravelController>();
        if (worldTravelController == null)
        {
            // With no controller anywhere, a new one is created and kept across scene loads, so
            // this method never returns null.
            GameObject controllerObject = new GameObject("WorldTravelController");
            worldTravelController = controllerObject.AddComponent<WorldTravelController>();
            DontDestroyOnLoad(controllerObject);
        }

        return worldTravelController;
    }

    private void UpdateStep1EmpireName(WorldTravelDestination destination)
    {
        UpdateTMPText(_step1EmpireNameText, GetDestinationDisplayName(destination));
    }

    private static string GetDestinationDisplayName(WorldTravelDestination destination)
    {
        // A null destination gives an empty name, which clears the label.
        if (destination == null)
            return string.Empty;

        return destination.displayName;
    }

    private void SetBuyButtonReady(bool isReady)
    {
        if (_step1BuyButton != null)
            _step1BuyButton.interactable = isReady;
    }

    private static void AddButtonListener(Button button, UnityEngine.Events.UnityAction action)
    {
        if (button != null)
            button.onClick.AddListener(action);
    }

    private static void AddPointerEvent(EventTrigger trigger, EventTriggerType eventType, UnityEngine.Events.UnityAction action)
    {
        if (trigger == null)
            return;

        var entry = new EventTrigger.Entry { eventID = eventType };
        // The event data is discarded; each entry just runs the action.
        entry.callback.AddListener(_ => action.Invoke());
        if (trigger.triggers == null)
            trigger.triggers = new List<EventTrigger.Entry>();

        trigger.triggers.Add(entry);
    }

    private static void SetActive(GameObject target, bool active)
    {
        // Null-safe, and it calls SetActive only when the state actually changes.
        if (target != null && target.activeSelf != active)
            target.SetActive(active);
    }

    private static void UpdateTMPText(TMP_Text text, string value)
    {
        if (text != null)
            text.text = value ?? string.Empty;
    }

    private static Button FindButton(Transform root, string childName)
    {
        Transform child = FindChild(root, childName);
        return child != null ? child.GetComponent<Button>() : null;
    }

    private static TMP_Text FindTMPText(Transform root, string childName)
    {
        Transform child = FindChild(root, childName);
        return child != null ? child.GetComponent<TMP_Text>() : null;
    }

    /// <summary>
    /// Depth-first, checking the root itself first, with an exact, case-sensitive match; the first
    /// match wins when names repeat.
    /// </summary>
    private static Transform FindChild(Transform root, string childName)
    {
        if (root == null || string.IsNullOrWhiteSpace(childName))
            return null;

        if (string.Equals(root.name, childName, System.StringComparison.Ordinal))
            return root;

        for (int i = 0; i < root.childCount; i++)
        {
            Transform match = FindChild(root.GetChild(i), childName);
            if (match != null)
                return match;
        }

        return null;
    }

    private static Transform FindChildLoose(Transform root, string childName)
    {
        if (root == null || string.IsNullOrWhiteSpace(childName))
            return null;

        // Unlike FindChild, this includes the root and inactive objects in GetComponentsInChildren
        // order and compares normalized names.
        Transform[] candidates = root.GetComponentsInChildren<Transform>(true);
        string normalizedTarget = NormalizeObjectName(childName);
        for (int i = 0; i < candidates.Length; i++)
        {
            Transform candidate = candidates[i];
            if (candidate != null && NormalizeObjectName(candidate.name) == normalizedTarget)
                return candidate;
        }

        return null;
    }

    private static Transform FindFirstDestinationCard(Transform root)
    {
        if (root == null)
            return null;

        // Returns the first card-named transform in hierarchy order, including inactive ones.
        Transform[] candidates = root.GetComponentsInChildren<Transform>(true);
        for (int i = 0; i < candidates.Length; i++)
        {
            Transform candidate = candidates[i];
            if (candidate != null && IsDestinationCardName(candidate.name))
                return candidate;
        }

        return null;
    }

    private static bool IsDestinationCardObject(GameObject target)
    {
        return target != null && IsDestinationCardName(target.name);
    }

    private static bool IsDestinationCardName(string objectName)
    {
        string normalizedName = NormalizeObjectName(objectName);
        // Matches the three known card names in any normalized spelling, plus any name ending in
        // "destinationcardconfirmation", such as "SunEmpire_DestinationCard_Confirmation".
        return normalizedName == NormalizeObjectName("SunEmpire_DestinationCard") ||
               normalizedName == NormalizeObjectName("WaterEmpire_DestinationCard") ||
               normalizedName == NormalizeObjectName("EarthEmpire_DestinationCard") ||
               normalizedName.EndsWith("destinationcardconfirmation", System.StringComparison.Ordinal);
    }

    private static string NormalizeObjectName(string objectName)
    {
        if (string.IsNullOrWhiteSpace(objectName))
            return string.Empty;

        // For example, "Water Empire-DestinationCard(Clone)" becomes "waterempiredestinationcard";
        // "(Clone)" is removed before lowercasing, so it is matched only with that exact case.
        return objectName
            .Replace("(Clone)", string.Empty)
            .Replace("_", string.Empty)
            .Replace("-", string.Empty)
            .Replace(" ", string.Empty)
            .Trim()
            .ToLowerInvariant();
    }

    private void LogDebug(string message)
    {
    }

    /// <summary>
    /// Builds the full path from the scene root, for example
    /// "Panel/Step1-ChooseDestination/DestinationCardContainer/SunEmpire_DestinationCard".
    /// </summary>
    private static string GetTransformPath(Transform target)
    {
        if (target == null)
            return "null";

        string path = target.name;
        Transform parent = target.parent;
        while (parent != null)
        {
            path = parent.name + "/" + path;
            parent = parent.parent;
        }

        return path;
    }

    /// <summary>
    /// Returns "null" for a null list and "none" for an empty one; otherwise, for example,
    /// "sun_empire cost=100, null".
    /// </summary>
    private static string BuildDestinationSummary(List<WorldTravelDestination> destinations)
    {
        if (destinations == null)
            return "null";

        if (destinations.Count == 0)
            return "none";

        string summary = string.Empty;
        for (int i = 0; i < destinations.Count; i++)
        {
            WorldTravelDestination destination = destinations[i];
            if (i > 0)
                summary += ", ";

            summary += destination != null
                ? $"{destination.destinationId} cost={destination.ticketCost}"
                : "null";
        }

        return summary;
    }

    private string BuildRegisteredCardSummary()
    {
        if (_cardsByDestination.Count == 0)
            return "none";

        string summary = string.Empty;
        foreach (KeyValuePair<string, DestinationCardBinding> pair in _cardsByDestination)
        {
            if (!string.IsNullOrEmpty(summary))
                summary += ", ";

            summary += $"{pair.Key}->{(pair.Value.CardObject != null ? pair.Value.CardObject.name : "null")}";
        }

        return summary;
    }

    /// <summary>
    /// The id and card object are fixed at registration; Destination is replaced on each refresh,
    /// and OriginalScale is the base for hover tweens.
    /// </summary>
    private sealed class DestinationCardBinding
    {
        public DestinationCardBinding(string destinationId, GameObject cardObject)
        {
            DestinationId = destinationId;
            CardObject = cardObject;
        }

        public string DestinationId { get; }
        public GameObject CardObject { get; }
        public WorldTravelDestination Destination { get; set; }
        public Vector3 OriginalScale { get; set; }
    }
}
