/*
 * Keeps the special-weapon HUD in step with a CharacterSpecialWeaponAbility found at runtime.
 * Update polls for the ability at a throttled interval until one turns up, then subscribes to its
 * StateChanged event. Each event runs Refresh, which applies unlock visibility, rebuilds the
 * family rows when the owned profiles change, and updates tints and the ready punch. After that,
 * every frame pushes charge to the bar, reapplies visibility for a few frames after an unlock
 * change and animates the punch. The first family row is the template object itself, and further
 * rows are clones that are destroyed on clear.
 */
using System;
using System.Collections.Generic;
using GallaTix.GarsaTo.Gameplay.SpecialWeapons;
using MoreMountains.Tools;
using MoreMountains.TopDownEngine;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace GallaTix.GarsaTo.UI.Views
{
    /// <summary>
    /// HUD presentation for the special weapon:
    ///   * fuel bar - reflects the ability's normalized charge,
    ///   * family row - one indicator per *owned* family, built at runtime from the ability's
    ///     profiles,
    ///   * mobile cast button - shows/hides with the unlock state.
    ///
    /// Unassigned references are resolved in <see cref="Awake"/>. The per-family icon is read at
    /// runtime from each profile's unlock item Icon.
    /// </summary>
    [AddComponentMenu("CashRPG/UI/Special Weapon HUD Controller")]
    public class SpecialWeaponHUDController : MonoBehaviour
    {
        [Header("Charge bar")]
        [SerializeField] private MMProgressBar fuelOilBar;
        [Tooltip("Root toggled with the weapon's unlock state. Defaults to the bar's own GameObject.")]
        [SerializeField] private GameObject fuelOilBarRoot;
        [Tooltip("HUDView owning the Fuel canvas group. Its Fuel entry ships hidden; this controller drives it after unlock.")]
        [SerializeField] private HUDView hudView;
        /// <summary>
        /// Key passed to hudView.ShowCanvasGroup and HideCanvasGroup for the fuel bar group.
        /// </summary>
        [SerializeField] private CanvasGroupType fuelBarGroupType = CanvasGroupType.Fuel;

        [Header("Family indicators")]
        [Tooltip("Reusable SpecialWeaponIndicator_Template under SpecialWeaponToggle.")]
        [SerializeField] private GameObject indicatorRoot;
        [SerializeField] private Image indicatorBackground;
        [SerializeField] private Image weaponGraphic;
        [Tooltip("Button on SpecialWeaponIndicator_Template. Auto-resolved when empty.")]
        [SerializeField] private Button indicatorButton;

        [Header("Selection and ready feedback")]
        [SerializeField] private Color readyColor = Color.white;
        /// <summary>
        /// Used for the selected family and for the mobile cast graphic whenever the ability
        /// reports it cannot cast.
        /// </summary>
        [SerializeField] private Color notReadyColor = new Color(1f, 1f, 1f, 0.45f);
        [Tooltip("Tint used by owned families that are not currently selected.")]
        [SerializeField] private Color unselectedColor = new Color(1f, 1f, 1f, 0.6f);
        [Tooltip("Scale punch played on the selected family when a new cast becomes available.")]
        [SerializeField] private float readyPunchScale = 1.15f;
        [SerializeField] private float readyPunchDuration = 0.18f;

        [Header("Mobile")]
        [Tooltip("ButtonY on the mobile HUD. Hidden until a special weapon is owned.")]
        [SerializeField] private GameObject mobileCastButton;
        [SerializeField] private Image mobileCastGraphic;

        [Header("Resolution")]
        [SerializeField] private float playerSearchInterval = 0.5f;

        [Header("Debug")]
        [SerializeField] private bool debugLogging;

        /// <summary>
        /// Charge changes smaller than this do not call UpdateBar01.
        /// </summary>
        private const float ChargeEpsilon = 0.0001f;
        /// <summary>
        /// Number of Updates after an unlock change that each reapply visibility.
        /// </summary>
        private const int VisibilitySettleFrames = 3;
        /// <summary>
        /// Name of the child Image that FindGraphic looks for inside an indicator root.
        /// </summary>
        private const string GraphicObjectName = "SpecialWeapon_Graphic";

        private CharacterSpecialWeaponAbility _ability;
        private CanvasGroup _barCanvasGroup;
        /// <summary>
        /// True while this controller has shown the fuel group, so Show and Hide run once per
        /// transition.
        /// </summary>
        private bool _fuelGroupShown;
        /// <summary>
        /// -1 means nothing has been applied yet; for any charge from 0 to 1 the gap is at least 1,
        /// so the next TickGauge always pushes.
        /// </summary>
        private float _lastAppliedCharge = -1f;
        private int _visibilityFramesRemaining;
        /// <summary>
        /// Unscaled time before which TryResolveAbility returns at once; OnEnable resets it to 0.
        /// </summary>
        private float _nextPlayerSearch;
        /// <summary>
        /// Last unlock state applied to the HUD; Update also reads it to notice that an unlocked
        /// ability has gone.
        /// </summary>
        private bool _lastUnlocked;
        /// <summary>
        /// Last CanCast seen by Refresh; only a false-to-true change starts the punch.
        /// </summary>
        private bool _lastReady;

        /// <summary>
        /// Collapsed rows show only the selected family; expanded rows show every owned family.
        /// </summary>
        private bool _familyPickerExpanded;
        private float _punchTimeRemaining;
        /// <summary>
        /// Row currently scaled by the punch; _punchBaseScale is what it is restored to.
        /// </summary>
        private GameObject _punchIndicator;
        private Vector3 _punchBaseScale = Vector3.one;

        // One row per owned family, built in catalog order from the ability's profiles.
        private readonly List<FamilyIndicator> _familyIndicators = new List<FamilyIndicator>(3);

        /// <summary>Runtime row for one owned family: binding, resolved visuals and wired button.</summary>
        private sealed class FamilyIndicator
        {
            public SpecialWeaponFamily Family;
            public SpecialWeaponProfile Profile;
            public GameObject Root;
            public Image Background;
            public Image Graphic;
            public Button Button;
            /// <summary>
            /// Kept so the exact delegate added to onClick can be removed in ClearFamilyIndicators.
            /// </summary>
            public UnityAction SelectAction;
            /// <summary>
            /// Scale captured when the row was configured, used as the rest scale for the punch.
            /// </summary>
            public Vector3 BaseScale;
        }

        // ---------------------------------------------------------------- Unity

        private void Awake()
        {
            // The true argument includes inactive children in the search.
            if (fuelOilBar == null) fuelOilBar = GetComponentInChildren<MMProgressBar>(true);
            if (fuelOilBarRoot == null && fuelOilBar != null) fuelOilBarRoot = fuelOilBar.gameObject;
            if (indicatorRoot != null)
            {
                indicatorBackground ??= indicatorRoot.GetComponent<Image>();
                indicatorButton ??= indicatorRoot.GetComponent<Button>();
                weaponGraphic ??= FindGraphic(indicatorRoot);
            }
            // Searches inactive parents too.
            if (hudView == null) hudView = GetComponentInParent<HUDView>(true);

            // Makes the row layout use each indicator's scale, so a punched row takes more width.
            if (TryGetComponent(out HorizontalLayoutGroup rowLayout)) rowLayout.childScaleWidth = true;
        }

        private void OnEnable()
        {
            // Starts from the locked presentation until an ability is resolved.
            ApplyLockedState();
            // Lets the first Update after enabling search at once.
            _nextPlayerSearch = 0f;
        }

        private void OnDisable()
        {
            // Drops the event subscription and the ability, so the next enable resolves a fresh
            // one.
            Unsubscribe();
            // Destroys the cloned rows and hides the template.
            ClearFamilyIndicators();
        }

        private void Update()
        {
            if (_ability == null)
            {
                if (_lastUnlocked)
                {
                    // The run (or its player) is gone: release the subscription and fall back to
                    // the prefab's locked presentation until another player resolves.
                    Unsubscribe();
                    ApplyLockedState();
                }
                // Throttled by _nextPlayerSearch, so most frames return at once.
                TryResolveAbility();
                return;
            }

            // These ticks run only while an ability is held.
            TickGauge();
            TickVisibilitySettle();
            TickPunch();
        }

        private void TickGauge()
        {
            // No bar updates while locked or without a bar.
            if (!_lastUnlocked || fuelOilBar == null) return;

            float charge = _ability.ChargeNormalized;
            // For example, 0.50003 after 0.5 differs by 0.00003, below 0.0001, so the bar is not
            // touched.
            if (Mathf.Abs(charge - _lastAppliedCharge) < ChargeEpsilon) return;

            _lastAppliedCharge = charge;
            fuelOilBar.UpdateBar01(charge);
        }

        private void TickVisibilitySettle()
        {
            if (_visibilityFramesRemaining <= 0) return;
            // With a count of 3, visibility is applied on three more Updates after the change, the
            // last as the count reaches 0.
            _visibilityFramesRemaining--;
            ApplyVisibility(_lastUnlocked);
        }

        // ---------------------------------------------------------------- Resolution

        /// <summary>
        /// Finds the player's special-weapon ability: the LevelManager's first player first, then
        /// a scene-wide search for an active instance.
        /// </summary>
        private void TryResolveAbility()
        {
            // Unscaled time keeps the search running while the game is paused.
            if (Time.unscaledTime < _nextPlayerSearch) return;
            // For example, an interval of 0.05 is raised to 0.1 seconds.
            _nextPlayerSearch = Time.unscaledTime + Mathf.Max(0.1f, playerSearchInterval);

            CharacterSpecialWeaponAbility ability = null;
            // Checks that a LevelManager instance exists before reading Instance.
            if (MMSingleton<LevelManager>.HasInstance &&
                LevelManager.Instance.Players != null &&
                LevelManager.Instance.Players.Count > 0)
            {
                Character player = LevelManager.Instance.Players[0];
                ability = player != null ? player.FindAbility<CharacterSpecialWeaponAbility>() : null;
            }

            // Fallback: any active ability in the scene, ignoring inactive ones.
            if (ability == null) ability = FindAnyObjectByType<CharacterSpecialWeaponAbility>(FindObjectsInactive.Exclude);
            if (ability == null) return;

            _ability = ability;
            // From here each StateChanged event runs Refresh.
            ability.StateChanged += HandleStateChanged;
            // Setting the opposite of the real state makes Refresh see a change, so visibility,
            // the charge reset and the settle frames all run.
            _lastUnlocked = !ability.IsUnlocked;   // force the first visibility application
            Log($"resolved ability on '{ability.name}'");
            Refresh();
        }

        private void Unsubscribe()
        {
            if (_ability == null) return;
            _ability.StateChanged -= HandleStateChanged;
            _ability = null;
        }

        // ---------------------------------------------------------------- Refresh

        private void HandleStateChanged()
        {
            Refresh();
        }

        private void Refresh()
        {
            // The mobile graphic is refreshed on every state change, locked or not.
            RefreshMobileCastGraphic();

            bool unlocked = _ability.IsUnlocked;
            if (unlocked != _lastUnlocked)
            {
                _lastUnlocked = unlocked;
                // Makes the next TickGauge push the charge even if it equals the last value.
                _lastAppliedCharge = -1f;
                ApplyVisibility(unlocked);
                // Restarts the frames during which TickVisibilitySettle reapplies this state.
                _visibilityFramesRemaining = VisibilitySettleFrames;
                Log($"unlock state -> {unlocked} (tier {_ability.CurrentTier})");
            }

            if (!unlocked)
            {
                // Locked abilities keep no rows.
                ClearFamilyIndicators();
                return;
            }

            // Rows first, so the visibility and tint passes that follow work on the current set.
            ReconcileFamilyIndicators();
            ApplyFamilyIndicatorVisibility();
            ApplyIndicatorTints();

            bool canCast = _ability.CanCast;
            if (canCast != _lastReady)
            {
                _lastReady = canCast;
                ApplyIndicatorTints();
                // Only a false-to-true change starts the punch; the selected row from
                // ApplyIndicatorTints is its target.
                if (canCast) _punchTimeRemaining = readyPunchDuration;
            }
        }

        /// <summary>
        /// Keeps exactly one row per owned family, in catalog order. The first row reuses the
        /// prefab's own object; additional rows are cloned from it at runtime.
        /// </summary>
        private void ReconcileFamilyIndicators()
        {
            var owned = BuildOwnedProfileList();
            // Same profiles in the same order: the rows and their listeners stay as they are.
            if (IndicatorsMatch(owned)) return;

            ClearFamilyIndicators();
            // Without a template or owned profiles the row stays empty after the clear.
            if (indicatorRoot == null || owned.Count == 0) return;

            // For example, three owned profiles give the template plus two clones.
            var roots = new List<GameObject>(owned.Count) { indicatorRoot };
            for (int i = 1; i < owned.Count; i++)
            {
                // Clones are parented to this transform with local values kept, and stay inactive
                // until ConfigureIndicator activates them.
                GameObject clone = Instantiate(indicatorRoot, transform, false);
                clone.SetActive(false);
                roots.Add(clone);
            }

            for (int i = 0; i < owned.Count; i++)
                ConfigureIndicator(roots[i], owned[i]);

            // Rebuilds the layout now so the new rows are placed in this frame.
            if (transform is RectTransform rectTransform)
                LayoutRebuilder.ForceRebuildLayoutImmediate(rectTransform);
        }

        /// <summary>Owned profiles in catalog-family order.</summary>
        private List<SpecialWeaponProfile> BuildOwnedProfileList()
        {
            var list = new List<SpecialWeaponProfile>(3);
            // The enum's declaration order sets the row order.
            foreach (SpecialWeaponFamily family in Enum.GetValues(typeof(SpecialWeaponFamily)))
            {
                if (_ability.TryGetOwnedProfile(family, out SpecialWeaponProfile profile))
                    list.Add(profile);
            }
            return list;
        }

        /// <summary>True when the current rows already bind exactly these profiles, in order.</summary>
        private bool IndicatorsMatch(IReadOnlyList<SpecialWeaponProfile> profiles)
        {
            if (_familyIndicators.Count != profiles.Count) return false;
            for (int i = 0; i < profiles.Count; i++)
            {
                // Compares by reference, so a different profile object for the same family, for
                // example a new tier, causes a rebuild.
                if (!ReferenceEquals(_familyIndicators[i].Profile, profiles[i])) return false;
            }
            return true;
        }

        private void ConfigureIndicator(GameObject root, SpecialWeaponProfile profile)
        {
            root.name = $"SpecialWeaponIndicator_{profile.Family}";

            Image background = root.GetComponent<Image>();
            Image graphic = FindGraphic(root);
            Button button = root.GetComponent<Button>();

            // Copied into a local so the lambda captures this row's family.
            SpecialWeaponFamily family = profile.Family;
            // This one delegate is both added here and stored for later removal.
            UnityAction action = () => HandleFamilyIndicatorClicked(family);
            if (button != null) button.onClick.AddListener(action);

            ApplyTierGraphic(graphic, profile.UnlockItem);

            // Rows are activated here, but ApplyFamilyIndicatorVisibility may hide them straight
            // after.
            root.SetActive(true);
            _familyIndicators.Add(new FamilyIndicator
            {
                Family = family,
                Profile = profile,
                Root = root,
                Background = background,
                Graphic = graphic,
                Button = button,
                SelectAction = action,
                BaseScale = root.transform.localScale
            });
        }

        /// <summary>
        /// Two-click selector: the first click expands the owned family row, the second click
        /// selects the clicked family on the ability and collapses the row.
        /// </summary>
        private void HandleFamilyIndicatorClicked(SpecialWeaponFamily family)
        {
            // While collapsed, a click on the visible row only expands the picker and selects
            // nothing.
            if (!_familyPickerExpanded)
            {
                _familyPickerExpanded = true;
                ApplyFamilyIndicatorVisibility();
                return;
            }

            // The second click selects the family and collapses to whatever the ability then
            // reports as its current family.
            _familyPickerExpanded = false;
            _ability?.SelectFamily(family);
            ApplyFamilyIndicatorVisibility();
            ApplyIndicatorTints();
        }

        /// <summary>Collapsed: show the selected family only. Expanded: show every owned family.</summary>
        private void ApplyFamilyIndicatorVisibility()
        {
            // Null when there is no ability or no current profile; collapsed rows then show
            // nothing.
            SpecialWeaponFamily? selected = _ability?.CurrentProfile?.Family;
            for (int i = 0; i < _familyIndicators.Count; i++)
            {
                FamilyIndicator entry = _familyIndicators[i];
                bool isSelected = selected.HasValue && entry.Family == selected.Value;
                // Nothing is shown while locked, whatever the picker state.
                SetActiveSafe(entry.Root, _lastUnlocked && (_familyPickerExpanded || isSelected));
            }

            if (transform is RectTransform rectTransform)
                LayoutRebuilder.ForceRebuildLayoutImmediate(rectTransform);
        }

        private void ClearFamilyIndicators()
        {
            // Restores any punched scale before the rows are destroyed.
            ResetPunchTarget();
            for (int i = 0; i < _familyIndicators.Count; i++)
            {
                FamilyIndicator entry = _familyIndicators[i];
                // Listeners are removed first, so the kept template carries no stale delegate.
                if (entry.Button != null && entry.SelectAction != null)
                    entry.Button.onClick.RemoveListener(entry.SelectAction);
                if (entry.Root == null) continue;

                entry.Root.SetActive(false);
                // Clones are destroyed, but the template is kept for the next build.
                if (entry.Root != indicatorRoot) Destroy(entry.Root);
            }
            _familyIndicators.Clear();

            if (indicatorRoot != null)
            {
                // Renamed back and hidden so the next build can reuse it as the first row.
                indicatorRoot.name = "SpecialWeaponIndicator_Template";
                indicatorRoot.SetActive(false);
            }
        }

        /// <summary>
        /// Shows or hides the indicators, the fuel bar, the mobile cast button and the Fuel canvas
        /// group together with the unlock state.
        /// </summary>
        private void ApplyVisibility(bool visible)
        {
            // When visible with rows, each row follows the selection and picker rules.
            if (visible && _familyIndicators.Count > 0)
                ApplyFamilyIndicatorVisibility();
            else
            {
                for (int i = 0; i < _familyIndicators.Count; i++)
                    SetActiveSafe(_familyIndicators[i].Root, false);
                // Without rows, only the template is hidden.
                if (_familyIndicators.Count == 0) SetActiveSafe(indicatorRoot, false);
            }
            SetActiveSafe(fuelOilBarRoot, visible);
            SetActiveSafe(mobileCastButton, visible);

            // Looked up once and cached on the first call where the root exists.
            if (_barCanvasGroup == null && fuelOilBarRoot != null)
                fuelOilBarRoot.TryGetComponent(out _barCanvasGroup);

            if (visible)
            {
                // Shows the HUD group only on the first visible call after being hidden.
                if (hudView != null && !_fuelGroupShown)
                {
                    hudView.ShowCanvasGroup(fuelBarGroupType);
                    _fuelGroupShown = true;
                }
                // Raises a partly transparent bar group to full opacity.
                if (_barCanvasGroup != null && _barCanvasGroup.alpha < 1f)
                    _barCanvasGroup.alpha = 1f;
            }
            else if (hudView != null && _fuelGroupShown)
            {
                hudView.HideCanvasGroup(fuelBarGroupType);
                _fuelGroupShown = false;
            }
        }

        private void ApplyTierGraphic(Image target, MoreMountains.InventoryEngine.InventoryItem item)
        {
            if (target == null) return;
            if (item != null && item.Icon != null)
            {
                target.sprite = item.Icon;
                return;
            }

            // A missing Icon must be loud rather than guessed: blank the slot and name the item.
            target.sprite = null;
            // A null item blanks the slot without a warning.
            if (item != null)
                Debug.LogWarning($"[SpecialWeaponHUD] '{item.ItemID}' has no Icon assigned, so its family indicator is blank.", this);
        }

        /// <summary>
        /// The selected family uses the ready/not-ready tint (cyan while Bruma is selected and
        /// active); other owned families use the unselected tint.
        /// </summary>
        private void ApplyIndicatorTints()
        {
            SpecialWeaponFamily? selected = _ability?.CurrentProfile?.Family;
            FamilyIndicator selectedEntry = null;
            for (int i = 0; i < _familyIndicators.Count; i++)
            {
                FamilyIndicator entry = _familyIndicators[i];
                bool isSelected = selected.HasValue && entry.Family == selected.Value;
                Color tint = Color.white;
                // Order of tint rules: unselected rows use unselectedColor, a selected Bruma that
                // is active is cyan, otherwise ready or not-ready.
                if (!isSelected) tint = unselectedColor;
                else if (_ability.IsBrumaSelected && _ability.IsBrumaActive) tint = new Color(0.40f, 1f, 0.95f);
                else tint = _ability.CanCast ? readyColor : notReadyColor;

                if (entry.Background != null) entry.Background.color = tint;
                if (entry.Graphic != null) entry.Graphic.color = tint;
                if (isSelected) selectedEntry = entry;
            }

            // The selected row becomes the punch target; null clears it.
            SetPunchTarget(selectedEntry);
        }

        private void SetPunchTarget(FamilyIndicator entry)
        {
            GameObject target = entry != null ? entry.Root : null;
            // The same target keeps a running punch going.
            if (_punchIndicator == target) return;

            // Restores the old target's scale and cancels any running punch.
            ResetPunchTarget();
            if (entry != null)
            {
                _punchIndicator = entry.Root;
                _punchBaseScale = entry.BaseScale;
            }
        }

        private void TickPunch()
        {
            if (_punchTimeRemaining <= 0f || _punchIndicator == null) return;
            _punchTimeRemaining -= Time.unscaledDeltaTime;
            // t runs from 1 down to 0, so sin(t·π) rises to 1 and falls back. With 0.18 s and
            // 1.15, at 0.09 s left t is 0.5 and the scale peaks at 1.15.
            float t = Mathf.Clamp01(_punchTimeRemaining / Mathf.Max(0.01f, readyPunchDuration));
            float scale = Mathf.Lerp(1f, readyPunchScale, Mathf.Sin(t * Mathf.PI));
            _punchIndicator.transform.localScale = _punchBaseScale * scale;
            // Snaps back to the exact rest scale once time runs out.
            if (_punchTimeRemaining <= 0f) _punchIndicator.transform.localScale = _punchBaseScale;
        }

        private void ResetPunchTarget()
        {
            if (_punchIndicator != null) _punchIndicator.transform.localScale = _punchBaseScale;
            _punchIndicator = null;
            _punchTimeRemaining = 0f;
        }

        private void RefreshMobileCastGraphic()
        {
            if (mobileCastGraphic == null) return;

            MoreMountains.InventoryEngine.InventoryItem item = _ability != null ? _ability.CurrentTierItem : null;
            mobileCastGraphic.sprite = item != null ? item.Icon : null;
            // Hidden when there is no tier item or icon.
            mobileCastGraphic.enabled = mobileCastGraphic.sprite != null;
            mobileCastGraphic.preserveAspect = true;
            // Keeps the graphic from catching pointer events meant for the cast button.
            mobileCastGraphic.raycastTarget = false;
            mobileCastGraphic.color = _ability != null && _ability.CanCast ? readyColor : notReadyColor;
        }

        /// <summary>Resets to the locked presentation.</summary>
        private void ApplyLockedState()
        {
            RefreshMobileCastGraphic();
            _familyPickerExpanded = false;
            // Rows are cleared before ApplyVisibility(false), so it finds no rows and hides the
            // template directly.
            ClearFamilyIndicators();
            ApplyVisibility(false);

            // Reset after ApplyVisibility, so a later resolve or unlock is seen as a change.
            _lastUnlocked = false;
            _lastReady = false;
            _lastAppliedCharge = -1f;
            _visibilityFramesRemaining = 0;
        }

        // ---------------------------------------------------------------- Helpers

        /// <summary>
        /// Finds the child Image named <see cref="GraphicObjectName"/> inside an indicator root.
        /// </summary>
        private static Image FindGraphic(GameObject root)
        {
            if (root == null) return null;
            // The search includes inactive children and the root itself, and returns the first
            // Image with a matching name.
            Image[] images = root.GetComponentsInChildren<Image>(true);
            for (int i = 0; i < images.Length; i++)
            {
                if (images[i] != null && images[i].name == GraphicObjectName) return images[i];
            }
            return null;
        }

        private static void SetActiveSafe(GameObject target, bool active)
        {
            // Skips SetActive when the state already matches.
            if (target != null && target.activeSelf != active) target.SetActive(active);
        }

        private void Log(string message)
        {
            if (debugLogging) Debug.Log($"[SpecialWeaponHUD] {message}", this);
        }

        // ---------------------------------------------------------------- Diagnostics

        /// <summary>
        /// Read-only text snapshot of the controller's references, the ability state, the
        /// indicator rows and the current visibility.
        /// </summary>
        public string BuildStateReport()
        {
            // Describes a GameObject's own active flag and whether it is active in the hierarchy.
            string Describe(GameObject target) => target == null
                ? "<missing ref>"
                : $"{target.name} (activeSelf={target.activeSelf}, inHierarchy={target.activeInHierarchy})";

            // "<fallback>" is printed when the ability has no explicit selected family.
            string scene = _ability == null ? "<no ability resolved>" : $"unlocked={_ability.IsUnlocked}, selected={(_ability.SelectedFamily.HasValue ? _ability.SelectedFamily.Value.ToString() : "<fallback>")}, active={_ability.CurrentProfile?.Family.ToString() ?? "<none>"}, tier={_ability.CurrentTier}, mp={_ability.CurrentMp:0.#}/{_ability.MaxMp:0.#}, casts={_ability.ChargesAvailable}, regenFrozen={_ability.IsRegenFrozen}";
            var indicatorReport = new List<string>(_familyIndicators.Count);
            for (int i = 0; i < _familyIndicators.Count; i++)
            {
                FamilyIndicator entry = _familyIndicators[i];
                indicatorReport.Add($"{entry.Family}:tier{entry.Profile.Tier}:{Describe(entry.Root)}");
            }
            CanvasGroup barCanvasGroup = _barCanvasGroup;
            // Looks up the canvas group without caching it, so the report changes no controller
            // state.
            if (barCanvasGroup == null && fuelOilBarRoot != null) fuelOilBarRoot.TryGetComponent(out barCanvasGroup);

            return $"controller on '{name}' (enabled={enabled}, inHierarchy={gameObject.activeInHierarchy})\n" +
                   $"  ability      : {scene}\n" +
                   $"  hudView      : {(hudView != null ? $"{hudView.name} (group {fuelBarGroupType}, shown={_fuelGroupShown})" : "<not resolved — Fuel alpha not managed>")}\n" +
                   $"  fuelOilBar   : {(fuelOilBar != null ? fuelOilBar.name : "<missing ref>")} | root {Describe(fuelOilBarRoot)} | canvasGroupAlpha={(barCanvasGroup != null ? barCanvasGroup.alpha.ToString("0.##") : "n/a")}\n" +
                   $"  template     : {Describe(indicatorRoot)} | button={(indicatorButton != null ? indicatorButton.name : "<missing ref>")}\n" +
                   $"  indicators   : expanded={_familyPickerExpanded} | {(indicatorReport.Count > 0 ? string.Join(" | ", indicatorReport) : "<none>")}\n" +
                   $"  mobileButton : {Describe(mobileCastButton)}";
        }
    }
}
