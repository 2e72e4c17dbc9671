/*
 * A static facade forwards every button, pointer and touch query to one installed backend, which
 * by default is an Input System backend built over a freshly enabled GarsaToInputActions asset
 * that it owns. For each command the backend first asks the TopDownEngine InputManager singleton,
 * then a caller-supplied legacy KeyCode, then the generated Input Action, stopping at the first
 * source that applies. Installing, uninstalling or resetting a backend disposes the previous one
 * before replacing it. Touch queries skip idle touchscreen slots, so touch indices count only
 * active touches.
 */
using System;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace GallaTix.GarsaTo.Controls
{
    /// <summary>
    /// Input Actions-backed boundary for app-owned gameplay and menu commands.
    ///
    /// OWNS: static action checks and the currently installed adapter backend.
    /// OUTPUT: true for reserved Input Actions, with explicit legacy key fallback preserved.
    /// </summary>
    public static class FuryInput
    {
        /// <summary>
        /// Every static member forwards to this backend. The field initializer builds the default
        /// when the class is first used, and InstallBackend rejects null while the other paths
        /// create a default, so the field is never null.
        /// </summary>
        private static IFuryInputBackend _backend = CreateDefaultBackend();

        /// <summary>
        /// With the default backend, KeyCode.None means no legacy key is consulted, and a non-None
        /// key changes which sources are read (see FuryInputSystemBackend.WasPressed).
        /// </summary>
        public static bool WasPressed(FuryInputAction action, KeyCode legacyFallback = KeyCode.None)
        {
            return _backend.WasPressed(action, legacyFallback);
        }

        public static bool IsHeld(FuryInputAction action, KeyCode legacyFallback = KeyCode.None)
        {
            return _backend.IsHeld(action, legacyFallback);
        }

        public static bool WasReleased(FuryInputAction action, KeyCode legacyFallback = KeyCode.None)
        {
            return _backend.WasReleased(action, legacyFallback);
        }

        public static bool HasActionSource(FuryInputAction action)
        {
            return _backend.HasActionSource(action);
        }

        /// <summary>
        /// With the default backend this is Vector2.zero when no mouse is present, which reads the
        /// same as a pointer at the origin.
        /// </summary>
        public static Vector2 PointerPosition => _backend.PointerPosition;

        public static bool HasActivity => _backend.HasActivity;

        /// <summary>
        /// With the default backend, indices 0 to 4 are left, right, middle, back and forward; any
        /// other index returns false.
        /// </summary>
        public static bool WasPointerPressed(int button = 0)
        {
            return _backend.WasPointerPressed(button);
        }

        public static bool IsPointerHeld(int button = 0)
        {
            return _backend.IsPointerHeld(button);
        }

        public static int TouchCount => _backend.TouchCount;

        /// <summary>
        /// The index counts active touches only, not raw touchscreen slots, so valid indices run
        /// from 0 to TouchCount - 1.
        /// </summary>
        public static bool TryGetTouch(int index, out FuryTouch touch)
        {
            return _backend.TryGetTouch(index, out touch);
        }

        /// <summary>
        /// Test/bootstrap seam. Production uses the Input Actions backend installed automatically.
        /// </summary>
        public static void InstallBackend(IFuryInputBackend backend)
        {
            // The null check runs before anything is disposed, so a bad call leaves the current
            // backend working.
            IFuryInputBackend resolved = backend ?? throw new ArgumentNullException(nameof(backend));
            // Without this early return, reinstalling the current instance would dispose the
            // backend that is about to stay installed.
            if (ReferenceEquals(_backend, resolved))
                return;

            // Disposing the default backend releases the actions asset it owns; a backend that is
            // not IDisposable is simply dropped.
            DisposeBackend();
            _backend = resolved;
        }

        /// <summary>
        /// Only the currently installed instance triggers a reset, so uninstalling a backend that
        /// was already replaced leaves the current one in place.
        /// </summary>
        public static void UninstallBackend(IFuryInputBackend backend)
        {
            if (!ReferenceEquals(_backend, backend))
                return;

            DisposeBackend();
            // This restores a fresh default backend, not any custom backend that was installed
            // earlier.
            _backend = CreateDefaultBackend();
        }

        /// <summary>
        /// Runs at subsystem registration before scenes load, so a backend left in the static field
        /// from an earlier play session in the same domain is disposed and rebuilt.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetBackend()
        {
            DisposeBackend();
            _backend = CreateDefaultBackend();
        }

        private static void DisposeBackend()
        {
            if (_backend is IDisposable disposable)
                disposable.Dispose();
        }

        /// <summary>
        /// The asset is enabled here and ownership is handed over, so the backend's Dispose later
        /// disables and disposes it.
        /// </summary>
        private static IFuryInputBackend CreateDefaultBackend()
        {
            GarsaToInputActions actions = new GarsaToInputActions();
            actions.Enable();
            return new FuryInputSystemBackend(actions, ownsInputActions: true);
        }
    }

    /// <summary>
    /// Original-API adapter backed by the reserved Input Actions asset.
    /// </summary>
    public sealed class FuryInputSystemBackend : IFuryInputBackend, IDisposable
    {
        /// <summary>
        /// This is the generated asset that GetAction reads from.
        /// </summary>
        private readonly GarsaToInputActions _inputActions;
        /// <summary>
        /// When false, Dispose leaves the asset alone, and the caller who supplied it keeps
        /// responsibility for enabling and disposing it.
        /// </summary>
        private readonly bool _ownsInputActions;

        public FuryInputSystemBackend(GarsaToInputActions inputActions, bool ownsInputActions = false)
        {
            _inputActions = inputActions ?? throw new ArgumentNullException(nameof(inputActions));
            _ownsInputActions = ownsInputActions;
        }

        /// <summary>
        /// Selects which per-frame state ReadFallbackButton reads from the resolved control.
        /// </summary>
        private enum ButtonRead
        {
            Pressed,
            Held,
            Released
        }

        /// <summary>
        /// The sources take precedence in order. Example with Pause and fallback Escape: if an
        /// InputManager exists, the result is PauseButton.IsDown or Escape going down this frame.
        /// With no manager, only Escape counts and PlayerControls.Pause is never read. With the
        /// fallback KeyCode.None, only the Input Action decides.
        /// </summary>
        public bool WasPressed(FuryInputAction action, KeyCode legacyFallback = KeyCode.None)
        {
            MoreMountains.Tools.MMInput.IMButton managerButton = GetManagerButton(action);
            if (managerButton != null)
                return managerButton.IsDown || ReadFallbackButton(legacyFallback, ButtonRead.Pressed);

            // With no manager button and a real fallback key, the key alone decides and the Input
            // Action is skipped.
            if (legacyFallback != KeyCode.None)
                return ReadFallbackButton(legacyFallback, ButtonRead.Pressed);

            InputAction inputAction = GetAction(action);
            // At this point legacyFallback is KeyCode.None, so the trailing ReadFallbackButton
            // always returns false. The result is the action's press this frame, or false for an
            // action GetAction does not map.
            return (inputAction != null && inputAction.WasPressedThisFrame()) || ReadFallbackButton(legacyFallback, ButtonRead.Pressed);
        }

        public bool IsHeld(FuryInputAction action, KeyCode legacyFallback = KeyCode.None)
        {
            // IsDown counts as held too, so the frame in which the button goes down also reads as
            // held.
            MoreMountains.Tools.MMInput.IMButton managerButton = GetManagerButton(action);
            if (managerButton != null)
                return managerButton.IsDown || managerButton.IsPressed || ReadFallbackButton(legacyFallback, ButtonRead.Held);

            if (legacyFallback != KeyCode.None)
                return ReadFallbackButton(legacyFallback, ButtonRead.Held);

            InputAction inputAction = GetAction(action);
            return (inputAction != null && inputAction.IsPressed()) || ReadFallbackButton(legacyFallback, ButtonRead.Held);
        }

        public bool WasReleased(FuryInputAction action, KeyCode legacyFallback = KeyCode.None)
        {
            // Uses the manager button's IsUp state for the release frame, combined with the
            // fallback key's release this frame.
            MoreMountains.Tools.MMInput.IMButton managerButton = GetManagerButton(action);
            if (managerButton != null)
                return managerButton.IsUp || ReadFallbackButton(legacyFallback, ButtonRead.Released);

            if (legacyFallback != KeyCode.None)
                return ReadFallbackButton(legacyFallback, ButtonRead.Released);

            InputAction inputAction = GetAction(action);
            return (inputAction != null && inputAction.WasReleasedThisFrame()) || ReadFallbackButton(legacyFallback, ButtonRead.Released);
        }

        /// <summary>
        /// True only when an InputManager instance exists and maps the action. A mapping in the
        /// Input Actions asset alone does not count, so menu actions such as Submit always return
        /// false here.
        /// </summary>
        public bool HasActionSource(FuryInputAction action)
        {
            return GetManagerButton(action) != null;
        }

        /// <summary>
        /// Returns null when no InputManager singleton exists or when the action is not one of the
        /// six gameplay commands. A null result makes callers fall through to the legacy key or the
        /// Input Action.
        /// </summary>
        private static MoreMountains.Tools.MMInput.IMButton GetManagerButton(FuryInputAction action)
        {
            if (!MoreMountains.Tools.MMSingleton<MoreMountains.TopDownEngine.InputManager>.HasInstance)
                return null;

            MoreMountains.TopDownEngine.InputManager input = MoreMountains.Tools.MMSingleton<MoreMountains.TopDownEngine.InputManager>.Instance;
            switch (action)
            {
                case FuryInputAction.Interact: return input.InteractButton;
                case FuryInputAction.Pause: return input.PauseButton;
                case FuryInputAction.Shoot: return input.ShootButton;
                case FuryInputAction.SecondaryShoot: return input.SecondaryShootButton;
                case FuryInputAction.SwitchWeapon: return input.SwitchWeaponButton;
                case FuryInputAction.SwitchCharacter: return input.SwitchCharacterButton;
                default: return null;
            }
        }

        public Vector2 PointerPosition => Mouse.current != null ? Mouse.current.position.ReadValue() : Vector2.zero;

        /// <summary>
        /// Reports true on the first sign of input, checking keyboard, then mouse buttons or
        /// scroll, then active touches, then each gamepad's sticks and buttons.
        /// </summary>
        public bool HasActivity
        {
            get
            {
                if (Keyboard.current != null && Keyboard.current.anyKey.isPressed)
                    return true;

                Mouse mouse = Mouse.current;
                if (mouse != null && (mouse.leftButton.isPressed || mouse.rightButton.isPressed ||
                    mouse.middleButton.isPressed || mouse.forwardButton.isPressed ||
                    mouse.backButton.isPressed || mouse.scroll.ReadValue().sqrMagnitude > 0f))
                {
                    return true;
                }

                if (TouchCount > 0)
                    return true;

                foreach (Gamepad gamepad in Gamepad.all)
                {
                    // The threshold is a squared length, so the deadzone is a deflection of 0.2.
                    // For example, (0.15, 0.15) gives 0.045 and counts, while (0.1, 0.15) gives
                    // 0.0325 and does not.
                    if (gamepad.leftStick.ReadValue().sqrMagnitude > 0.04f ||
                        gamepad.rightStick.ReadValue().sqrMagnitude > 0.04f)
                    {
                        return true;
                    }

                    foreach (InputControl control in gamepad.allControls)
                    {
                        if (control is not ButtonControl button)
                            continue;

                        // The direction buttons that a StickControl exposes as children are
                        // skipped so they cannot bypass the deadzone above. Other ButtonControls,
                        // such as face buttons, d-pad and triggers, count once pressed.
                        if ((control.parent is StickControl) == false && button.isPressed)
                            return true;
                    }
                }

                return false;
            }
        }

        /// <summary>
        /// Returns false when no mouse is present or the index is outside 0 to 4.
        /// </summary>
        public bool WasPointerPressed(int button = 0)
        {
            ButtonControl control = GetMouseButton(button);
            return control != null && control.wasPressedThisFrame;
        }

        public bool IsPointerHeld(int button = 0)
        {
            ButtonControl control = GetMouseButton(button);
            return control != null && control.isPressed;
        }

        /// <summary>
        /// A slot counts whenever its phase is anything but None, so Began, Moved, Stationary,
        /// Ended and Canceled touches are all included.
        /// </summary>
        public int TouchCount
        {
            get
            {
                Touchscreen touchscreen = Touchscreen.current;
                if (touchscreen == null)
                    return 0;

                int count = 0;
                for (int index = 0; index < touchscreen.touches.Count; index++)
                {
                    if (IsActiveTouch(touchscreen.touches[index]))
                        count++;
                }
                return count;
            }
        }

        /// <summary>
        /// Example: if slots 0 and 2 are active and slot 1 is None, index 0 returns slot 0, index 1
        /// returns slot 2, and index 2 returns false. Began is true only when the slot's phase
        /// reads Began.
        /// </summary>
        public bool TryGetTouch(int index, out FuryTouch touch)
        {
            Touchscreen touchscreen = Touchscreen.current;
            if (touchscreen == null || index < 0)
            {
                touch = default;
                return false;
            }

            // This uses the same IsActiveTouch filter as TouchCount, so within one frame every
            // index below TouchCount resolves to a touch.
            int activeIndex = 0;
            for (int controlIndex = 0; controlIndex < touchscreen.touches.Count; controlIndex++)
            {
                UnityEngine.InputSystem.Controls.TouchControl control = touchscreen.touches[controlIndex];
                if (!IsActiveTouch(control))
                    continue;

                if (activeIndex == index)
                {
                    UnityEngine.InputSystem.TouchPhase phase = control.phase.ReadValue();
                    touch = new FuryTouch(control.position.ReadValue(), phase == UnityEngine.InputSystem.TouchPhase.Began);
                    return true;
                }
                activeIndex++;
            }

            touch = default;
            return false;
        }

        /// <summary>
        /// Does nothing unless the asset is owned; otherwise the asset is disabled before it is
        /// disposed.
        /// </summary>
        public void Dispose()
        {
            if (!_ownsInputActions)
                return;

            _inputActions.Disable();
            _inputActions.Dispose();
        }

        /// <summary>
        /// The six gameplay commands come from PlayerControls and the rest from GameControls. Any
        /// action not listed returns null, which makes the read methods return false.
        /// </summary>
        private InputAction GetAction(FuryInputAction action)
        {
            switch (action)
            {
                case FuryInputAction.Interact: return _inputActions.PlayerControls.Interact;
                case FuryInputAction.Pause: return _inputActions.PlayerControls.Pause;
                case FuryInputAction.Shoot: return _inputActions.PlayerControls.Shoot;
                case FuryInputAction.SecondaryShoot: return _inputActions.PlayerControls.SecondaryShoot;
                case FuryInputAction.SwitchWeapon: return _inputActions.PlayerControls.SwitchWeapon;
                case FuryInputAction.SwitchCharacter: return _inputActions.PlayerControls.SwitchCharacter;
                case FuryInputAction.Submit: return _inputActions.GameControls.Submit;
                case FuryInputAction.Cancel: return _inputActions.GameControls.Cancel;
                case FuryInputAction.InventoryToggle: return _inputActions.GameControls.InventoryToggle;
                case FuryInputAction.MapToggle: return _inputActions.GameControls.MapToggle;
                case FuryInputAction.Carriel: return _inputActions.GameControls.Carriel;
                case FuryInputAction.SpecialWeapon: return _inputActions.GameControls.SpecialWeapon;
                case FuryInputAction.ResetPuzzle: return _inputActions.GameControls.ResetPuzzle;
                case FuryInputAction.NavigateLeft: return _inputActions.GameControls.NavigateLeft;
                case FuryInputAction.NavigateRight: return _inputActions.GameControls.NavigateRight;
                case FuryInputAction.NavigateUp: return _inputActions.GameControls.NavigateUp;
                case FuryInputAction.NavigateDown: return _inputActions.GameControls.NavigateDown;
                case FuryInputAction.AdvanceNarrative: return _inputActions.GameControls.AdvanceNarrative;
                case FuryInputAction.QuestionnaireAnswerA: return _inputActions.GameControls.QuestionnaireAnswerA;
                case FuryInputAction.QuestionnaireAnswerB: return _inputActions.GameControls.QuestionnaireAnswerB;
                case FuryInputAction.QuestionnaireAnswerC: return _inputActions.GameControls.QuestionnaireAnswerC;
                case FuryInputAction.QuestionnaireAnswerD: return _inputActions.GameControls.QuestionnaireAnswerD;
                case FuryInputAction.QuestionnaireAnswerYes: return _inputActions.GameControls.QuestionnaireAnswerYes;
                case FuryInputAction.QuestionnaireAnswerNo: return _inputActions.GameControls.QuestionnaireAnswerNo;
                case FuryInputAction.DebugToggle: return _inputActions.GameControls.DebugToggle;
                case FuryInputAction.DebugCameraDump: return _inputActions.GameControls.DebugCameraDump;
                case FuryInputAction.DebugGodMode: return _inputActions.GameControls.DebugGodMode;
                case FuryInputAction.DebugQuestState: return _inputActions.GameControls.DebugQuestState;
                case FuryInputAction.FishingSequence: return _inputActions.GameControls.FishingSequence;
                case FuryInputAction.MinimapZoomIn: return _inputActions.GameControls.MinimapZoomIn;
                case FuryInputAction.MinimapZoomOut: return _inputActions.GameControls.MinimapZoomOut;
                default: return null;
            }
        }

        /// <summary>
        /// Returns false for KeyCode.None or any key that does not resolve to a control on a
        /// connected device.
        /// </summary>
        private static bool ReadFallbackButton(KeyCode legacyKey, ButtonRead read)
        {
            if (!TryGetButtonControl(legacyKey, out ButtonControl control))
                return false;

            switch (read)
            {
                case ButtonRead.Pressed:
                    return control.wasPressedThisFrame;
                case ButtonRead.Held:
                    return control.isPressed;
                case ButtonRead.Released:
                    return control.wasReleasedThisFrame;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Mouse codes are resolved first, then JoystickButton codes, then keyboard keys.
        /// </summary>
        private static bool TryGetButtonControl(KeyCode legacyKey, out ButtonControl control)
        {
            control = null;
            if (legacyKey == KeyCode.None)
                return false;

            // A mouse or joystick code whose device is missing falls through to keyboard
            // conversion, where TryConvertKey finds no Key of that name and returns false.
            if (TryGetMouseButton(legacyKey, out control) || TryGetGamepadButton(legacyKey, out control))
                return control != null;

            Keyboard keyboard = Keyboard.current;
            if (keyboard == null || !TryConvertKey(legacyKey, out Key key))
                return false;

            control = keyboard[key];
            return control != null;
        }

        /// <summary>
        /// Converts a legacy key by name. Return, KeypadEnter and BackQuote are special-cased;
        /// Alpha7 becomes "Digit7" and Key.Digit7; Keypad3 becomes "Numpad3"; any other code, such
        /// as Space, parses by its own name. Names with no matching Key, or that parse to Key.None,
        /// fail.
        /// </summary>
        private static bool TryConvertKey(KeyCode legacyKey, out Key key)
        {
            switch (legacyKey)
            {
                case KeyCode.Return:
                    key = Key.Enter;
                    return true;
                case KeyCode.KeypadEnter:
                    key = Key.NumpadEnter;
                    return true;
                case KeyCode.BackQuote:
                    key = Key.Backquote;
                    return true;
            }

            if (legacyKey >= KeyCode.Alpha0 && legacyKey <= KeyCode.Alpha9)
                return Enum.TryParse("Digit" + (legacyKey - KeyCode.Alpha0), out key);

            if (legacyKey >= KeyCode.Keypad0 && legacyKey <= KeyCode.Keypad9)
                return Enum.TryParse("Numpad" + (legacyKey - KeyCode.Keypad0), out key);

            return Enum.TryParse(legacyKey.ToString(), out key) && key != Key.None;
        }

        /// <summary>
        /// Mouse3 maps to back and Mouse4 to forward, matching indices 3 and 4 in GetMouseButton.
        /// </summary>
        private static bool TryGetMouseButton(KeyCode legacyKey, out ButtonControl control)
        {
            Mouse mouse = Mouse.current;
            control = null;
            if (mouse == null)
                return false;

            switch (legacyKey)
            {
                case KeyCode.Mouse0: control = mouse.leftButton; return true;
                case KeyCode.Mouse1: control = mouse.rightButton; return true;
                case KeyCode.Mouse2: control = mouse.middleButton; return true;
                case KeyCode.Mouse3: control = mouse.backButton; return true;
                case KeyCode.Mouse4: control = mouse.forwardButton; return true;
                default: return false;
            }
        }

        private static bool TryGetGamepadButton(KeyCode legacyKey, out ButtonControl control)
        {
            // Only Gamepad.current is read, so with several pads connected only the current one
            // answers fallback keys.
            Gamepad gamepad = Gamepad.current;
            control = null;
            if (gamepad == null)
                return false;

            // JoystickButton0 to 9 map to gamepad controls by position. Any other code, including
            // per-joystick codes such as Joystick1Button0, is not matched.
            switch (legacyKey)
            {
                case KeyCode.JoystickButton0: control = gamepad.buttonSouth; return true;
                case KeyCode.JoystickButton1: control = gamepad.buttonEast; return true;
                case KeyCode.JoystickButton2: control = gamepad.buttonWest; return true;
                case KeyCode.JoystickButton3: control = gamepad.buttonNorth; return true;
                case KeyCode.JoystickButton4: control = gamepad.leftShoulder; return true;
                case KeyCode.JoystickButton5: control = gamepad.rightShoulder; return true;
                case KeyCode.JoystickButton6: control = gamepad.selectButton; return true;
                case KeyCode.JoystickButton7: control = gamepad.startButton; return true;
                case KeyCode.JoystickButton8: control = gamepad.leftStickButton; return true;
                case KeyCode.JoystickButton9: control = gamepad.rightStickButton; return true;
                default: return false;
            }
        }

        private static ButtonControl GetMouseButton(int button)
        {
            Mouse mouse = Mouse.current;
            if (mouse == null)
                return null;

            switch (button)
            {
                case 0: return mouse.leftButton;
                case 1: return mouse.rightButton;
                case 2: return mouse.middleButton;
                case 3: return mouse.backButton;
                case 4: return mouse.forwardButton;
                default: return null;
            }
        }

        /// <summary>
        /// A phase of None marks an unused slot. Both TouchCount and TryGetTouch rely on this test.
        /// </summary>
        private static bool IsActiveTouch(UnityEngine.InputSystem.Controls.TouchControl touch)
        {
            return touch.phase.ReadValue() != UnityEngine.InputSystem.TouchPhase.None;
        }
    }

    /// <summary>
    /// Platform-neutral touch sample.
    /// </summary>
    public readonly struct FuryTouch
    {
        /// <summary>
        /// Position is the touch control's position value, and Began records whether the phase read
        /// Began when the sample was taken.
        /// </summary>
        public FuryTouch(Vector2 position, bool began)
        {
            Position = position;
            Began = began;
        }

        public Vector2 Position { get; }

        public bool Began { get; }
    }
}
