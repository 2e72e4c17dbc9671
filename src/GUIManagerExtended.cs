/*
 * Drives the in-game HUD: it fills the fuel and wealth bar images, and it shows or hides the HUD
 * group, the mobile button groups, two button groups found by name and the pause button. These
 * react to dialogue conversations, minigame tutorial events, manual subtitles and modal gameplay
 * UI. Every visibility change ends in ApplyHUDVisibility or SetActivePauseButton, which record the
 * requested state and then hide everything while ModalGameplayUI.IsActive, so
 * RefreshModalPresentation can reapply the request later. ResolveReferences runs first and fills
 * unset Inspector references by searching children by name. On mobile input, LateUpdate brings the
 * HUD back during a hidden manual subtitle when an enemy collider comes near the player.
 */
using PixelCrushers.DialogueSystem;
using MoreMountains.TopDownEngine;
using MoreMountains.Tools;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

/// <summary>
/// Use this class to manage in game gui like score, health, messages, etc
/// </summary>
public class GUIManagerExtended : MMSingleton<GUIManagerExtended>, MMEventListener<MinigameTutorialEvent>
{
    [Header("Manual Subtitle Mobile HUD")]
    [Tooltip("Keeps mobile HUD and joystick visible while a manual subtitle is active if enemies are within proximity.")]
    [SerializeField] protected bool keepHudVisibleNearEnemies = true;
    [Min(0f)]
    [SerializeField] protected float manualSubtitleEnemyProximityRadius = 3f;
    /// <summary>
    /// The proximity query returns only colliders on these layers, and each hit must still pass the
    /// enemy checks in ShouldKeepHudVisibleForManualSubtitle.
    /// </summary>
    [SerializeField] protected LayerMask manualSubtitleEnemyMask = 1 << 13;

    [Tooltip("the fuel bars to update")]
    public Image[] FuelBars;
    [Tooltip("the wealth bars to update")]
    public Image[] WealthBars;
    [Tooltip("the HUD")]
    public CanvasGroup canvasGroupHUD;
    /// <summary>
    /// These button and joystick groups fade together with the HUD; when the array is left empty,
    /// ResolveMobileButtonCanvasGroups fills it from named children under the HUD.
    /// </summary>
    public CanvasGroup[] buttonMobileHUD;
    public Transform pauseButton;

    /// <summary>
    /// True between the dialogue conversationStarted and conversationEnded callbacks; while it is
    /// set, SetCanvasGroupdHUDVisibility ignores requests and LateUpdate only maintains the player
    /// lock.
    /// </summary>
    protected bool _inConversation;
    /// <summary>
    /// _manualSubtitleActive marks a manual subtitle on mobile input, and _manualSubtitleHudHidden
    /// says whether that subtitle actually hid the HUD; LateUpdate acts only while both are true.
    /// </summary>
    protected bool _manualSubtitleActive;
    protected bool _manualSubtitleHudHidden;
    /// <summary>
    /// Last alpha asked for, before any modal override; RefreshModalPresentation reapplies it, so a
    /// modal that forced alpha 0 does not lose the value to restore.
    /// </summary>
    private float _requestedHudAlpha = 1f;
    /// <summary>
    /// Last pause button visibility asked for, kept apart from the modal override in the same way
    /// as the alpha.
    /// </summary>
    private bool _requestedPauseVisible = true;
    /// <summary>
    /// Whether joysticks should keep their current drag while hidden; it is honoured only while the
    /// HUD is hidden for an active manual subtitle.
    /// </summary>
    private bool _preserveManualSubtitleDrag;
    private MMTouchJoystickExtended[] _mobileJoysticks;
    /// <summary>
    /// This buffer is reused for every proximity query, so at most eight colliders are examined per
    /// check.
    /// </summary>
    protected readonly Collider2D[] _manualSubtitleEnemyResults = new Collider2D[8];
    private CanvasGroup _carrielButtonCanvasGroup;
    private CanvasGroup _carrielDesktopButtonCanvasGroup;

    protected override void Awake()
    {
        base.Awake();
        ResolveReferences();

        if (canvasGroupHUD != null)
        {
            // Captures the authored alpha as the requested value, so the RefreshModalPresentation
            // call in OnEnable, which Unity runs after Awake, keeps that state instead of forcing
            // full visibility.
            _requestedHudAlpha = canvasGroupHUD.alpha;
        }

        if (pauseButton != null)
        {
            _requestedPauseVisible = pauseButton.gameObject.activeSelf;
        }
    }

    /// <summary>
    /// On LateUpdate we keep the player lock and restore the HUD when enemies are near during a manual subtitle
    /// </summary>
    protected virtual void LateUpdate()
    {
        // Runs before any early return, so the lock is maintained every frame, even during
        // conversations and subtitles.
        ModalGameplayUI.MaintainPlayerLock();

        // Handles only the mobile case where a manual subtitle hid the HUD outside a conversation.
        if (_inConversation || !_manualSubtitleActive || !_manualSubtitleHudHidden || !IsMobileInputActive())
        {
            return;
        }

        // The check repeats each frame, so an enemy walking into range restores the HUD
        // mid-subtitle; after that _manualSubtitleHudHidden is false and the HUD stays shown for
        // the rest of the subtitle.
        if (ShouldKeepHudVisibleForManualSubtitle())
        {
            _manualSubtitleHudHidden = false;
            ApplyHUDVisibility(1f);
        }
    }

    /// <summary>
    /// On enable, we grab our components
    /// </summary>
    protected virtual void OnEnable()
    {
        ResolveReferences();
        InitializeHUDRaycasts();
        // Reapplies the requested HUD alpha and pause state, which hides them if a modal is
        // already open when this component enables.
        RefreshModalPresentation();
        this.MMEventStartListening<MinigameTutorialEvent>();
        if (DialogueManager.instance != null)
        {
            DialogueManager.instance.conversationStarted += OnConversationStarted;
            DialogueManager.instance.conversationEnded += OnConversationEnded;
        }

        //---- this is where we auto switch to desktop
        InputManager originalInputInstance = MMSingleton<InputManager>.HasInstance
            ? MMSingleton<InputManager>.Instance
            : FindFirstObjectByType<InputManager>();
        if (originalInputInstance != null)
        {
            // Forcing Desktop here makes IsMobileInputActive return false until something sets the
            // forced mode to Mobile, so the manual subtitle paths stay inactive until then.
            originalInputInstance.InputForcedMode = InputManager.InputForcedModes.Desktop;

        }

    }

    /// <summary>
    /// Makes a visible HUD clickable on enable; it is skipped during a conversation so the hidden
    /// HUD does not catch input.
    /// </summary>
    protected virtual void InitializeHUDRaycasts()
    {
        if (_inConversation)
        {
            return;
        }

        if (canvasGroupHUD != null && canvasGroupHUD.alpha > 0f)
        {
            canvasGroupHUD.blocksRaycasts = true;
        }
    }

    protected void OnConversationStarted(Transform t)
    {
        SetInConversation(true);
        // Calls ApplyHUDVisibility directly and bypasses the guard in
        // SetCanvasGroupdHUDVisibility, so the HUD hides even while a manual subtitle is active.
        ApplyHUDVisibility(0f);
    }

    protected void OnConversationEnded(Transform t)
    {
        SetInConversation(false);
        // Goes through the guarded path, so if a manual subtitle is still active the HUD stays as
        // that subtitle left it.
        SetCanvasGroupdHUDVisibility(1f);
    }

    protected void SetInConversation(bool inConversation)
    {
        _inConversation = inConversation;
    }
    /// <summary>
    /// we update the fuel bar at the start screen
    /// </summary>
    /// <param name="currentFuel"></param>
    /// <param name="minFuel"></param>
    /// <param name="maxFuel"></param>
    /// <param name="playerID"></param>
    public virtual void UpdateFuelBar(float currentFuel, float minFuel, float maxFuel, string playerID)
    {
        if (FuelBars == null)
        {
            return;
        }

        if (FuelBars.Length == 0)
        {
            return;
        }

        foreach (Image _bar in FuelBars)
        {
            if (_bar == null)
            {
                continue;
            }

            if (maxFuel != 0)
            {
                // Example: current 30 and max 120 give a fill of 0.25; with a zero max the bars
                // are left as they were.
                _bar.fillAmount = currentFuel / maxFuel;
            }
        }

    }
    /// <summary>
    /// we update the wealth bar based health value
    /// </summary>
    /// <param name="currentWealth"></param>
    /// <param name="minWealth"></param>
    /// <param name="maxWealth"></param>
    public virtual void UpdateWealthBar(float currentWealth, float minWealth, float maxWealth)
    {
        if (WealthBars == null)
        {
            return;
        }

        if (WealthBars.Length == 0)
        {
            return;
        }

        foreach (Image _bar in WealthBars)
        {
            if (_bar == null)
            {
                continue;
            }

            if (maxWealth != 0)
            {
                // Same division as the fuel bars: current 50 and max 200 give 0.25, and a zero max
                // leaves the bars unchanged.
                _bar.fillAmount = currentWealth / maxWealth;
            }
        }

    }
    ///<summary>
    /// we use this to hide/unhide hud during shop UI screen
    /// </summary>
    protected virtual void SetCanvasGroupdHUDVisibility(float alpha)
    {
        // Requests from tutorials and conversation end are dropped while a conversation or a
        // manual subtitle owns the HUD.
        if (_inConversation || _manualSubtitleActive)
        {
            return;
        }

        ApplyHUDVisibility(alpha);
    }

    public virtual void RestoreHUDVisibility()
    {
        // The conversation and subtitle flags are cleared first so the guarded call below cannot
        // be ignored, and then the HUD and pause button are shown.
        SetInConversation(false);
        _manualSubtitleActive = false;
        _manualSubtitleHudHidden = false;
        _preserveManualSubtitleDrag = false;
        SetCanvasGroupdHUDVisibility(1f);
        SetActivePauseButton(true);
    }

    public virtual void SetMobileManualSubtitleActive(bool active)
    {
        SetMobileManualSubtitleActive(active, false);
    }

    public virtual void SetMobileManualSubtitleActive(bool active, bool preserveActiveJoystickDrag)
    {
        // Without mobile input a subtitle never hides the HUD; only deactivation is processed, to
        // clear the flags and release any joystick drag preservation.
        if (!IsMobileInputActive())
        {
            if (!active)
            {
                _manualSubtitleActive = false;
                _manualSubtitleHudHidden = false;
                _preserveManualSubtitleDrag = false;
                SetJoystickDragPreservation(false);
            }

            return;
        }

        _manualSubtitleActive = active;
        _preserveManualSubtitleDrag = active && preserveActiveJoystickDrag;

        // An enemy near the player keeps the HUD visible and marks it as not hidden, so LateUpdate
        // has nothing to do.
        if (active && !_inConversation && ShouldKeepHudVisibleForManualSubtitle())
        {
            _manualSubtitleHudHidden = false;
            ApplyHUDVisibility(1f);
            return;
        }

        // Trace: active true with no enemy near sets hidden true and alpha 0; active false sets
        // hidden false and alpha 1, or alpha 0 if a conversation is running.
        _manualSubtitleHudHidden = active;
        ApplyHUDVisibility(active || _inConversation ? 0f : 1f);
    }

    protected virtual void ApplyHUDVisibility(float alpha)
    {
        // The request is stored before the modal override, so a modal forces alpha 0 without
        // losing the value to restore.
        _requestedHudAlpha = alpha;

        if (ModalGameplayUI.IsActive)
        {
            alpha = 0f;
        }

        if (canvasGroupHUD != null)
        {
            canvasGroupHUD.alpha = alpha;
            // Raycast blocking follows visibility, so a faded group does not swallow touches or
            // clicks.
            canvasGroupHUD.blocksRaycasts = alpha > 0f;
        }

        if (buttonMobileHUD != null)
        {
            foreach (CanvasGroup group in buttonMobileHUD)
            {
                if (group == null)
                {
                    continue;
                }

                group.alpha = alpha;
                group.blocksRaycasts = alpha > 0f;
            }
        }

        if (_carrielButtonCanvasGroup != null)
        {
            _carrielButtonCanvasGroup.alpha = alpha;
            _carrielButtonCanvasGroup.blocksRaycasts = alpha > 0f;
        }

        if (_carrielDesktopButtonCanvasGroup != null)
        {
            _carrielDesktopButtonCanvasGroup.alpha = alpha;
            _carrielDesktopButtonCanvasGroup.blocksRaycasts = alpha > 0f;
        }

        // Joysticks keep an active drag through the fade only when the HUD is actually hidden by a
        // manual subtitle that asked for it, outside conversations and modals; any other call
        // turns preservation off.
        SetJoystickDragPreservation(
            alpha <= 0f &&
            _manualSubtitleActive &&
            _preserveManualSubtitleDrag &&
            !_inConversation &&
            !ModalGameplayUI.IsActive);
    }

    private void SetJoystickDragPreservation(bool preserve)
    {
        if (_mobileJoysticks == null)
        {
            return;
        }

        foreach (MMTouchJoystickExtended joystick in _mobileJoysticks)
        {
            if (joystick != null)
            {
                joystick.SetPreserveActiveDragWhileHidden(preserve);
            }
        }
    }

    protected virtual void SetActivePauseButton(bool isActive)
    {
        // Records the request and then shows the button only if no modal is active;
        // RefreshModalPresentation reuses the recorded value.
        _requestedPauseVisible = isActive;

        if (pauseButton != null)
        {
            pauseButton.gameObject.SetActive(isActive && !ModalGameplayUI.IsActive);
        }
    }

    public void RefreshModalPresentation()
    {
        // Reapplies the stored requests against the current modal state; for example, a stored
        // alpha of 1 becomes visible again once ModalGameplayUI.IsActive is false.
        ApplyHUDVisibility(_requestedHudAlpha);
        SetActivePauseButton(_requestedPauseVisible);
    }

    /// <summary>
    /// called when we receive a minigame tutorial event and show or hide the HUD and pause button
    /// </summary>
    /// <param name="eventType"></param>
    public void OnMMEvent(MinigameTutorialEvent eventType)
    {
        // HUD changes take the guarded path and are ignored during conversations or manual
        // subtitles, but the pause button always follows the event; ShowPanelPopUp changes
        // nothing.
        switch (eventType.EventType)
        {
            case MinigameTutorialType.ShowInstructions:
                SetCanvasGroupdHUDVisibility(0f);
                SetActivePauseButton(false);
                break;
            case MinigameTutorialType.HideInstructions:
                SetCanvasGroupdHUDVisibility(1f);
                SetActivePauseButton(true);
                break;
            case MinigameTutorialType.ShowPanel:
                SetCanvasGroupdHUDVisibility(1f);
                SetActivePauseButton(true);
                break;
            case MinigameTutorialType.HidePanel:
                SetCanvasGroupdHUDVisibility(0f);
                SetActivePauseButton(false);
                break;
            case MinigameTutorialType.ShowPanelPopUp:
                break;

        }
    }

    protected virtual void ResolveReferences()
    {
        // Joysticks are collected with inactive children included, so drag preservation also
        // reaches joysticks shown later.
        _mobileJoysticks = GetComponentsInChildren<MMTouchJoystickExtended>(true);
        // Prefers a child named ButtonRT_Mobile and falls back to ButtonRT; this group and
        // ButtonRT_Desktop fade with the HUD.
        _carrielButtonCanvasGroup =
            this.FindChildComponentByName<CanvasGroup>("ButtonRT_Mobile") ??
            this.FindChildComponentByName<CanvasGroup>("ButtonRT");
        _carrielDesktopButtonCanvasGroup = this.FindChildComponentByName<CanvasGroup>("ButtonRT_Desktop");

        // Inspector references take priority; each search below runs only when its field is unset
        // or empty.
        if (canvasGroupHUD == null)
        {
            canvasGroupHUD = this.FindChildComponentByName<CanvasGroup>("HUD");
        }

        if (buttonMobileHUD == null || buttonMobileHUD.Length == 0)
        {
            buttonMobileHUD = ResolveMobileButtonCanvasGroups();
        }

        if (pauseButton == null)
        {
            pauseButton = FindChildTransformByName("PauseButton");
        }

        if (FuelBars == null || FuelBars.Length == 0)
        {
            FuelBars = ResolveImagesByName("FuelOilBar");
        }

        if (WealthBars == null || WealthBars.Length == 0)
        {
            WealthBars = ResolveImagesByName("WealthBar");
        }
    }

    protected virtual CanvasGroup[] ResolveMobileButtonCanvasGroups()
    {
        CanvasGroup[] groups = GetComponentsInChildren<CanvasGroup>(true);
        System.Collections.Generic.List<CanvasGroup> result = new System.Collections.Generic.List<CanvasGroup>();

        foreach (CanvasGroup group in groups)
        {
            if (group == null || group == canvasGroupHUD)
            {
                continue;
            }

            // When a HUD group is known, only groups beneath it qualify; without one, any child
            // group with a listed name is taken.
            if (canvasGroupHUD != null && !group.transform.IsChildOf(canvasGroupHUD.transform))
            {
                continue;
            }

            if (group.name == "Buttons" ||
                group.name == "Joystick" ||
                group.name == "Arrows" ||
                group.name == "PuzzleResetButton" ||
                group.name == "QuestionImage")
            {
                result.Add(group);
            }
        }

        return result.ToArray();
    }

    protected virtual bool IsMobileInputActive()
    {
        // True only when the InputManager singleton exists and is forced to Mobile.
        return MMSingleton<InputManager>.Instance != null &&
            MMSingleton<InputManager>.Instance.InputForcedMode == InputManager.InputForcedModes.Mobile;
    }

    protected virtual bool ShouldKeepHudVisibleForManualSubtitle()
    {
        // If the option is disabled or the radius is zero or less, enemies never keep the HUD
        // visible.
        if (!keepHudVisibleNearEnemies || manualSubtitleEnemyProximityRadius <= 0f)
        {
            return false;
        }

        Transform playerTransform = ResolvePlayerTransform();
        if (playerTransform == null)
        {
            return false;
        }

        ContactFilter2D filter = new ContactFilter2D
        {
            useLayerMask = true,
            layerMask = manualSubtitleEnemyMask,
        };

        // The count is capped at the buffer length of eight, so further overlapping colliders are
        // not seen.
        int count = Physics2D.OverlapCircle(playerTransform.position, manualSubtitleEnemyProximityRadius, filter, _manualSubtitleEnemyResults);
        for (int i = 0; i < count; i++)
        {
            Collider2D col = _manualSubtitleEnemyResults[i];
            if (col == null || !col.gameObject.activeInHierarchy)
            {
                continue;
            }

            // A hit counts when the collider or its rigidbody is tagged Enemy, or when any
            // Character sits on the collider or a parent, so a Character on a masked layer counts
            // even without the tag.
            if (col.CompareTag("Enemy") ||
                (col.attachedRigidbody != null && col.attachedRigidbody.CompareTag("Enemy")) ||
                col.GetComponentInParent<Character>() != null)
            {
                return true;
            }
        }

        return false;
    }

    protected virtual Transform ResolvePlayerTransform()
    {
        // Uses the first player registered with LevelManager, then the first object tagged Player,
        // and returns null if neither exists.
        if (MMSingleton<LevelManager>.HasInstance &&
            LevelManager.Instance.Players != null &&
            LevelManager.Instance.Players.Count > 0 &&
            LevelManager.Instance.Players[0] != null)
        {
            return LevelManager.Instance.Players[0].transform;
        }

        GameObject player = GameObject.FindGameObjectWithTag("Player");
        return player != null ? player.transform : null;
    }

    protected virtual Image[] ResolveImagesByName(string objectName)
    {
        // Collects every child Image, inactive ones included, whose name matches exactly; the
        // result is an empty array when none match.
        System.Collections.Generic.List<Image> result = new System.Collections.Generic.List<Image>();
        Image[] images = GetComponentsInChildren<Image>(true);

        foreach (Image image in images)
        {
            if (image != null && image.name == objectName)
            {
                result.Add(image);
            }
        }

        return result.ToArray();
    }

    protected virtual T FindChildComponentByName<T>(string objectName) where T : Component
    {
        // Returns the first match in GetComponentsInChildren order, which includes this object and
        // inactive children, or null if nothing matches.
        T[] components = GetComponentsInChildren<T>(true);
        foreach (T component in components)
        {
            if (component != null && component.name == objectName)
            {
                return component;
            }
        }

        return null;
    }

    protected virtual Transform FindChildTransformByName(string objectName)
    {
        // Uses the same first-match search as FindChildComponentByName, applied to Transforms.
        Transform[] transforms = GetComponentsInChildren<Transform>(true);
        foreach (Transform child in transforms)
        {
            if (child != null && child.name == objectName)
            {
                return child;
            }
        }

        return null;
    }

    /// <summary>
    /// On disable we remove our delegate
    /// </summary>
    protected virtual void OnDisable()
    {
        // Drag preservation is released before unsubscribing, so joysticks do not keep holding a
        // drag after this manager stops managing the HUD.
        _preserveManualSubtitleDrag = false;
        SetJoystickDragPreservation(false);
        this.MMEventStopListening<MinigameTutorialEvent>();
        if (DialogueManager.instance != null)
        {
            DialogueManager.instance.conversationStarted -= OnConversationStarted;
            DialogueManager.instance.conversationEnded -= OnConversationEnded;
        }
    }
}
