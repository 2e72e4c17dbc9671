/*
 * Drives a modal yes/no purchase prompt. Show fills the price and yield fields, freezes the
 * player, raises a pause event and focuses the first button, and from then on Update reads stick,
 * key and action input each frame. Confirming runs a Func<bool>. A true result swaps the panel for
 * a success alert, which closes on input or after a delay and then runs the completion callback. A
 * false result closes the panel with no callback, and decline or close hide it and then run the
 * decline callback. Callbacks and the open and success flags are shared fields that Hide resets,
 * so handlers copy what they need before calling it.
 */
using System;
using System.Collections;
using GallaTix.GarsaTo.Controls;
using MoreMountains.Tools;
using MoreMountains.TopDownEngine;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace GallaTix.GarsaTo.Gameplay
{
    /// <summary>
    /// Persistent yes/no panel for property purchase tasks.
    /// </summary>
    public class PropertyPurchaseDecisionPanel : MonoBehaviour
    {
        /// <summary>
        /// Set by the first instance to wake; any later instance destroys itself in Awake, and
        /// OnDestroy clears this only while it still points at the instance being destroyed.
        /// </summary>
        public static PropertyPurchaseDecisionPanel Instance { get; private set; }

        /// <summary>
        /// Root of the yes/no layout; when empty, Awake looks for a direct child named
        /// DecisionPanelUI or DecisionPanel. SetVisible needs it: with no root, showing raises no
        /// pause event and nothing is toggled.
        /// </summary>
        [HeaderAttribute("Panel Root")]
        [SerializeField] private GameObject panelRoot;
        /// <summary>
        /// Faded by SetVisible. If unassigned, it is taken from this object or the nearest parent
        /// of the search root; when still missing, the panel is shown and hidden by SetActive
        /// alone.
        /// </summary>
        [SerializeField] private CanvasGroup panelCanvasGroup;
        [SerializeField] private bool enforceSortingOrder = true;
        /// <summary>
        /// Applied with override sorting to the nearest parent Canvas when enforceSortingOrder is
        /// on; Unity sorting orders top out at 32767, so the default draws above nearly everything.
        /// </summary>
        [SerializeField] private int canvasSortingOrder = 32760;

        [HeaderAttribute("Text")]
        [SerializeField] private TextMeshProUGUI titleText;
        /// <summary>
        /// Hidden together with its text when Show gets an empty price; it also holds the CoinIcon
        /// child that PolishMoneyField restyles.
        /// </summary>
        [SerializeField] private GameObject priceContainer;
        [SerializeField] private TextMeshProUGUI priceText;
        [SerializeField] private GameObject yieldContainer;
        [SerializeField] private TextMeshProUGUI yieldText;

        [HeaderAttribute("Buttons")]
        [SerializeField] private BaseElementInteractable confirmButton;
        [SerializeField] private BaseElementInteractable cancelButton;
        [SerializeField] private BaseElementInteractable closeButton;

        [HeaderAttribute("Success Alert")]
        [SerializeField] private GameObject successAlertPanel;
        [SerializeField] private TextMeshProUGUI successAlertMessageText;
        [SerializeField] private TextMeshProUGUI successAlertPropertyNameText;
        [SerializeField] private BaseElementInteractable successAlertCloseButton;

        [HeaderAttribute("Shared Alert Sections")]
        [SerializeField] private GameObject loanSharkAlertRoot;
        [SerializeField] private GameObject defaultAlertMessageObject;
        [SerializeField] private GameObject alertDescriptionContainer;

        [HeaderAttribute("Audio")]
        [SerializeField] private AudioSource audioSource;
        [SerializeField] private AudioClip sfxOpen;
        [SerializeField] private AudioClip sfxClose;
        [SerializeField] private AudioClip sfxSelect;
        [SerializeField] private AudioClip sfxConfirm;
        [SerializeField] private AudioClip sfxCancel;

        [HeaderAttribute("Navigation")]
        [SerializeField] private float navigationThreshold = 0.5f;
        [SerializeField] private KeyCode submitKey = KeyCode.X;
        [SerializeField] private KeyCode closeKey = KeyCode.Escape;

        [HeaderAttribute("Animation")]
        [SerializeField] private float fadeDuration = 0.2f;
        /// <summary>
        /// Swapped into a field's CoinIcon image when that field's currency is MoneyType.Orc.
        /// </summary>
        [SerializeField] private Sprite orcBanknote;

        /// <summary>
        /// The first sprite found on each CoinIcon, kept so a field switched to Orc can later go
        /// back to its own sprite.
        /// </summary>
        private Sprite _commonPriceIcon;
        private Sprite _commonYieldIcon;
        /// <summary>
        /// Returns true when the purchase went through, and a true result leads to the success
        /// alert.
        /// </summary>
        private Func<bool> _onConfirm;
        private Action _onDecline;
        private Action _onSuccessComplete;
        private string _successMessage;
        private string _successPropertyName;
        /// <summary>
        /// Seconds the alert stays before it closes on its own; Show never lets this go below zero.
        /// </summary>
        private float _successCompleteDelay;
        private Coroutine _successCoroutine;
        private RectTransform _panelRect;
        private RectTransform _gloveRect;
        /// <summary>
        /// Direction read on the previous frame. A step counts only when this was zero, so holding
        /// the stick moves focus once.
        /// </summary>
        private Vector2Int _lastNavigationDirection;
        /// <summary>
        /// Index into the list from GetAvailableButtons, not into the serialized buttons, so its
        /// meaning shifts when a button is inactive.
        /// </summary>
        private int _focusedButtonIndex;
        /// <summary>
        /// Stays true while the success alert shows, even though panelRoot is then inactive, so
        /// Update keeps reading input and FinishSuccessAlert can still reach Hide.
        /// </summary>
        private bool _isOpen;
        private bool _isShowingSuccessAlert;
        /// <summary>
        /// Set by Show and by the success alert, so the submit press that opened either one is
        /// ignored until it is released.
        /// </summary>
        private bool _waitingForSubmitRelease;
        /// <summary>
        /// Last state sent by SetEnemyPause, so each opened or closed event is raised once per
        /// change.
        /// </summary>
        private bool _enemiesPaused;
        public bool IsOpen { get { return _isOpen; } }

        #region Unity Methods
        /// <summary>
        /// A duplicate destroys its whole GameObject before subscribing to anything. References are
        /// resolved before the buttons are subscribed. The final SetVisible(false, true) zeroes
        /// alpha and deactivates the root with no fade, leaving _isOpen false.
        /// </summary>
        private void Awake()
        {
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }

            Instance = this;

            AutoResolveReferences();
            ApplyCanvasSorting();

            if (confirmButton != null)
            {
                confirmButton.OnButtonClicked += HandleConfirm;
            }

            if (cancelButton != null)
            {
                cancelButton.OnButtonClicked += HandleDecline;
            }

            if (closeButton != null)
            {
                closeButton.OnButtonClicked += HandleCloseClicked;
            }

            if (successAlertCloseButton != null)
            {
                successAlertCloseButton.OnButtonClicked += HandleSuccessAlertCloseClicked;
            }

            RegisterHoverCallbacks();
            SetSuccessAlertVisible(false);
            SetVisible(false, true);
        }

        /// <summary>
        /// Does nothing while closed. After opening, all input is ignored until submit is up, so a
        /// press that opens the panel and is still held on the next frame cannot confirm at once.
        /// </summary>
        private void Update()
        {
            if (!_isOpen)
            {
                return;
            }

            if (_waitingForSubmitRelease)
            {
                if (!IsSubmitHeld())
                {
                    _waitingForSubmitRelease = false;
                }

                return;
            }

            HandleNavigationInput();
        }

        /// <summary>
        /// Sends the closed event first if a pause was raised, then unsubscribes and releases the
        /// modal hold keyed by this instance.
        /// </summary>
        private void OnDestroy()
        {
            SetEnemyPause(false);

            if (confirmButton != null)
            {
                confirmButton.OnButtonClicked -= HandleConfirm;
            }

            if (cancelButton != null)
            {
                cancelButton.OnButtonClicked -= HandleDecline;
            }

            if (closeButton != null)
            {
                closeButton.OnButtonClicked -= HandleCloseClicked;
            }

            if (successAlertCloseButton != null)
            {
                successAlertCloseButton.OnButtonClicked -= HandleSuccessAlertCloseClicked;
            }

            UnregisterHoverCallbacks();
            UnFreezeCharacter();

            if (Instance == this)
            {
                Instance = null;
            }
        }

        /// <summary>
        /// When disabled while open, the panel hides without the close sound; UnFreezeCharacter is
        /// called whether or not it was open.
        /// </summary>
        private void OnDisable()
        {
            SetEnemyPause(false);

            if (_isOpen)
            {
                Hide(false);
            }

            UnFreezeCharacter();
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Shows the decision panel and freezes the player until the decision finishes.
        /// </summary>
        public void Show(string title, string price, string yieldValue, string successMessage, string successPropertyName, Func<bool> onConfirm, Action onDecline, float successCompleteDelay, Action onSuccessComplete, MoneyType priceCurrency = MoneyType.Common, MoneyType yieldCurrency = MoneyType.Common)
        {
            // Callbacks are stored first. A negative delay becomes 0 (for example, -1 becomes 0),
            // so in that case the alert closes as soon as it appears.
            _onConfirm = onConfirm;
            _onDecline = onDecline;
            _successMessage = successMessage;
            _successPropertyName = successPropertyName;
            _successCompleteDelay = Mathf.Max(0f, successCompleteDelay);
            _onSuccessComplete = onSuccessComplete;

            if (titleText != null)
            {
                titleText.text = title;
            }

            // An empty or null price or yield string hides its whole container.
            SetText(priceContainer, priceText, price);
            SetText(yieldContainer, yieldText, yieldValue);
            // Price text auto-sizes between 24 and 34, and yield text between 20 and 25.
            PolishMoneyField(priceContainer, priceText, priceCurrency, ref _commonPriceIcon, 34f, 24f);
            PolishMoneyField(yieldContainer, yieldText, yieldCurrency, ref _commonYieldIcon, 25f, 20f);

            // Clears any alert left over from a previous confirm, so reopening starts on the
            // yes/no view.
            StopSuccessCoroutine();
            _isShowingSuccessAlert = false;
            SetSuccessAlertVisible(false);
            ActivateButtons();

            // The root must be active before focusing, because GetAvailableButtons lists only
            // buttons active in the hierarchy; focusing earlier would find none and leave the
            // glove where it was.
            SetVisible(true, false);
            if (panelRoot != null)
            {
                panelRoot.SetActive(true);
            }
            FreezeCharacter();
            FocusButtonByIndex(0);
            _waitingForSubmitRelease = true;
            _lastNavigationDirection = Vector2Int.zero;
            _isOpen = true;
            PlaySfx(sfxOpen);
        }

        /// <summary>
        /// Moves the CoinIcon image directly under the container and pins it to the right middle,
        /// 46 units in from the edge, sized 64x32 for Orc notes or 36x36 otherwise. The value text
        /// is stretched over the container with insets of 16 on the left, 90 on the right and 10 on
        /// top and bottom, which keeps it clear of the icon, and it auto-sizes from maximumSize
        /// down to minimumSize. Nothing changes if the container, the text or the icon Image is
        /// missing.
        /// </summary>
        private void PolishMoneyField(GameObject container, TMP_Text value, MoneyType currency, ref Sprite commonIcon, float maximumSize, float minimumSize)
        {
            if (container == null || value == null) return;
            var icon = FindChildTransform(container.transform, "CoinIcon");
            var image = icon != null ? icon.GetComponent<Image>() : null;
            if (image == null) return;
            // This method overwrites image.sprite, so the first sprite seen is cached through the
            // ref field and restored for every non-Orc currency.
            if (commonIcon == null) commonIcon = image.sprite;
            image.sprite = currency == MoneyType.Orc ? orcBanknote : commonIcon;
            image.preserveAspect = true;
            image.transform.SetParent(container.transform, false);
            var iconRect = image.rectTransform;
            iconRect.anchorMin = iconRect.anchorMax = new Vector2(1f, .5f);
            iconRect.pivot = new Vector2(.5f, .5f);
            iconRect.localScale = Vector3.one;
            iconRect.anchoredPosition = new Vector2(-46f, 0f);
            iconRect.sizeDelta = currency == MoneyType.Orc ? new Vector2(64f, 32f) : new Vector2(36f, 36f);
            value.transform.SetParent(container.transform, false);
            var rect = value.rectTransform;
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.localScale = Vector3.one;
            rect.offsetMin = new Vector2(16f, 10f);
            rect.offsetMax = new Vector2(-90f, -10f);
            value.margin = Vector4.zero;
            value.alignment = TextAlignmentOptions.Midline;
            value.textWrappingMode = TextWrappingModes.NoWrap;
            value.enableAutoSizing = true;
            value.fontSizeMin = minimumSize;
            value.fontSizeMax = maximumSize;
            value.fontSize = maximumSize;
        }

        /// <summary>
        /// Hides the decision panel without running callbacks.
        /// </summary>
        public void Hide()
        {
            // Plays the close sound; the internal paths pass false when they have already played
            // their own sound.
            Hide(true);
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Returns at once when already closed, so a repeated call plays no sound and raises no
        /// second closed event. Because every callback is cleared here, callers copy a callback
        /// into a local before calling Hide.
        /// </summary>
        private void Hide(bool playCloseSfx)
        {
            if (!_isOpen)
            {
                return;
            }

            _onConfirm = null;
            _onDecline = null;
            _onSuccessComplete = null;
            _successMessage = null;
            _successPropertyName = null;
            _successCompleteDelay = 0f;
            StopSuccessCoroutine();
            _isShowingSuccessAlert = false;
            SetGloveVisible(false);
            SetSuccessAlertVisible(false);
            // SetVisible fades the panel out and raises the closed pause event, and only then is
            // the player unfrozen.
            SetVisible(false, false);
            UnFreezeCharacter();
            _isOpen = false;
            _waitingForSubmitRelease = false;
            _lastNavigationDirection = Vector2Int.zero;

            if (playCloseSfx)
            {
                PlaySfx(sfxClose);
            }
        }

        /// <summary>
        /// The callback, the completion action and the delay are copied before onConfirm runs, so
        /// the success alert gets the values given to Show even if the callback changes the panel's
        /// fields. A null callback or a false result closes the panel without calling decline.
        /// </summary>
        private void HandleConfirm(BaseElementInteractable sender)
        {
            var onConfirm = _onConfirm;
            var onSuccessComplete = _onSuccessComplete;
            var successCompleteDelay = _successCompleteDelay;
            PlaySfx(sfxConfirm);

            if (onConfirm != null && onConfirm())
            {
                ShowSuccessAlert(successCompleteDelay, onSuccessComplete);
                return;
            }

            Hide(false);
        }

        /// <summary>
        /// Switches to the alert without going through SetVisible. The yes/no root is only
        /// deactivated, so _isOpen, the pause event and the frozen player all stay in place until
        /// FinishSuccessAlert calls Hide. Because confirm and decline are cleared, a later confirm
        /// or decline event just hides the panel, and the submit-release wait stops the confirming
        /// press from dismissing the alert.
        /// </summary>
        private void ShowSuccessAlert(float delay, Action onSuccessComplete)
        {
            _onConfirm = null;
            _onDecline = null;
            _onSuccessComplete = onSuccessComplete;
            _successCompleteDelay = delay;
            _isShowingSuccessAlert = true;
            _waitingForSubmitRelease = true;
            _lastNavigationDirection = Vector2Int.zero;

            SetGloveVisible(false);
            if (panelRoot != null)
            {
                panelRoot.SetActive(false);
            }
            ConfigureDefaultAlert();
            SetSuccessAlertVisible(true);

            StopSuccessCoroutine();
            // Any earlier timer is stopped first, so only one timer can finish the alert.
            _successCoroutine = StartCoroutine(CompleteSuccessAfterDelay(delay, onSuccessComplete));
        }

        /// <summary>
        /// With a delay of 0 nothing is yielded, so the body runs inside StartCoroutine and the
        /// alert closes at once. Otherwise WaitForSeconds counts scaled time; a delay of 2 closes
        /// the alert after two seconds of game time.
        /// </summary>
        private IEnumerator CompleteSuccessAfterDelay(float delay, Action onSuccessComplete)
        {
            if (delay > 0f)
            {
                yield return new WaitForSeconds(delay);
            }

            FinishSuccessAlert(onSuccessComplete);
        }

        /// <summary>
        /// Hides before invoking, so the callback sees a closed panel and could call Show again
        /// without that new state being reset afterwards.
        /// </summary>
        private void HandleDecline(BaseElementInteractable sender)
        {
            var onDecline = _onDecline;
            PlaySfx(sfxCancel);
            Hide(false);

            if (onDecline == null)
            {
                return;
            }

            onDecline();
        }

        /// <summary>
        /// While the alert shows, closing counts as finishing the success, so the completion
        /// callback still runs. Otherwise it behaves like decline but plays the close sound.
        /// </summary>
        private void HandleClose()
        {
            if (_isShowingSuccessAlert)
            {
                FinishSuccessAlert(_onSuccessComplete);
                return;
            }

            var onDecline = _onDecline;
            Hide(true);

            if (onDecline == null)
            {
                return;
            }

            onDecline();
        }

        private void HandleCloseClicked(BaseElementInteractable sender)
        {
            HandleClose();
        }

        private void HandleSuccessAlertCloseClicked(BaseElementInteractable sender)
        {
            FinishSuccessAlert(_onSuccessComplete);
        }

        /// <summary>
        /// The guard lets only the first of several triggers complete the alert: the timer, the
        /// close button, submit or the cancel key. After Hide both flags are false, so later calls
        /// return without running the callback again. The callback comes in as a parameter because
        /// Hide nulls the field before it could be read.
        /// </summary>
        private void FinishSuccessAlert(Action onSuccessComplete)
        {
            if (!_isShowingSuccessAlert && !_isOpen)
            {
                return;
            }

            StopSuccessCoroutine();
            _isShowingSuccessAlert = false;
            SetSuccessAlertVisible(false);
            Hide(false);

            if (onSuccessComplete != null)
            {
                onSuccessComplete();
            }
        }

        /// <summary>
        /// Nulls the handle, so a second call does nothing.
        /// </summary>
        private void StopSuccessCoroutine()
        {
            if (_successCoroutine == null)
            {
                return;
            }

            StopCoroutine(_successCoroutine);
            _successCoroutine = null;
        }

        /// <summary>
        /// A null or empty value deactivates the container and the text object and blanks the text.
        /// A null container is allowed, as the alert's property name uses.
        /// </summary>
        private void SetText(GameObject container, TextMeshProUGUI text, string value)
        {
            var hasValue = !string.IsNullOrEmpty(value);

            if (container != null)
            {
                container.SetActive(hasValue);
            }

            if (text == null)
            {
                return;
            }

            text.text = hasValue ? value : string.Empty;
            text.gameObject.SetActive(hasValue);
        }

        /// <summary>
        /// Reactivates confirm, cancel and close before each Show.
        /// </summary>
        private void ActivateButtons()
        {
            if (confirmButton != null)
            {
                confirmButton.SetActive(true);
            }

            if (cancelButton != null)
            {
                cancelButton.SetActive(true);
            }

            if (closeButton != null)
            {
                closeButton.SetActive(true);
            }
        }

        /// <summary>
        /// Hiding also resets the section layout, so the next alert starts with the default
        /// sections.
        /// </summary>
        private void SetSuccessAlertVisible(bool visible)
        {
            if (successAlertPanel != null)
            {
                successAlertPanel.SetActive(visible);
            }

            if (successAlertCloseButton != null)
            {
                successAlertCloseButton.SetActive(visible);
            }

            if (!visible)
            {
                ConfigureDefaultAlertSections();
            }
        }

        /// <summary>
        /// A whitespace-only message hides the message object, while the property name is hidden
        /// only when null or empty, as SetText tests.
        /// </summary>
        private void ConfigureDefaultAlert()
        {
            ConfigureDefaultAlertSections();

            if (successAlertMessageText != null)
            {
                successAlertMessageText.text = string.IsNullOrWhiteSpace(_successMessage) ? string.Empty : _successMessage;
                successAlertMessageText.gameObject.SetActive(!string.IsNullOrWhiteSpace(_successMessage));
            }

            SetText(null, successAlertPropertyNameText, _successPropertyName);
        }

        private void ConfigureDefaultAlertSections()
        {
            if (loanSharkAlertRoot != null)
            {
                loanSharkAlertRoot.SetActive(false);
            }

            if (defaultAlertMessageObject != null)
            {
                defaultAlertMessageObject.SetActive(true);
            }

            if (alertDescriptionContainer != null)
            {
                alertDescriptionContainer.SetActive(true);
            }
        }

        /// <summary>
        /// The pause event follows isVisible only when panelRoot exists. Without a CanvasGroup the
        /// root is toggled instantly. With one, pending tweens on the group are cancelled first, so
        /// an earlier fade-out cannot deactivate the root after it has been shown again.
        /// </summary>
        private void SetVisible(bool isVisible, bool immediate)
        {
            SetEnemyPause(isVisible && panelRoot != null);

            if (panelRoot == null)
            {
                return;
            }

            if (panelCanvasGroup == null)
            {
                panelCanvasGroup = panelRoot.GetComponentInParent<CanvasGroup>(true);
            }

            if (panelCanvasGroup == null)
            {
                panelRoot.SetActive(isVisible);
                return;
            }

            LeanTween.cancel(panelCanvasGroup.gameObject);

            if (isVisible)
            {
                panelRoot.SetActive(true);
                panelCanvasGroup.interactable = true;
                panelCanvasGroup.blocksRaycasts = true;
                AnimatePanelIn(immediate);
            }

            var targetAlpha = isVisible ? 1f : 0f;
            var duration = immediate ? 0f : fadeDuration;

            // Fades ignore time scale, so they finish while the game is paused. On a fade-out the
            // root is deactivated only when the tween completes. With immediate set or a zero
            // fadeDuration, alpha, interactivity and active state are set at once below.
            if (duration > 0f)
            {
                LeanTween.alphaCanvas(panelCanvasGroup, targetAlpha, duration)
                    .setEaseOutQuad()
                    .setIgnoreTimeScale(true)
                    .setOnComplete(() =>
                    {
                        if (!isVisible)
                        {
                            panelCanvasGroup.interactable = false;
                            panelCanvasGroup.blocksRaycasts = false;
                            panelRoot.SetActive(false);
                        }
                    });
                return;
            }

            panelCanvasGroup.alpha = targetAlpha;
            panelCanvasGroup.interactable = isVisible;
            panelCanvasGroup.blocksRaycasts = isVisible;

            if (!isVisible)
            {
                panelRoot.SetActive(false);
            }
        }

        /// <summary>
        /// Only fields left empty in the Inspector are searched. Each lookup tries its names in
        /// order and returns the first depth-first match under the root, the root itself included,
        /// so name order outranks position in the tree.
        /// </summary>
        private void AutoResolveReferences()
        {
            if (panelRoot == null)
            {
                var decisionPanel = transform.Find("DecisionPanelUI") ?? transform.Find("DecisionPanel");
                if (decisionPanel != null)
                {
                    panelRoot = decisionPanel.gameObject;
                }
            }

            var searchRoot = panelRoot != null ? panelRoot.transform : transform;
            // MoveGloveTo computes glove positions in this rect's local space.
            _panelRect = panelRoot != null ? panelRoot.GetComponent<RectTransform>() : GetComponent<RectTransform>();
            if (panelCanvasGroup == null)
            {
                panelCanvasGroup = GetComponent<CanvasGroup>();
                if (panelCanvasGroup == null) panelCanvasGroup = searchRoot.GetComponentInParent<CanvasGroup>(true);
            }
            if (titleText == null)
            {
                titleText = FindText(searchRoot, "DeliverText", "TitleText");
            }
            if (priceContainer == null)
            {
                priceContainer = FindChild(searchRoot, "RequirementContainer", "Coinrequirement");
            }
            if (priceText == null)
            {
                // When both containers exist, price and yield text are each searched inside their
                // own container, so the shared CoinQuantityText name resolves to the right field's
                // child.
                priceText = FindText(priceContainer != null ? priceContainer.transform : searchRoot, "CoinQuantityText", "PriceText", "PropertyPriceText");
            }
            if (yieldContainer == null)
            {
                yieldContainer = FindChild(searchRoot, "YieldContainer", "YiedlDetail", "YieldDetail");
            }
            if (yieldText == null)
            {
                yieldText = FindText(yieldContainer != null ? yieldContainer.transform : searchRoot, "YieldValueText", "PropertyYieldValueText", "CoinQuantityText", "YieldText", "PropertyYieldText", "BaseYieldText");
            }
            if (confirmButton == null)
            {
                confirmButton = FindButton(searchRoot, "YESButton");
            }
            if (cancelButton == null)
            {
                cancelButton = FindButton(searchRoot, "NOButton");
            }
            if (closeButton == null)
            {
                closeButton = FindButton(searchRoot, "CloseButton");
            }

            // The alert is searched from this object rather than from the panel root, so it may
            // sit beside the yes/no layout.
            var alertRoot = successAlertPanel != null
                ? successAlertPanel.transform
                : FindChildTransform(transform, "AlertPanel");
            if (successAlertPanel == null && alertRoot != null)
            {
                successAlertPanel = alertRoot.gameObject;
            }

            if (alertRoot != null)
            {
                if (successAlertMessageText == null)
                {
                    successAlertMessageText = FindText(alertRoot, "AlertMessage", "NotEnoughRessourcesText");
                }

                if (successAlertPropertyNameText == null)
                {
                    successAlertPropertyNameText = FindText(alertRoot, "TaskDescription");
                }

                if (successAlertCloseButton == null)
                {
                    successAlertCloseButton = FindButton(alertRoot, "CloseButton");
                }

                if (loanSharkAlertRoot == null)
                {
                    loanSharkAlertRoot = FindChild(alertRoot, "ElFixerAlert", "LoanSharkAlert", "LoanSharkSection", "DebtAlert");
                }

                // With no separate object assigned, the message text itself becomes the default
                // message object that ConfigureDefaultAlertSections turns on.
                if (defaultAlertMessageObject == null && successAlertMessageText != null)
                {
                    defaultAlertMessageObject = successAlertMessageText.gameObject;
                }

                if (alertDescriptionContainer == null)
                {
                    alertDescriptionContainer = FindChild(alertRoot, "AlertDescription", "AlertDescriptionContainer", "TaskDescriptionContainer", "DescriptionContainer");
                }
            }

            if (_gloveRect == null)
            {
                // The cast yields null if the match has a plain Transform, and MoveGloveTo then
                // does nothing.
                _gloveRect = FindChildTransform(searchRoot, "GloveSelector") as RectTransform;
            }

            if (audioSource == null)
            {
                // GetComponentInParent checks this object first, then its parents.
                audioSource = GetComponentInParent<AudioSource>();
            }
        }

        /// <summary>
        /// overrideSorting lets a nested canvas use its own order instead of its parent's. The
        /// search includes inactive parents, and nothing changes when enforcement is off or no
        /// canvas is found.
        /// </summary>
        private void ApplyCanvasSorting()
        {
            if (!enforceSortingOrder)
            {
                return;
            }

            var canvas = GetComponentInParent<Canvas>(true);
            if (canvas == null)
            {
                return;
            }

            canvas.overrideSorting = true;
            canvas.sortingOrder = canvasSortingOrder;
        }

        private TextMeshProUGUI FindText(Transform root, params string[] childNames)
        {
            var child = FindChildTransform(root, childNames);
            return child != null ? child.GetComponent<TextMeshProUGUI>() : null;
        }

        private BaseElementInteractable FindButton(Transform root, params string[] childNames)
        {
            var child = FindChildTransform(root, childNames);
            return child != null ? child.GetComponent<BaseElementInteractable>() : null;
        }

        private GameObject FindChild(Transform root, params string[] childNames)
        {
            var child = FindChildTransform(root, childNames);
            return child != null ? child.gameObject : null;
        }

        /// <summary>
        /// Each name is searched over the whole tree before the next is tried. For names ("A", "B")
        /// with B near the root and A deep below, A is returned.
        /// </summary>
        private Transform FindChildTransform(Transform root, params string[] childNames)
        {
            if (root == null || childNames == null)
            {
                return null;
            }

            for (var index = 0; index < childNames.Length; index++)
            {
                var child = FindChildRecursive(root, childNames[index]);
                if (child != null)
                {
                    return child;
                }
            }

            return null;
        }

        /// <summary>
        /// Walks in preorder: the root, then each child subtree in sibling order. A null root or an
        /// empty name returns null.
        /// </summary>
        private Transform FindChildRecursive(Transform root, string childName)
        {
            if (root == null || string.IsNullOrEmpty(childName))
            {
                return null;
            }

            if (root.name == childName)
            {
                return root;
            }

            for (var index = 0; index < root.childCount; index++)
            {
                var child = FindChildRecursive(root.GetChild(index), childName);
                if (child != null)
                {
                    return child;
                }
            }

            return null;
        }

        /// <summary>
        /// Only the three decision buttons report hover; the alert's close button does not.
        /// </summary>
        private void RegisterHoverCallbacks()
        {
            RegisterHoverCallback(confirmButton);
            RegisterHoverCallback(cancelButton);
            RegisterHoverCallback(closeButton);
        }

        private void UnregisterHoverCallbacks()
        {
            UnregisterHoverCallback(confirmButton);
            UnregisterHoverCallback(cancelButton);
            UnregisterHoverCallback(closeButton);
        }

        private void RegisterHoverCallback(BaseElementInteractable button)
        {
            if (button == null)
            {
                return;
            }

            button.OnButtonHoverEntered += HandleButtonHoverEntered;
        }

        private void UnregisterHoverCallback(BaseElementInteractable button)
        {
            if (button == null)
            {
                return;
            }

            button.OnButtonHoverEntered -= HandleButtonHoverEntered;
        }

        /// <summary>
        /// Ignored while the yes/no root is inactive, such as during the alert. Hovering the close
        /// button, which is not in the focus list, gives index 0, so keyboard focus falls back to
        /// the first button while the glove still moves onto close.
        /// </summary>
        private void HandleButtonHoverEntered(BaseElementInteractable hoveredButton)
        {
            if (hoveredButton == null || panelRoot == null || !panelRoot.activeSelf)
            {
                return;
            }

            _focusedButtonIndex = GetButtonIndex(hoveredButton);
            MoveGloveTo(hoveredButton);
        }

        /// <summary>
        /// Starts at 90% scale and grows to full size over fadeDuration alongside the fade. Any
        /// running tween on the root is cancelled, so a repeated show restarts the grow.
        /// </summary>
        private void AnimatePanelIn(bool immediate)
        {
            if (immediate || panelRoot == null)
            {
                return;
            }

            var panelRect = panelRoot.GetComponent<RectTransform>();
            if (panelRect == null)
            {
                return;
            }

            LeanTween.cancel(panelRoot);
            panelRect.localScale = Vector3.one * 0.9f;
            LeanTween.scale(panelRoot, Vector3.one, fadeDuration)
                .setEaseOutQuad()
                .setIgnoreTimeScale(true);
        }

        /// <summary>
        /// During the alert, submit or cancel finishes it. Otherwise a left or right step moves
        /// focus with wrap-around and plays the select sound. In the same frame, submit presses the
        /// focused button, or else cancel runs HandleClose; submit wins when both are pressed.
        /// </summary>
        private void HandleNavigationInput()
        {
            if (_isShowingSuccessAlert)
            {
                if (WasSubmitPressed() || FuryInput.WasPressed(FuryInputAction.Cancel, closeKey))
                {
                    FinishSuccessAlert(_onSuccessComplete);
                }
                return;
            }

            var navigationDirection = GetNavigationDirectionDown();
            var buttonCount = GetAvailableButtons().Length;

            if (buttonCount > 0 && navigationDirection.x != 0)
            {
                _focusedButtonIndex = WrapIndex(_focusedButtonIndex + navigationDirection.x, buttonCount);
                FocusButtonByIndex(_focusedButtonIndex);
                PlaySfx(sfxSelect);
            }

            if (WasSubmitPressed())
            {
                TriggerButtonByIndex(_focusedButtonIndex);
            }
            else if (FuryInput.WasPressed(FuryInputAction.Cancel, closeKey))
            {
                HandleClose();
            }
        }

        /// <summary>
        /// Returns a step only on the frame the input turns on. With threshold 0.5 and stick x
        /// going 0, 0.7, 0.8, 0 over four frames, frame two returns (1,0) because the last
        /// direction was zero, frame three returns zero because it was 1, and frame four resets it
        /// to zero. Right is tested first, so right wins when both sides are active; with no
        /// InputManager the stick reads zero.
        /// </summary>
        private Vector2Int GetNavigationDirectionDown()
        {
            Vector2 primaryMovement = Vector2.zero;
            if (MMSingleton<InputManager>.Instance != null)
            {
                primaryMovement = MMSingleton<InputManager>.Instance.PrimaryMovement;
            }

            Vector2Int currentDirection = Vector2Int.zero;

            if (primaryMovement.x >= navigationThreshold || FuryInput.WasPressed(FuryInputAction.NavigateRight, KeyCode.None))
            {
                currentDirection.x = 1;
            }
            else if (primaryMovement.x <= -navigationThreshold || FuryInput.WasPressed(FuryInputAction.NavigateLeft, KeyCode.None))
            {
                currentDirection.x = -1;
            }

            Vector2Int directionDown = Vector2Int.zero;

            if (currentDirection.x != 0 && _lastNavigationDirection.x == 0)
            {
                directionDown.x = currentDirection.x;
            }

            _lastNavigationDirection = currentDirection;
            return directionDown;
        }

        private bool WasSubmitPressed()
        {
            return FuryInput.WasPressed(FuryInputAction.Interact, submitKey);
        }

        private bool IsSubmitHeld()
        {
            return FuryInput.IsHeld(FuryInputAction.Interact, submitKey);
        }

        /// <summary>
        /// Clamps rather than wraps: index 5 with two buttons focuses index 1. With no buttons
        /// available, focus and glove stay as they were.
        /// </summary>
        private void FocusButtonByIndex(int index)
        {
            var availableButtons = GetAvailableButtons();
            if (availableButtons.Length == 0)
            {
                return;
            }

            _focusedButtonIndex = Mathf.Clamp(index, 0, availableButtons.Length - 1);
            MoveGloveTo(availableButtons[_focusedButtonIndex]);
        }

        /// <summary>
        /// Anything that is not confirm is treated as decline, which covers cancel, the only other
        /// button in the list.
        /// </summary>
        private void TriggerButtonByIndex(int index)
        {
            var availableButtons = GetAvailableButtons();
            if (availableButtons.Length == 0)
            {
                return;
            }

            var clampedIndex = Mathf.Clamp(index, 0, availableButtons.Length - 1);
            var selectedButton = availableButtons[clampedIndex];

            if (selectedButton == confirmButton)
            {
                HandleConfirm(selectedButton);
            }
            else
            {
                HandleDecline(selectedButton);
            }
        }

        /// <summary>
        /// Lists confirm, then cancel, each only if it is active in the hierarchy. With cancel
        /// inactive, index 0 is confirm and the count is 1.
        /// </summary>
        private BaseElementInteractable[] GetAvailableButtons()
        {
            var buttons = new System.Collections.Generic.List<BaseElementInteractable>(3);

            if (confirmButton != null && confirmButton.gameObject.activeInHierarchy)
            {
                buttons.Add(confirmButton);
            }

            if (cancelButton != null && cancelButton.gameObject.activeInHierarchy)
            {
                buttons.Add(cancelButton);
            }

            return buttons.ToArray();
        }

        private int GetButtonIndex(BaseElementInteractable button)
        {
            var availableButtons = GetAvailableButtons();

            for (var index = 0; index < availableButtons.Length; index++)
            {
                if (availableButtons[index] == button)
                {
                    return index;
                }
            }

            return 0;
        }

        /// <summary>
        /// Wraps by one step only, which matches the one-step input: with count 2, -1 becomes 1 and
        /// 2 becomes 0. A count of 0 or less gives 0.
        /// </summary>
        private int WrapIndex(int index, int count)
        {
            if (count <= 0)
            {
                return 0;
            }

            if (index < 0)
            {
                return count - 1;
            }

            if (index >= count)
            {
                return 0;
            }

            return index;
        }

        /// <summary>
        /// Places the glove to the left of the button, centred on its height. GetWorldCorners fills
        /// bottom-left, top-left, top-right and bottom-right, so corners 0 and 1 average to the
        /// middle of the left edge. Both points go to screen space with a null camera and then into
        /// the panel rect. The glove centre sits half its width left of that edge, then 52 units
        /// right: a left edge at -120 and a glove width of 80 give -120 - 40 + 52 = -108.
        /// </summary>
        private void MoveGloveTo(BaseElementInteractable button)
        {
            if (_gloveRect == null || _panelRect == null || button == null)
            {
                return;
            }

            var buttonRect = button.transform as RectTransform;
            if (buttonRect == null)
            {
                return;
            }

            var corners = new Vector3[4];
            buttonRect.GetWorldCorners(corners);

            var leftCenter = (corners[0] + corners[1]) * 0.5f;
            var leftScreenPoint = RectTransformUtility.WorldToScreenPoint(null, leftCenter);
            var centerScreenPoint = RectTransformUtility.WorldToScreenPoint(null, buttonRect.TransformPoint(buttonRect.rect.center));

            if (RectTransformUtility.ScreenPointToLocalPointInRectangle(_panelRect, leftScreenPoint, null, out var leftLocalPoint) &&
                RectTransformUtility.ScreenPointToLocalPointInRectangle(_panelRect, centerScreenPoint, null, out var centerLocalPoint))
            {
                var gloveHalfWidth = _gloveRect.rect.width * 0.5f;
                var gloveX = leftLocalPoint.x - gloveHalfWidth + 52f;
                _gloveRect.anchoredPosition = new Vector2(gloveX, centerLocalPoint.y);
                // The glove is shown only when both conversions succeed.
                _gloveRect.gameObject.SetActive(true);
            }
        }

        private void SetGloveVisible(bool visible)
        {
            if (_gloveRect != null)
            {
                _gloveRect.gameObject.SetActive(visible);
            }
        }

        /// <summary>
        /// Sends PropertyPurchaseOpened or PropertyPurchaseClosed through MMGameEvent only on a
        /// real change, so two closing paths in a row raise one closed event.
        /// </summary>
        private void SetEnemyPause(bool paused)
        {
            if (_enemiesPaused == paused)
            {
                return;
            }

            _enemiesPaused = paused;
            MMGameEvent.Trigger(paused ? "PropertyPurchaseOpened" : "PropertyPurchaseClosed");
        }

        /// <summary>
        /// Acquire and Release both key on this instance, so Show, Hide, OnDisable and OnDestroy
        /// all pair against the same owner.
        /// </summary>
        private void FreezeCharacter()
        {
            ModalGameplayUI.Acquire(this, true);
        }

        private void UnFreezeCharacter()
        {
            ModalGameplayUI.Release(this);
        }

        /// <summary>
        /// A null clip plays nothing. A still-missing AudioSource is looked up again on demand, and
        /// PlayOneShot lets sounds overlap.
        /// </summary>
        private void PlaySfx(AudioClip clip)
        {
            if (clip == null)
            {
                return;
            }

            if (audioSource == null)
            {
                audioSource = GetComponentInParent<AudioSource>();
            }

            if (audioSource != null)
            {
                audioSource.PlayOneShot(clip);
            }
        }
        #endregion
    }
}
