/*
 * Feeds TopDownEngine's InputManager from Unity's Input System. Awake builds the generated action
 * set and installs a FuryInputSystemBackend over it. Initialization subscribes the button handlers
 * and enables the actions, and OnDestroy undoes both. Each Update polls the movement, trigger and
 * camera axes, while button edges arrive through the performed callbacks. Dash and interact
 * presses also stamp their frame number so other code can consume each press once, and all of this
 * state is cleared on the first frame that input stops being live.
 */
using MoreMountains.Tools;
using MoreMountains.TopDownEngine;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace GallaTix.GarsaTo.Controls
{
    /// <summary>
    /// DefaultExecutionOrder(-100) runs this component's Awake and Update ahead of scripts at the
    /// default order 0, so those scripts see this frame's axes.
    /// </summary>
    [AddComponentMenu("CashRPG/Managers/Fury Input System Manager Extended")]
    [DefaultExecutionOrder(-100)]
    public sealed class FuryInputSystemManagerExtended : InputManager
    {
        /// <summary>
        /// Smoothing rates in input units per second: acceleration applies while a direction is
        /// held, and deceleration applies toward zero once it is released.
        /// </summary>
        [Header("New Input System")]
        [SerializeField] private float keyboardAcceleration = 4f;
        [SerializeField] private float keyboardDeceleration = 10f;

        private FuryInputSystemBackend _furyBackend;
        /// <summary>
        /// Unrotated, smoothed movement kept between frames; only its camera-rotated copy goes into
        /// the base movement fields.
        /// </summary>
        private Vector2 _rawPrimaryMovement;
        private Vector2 _rawSecondaryMovement;
        /// <summary>
        /// Frame of the last accepted dash or interact press, or -1 for none; every consume,
        /// cancel, force and reset path sets it back to -1.
        /// </summary>
        private int _pendingDashPressFrame = -1;
        private int _pendingInteractionPressFrame = -1;
        private bool _callbacksRegistered;
        /// <summary>
        /// Remembers whether the previous Update had live input, so the reset runs only on the
        /// first blocked frame.
        /// </summary>
        private bool _inputWasActive;

        public GarsaToInputActions InputActions { get; private set; }

        public override Vector2 MousePosition => Mouse.current == null
            ? Vector2.zero
            : Mouse.current.position.ReadValue();

        /// <summary>
        /// While detection is off, a modal blocks gameplay or timeScale is 0, the press is dropped
        /// and no frame is stamped.
        /// </summary>
        public override void InteractButtonDown()
        {
            if (!InputDetectionActive || ModalGameplayUI.BlocksGameplay || Time.timeScale <= 0f)
            {
                return;
            }

            base.InteractButtonDown();
            _pendingInteractionPressFrame = Time.frameCount;
        }

        /// <summary>
        /// Reads and clears the stamp in one step, so each press is consumed at most once. It
        /// succeeds only while gameplay is still live and the press was this frame or the previous
        /// one: for a press at frame 100, a call at frame 101 gives 101 - 100 = 1 and succeeds, and
        /// a call at frame 102 fails.
        /// </summary>
        public bool ConsumeInteractionPress()
        {
            var pressFrame = _pendingInteractionPressFrame;
            _pendingInteractionPressFrame = -1;
            return InputDetectionActive
                && !ModalGameplayUI.BlocksGameplay
                && Time.timeScale > 0f
                && pressFrame >= 0
                && Time.frameCount - pressFrame <= 1;
        }

        public override void DashButtonDown()
        {
            if (!InputDetectionActive || ModalGameplayUI.BlocksGameplay || Time.timeScale <= 0f)
            {
                return;
            }

            base.DashButtonDown();
            _pendingDashPressFrame = Time.frameCount;
        }

        /// <summary>
        /// Same one-frame window as ConsumeInteractionPress, applied to the stamped dash press; a
        /// second call in a row returns false.
        /// </summary>
        public bool ConsumeSpecialWeaponPress()
        {
            var pressFrame = _pendingDashPressFrame;
            _pendingDashPressFrame = -1;
            return InputDetectionActive
                && !ModalGameplayUI.BlocksGameplay
                && Time.timeScale > 0f
                && pressFrame >= 0
                && Time.frameCount - pressFrame <= 1;
        }

        /// <summary>
        /// Forgets a pending dash press and forces the dash button to ButtonUp, so neither path
        /// still reports the press.
        /// </summary>
        public void CancelSpecialWeaponInput()
        {
            _pendingDashPressFrame = -1;
            DashButton?.State.ChangeState(MMInput.ButtonStates.ButtonUp);
        }

        /// <summary>
        /// Clears the stamps as well, so a press recorded before the force cannot still be consumed
        /// afterwards.
        /// </summary>
        public override void ForceAllButtonStatesTo(MMInput.ButtonStates newState)
        {
            _pendingDashPressFrame = -1;
            _pendingInteractionPressFrame = -1;
            base.ForceAllButtonStatesTo(newState);
        }

        protected override void Awake()
        {
            base.Awake();
            InputActions = new GarsaToInputActions();
            _furyBackend = new FuryInputSystemBackend(InputActions, false);
            FuryInput.InstallBackend(_furyBackend);
        }

        /// <summary>
        /// Handlers are attached before Enable so no performed event arrives unhandled.
        /// _inputWasActive starts at the current detection state, so the first blocked Update
        /// resets only if input began live.
        /// </summary>
        protected override void Initialization()
        {
            base.Initialization();
            RegisterCallbacks();
            InputActions.Enable();
            _inputWasActive = InputDetectionActive;
        }

        protected override void Update()
        {
            if (!InputDetectionActive || ModalGameplayUI.BlocksGameplay)
            {
                // Example: input is live at frame 10 and a modal opens at frame 11, so the reset
                // runs at frame 11 and is skipped from frame 12 onward.
                if (_inputWasActive)
                {
                    ResetNewInputState();
                }

                _inputWasActive = false;
                return;
            }

            if (ShouldReadInputActions())
            {
                SetMovement();
                SetSecondaryMovement();
                SetShootAxis();
                SetCameraRotationAxis();
                GetLastNonNullValues();
            }

            _inputWasActive = true;
        }

        /// <summary>
        /// Smoothing runs on the unrotated value and only its result is rotated, so a camera turn
        /// does not move the next frame's smoothing start. With SmoothMovement off, the action
        /// value is used directly.
        /// </summary>
        public override void SetMovement()
        {
            var target = InputActions.PlayerControls.PrimaryMovement.ReadValue<Vector2>();
            _rawPrimaryMovement = SmoothMovement
                ? SmoothMovementValue(_rawPrimaryMovement, target)
                : target;
            _primaryMovement = ApplyCameraRotation(_rawPrimaryMovement);
        }

        public override void SetSecondaryMovement()
        {
            var target = InputActions.PlayerControls.SecondaryMovement.ReadValue<Vector2>();
            _rawSecondaryMovement = SmoothMovement
                ? SmoothMovementValue(_rawSecondaryMovement, target)
                : target;
            _secondaryMovement = ApplyCameraRotation(_rawSecondaryMovement);
        }

        /// <summary>
        /// Also zeroes the raw vectors; otherwise the next smoothing step would start from the old
        /// value.
        /// </summary>
        public override void ResetMovementInputState()
        {
            base.ResetMovementInputState();
            _rawPrimaryMovement = Vector2.zero;
            _rawSecondaryMovement = Vector2.zero;
        }

        /// <summary>
        /// Left empty so no button is polled here; button states come from the performed callbacks
        /// and the force and cancel methods.
        /// </summary>
        protected override void GetInputButtons()
        {
        }

        /// <summary>
        /// A trigger counts as held at or above Threshold.y. With no gamepad, both triggers read as
        /// released, so the two axes step to ButtonUp and then Off.
        /// </summary>
        protected override void SetShootAxis()
        {
            var gamepad = Gamepad.current;
            var rightTrigger = gamepad != null && gamepad.rightTrigger.ReadValue() >= Threshold.y;
            var leftTrigger = gamepad != null && gamepad.leftTrigger.ReadValue() >= Threshold.y;
            ShootAxis = NextAxisButtonState(ShootAxis, rightTrigger);
            SecondaryShootAxis = NextAxisButtonState(SecondaryShootAxis, leftTrigger);
        }

        protected override void SetCameraRotationAxis()
        {
            _cameraRotationInput = InputActions.PlayerControls.CameraRotation.ReadValue<float>();
        }

        private void OnEnable()
        {
            InputActions?.Enable();
        }

        /// <summary>
        /// Resets first so no button or movement stays latched while the component is off, then
        /// stops the actions.
        /// </summary>
        private void OnDisable()
        {
            ResetNewInputState();
            InputActions?.Disable();
        }

        /// <summary>
        /// Unsubscribes while InputActions still exists, because UnregisterCallbacks returns early
        /// on null. The backend is uninstalled before the action set it wraps is disposed.
        /// </summary>
        private void OnDestroy()
        {
            UnregisterCallbacks();
            FuryInput.UninstallBackend(_furyBackend);
            InputActions?.Disable();
            InputActions?.Dispose();
            _furyBackend = null;
            InputActions = null;
        }

        /// <summary>
        /// The flag keeps a repeated Initialization from subscribing twice, which would apply each
        /// edge twice.
        /// </summary>
        private void RegisterCallbacks()
        {
            if (_callbacksRegistered)
            {
                return;
            }

            InputActions.PlayerControls.Jump.performed += OnJump;
            InputActions.PlayerControls.Run.performed += OnRun;
            InputActions.PlayerControls.Dash.performed += OnDash;
            InputActions.PlayerControls.Crouch.performed += OnCrouch;
            InputActions.PlayerControls.Shoot.performed += OnShoot;
            InputActions.PlayerControls.SecondaryShoot.performed += OnSecondaryShoot;
            InputActions.PlayerControls.Interact.performed += OnInteract;
            InputActions.PlayerControls.Reload.performed += OnReload;
            InputActions.PlayerControls.Pause.performed += OnPause;
            InputActions.PlayerControls.SwitchWeapon.performed += OnSwitchWeapon;
            InputActions.PlayerControls.SwitchCharacter.performed += OnSwitchCharacter;
            InputActions.PlayerControls.TimeControl.performed += OnTimeControl;
            _callbacksRegistered = true;
        }

        private void UnregisterCallbacks()
        {
            if (!_callbacksRegistered || InputActions == null)
            {
                return;
            }

            InputActions.PlayerControls.Jump.performed -= OnJump;
            InputActions.PlayerControls.Run.performed -= OnRun;
            InputActions.PlayerControls.Dash.performed -= OnDash;
            InputActions.PlayerControls.Crouch.performed -= OnCrouch;
            InputActions.PlayerControls.Shoot.performed -= OnShoot;
            InputActions.PlayerControls.SecondaryShoot.performed -= OnSecondaryShoot;
            InputActions.PlayerControls.Interact.performed -= OnInteract;
            InputActions.PlayerControls.Reload.performed -= OnReload;
            InputActions.PlayerControls.Pause.performed -= OnPause;
            InputActions.PlayerControls.SwitchWeapon.performed -= OnSwitchWeapon;
            InputActions.PlayerControls.SwitchCharacter.performed -= OnSwitchCharacter;
            InputActions.PlayerControls.TimeControl.performed -= OnTimeControl;
            _callbacksRegistered = false;
        }

        private void OnJump(InputAction.CallbackContext context) => BindButton(context, JumpButton);

        private void OnRun(InputAction.CallbackContext context) => BindButton(context, RunButton);

        /// <summary>
        /// Routed through DashButtonDown so its guards apply and the frame is stamped; a release
        /// goes to the base DashButtonUp.
        /// </summary>
        private void OnDash(InputAction.CallbackContext context)
        {
            if (!ShouldReadInputActions() || !(context.control is ButtonControl button))
            {
                return;
            }

            if (button.wasPressedThisFrame)
            {
                DashButtonDown();
            }

            if (button.wasReleasedThisFrame)
            {
                DashButtonUp();
            }
        }

        private void OnCrouch(InputAction.CallbackContext context) => BindButton(context, CrouchButton);

        private void OnShoot(InputAction.CallbackContext context) => BindButton(context, ShootButton);

        private void OnSecondaryShoot(InputAction.CallbackContext context) => BindButton(context, SecondaryShootButton);

        private void OnInteract(InputAction.CallbackContext context)
        {
            // Goes through InteractButtonDown rather than BindButton so the pending press frame is
            // recorded.
            if (!ShouldReadInputActions() || !(context.control is ButtonControl button))
            {
                return;
            }

            if (button.wasPressedThisFrame)
            {
                InteractButtonDown();
            }

            if (button.wasReleasedThisFrame)
            {
                InteractButton.State.ChangeState(MMInput.ButtonStates.ButtonUp);
            }
        }

        private void OnReload(InputAction.CallbackContext context) => BindButton(context, ReloadButton);

        private void OnPause(InputAction.CallbackContext context) => BindButton(context, PauseButton);

        private void OnSwitchWeapon(InputAction.CallbackContext context) => BindButton(context, SwitchWeaponButton);

        private void OnSwitchCharacter(InputAction.CallbackContext context) => BindButton(context, SwitchCharacterButton);

        private void OnTimeControl(InputAction.CallbackContext context) => BindButton(context, TimeControlButton);

        /// <summary>
        /// Maps this frame's edge to a state: a press gives ButtonDown and a release gives
        /// ButtonUp. Non-button controls and blocked input leave the state unchanged.
        /// </summary>
        private void BindButton(InputAction.CallbackContext context, MMInput.IMButton button)
        {
            if (!ShouldReadInputActions() || !(context.control is ButtonControl buttonControl))
            {
                return;
            }

            if (buttonControl.wasPressedThisFrame)
            {
                button.State.ChangeState(MMInput.ButtonStates.ButtonDown);
            }

            if (buttonControl.wasReleasedThisFrame)
            {
                button.State.ChangeState(MMInput.ButtonStates.ButtonUp);
            }
        }

        /// <summary>
        /// Unlike the consume methods, this does not check Time.timeScale. On mobile, reading
        /// depends on ShouldReadEditorKeyboardInputWhileMobile.
        /// </summary>
        private bool ShouldReadInputActions()
        {
            return InputDetectionActive
                && !ModalGameplayUI.BlocksGameplay
                && (!IsMobile || ShouldReadEditorKeyboardInputWhileMobile());
        }

        /// <summary>
        /// Steps at most rate × deltaTime per frame, and a negative rate clamps to 0, which freezes
        /// the value. Example: acceleration 4 at 0.02 s per frame gives a step of 0.08, so 0 to 1
        /// takes 0.25 s. Deceleration 10 gives a step of 0.2, so 1 to 0 takes 0.1 s.
        /// </summary>
        private Vector2 SmoothMovementValue(Vector2 current, Vector2 target)
        {
            var rate = target.sqrMagnitude > 0f ? keyboardAcceleration : keyboardDeceleration;
            return Vector2.MoveTowards(current, target, Mathf.Max(0f, rate) * Time.deltaTime);
        }

        private void ResetNewInputState()
        {
            _pendingDashPressFrame = -1;
            _pendingInteractionPressFrame = -1;
            ResetMovementInputState();
            ShootAxis = MMInput.ButtonStates.Off;
            SecondaryShootAxis = MMInput.ButtonStates.Off;
            if (ButtonList != null)
            {
                ForceAllButtonStatesTo(MMInput.ButtonStates.ButtonUp);
            }
        }

        /// <summary>
        /// A held trigger moves Off or ButtonUp to ButtonDown and anything else to ButtonPressed. A
        /// released trigger moves ButtonDown or ButtonPressed to ButtonUp and anything else to Off.
        /// Holding for three frames and then releasing gives Down, Pressed, Pressed, Up, Off.
        /// </summary>
        private static MMInput.ButtonStates NextAxisButtonState(MMInput.ButtonStates current, bool isHeld)
        {
            if (isHeld)
            {
                return current == MMInput.ButtonStates.Off || current == MMInput.ButtonStates.ButtonUp
                    ? MMInput.ButtonStates.ButtonDown
                    : MMInput.ButtonStates.ButtonPressed;
            }

            return current == MMInput.ButtonStates.ButtonDown || current == MMInput.ButtonStates.ButtonPressed
                ? MMInput.ButtonStates.ButtonUp
                : MMInput.ButtonStates.Off;
        }
    }
}
