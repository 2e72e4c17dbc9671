/*
 * Runs the in-game pause panel and an automatic pause that fires after a stretch with no input, or
 * when the application loses focus or is suspended. LateUpdate checks input and pointer movement
 * every frame. Once a pause is due, it sets _idlePausePending, and TryAutoPause raises a Pause
 * event only when CanAutoPause finds a pausable player state, so ShouldSuspendEconomyClock stays
 * true until the pause actually happens. Pause, UnPause and named game events for cinematics,
 * minimap, store and inventory all pass through ShowingPanel and HidingPanel. Some of those events
 * also freeze the player and block its pause ability. OnEnable and OnDisable add and remove the
 * event listeners, the scene-load hook and two Lua functions as a pair.
 */
using System;
using System.Linq.Expressions;
using GallaTix.GarsaTo.Controls;
using MoreMountains.Tools;
using MoreMountains.TopDownEngine;
using MoreMountains.InventoryEngine;
using PixelCrushers.DialogueSystem;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.Events;

public class PauseMenuController : MonoBehaviour, MMEventListener<TopDownEngineEvent>, MMEventListener<MMGameEvent>, MMEventListener<UIEvent>
{
    [Header("Dependencies")]
    [SerializeField] private InventorySelectionHandler inventorySelectionHandler;
    [SerializeField] private BaseElementInteractable closeGameButton;
    [SerializeField] private TutorialView tutorialView;

    [Header("InventoryInput")]
    [SerializeField] private InventoryInputManager inventoryInputManager;

    [Header("Control")]
    [SerializeField] private CanvasGroup _controlsPanel;

    [Header("Settings")]
    [SerializeField] private string loginSceneName;

    [Header("Automatic Pause")]
    [SerializeField] private bool autoPauseEnabled = true;
    /// <summary>
    /// The inspector enforces at least 10, and LateUpdate clamps again with Mathf.Max, so a smaller
    /// value set from code still waits 10 seconds.
    /// </summary>
    [SerializeField, Min(10f)] private float idleTimeoutSeconds = 120f;
    [SerializeField] private bool pauseOnFocusLoss = true;

    /// <summary>
    /// Measured in real time since startup, so the idle clock keeps counting even when timeScale
    /// changes.
    /// </summary>
    private double _lastActivityTime;
    private Vector2 _lastActivityPointerPosition;
    private bool _applicationFocused;
    private bool _applicationSuspended;
    /// <summary>
    /// Set when focus is lost or the app is suspended. Cleared by a Pause or UnPause event, a scene
    /// load, or a successful auto-pause. While it is set, LateUpdate retries the pause every frame.
    /// </summary>
    private bool _focusPausePending;
    /// <summary>
    /// True from the moment an automatic pause is due until it goes through or the timer is reset;
    /// ShouldSuspendEconomyClock reads it.
    /// </summary>
    private bool _idlePausePending;

    /// <summary>
    /// Points at the most recently enabled instance. OnDisable clears it only if it still points to
    /// that same instance, so disabling an older controller does not unset a newer one.
    /// </summary>
    private static PauseMenuController _activeController;
    public static bool ShouldSuspendEconomyClock => _activeController != null && _activeController.isActiveAndEnabled && _activeController.autoPauseEnabled && _activeController._idlePausePending;

    private Character _character;
    private CharacterPause _characterPause;

    [Header("Debug")]
    [MMReadOnly, SerializeField] private bool _isPaused;
    [MMReadOnly, SerializeField] private bool _inventoryCanOpen;
    [MMReadOnly, SerializeField] private bool _inputManagerEnable;

    public UnityEvent OnUnPause { get; private set; }

    private void OnEnable() 
    {
        _activeController = this;
        // Seeds the focus state from the current application focus instead of waiting for the next
        // focus callback.
        _applicationFocused = Application.isFocused;
        _applicationSuspended = false;
        _focusPausePending = false;
        ResetIdleTimer();

        SceneManager.sceneLoaded += OnSceneLoaded;
        EventRegister.MMEventStartListening<TopDownEngineEvent>(this);
        EventRegister.MMEventStartListening<MMGameEvent>(this);
        EventRegister.MMEventStartListening<UIEvent>(this);
        // Exposes these two methods to Dialogue System Lua scripts under the given names; the
        // expression tree is only used to obtain the MethodInfo. OnDisable unregisters the same
        // names.
        Lua.RegisterFunction("PlayingCinematic",this,SymbolExtensions.GetMethodInfo((Expression<Action>) (() => PlayingCinematic())));
        Lua.RegisterFunction("CinematicStopped",this,SymbolExtensions.GetMethodInfo((Expression<Action>) (() => CinematicStopped())));

        SetActiveExitButton(true);
    }

    private void ResetIdleTimer()
    {
        _idlePausePending = false;
        _lastActivityTime = Time.realtimeSinceStartupAsDouble;
        // Becomes the baseline for pointer-movement detection in LateUpdate.
        _lastActivityPointerPosition = FuryInput.PointerPosition;
    }

    private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        ResetIdleTimer();
        _focusPausePending = false;
    }

    private void LateUpdate()
    {
        // While auto-pause is off, there is no live player, time is stopped or the game is already
        // paused, the timer is held at the current time and the pending flag is cleared, so idle
        // counting starts fresh once play resumes.
        if (!autoPauseEnabled || !HasGameplayContext() || Time.timeScale <= 0f || MMPersistentSingleton<GameManager>.Instance.Paused)
        {
            ResetIdleTimer();
            return;
        }

        // Focus loss or suspension takes priority over input checks. The pause is retried every
        // frame and the idle flag stays set until it succeeds.
        if (pauseOnFocusLoss && (_focusPausePending || !_applicationFocused || _applicationSuspended))
        {
            _idlePausePending = true;
            TryAutoPause();
            return;
        }

        // Movement is compared squared, so a pointer counts as active only after moving 2 units.
        // For example, from (100,100) to (101,101) gives 2 and is ignored, while to (102,100)
        // gives 4 and resets the timer.
        if (FuryInput.HasActivity || (FuryInput.PointerPosition - _lastActivityPointerPosition).sqrMagnitude >= 4f)
        {
            ResetIdleTimer();
            return;
        }

        // With a 120-second timeout and last activity at 30 s, a pause is attempted from 150 s
        // onward. A failed attempt does not reset the timer, so it is retried every frame.
        if (Time.realtimeSinceStartupAsDouble - _lastActivityTime >= Mathf.Max(10f, idleTimeoutSeconds))
        {
            _idlePausePending = true;
            TryAutoPause();
        }
    }

    private bool HasGameplayContext()
    {
        // Requires every manager, a pause screen and at least one player; only Players[0] is
        // checked, and it must be enabled and not dead.
        if (!MMPersistentSingleton<GameManager>.HasInstance ||
            !MMSingleton<GUIManager>.HasInstance ||
            MMSingleton<GUIManager>.Instance.PauseScreen == null ||
            !MMSingleton<LevelManager>.HasInstance ||
            LevelManager.Instance.Players == null ||
            LevelManager.Instance.Players.Count == 0)
        {
            return false;
        }

        Character player = LevelManager.Instance.Players[0];
        return player != null &&
               player.isActiveAndEnabled &&
               player.ConditionState != null &&
               player.ConditionState.CurrentState != CharacterStates.CharacterConditions.Dead;
    }

    /// <summary>
    /// Stricter than HasGameplayContext. It also refuses while already paused, during a
    /// conversation or with the inventory open, requires the player to be Normal or Stunned, and
    /// needs an enabled, authorized CharacterPause whose canPause is true. SetCharacterCanPause
    /// clears canPause while a cinematic, minimap, store or inventory is open.
    /// </summary>
    private bool CanAutoPause()
    {
        if (!HasGameplayContext() ||
            _isPaused ||
            Time.timeScale <= 0f ||
            MMPersistentSingleton<GameManager>.Instance.Paused ||
            DialogueManager.isConversationActive ||
            inventoryInputManager != null && inventoryInputManager.InventoryIsOpen)
        {
            return false;
        }

        // Indexing is safe here because HasGameplayContext has just confirmed at least one player.
        Character player = LevelManager.Instance.Players[0];
        if (player.ConditionState.CurrentState != CharacterStates.CharacterConditions.Normal &&
            player.ConditionState.CurrentState != CharacterStates.CharacterConditions.Stunned)
        {
            return false;
        }

        CharacterPause pause = player.FindAbility<CharacterPause>();
        return pause != null && pause.isActiveAndEnabled && pause.AbilityAuthorized && pause.canPause;
    }

    private void TryAutoPause()
    {
        if (!autoPauseEnabled || !CanAutoPause())
        {
            return; // Keep economy/gameplay waiting until there is a safe pause context.
        }

        // Both flags are cleared before the event is raised. The Pause handler then calls
        // ShowingPanel, which sets _isPaused, so later attempts are refused by CanAutoPause.
        _focusPausePending = false;
        ResetIdleTimer();
        TopDownEngineEvent.Trigger(TopDownEngineEventTypes.Pause, null);
    }

    private void OnApplicationFocus(bool focused)
    {
        _applicationFocused = focused;
        if (!focused && autoPauseEnabled && pauseOnFocusLoss)
        {
            _focusPausePending = true;
            // The idle flag is raised only when gameplay is actually running, so losing focus on a
            // menu does not report the economy clock as suspended.
            _idlePausePending = HasGameplayContext();
            TryAutoPause();
        }
    }

    private void OnApplicationPause(bool paused)
    {
        // Mirrors OnApplicationFocus; a suspended app is handled like one that has lost focus.
        _applicationSuspended = paused;
        if (paused && autoPauseEnabled && pauseOnFocusLoss)
        {
            _focusPausePending = true;
            _idlePausePending = HasGameplayContext();
            TryAutoPause();
        }
    }

    public void PlayingCinematic()
    {
        MMGameEvent.Trigger("ShowCinematic");
    }

    public void CinematicStopped()
    {
        MMGameEvent.Trigger("CloseCinematic");
    }

    public void HandleControlsPanel()
    {
        // Makes the controls canvas group visible and able to receive clicks and raycasts.
        _controlsPanel.alpha = 1;
        _controlsPanel.interactable = true;
        _controlsPanel.blocksRaycasts = true;
    }

    public void ShowControlsPanel()
    {
        // Does not touch _controlsPanel itself. It raises Pause, and this class's own listener
        // then runs ShowingPanel.
        TopDownEngineEvent.Trigger(TopDownEngineEventTypes.Pause, null);
    }

    private void ShowingPanel()
    {
        // Only marks the pause and swaps tutorial visuals; the pause screen is not switched on
        // here.
        SetIsPaused(true);
        HideTutorialView();
        MinigameTutorialEvent.Trigger(MinigameTutorialType.ShowInstructions);
    }

    public void HideControlsPanel()
    {
        // Raising UnPause clears the focus flag, resets the idle timer and runs HidingPanel
        // through OnMMEvent.
        TopDownEngineEvent.Trigger(TopDownEngineEventTypes.UnPause, null);
    }

    private void HidingPanel()
    {
        HideTutorialView();
        SetIsPaused(false);
        // Unlike ShowingPanel, this also switches the pause screen off.
        SetActivePausePanel(false);
        MinigameTutorialEvent.Trigger(MinigameTutorialType.HideInstructions);
    }

    private void HideTutorialView()
    {
        tutorialView.Show(false);
    }

    public void EquipOrUseItem()
    {
        InventorySlot slot = inventorySelectionHandler.CurrentItemSelected;
        
        if (slot == null)
        {
            return;
        }

        // The two checks are independent, so a slot that is both equippable and usable is equipped
        // first and then used.
        if (slot.Equippable())
        {
            slot.Equip();
        }
        
        if (slot.Usable())
        {
            slot.Use();
        }
    }

    public void DropItem()
    {
        InventorySlot slot = inventorySelectionHandler.CurrentItemSelected;
        
        if (slot == null)
        {
            return;
        }

        if (slot.Droppable())
        {
            slot.Drop();
        }
    }

    private void SetActivePausePanel(bool active)
    {
        // Returns quietly when no GUIManager exists, for example outside a level.
        if (!MMSingleton<GUIManager>.HasInstance)
        {
            return;
        }

        MMSingleton<GUIManager>.Instance.SetPauseScreen(active);
    }

    private void SetIsPaused(bool isPaused)
    {
        _isPaused = isPaused;
    }

    private void UpdateInventoryInputState()
    {
        // Fills only the read-only debug fields shown in the inspector.
        _inventoryCanOpen = inventoryInputManager != null && inventoryInputManager.canOpenInventory;
        _inputManagerEnable = MMSingleton<InputManager>.HasInstance && MMSingleton<InputManager>.Instance.enabled;
    }

    private void SetInventoryInputActive(bool isActive)
    {
        if (inventoryInputManager == null)
        {
            return;
        }

        inventoryInputManager.SetCanOpenInventory(isActive);
    }

    private void SetActiveExitButton(bool isActive)
    {
        if(closeGameButton == null)
            return;

        closeGameButton.SetActive(isActive);
    }

    private void FreezeCharacter()
    {
        GetCharacter();

        if (_character == null)
        {
            return;
        }

        // A player without a CharacterPause ability is left unfrozen.
        if (_characterPause == null)
        {
            return;
        }

        _character.Freeze();
    }

    private void UnFreezeCharacter()
    {
        GetCharacter();

        if (_character == null)
        {
            return;
        }

        if (_characterPause == null)
        {
            return;
        }

        _character.UnFreeze();
    }

    private void GetCharacter()
    {
        // Caches Players[0] the first time one exists and registers it as the GameManager's
        // persistent character. A destroyed player compares equal to null in Unity, so it is
        // fetched again.
        if (_character == null && MMSingleton<LevelManager>.HasInstance && LevelManager.Instance.Players != null && LevelManager.Instance.Players.Count > 0)
        {
            _character = LevelManager.Instance.Players[0];

            if (MMPersistentSingleton<GameManager>.HasInstance)
            {
                MMPersistentSingleton<GameManager>.Instance.SetPersistentCharacter(_character);
            }
        }

        // The CharacterPause ability is looked up once per cached character.
        if (_character != null && _characterPause == null)
        {
            _characterPause = _character.FindAbility<CharacterPause>();
        }
    }

    private void SetCharacterCanPause(bool canPause)
    {
        GetCharacter();

        if (_characterPause != null)
        {
            _characterPause.canPause = canPause;
        }
    }
    public void HandleQuit()
    {
        Application.Quit();
    }

    private void ReturnToLogin()
    {
        ReturnToLoginRuntimeReset.StartReturn(loginSceneName);
    }

    public void OnMMEvent(TopDownEngineEvent eventType)
    {
        switch (eventType.EventType)
        {
            case TopDownEngineEventTypes.Pause:
                // Both events clear the focus flag. Only UnPause resets the idle timer, so idle
                // counting restarts from the moment play resumes.
                _focusPausePending = false;
                ShowingPanel();
                break;
            case TopDownEngineEventTypes.UnPause:
                _focusPausePending = false;
                ResetIdleTimer();
                HidingPanel();
                break;
        }
        
        UpdateInventoryInputState();
    }

    public void OnMMEvent(MMGameEvent eventType)
    {
        switch (eventType.EventName)
         {
            // Cinematics, minimap and store take the same path: the pause screen stays hidden, the
            // inventory cannot open, _isPaused is set, and the player is frozen with its pause
            // ability blocked. Neither a manual nor an automatic pause can then interrupt them.
            case "ShowCinematic" : 
            case "MinimapOpened":
            case "StoreOpens":
                SetActivePausePanel(false);
                SetInventoryInputActive(false);
                ShowingPanel();
                FreezeCharacter();
                SetCharacterCanPause(false);
                break;
             // The inventory path does not freeze the player. It toggles the inventory itself, and
             // the null-conditional skips the toggle when no manager is assigned.
             case "inventoryOpenning" : 
                 SetActivePausePanel(false);
                 ShowingPanel();
                 GetCharacter();
                 inventoryInputManager?.ToggleInventory();
                 SetCharacterCanPause(false);
                 break; 
             case "CloseCinematic" : 
             case "MinimapClosed":        
             case "StoreCloses":         
                 SetInventoryInputActive(true);
                 HidingPanel();
                 // Raising UnPause runs HidingPanel a second time and resets the idle timer and
                 // the focus flag.
                 TopDownEngineEvent.Trigger(TopDownEngineEventTypes.UnPause, null);
                 UnFreezeCharacter();
                 SetCharacterCanPause(true);
                 break; 
             case "inventoryClosing" :
                 // This is a toggle, so it relies on a matching inventoryOpenning event having
                 // opened the inventory first.
                 inventoryInputManager?.ToggleInventory();
                 HidingPanel();
                 GetCharacter();
                 SetCharacterCanPause(true);
                 TopDownEngineEvent.Trigger(TopDownEngineEventTypes.UnPause, null);
                 break;
        }
        
        UpdateInventoryInputState();
    }

    public void OnMMEvent(UIEvent eventType)
    {
        // Every other UI event type is ignored here.
        if(eventType.EventType == UIEventTypes.CloseGame)
            HandleQuit();
    }

    private void OnDisable() 
    {
        if (_activeController == this)
        {
            _activeController = null;
        }

        _idlePausePending = false;
        SceneManager.sceneLoaded -= OnSceneLoaded;
        EventRegister.MMEventStopListening<TopDownEngineEvent>(this);
        EventRegister.MMEventStopListening<MMGameEvent>(this);
        EventRegister.MMEventStopListening<UIEvent>(this);
        Lua.UnregisterFunction("PlayingCinematic");
        Lua.UnregisterFunction("CinematicStopped");
        // Hides the exit button that OnEnable showed.
        SetActiveExitButton(false);
    }
}
