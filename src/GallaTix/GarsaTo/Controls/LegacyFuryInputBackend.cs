/*
 * Answers FuryInput queries from two sources: InputManager buttons for six actions, and
 * UnityEngine.Input keys for the submit, cancel, puzzle, map and navigation actions. Each button
 * query ORs the engine button's state with a key read. A caller-supplied legacyFallback key
 * replaces the built-in key table for that call. Pointer, touch and activity queries read
 * UnityEngine.Input directly, and activity also counts InputManager movement.
 */
using MoreMountains.Tools;
using MoreMountains.TopDownEngine;
using UnityEngine;

namespace GallaTix.GarsaTo.Controls
{
    /// <summary>
    /// Keeps the existing Input Manager and Legacy Input Manager alive as the current
    /// backend while semantic gameplay code migrates away from direct KeyCode reads.
    /// </summary>
    public sealed class LegacyFuryInputBackend : IFuryInputBackend
    {
        /// <summary>
        /// True if the mapped engine button is down this frame or the key went down. When
        /// legacyFallback is not KeyCode.None, only that key is read: WasPressed(Submit,
        /// KeyCode.Space) checks Space and ignores Return and KeypadEnter.
        /// </summary>
        public bool WasPressed(FuryInputAction action, KeyCode legacyFallback = KeyCode.None)
        {
            var button = GetTopDownButton(action);
            return (button != null && button.IsDown) || ReadLegacyKeyDown(action, legacyFallback);
        }

        public bool IsHeld(FuryInputAction action, KeyCode legacyFallback = KeyCode.None)
        {
            // When an engine button exists, its state is combined with the legacy key.
            var button = GetTopDownButton(action);
            if (button != null)
            {
                return button.IsDown || button.IsPressed || ReadLegacyKey(action, legacyFallback);
            }

            // With no engine button, for example when no InputManager instance exists, only the
            // key decides.
            return ReadLegacyKey(action, legacyFallback);
        }

        /// <summary>
        /// Mirrors WasPressed, using the button's up state and the key-up read.
        /// </summary>
        public bool WasReleased(FuryInputAction action, KeyCode legacyFallback = KeyCode.None)
        {
            var button = GetTopDownButton(action);
            return (button != null && button.IsUp) || ReadLegacyKeyUp(action, legacyFallback);
        }

        /// <summary>
        /// True only for the six engine-mapped actions while an InputManager instance exists;
        /// actions in the key table do not count.
        /// </summary>
        public bool HasActionSource(FuryInputAction action) => GetTopDownButton(action) != null;

        /// <summary>
        /// Input.mousePosition is a Vector3, and converting it to Vector2 drops z.
        /// </summary>
        public Vector2 PointerPosition => Input.mousePosition;

        /// <summary>
        /// Activity means any held key, touch or scroll, or either movement vector above magnitude
        /// 0.2, since 0.04 is 0.2 squared. A stick resting at 0.15 gives 0.0225 and does not count.
        /// </summary>
        public bool HasActivity
        {
            get
            {
                if (Input.anyKey || Input.touchCount > 0 || Input.mouseScrollDelta.sqrMagnitude > 0f)
                {
                    return true;
                }

                return MMSingleton<InputManager>.HasInstance
                    && (MMSingleton<InputManager>.Instance.PrimaryMovement.sqrMagnitude > 0.04f
                        || MMSingleton<InputManager>.Instance.SecondaryMovement.sqrMagnitude > 0.04f);
            }
        }

        public bool WasPointerPressed(int button = 0) => Input.GetMouseButtonDown(button);

        public bool IsPointerHeld(int button = 0) => Input.GetMouseButton(button);

        public int TouchCount => Input.touchCount;

        /// <summary>
        /// An index outside 0 to touchCount-1 returns false with a default touch; with 2 touches,
        /// index 2 fails. Otherwise only the position and whether the phase is Began are copied.
        /// </summary>
        public bool TryGetTouch(int index, out FuryTouch touch)
        {
            if (index < 0 || index >= Input.touchCount)
            {
                touch = default;
                return false;
            }

            var rawTouch = Input.GetTouch(index);
            touch = new FuryTouch(rawTouch.position, rawTouch.phase == TouchPhase.Began);
            return true;
        }

        /// <summary>
        /// Any action outside these six, or a null Instance, yields null and leaves the answer to
        /// the key readers.
        /// </summary>
        private static MMInput.IMButton GetTopDownButton(FuryInputAction action)
        {
            var manager = MMSingleton<InputManager>.Instance;
            if (manager == null) return null;
            switch (action)
            {
                case FuryInputAction.Interact: return manager.InteractButton;
                case FuryInputAction.Pause: return manager.PauseButton;
                case FuryInputAction.Shoot: return manager.ShootButton;
                case FuryInputAction.SecondaryShoot: return manager.SecondaryShootButton;
                case FuryInputAction.SwitchWeapon: return manager.SwitchWeaponButton;
                case FuryInputAction.SwitchCharacter: return manager.SwitchCharacterButton;
                default: return null;
            }
        }

        /// <summary>
        /// The three key readers share one table and differ only in GetKeyDown, GetKey or GetKeyUp.
        /// Submit accepts Return or KeypadEnter, and an action with no entry and no fallback reads
        /// false.
        /// </summary>
        private static bool ReadLegacyKeyDown(FuryInputAction action, KeyCode legacyFallback)
        {
            if (legacyFallback != KeyCode.None) return Input.GetKeyDown(legacyFallback);
            switch (action)
            {
                case FuryInputAction.Submit:
                    return Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter);
                case FuryInputAction.Cancel: return Input.GetKeyDown(KeyCode.Escape);
                case FuryInputAction.ResetPuzzle: return Input.GetKeyDown(KeyCode.R);
                case FuryInputAction.MapToggle: return Input.GetKeyDown(KeyCode.M);
                case FuryInputAction.NavigateLeft: return Input.GetKeyDown(KeyCode.LeftArrow);
                case FuryInputAction.NavigateRight: return Input.GetKeyDown(KeyCode.RightArrow);
                case FuryInputAction.NavigateUp: return Input.GetKeyDown(KeyCode.UpArrow);
                case FuryInputAction.NavigateDown: return Input.GetKeyDown(KeyCode.DownArrow);
                default: return false;
            }
        }

        private static bool ReadLegacyKey(FuryInputAction action, KeyCode legacyFallback)
        {
            if (legacyFallback != KeyCode.None) return Input.GetKey(legacyFallback);
            switch (action)
            {
                case FuryInputAction.Submit:
                    return Input.GetKey(KeyCode.Return) || Input.GetKey(KeyCode.KeypadEnter);
                case FuryInputAction.Cancel: return Input.GetKey(KeyCode.Escape);
                case FuryInputAction.ResetPuzzle: return Input.GetKey(KeyCode.R);
                case FuryInputAction.MapToggle: return Input.GetKey(KeyCode.M);
                case FuryInputAction.NavigateLeft: return Input.GetKey(KeyCode.LeftArrow);
                case FuryInputAction.NavigateRight: return Input.GetKey(KeyCode.RightArrow);
                case FuryInputAction.NavigateUp: return Input.GetKey(KeyCode.UpArrow);
                case FuryInputAction.NavigateDown: return Input.GetKey(KeyCode.DownArrow);
                default: return false;
            }
        }

        private static bool ReadLegacyKeyUp(FuryInputAction action, KeyCode legacyFallback)
        {
            if (legacyFallback != KeyCode.None) return Input.GetKeyUp(legacyFallback);
            switch (action)
            {
                case FuryInputAction.Submit:
                    return Input.GetKeyUp(KeyCode.Return) || Input.GetKeyUp(KeyCode.KeypadEnter);
                case FuryInputAction.Cancel: return Input.GetKeyUp(KeyCode.Escape);
                case FuryInputAction.ResetPuzzle: return Input.GetKeyUp(KeyCode.R);
                case FuryInputAction.MapToggle: return Input.GetKeyUp(KeyCode.M);
                case FuryInputAction.NavigateLeft: return Input.GetKeyUp(KeyCode.LeftArrow);
                case FuryInputAction.NavigateRight: return Input.GetKeyUp(KeyCode.RightArrow);
                case FuryInputAction.NavigateUp: return Input.GetKeyUp(KeyCode.UpArrow);
                case FuryInputAction.NavigateDown: return Input.GetKeyUp(KeyCode.DownArrow);
                default: return false;
            }
        }
    }
}
