// Stand-in for MoreMountains Tools: input buttons with their state machines, and the touch button and joystick (values and events kept).
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace MoreMountains.Tools
{
    public static class MMInput
    {
        public enum ButtonStates { Off, ButtonDown, ButtonPressed, ButtonUp }

        public class IMButton
        {
            public MMStateMachine<ButtonStates> State { get; protected set; }
            public string ButtonID;
            public delegate void ButtonDownMethodDelegate();
            public delegate void ButtonPressedMethodDelegate();
            public delegate void ButtonUpMethodDelegate();
            public ButtonDownMethodDelegate ButtonDownMethod;
            public ButtonPressedMethodDelegate ButtonPressedMethod;
            public ButtonUpMethodDelegate ButtonUpMethod;

            public bool IsDown => State.CurrentState == ButtonStates.ButtonDown;
            public bool IsPressed => State.CurrentState == ButtonStates.ButtonPressed;
            public bool IsUp => State.CurrentState == ButtonStates.ButtonUp;

            public IMButton(string playerID, string buttonID, ButtonDownMethodDelegate btnDown = null, ButtonPressedMethodDelegate btnPressed = null, ButtonUpMethodDelegate btnUp = null)
            {
                ButtonID = playerID + "_" + buttonID;
                ButtonDownMethod = btnDown; ButtonPressedMethod = btnPressed; ButtonUpMethod = btnUp;
                State = new MMStateMachine<ButtonStates>(null, false);
                State.ChangeState(ButtonStates.Off);
            }

            public virtual void TriggerButtonDown() { if (ButtonDownMethod == null) State.ChangeState(ButtonStates.ButtonDown); else ButtonDownMethod(); }
            public virtual void TriggerButtonPressed() { if (ButtonPressedMethod == null) State.ChangeState(ButtonStates.ButtonPressed); else ButtonPressedMethod(); }
            public virtual void TriggerButtonUp() { if (ButtonUpMethod == null) State.ChangeState(ButtonStates.ButtonUp); else ButtonUpMethod(); }
        }
    }

    public class MMTouchButton : MonoBehaviour, IPointerDownHandler, IPointerUpHandler, IPointerEnterHandler, IPointerExitHandler
    {
        public enum ButtonStates { Off, ButtonDown, ButtonPressed, ButtonUp, Disabled }
        public bool Interactable = true;
        public UnityEvent ButtonPressedFirstTime = new UnityEvent();
        public UnityEvent ButtonReleased = new UnityEvent();
        public UnityEvent ButtonPressed = new UnityEvent();
        public ButtonStates CurrentState { get; protected set; }
        public event Action<PointerEventData.FramePressState, PointerEventData> ButtonStateChange;

        protected virtual void Update()
        {
            if (CurrentState == ButtonStates.ButtonPressed) ButtonPressed?.Invoke();
        }

        protected virtual void LateUpdate()
        {
            if (CurrentState == ButtonStates.ButtonUp) CurrentState = ButtonStates.Off;
            if (CurrentState == ButtonStates.ButtonDown) CurrentState = ButtonStates.ButtonPressed;
        }

        public virtual void OnPointerDown(PointerEventData data)
        {
            if (!Interactable || CurrentState != ButtonStates.Off) return;
            CurrentState = ButtonStates.ButtonDown;
            ButtonPressedFirstTime?.Invoke();
            InvokeButtonStateChange(PointerEventData.FramePressState.Pressed, data);
        }

        public virtual void OnPointerUp(PointerEventData data)
        {
            if (CurrentState != ButtonStates.ButtonPressed && CurrentState != ButtonStates.ButtonDown) return;
            CurrentState = ButtonStates.ButtonUp;
            ButtonReleased?.Invoke();
            InvokeButtonStateChange(PointerEventData.FramePressState.Released, data);
        }

        public virtual void OnPointerEnter(PointerEventData data) { }
        public virtual void OnPointerExit(PointerEventData data) { }
        public virtual void DisableButton() { CurrentState = ButtonStates.Disabled; Interactable = false; }

        protected virtual void InvokeButtonStateChange(PointerEventData.FramePressState newState, PointerEventData data)
        {
            ButtonStateChange?.Invoke(newState, data);
        }
    }

    [Serializable] public class JoystickEvent : UnityEvent<Vector2> { }
    [Serializable] public class JoystickFloatEvent : UnityEvent<float> { }

    public class MMTouchJoystick : MonoBehaviour, IDragHandler, IEndDragHandler, IPointerDownHandler, IPointerUpHandler
    {
        public Camera TargetCamera;
        public bool HorizontalAxisEnabled = true;
        public bool VerticalAxisEnabled = true;
        public float MaxRange = 1.5f;
        public JoystickEvent JoystickValue = new JoystickEvent();
        public JoystickEvent JoystickNormalizedValue = new JoystickEvent();
        public JoystickFloatEvent JoystickMagnitudeValue = new JoystickFloatEvent();
        public UnityEvent OnPointerDownEvent = new UnityEvent();
        public UnityEvent OnDragEvent = new UnityEvent();
        public UnityEvent OnPointerUpEvent = new UnityEvent();
        public Vector2 RawValue { get; set; }
        public Vector2 NormalizedValue { get; set; }
        public float Magnitude { get; set; }

        protected CanvasGroup _canvasGroup;
        protected float _initialOpacity = 1f;
        protected float _targetOpacity = 1f;

        protected virtual void Start() { Initialize(); }

        public virtual void Initialize()
        {
            _canvasGroup = GetComponent<CanvasGroup>();
            _initialOpacity = _canvasGroup != null ? _canvasGroup.alpha : 1f;
            _targetOpacity = _initialOpacity;
        }

        protected virtual void Update()
        {
            NormalizedValue = RawValue.normalized;
            Magnitude = RawValue.magnitude;
            JoystickValue?.Invoke(RawValue);
            JoystickNormalizedValue?.Invoke(NormalizedValue);
            JoystickMagnitudeValue?.Invoke(Magnitude);
            if (_canvasGroup != null) _canvasGroup.alpha = _targetOpacity;
        }

        public virtual void OnPointerDown(PointerEventData data) { OnPointerDownEvent?.Invoke(); }
        /// <summary>
        /// Dragging never computes RawValue here, so Update only passes on whatever RawValue was
        /// set from outside. MoreMountains' joystick turns the pointer position into RawValue,
        /// clamped to MaxRange with disabled axes zeroed. In this stub TargetCamera, MaxRange and
        /// the axis flags are never read.
        /// </summary>
        public virtual void OnDrag(PointerEventData data) { OnDragEvent?.Invoke(); }
        public virtual void OnPointerUp(PointerEventData data) { ResetJoystick(); OnPointerUpEvent?.Invoke(); }
        public virtual void OnEndDrag(PointerEventData data) { ResetJoystick(); }

        public virtual void ResetJoystick()
        {
            RawValue = Vector2.zero; NormalizedValue = Vector2.zero; Magnitude = 0f;
            _targetOpacity = _initialOpacity;
        }
    }
}
