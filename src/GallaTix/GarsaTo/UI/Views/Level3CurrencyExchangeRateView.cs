/*
 * Shows the Orc money exchange rate in a collapsible panel that is visible only when the active
 * scene name contains a configured token, or always if that check is turned off. Awake fills in
 * missing UI references by searching child object names, turns off raycasts on display-only
 * graphics, sets the open state and draws the first rate. While enabled, the component listens for
 * time-of-day events and active scene changes. On each day or night event it stores the day, asks
 * the economy controller to advance on night, and redraws the rate. RefreshRate formats the
 * inflation controller's rate and raises a change event whenever the shown text differs from the
 * previous one.
 */
using GallaTix.GarsaTo.Gameplay;
using MoreMountains.Tools;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace GallaTix.GarsaTo.UI.Views
{
    public class Level3CurrencyExchangeRateView : MonoBehaviour, MMEventListener<TimeOfDayEvent>
    {
        [Header("Scene Guard")]
        [SerializeField] private bool restrictToLevel3Scene = true;
        /// <summary>
        /// Matched as a substring of the active scene name, so a name such as "Level3_Boss" also
        /// passes; an empty token hides the panel while the restriction is on.
        /// </summary>
        [SerializeField] private string level3SceneNameToken = "Level3";

        [Header("Inflation")]
        [SerializeField] private InflationProfileSO inflationProfile;
        [SerializeField] private bool applyInflation = true;

        [Header("UI")]
        [SerializeField] private GameObject root;
        [SerializeField] private GameObject rateContainer;
        [SerializeField] private TMP_Text orcRateText;
        [SerializeField] private Button toggleButton;
        [SerializeField] private RectTransform toggleArrow;
        [SerializeField] private bool startsOpen = true;
        [SerializeField] private float openArrowZRotation = 270f;
        [SerializeField] private float closedArrowZRotation = 90f;
        /// <summary>
        /// Composite format string that receives the rate as argument 0; with the default, 1.2345
        /// shows as "1.23" and 2 shows as "2".
        /// </summary>
        [SerializeField] private string rateFormat = "{0:0.##}";

        private int _currentDay;
        private bool _isOpen;
        /// <summary>
        /// Stays false until the first RefreshRate that has a text component, so the first display
        /// never raises a change event.
        /// </summary>
        private bool _hasDisplayedRate;
        private float _lastDisplayedRate;
        /// <summary>
        /// Changes are detected on the formatted text, so a rate change smaller than the display
        /// precision raises no event.
        /// </summary>
        private string _lastDisplayedRateText;

        private void Awake()
        {
            // Must run before ApplyVisibility and RefreshRate, which skip any reference that is
            // still null.
            AutoResolveReferences();
            DisablePassiveRaycastTargets();

            _isOpen = startsOpen;
            ApplyVisibility();
            // OnEnable follows Awake and refreshes again; that second call raises an event only if
            // the formatted text changed in between.
            RefreshRate();
        }

        private void OnEnable()
        {
            this.MMEventStartListening<TimeOfDayEvent>();
            SceneManager.activeSceneChanged += HandleActiveSceneChanged;
            DisablePassiveRaycastTargets();

            if (toggleButton != null)
            {
                // Paired with RemoveListener in OnDisable so that repeated enable cycles do not
                // stack Toggle handlers.
                toggleButton.onClick.AddListener(Toggle);
            }

            ApplyVisibility();
            RefreshRate();
        }

        private void OnDisable()
        {
            this.MMEventStopListening<TimeOfDayEvent>();
            SceneManager.activeSceneChanged -= HandleActiveSceneChanged;

            if (toggleButton != null)
            {
                toggleButton.onClick.RemoveListener(Toggle);
            }
        }

        private void DisablePassiveRaycastTargets()
        {
            // These are visual-only rate panels. Keep the actual toggle button raycastable.
            SetRaycastTarget(root, false);
            SetRaycastTarget(rateContainer, false);

            if (orcRateText != null)
            {
                orcRateText.raycastTarget = false;
            }

            if (toggleButton != null && toggleButton.targetGraphic != null)
            {
                // The button's target graphic may be the root or container graphic just turned
                // off, so it is turned back on afterwards.
                toggleButton.targetGraphic.raycastTarget = true;
            }
        }

        public void OnMMEvent(TimeOfDayEvent eventType)
        {
            // Other time-of-day phases are ignored and leave the stored day and the displayed rate
            // unchanged.
            if (eventType.EventType != TimeOfDay.Day && eventType.EventType != TimeOfDay.Night)
            {
                return;
            }

            _currentDay = eventType.CurrentDay;
            if (eventType.EventType == TimeOfDay.Night)
            {
                // Runs before RefreshRate so the rate read next reflects the economy advanced for
                // this night; skipped when no controller instance exists.
                Level3EconomyStateController.Instance?.EnsureAdvancedForNightEvent(eventType.CurrentDay);
            }
            RefreshRate();
        }

        private void HandleActiveSceneChanged(Scene previousScene, Scene nextScene)
        {
            ApplyVisibility();
            RefreshRate();
        }

        private void Toggle()
        {
            _isOpen = !_isOpen;
            ApplyVisibility();
        }

        private void ApplyVisibility()
        {
            bool visible = IsLevel3Scene();

            // The root is not deactivated when it is this component's own object, because that
            // would disable this component and stop its event and scene handling.
            if (root != null && root != gameObject)
            {
                root.SetActive(visible);
            }

            if (toggleButton != null)
            {
                toggleButton.gameObject.SetActive(visible);
                toggleButton.interactable = visible;
            }

            if (rateContainer != null)
            {
                // The open state survives a scene change, so the container comes back in the same
                // state when a matching scene becomes active.
                rateContainer.SetActive(visible && _isOpen);
            }

            if (toggleArrow != null)
            {
                Vector3 eulerAngles = toggleArrow.localEulerAngles;
                // The arrow follows _isOpen even while hidden; with the defaults, open is 270
                // degrees and closed is 90.
                eulerAngles.z = _isOpen ? openArrowZRotation : closedArrowZRotation;
                toggleArrow.localEulerAngles = eulerAngles;
            }
        }

        private void RefreshRate()
        {
            if (orcRateText == null)
            {
                return;
            }

            if (!Level3InflationController.TryGetExchangeRate(MoneyType.Orc, applyInflation, inflationProfile, _currentDay, out float rate))
            {
                // Fallback when no rate is available, so the default format shows "1".
                rate = 1f;
            }

            // The day sent with the change event comes from the inflation controller when one
            // exists, and so it can differ from the stored day used to look up the rate.
            int effectiveDay = GetEffectiveCurrentDay();
            string rateText = string.Format(rateFormat, rate);
            // Example: the previous text is "1.2" and the new rate 1.25 formats as "1.25", so the
            // event fires with the old value 1.2 and the new value 1.25.
            bool valueChanged = _hasDisplayedRate && rateText != _lastDisplayedRateText;

            orcRateText.text = rateText;

            if (valueChanged)
            {
                Level3ExchangeRateChangedEvent.Trigger(
                    effectiveDay,
                    _lastDisplayedRate,
                    rate,
                    _lastDisplayedRateText,
                    rateText);
            }

            // Updated only after the trigger so that the event carries the previous values.
            _hasDisplayedRate = true;
            _lastDisplayedRate = rate;
            _lastDisplayedRateText = rateText;
        }

        private int GetEffectiveCurrentDay()
        {
            return Level3InflationController.Instance != null
                ? Level3InflationController.Instance.CurrentDay
                : _currentDay;
        }

        private bool IsLevel3Scene()
        {
            if (!restrictToLevel3Scene)
            {
                return true;
            }

            string sceneName = SceneManager.GetActiveScene().name;
            // An empty scene name or an empty token counts as not a matching scene.
            return !string.IsNullOrEmpty(sceneName) &&
                   !string.IsNullOrEmpty(level3SceneNameToken) &&
                   sceneName.Contains(level3SceneNameToken);
        }

        private void AutoResolveReferences()
        {
            if (root == null)
            {
                root = gameObject;
            }

            // The assignment above means root is set by now, so the searches start from root.
            Transform rootTransform = root != null ? root.transform : transform;

            if (rateContainer == null)
            {
                Transform container = FindChild(rootTransform, "OrcMoneyExchangeRateContainer");
                rateContainer = container != null ? container.gameObject : null;
            }

            if (orcRateText == null)
            {
                Transform valueTransform = FindChild(rootTransform, "ExchangeRate_OrcMoney_Value");
                if (valueTransform != null)
                {
                    orcRateText = valueTransform.GetComponent<TMP_Text>();
                    if (orcRateText == null)
                    {
                        orcRateText = valueTransform.GetComponentInChildren<TMP_Text>(true);
                    }
                }
            }

            if (toggleButton == null)
            {
                // FindChild compares whole object names, so the slash is matched literally as part
                // of one name, not read as a hierarchy path.
                Transform buttonTransform = FindChild(rootTransform, "OrcMoneyExchangeRate_Show/Hide Button");
                if (buttonTransform != null)
                {
                    toggleButton = buttonTransform.GetComponent<Button>();
                    // When the button had to be found here, its own transform becomes the arrow
                    // and replaces any arrow set in the inspector.
                    toggleArrow = buttonTransform as RectTransform;
                }
            }

            if (toggleArrow == null && toggleButton != null)
            {
                toggleArrow = toggleButton.transform as RectTransform;
            }
        }

        private static Transform FindChild(Transform root, string childName)
        {
            if (root == null)
            {
                return null;
            }

            // The search includes root itself and inactive descendants, so hidden panels are
            // found; when names repeat, the first match in hierarchy order wins.
            Transform[] transforms = root.GetComponentsInChildren<Transform>(true);
            foreach (Transform candidate in transforms)
            {
                if (candidate.name == childName)
                {
                    return candidate;
                }
            }

            return null;
        }

        private static void SetRaycastTarget(GameObject target, bool raycastTarget)
        {
            if (target == null)
            {
                return;
            }

            // Only a Graphic on the object itself is changed; its children keep their own
            // settings.
            Graphic graphic = target.GetComponent<Graphic>();
            if (graphic != null)
            {
                graphic.raycastTarget = raycastTarget;
            }
        }
    }
}
