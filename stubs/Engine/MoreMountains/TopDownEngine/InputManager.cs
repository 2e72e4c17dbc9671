// Stand-in for TopDownEngine: the input manager reading the keyboard state into movement and button states each frame.
using System.Collections.Generic;
using MoreMountains.Tools;
using UnityEngine;

namespace MoreMountains.TopDownEngine
{
    [DefaultExecutionOrder(-100)]
    public class InputManager : MMSingleton<InputManager>
    {
        public enum InputForcedModes { None, Mobile, Desktop }

        public bool InputDetectionActive = true;
        public string PlayerID = "Player1";
        public InputForcedModes InputForcedMode = InputForcedModes.None;
        public bool SmoothMovement = true;
        public Vector2 Threshold = new Vector2(0.1f, 0.4f);

        /// <summary>
        /// Only a forced Mobile mode counts as mobile in this stub, whereas TopDownEngine also
        /// detects mobile platforms by itself.
        /// </summary>
        public bool IsMobile => InputForcedMode == InputForcedModes.Mobile;
        public MMInput.IMButton JumpButton { get; protected set; }
        public MMInput.IMButton RunButton { get; protected set; }
        public MMInput.IMButton DashButton { get; protected set; }
        public MMInput.IMButton CrouchButton { get; protected set; }
        public MMInput.IMButton ShootButton { get; protected set; }
        public MMInput.IMButton SecondaryShootButton { get; protected set; }
        public MMInput.IMButton InteractButton { get; protected set; }
        public MMInput.IMButton ReloadButton { get; protected set; }
        public MMInput.IMButton PauseButton { get; protected set; }
        public MMInput.IMButton SwitchWeaponButton { get; protected set; }
        public MMInput.IMButton SwitchCharacterButton { get; protected set; }
        public MMInput.IMButton TimeControlButton { get; protected set; }
        public MMInput.ButtonStates ShootAxis { get; protected set; }
        public MMInput.ButtonStates SecondaryShootAxis { get; protected set; }
        public Vector2 PrimaryMovement => _primaryMovement;
        public Vector2 SecondaryMovement => _secondaryMovement;
        public Vector2 LastNonNullPrimaryMovement { get; set; }
        public virtual Vector2 MousePosition => Input.mousePosition;

        protected List<MMInput.IMButton> ButtonList;
        protected Dictionary<MMInput.IMButton, (KeyCode key, System.Action down, System.Action up)> _keys = new Dictionary<MMInput.IMButton, (KeyCode, System.Action, System.Action)>();
        protected Vector2 _primaryMovement, _secondaryMovement;
        protected float _cameraRotationInput;

        protected override void Awake() { base.Awake(); }
        protected virtual void Start() { Initialization(); }

        protected virtual void Initialization() { InitializeButtons(); }

        protected virtual void InitializeButtons()
        {
            ButtonList = new List<MMInput.IMButton>();
            // Buttons are bound to fixed keys here and PlayerID is never used when reading them,
            // unlike TopDownEngine, which reads input buttons and axes named after PlayerID, such
            // as Player1_Jump.
            JumpButton = AddButton("Jump", KeyCode.Space, null, null);
            RunButton = AddButton("Run", KeyCode.LeftShift, null, null);
            DashButton = AddButton("Dash", KeyCode.C, DashButtonDown, DashButtonUp);
            CrouchButton = AddButton("Crouch", KeyCode.LeftControl, null, null);
            ShootButton = AddButton("Shoot", KeyCode.Mouse0, null, null);
            SecondaryShootButton = AddButton("SecondaryShoot", KeyCode.Mouse1, null, null);
            InteractButton = AddButton("Interact", KeyCode.X, InteractButtonDown, InteractButtonUp);
            ReloadButton = AddButton("Reload", KeyCode.R, null, null);
            PauseButton = AddButton("Pause", KeyCode.Escape, null, null);
            SwitchWeaponButton = AddButton("SwitchWeapon", KeyCode.Tab, null, null);
            SwitchCharacterButton = AddButton("SwitchCharacter", KeyCode.P, null, null);
            TimeControlButton = AddButton("TimeControl", KeyCode.T, null, null);
        }

        MMInput.IMButton AddButton(string id, KeyCode key, System.Action down, System.Action up)
        {
            MMInput.IMButton button = null;
            System.Action onDown = down ?? (() => button.State.ChangeState(MMInput.ButtonStates.ButtonDown));
            System.Action onUp = up ?? (() => button.State.ChangeState(MMInput.ButtonStates.ButtonUp));
            button = new MMInput.IMButton(PlayerID, id, () => onDown(), () => button.State.ChangeState(MMInput.ButtonStates.ButtonPressed), () => onUp());
            ButtonList.Add(button);
            _keys[button] = (key, onDown, onUp);
            return button;
        }

        public virtual void InteractButtonDown() { InteractButton.State.ChangeState(MMInput.ButtonStates.ButtonDown); }
        public virtual void InteractButtonUp() { InteractButton.State.ChangeState(MMInput.ButtonStates.ButtonUp); }
        public virtual void DashButtonDown() { DashButton.State.ChangeState(MMInput.ButtonStates.ButtonDown); }
        public virtual void DashButtonUp() { DashButton.State.ChangeState(MMInput.ButtonStates.ButtonUp); }

        protected virtual void Update()
        {
            if (!InputDetectionActive || IsMobile) return;
            SetMovement();
            SetSecondaryMovement();
            SetShootAxis();
            SetCameraRotationAxis();
            GetInputButtons();
            GetLastNonNullValues();
        }

        protected virtual void LateUpdate()
        {
            if (ButtonList == null) return;
            foreach (MMInput.IMButton button in ButtonList)
            {
                if (button.State.CurrentState == MMInput.ButtonStates.ButtonDown) button.State.ChangeState(MMInput.ButtonStates.ButtonPressed);
                else if (button.State.CurrentState == MMInput.ButtonStates.ButtonUp) button.State.ChangeState(MMInput.ButtonStates.Off);
            }
        }

        protected virtual void GetInputButtons()
        {
            if (ButtonList == null) return;
            foreach (MMInput.IMButton button in ButtonList)
            {
                if (!_keys.TryGetValue(button, out var k)) continue;
                if (Input.GetKeyDown(k.key)) k.down();
                else if (Input.GetKeyUp(k.key)) k.up();
                else if (Input.GetKey(k.key) && button.State.CurrentState == MMInput.ButtonStates.Off) k.down();
            }
        }

        public virtual void SetMovement()
        {
            // Always uses smoothed GetAxis on the unprefixed Horizontal and Vertical axes and
            // ignores SmoothMovement, which in TopDownEngine switches to GetAxisRaw.
            _primaryMovement = ApplyCameraRotation(new Vector2(Input.GetAxis("Horizontal"), Input.GetAxis("Vertical")));
        }

        /// <summary>
        /// Secondary movement stays zero and the shoot and camera-rotation axes are never read in
        /// this stub, while TopDownEngine reads them from their input axes.
        /// </summary>
        public virtual void SetSecondaryMovement() { _secondaryMovement = Vector2.zero; }
        protected virtual void SetShootAxis() { }
        protected virtual void SetCameraRotationAxis() { }

        /// <summary>
        /// Returns the input unrotated, whereas TopDownEngine can rotate it to follow the camera
        /// direction.
        /// </summary>
        protected virtual Vector2 ApplyCameraRotation(Vector2 input) { return input; }

        protected virtual void GetLastNonNullValues()
        {
            if (_primaryMovement.magnitude > Threshold.x) LastNonNullPrimaryMovement = _primaryMovement;
        }

        public virtual void ResetMovementInputState()
        {
            _primaryMovement = Vector2.zero;
            _secondaryMovement = Vector2.zero;
        }

        public virtual void ForceAllButtonStatesTo(MMInput.ButtonStates newState)
        {
            if (ButtonList == null) return;
            foreach (MMInput.IMButton button in ButtonList) button.State.ChangeState(newState);
        }

        protected virtual bool ShouldReadEditorKeyboardInputWhileMobile() { return false; }
    }
}
