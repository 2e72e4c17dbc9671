// Stand-in for MoreMountains Tools: cooldown, maths, tween types, coroutine and fade helpers, state machine, animator and object extensions.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace MoreMountains.Tools
{
    [Serializable]
    public class MMCooldown
    {
        public enum CooldownStates { Idle, Consuming, PauseOnEmpty, Refilling }
        public bool Unlimited = false;
        public float ConsumptionDuration = 2f;
        public float PauseOnEmptyDuration = 1f;
        public float RefillDuration = 1f;
        public bool CanInterruptRefill = true;
        public CooldownStates CooldownState = CooldownStates.Idle;
        public float CurrentDurationLeft;
        public Action<CooldownStates> OnStateChange;
        protected float _emptyReachedTimestamp;

        public virtual void Initialization()
        {
            CurrentDurationLeft = ConsumptionDuration;
            ChangeState(CooldownStates.Idle);
            _emptyReachedTimestamp = 0f;
        }

        public virtual bool Ready() => Unlimited || CooldownState == CooldownStates.Idle || (CooldownState == CooldownStates.Refilling && CanInterruptRefill);
        public virtual void Start() { if (Ready()) ChangeState(CooldownStates.Consuming); }
        public virtual void Stop() { if (CooldownState == CooldownStates.Consuming) ChangeState(CooldownStates.PauseOnEmpty); }

        public virtual void Update()
        {
            if (Unlimited) return;
            switch (CooldownState)
            {
                case CooldownStates.Consuming:
                    CurrentDurationLeft -= Time.deltaTime;
                    if (CurrentDurationLeft <= 0f) { CurrentDurationLeft = 0f; _emptyReachedTimestamp = Time.time; ChangeState(CooldownStates.PauseOnEmpty); }
                    break;
                case CooldownStates.PauseOnEmpty:
                    if (Time.time - _emptyReachedTimestamp >= PauseOnEmptyDuration) ChangeState(CooldownStates.Refilling);
                    break;
                case CooldownStates.Refilling:
                    CurrentDurationLeft += ConsumptionDuration * Time.deltaTime / RefillDuration;
                    if (CurrentDurationLeft >= ConsumptionDuration) { CurrentDurationLeft = ConsumptionDuration; ChangeState(CooldownStates.Idle); }
                    break;
            }
        }

        protected virtual void ChangeState(CooldownStates newState)
        {
            CooldownState = newState;
            OnStateChange?.Invoke(newState);
        }
    }

    public static class MMMaths
    {
        public static float Remap(float x, float A, float B, float C, float D) => C + (x - A) / (B - A) * (D - C);
        public static float RoundToDecimal(float value, int numberOfDecimals) => (float)Math.Round(value, numberOfDecimals, MidpointRounding.AwayFromZero);
    }

    public static class MMTween
    {
        public enum MMTweenCurve { LinearTween, EaseInQuadratic, EaseOutQuadratic, EaseInOutQuadratic, EaseInCubic, EaseOutCubic, EaseInOutCubic }
    }

    [Serializable]
    public class MMTweenType
    {
        public MMTween.MMTweenCurve MMTweenCurve = MMTween.MMTweenCurve.EaseInCubic;
        public MMTweenType(MMTween.MMTweenCurve newCurve) { MMTweenCurve = newCurve; }
    }

    public static class MMCoroutine
    {
        public static IEnumerator WaitFor(float seconds)
        {
            for (float timer = 0f; timer < seconds; timer += Time.deltaTime) yield return null;
        }
    }

    public static class MMFade
    {
        public static IEnumerator FadeCanvasGroup(CanvasGroup target, float duration, float targetAlpha, bool unscaled = true)
        {
            if (target == null) yield break;
            float start = target.alpha;
            for (float t = 0f; t < duration; t += unscaled ? Time.unscaledDeltaTime : Time.deltaTime)
            {
                target.alpha = Mathf.Lerp(start, targetAlpha, t / duration);
                yield return null;
            }
            target.alpha = targetAlpha;
        }
    }

    public class MMStateMachine<T> where T : struct
    {
        public GameObject Target;
        public bool TriggerEvents;
        public T CurrentState { get; protected set; }
        public T PreviousState { get; protected set; }
        public delegate void OnStateChangeDelegate();
        public OnStateChangeDelegate OnStateChange;

        public MMStateMachine(GameObject target, bool triggerEvents) { Target = target; TriggerEvents = triggerEvents; }

        /// <summary>
        /// TriggerEvents is never read here, so a change only calls OnStateChange; in MoreMountains
        /// a true TriggerEvents also sends an MMStateChangeEvent through its event manager.
        /// </summary>
        public virtual void ChangeState(T newState)
        {
            if (EqualityComparer<T>.Default.Equals(newState, CurrentState)) return;
            PreviousState = CurrentState;
            CurrentState = newState;
            OnStateChange?.Invoke();
        }

        public virtual void RestorePreviousState()
        {
            CurrentState = PreviousState;
            OnStateChange?.Invoke();
        }
    }

    public static class MMAnimatorExtensions
    {
        /// <summary>
        /// performSanityCheck is ignored, so the parameter set is always checked and an unknown
        /// parameter returns false. MoreMountains skips that lookup and sets the value when the
        /// flag is false. The same holds for the three methods below.
        /// </summary>
        public static bool UpdateAnimatorBool(this Animator animator, int parameter, bool value, HashSet<int> parameterList, bool performSanityCheck = true)
        {
            if (!parameterList.Contains(parameter)) return false;
            animator.SetBool(parameter, value);
            return true;
        }

        public static bool UpdateAnimatorFloat(this Animator animator, int parameter, float value, HashSet<int> parameterList, bool performSanityCheck = true)
        {
            if (!parameterList.Contains(parameter)) return false;
            animator.SetFloat(parameter, value);
            return true;
        }

        public static bool UpdateAnimatorInteger(this Animator animator, int parameter, int value, HashSet<int> parameterList, bool performSanityCheck = true)
        {
            if (!parameterList.Contains(parameter)) return false;
            animator.SetInteger(parameter, value);
            return true;
        }

        public static bool SetAnimatorTrigger(this Animator animator, int parameter, HashSet<int> parameterList, bool performSanityCheck = true)
        {
            if (!parameterList.Contains(parameter)) return false;
            animator.SetTrigger(parameter);
            return true;
        }
    }

    public static class MMGameObjectExtensions
    {
        public static T MMGetComponentNoAlloc<T>(this GameObject gameObject) where T : Component => gameObject.GetComponent<T>();
    }
}
