/*
 * Runs a short timed flinch whenever the Health on this enemy reports a hit. HandleHit starts
 * FlinchRoutine, which calls ApplyFlinchState to save and override the AI brain, movement lock,
 * condition and velocity, then each frame keeps movement at zero and holds the flinch animation
 * until flinchDuration has passed. RestoreFlinchState then writes the saved values back and
 * re-triggers the current AI state's animation. The _flinching flag ties ApplyFlinchState and
 * RestoreFlinchState together, so a restore with no flinch before it changes nothing. A death
 * event cancels the routine, leaves the overridden values in place, plays the death state and
 * disables the component.
 */
using System.Collections;
using MoreMountains.Tools;
using MoreMountains.TopDownEngine;
using UnityEngine;
using UnityEngine.Serialization;

namespace GallaTix.GarsaTo.Gameplay
{
    [DisallowMultipleComponent]
    [AddComponentMenu("GarsaTo/Enemies/Enemy Hit Reaction")]
    public class EnemyHitReaction : MonoBehaviour
    {
        [Header("Components")]
        [SerializeField] private Health health;
        [SerializeField] private Character character;
        [SerializeField] private CharacterMovement characterMovement;
        [SerializeField] private AIBrain brain;
        [FormerlySerializedAs("rigidbody2D")]
        [SerializeField] private Rigidbody2D targetRigidbody2D;
        [SerializeField] private Animator animator;
        [SerializeField] private AIActionAnimationHandler animationHandler;

        [Header("Timing")]
        [SerializeField] private float flinchDuration = 0.16f;
        [SerializeField] private bool refreshFlinchOnRepeatedHits = true;

        [Header("Movement")]
        [SerializeField] private bool pauseBrainDuringFlinch = true;
        [SerializeField] private bool forbidCharacterMovementDuringFlinch = true;
        [SerializeField] private bool clearRigidbodyVelocityOnHit = true;
        [SerializeField] private bool clearRigidbodyVelocityDuringFlinch = true;
        [SerializeField] private float delayRigidbodyVelocityClearAfterHit = 0.08f;
        [SerializeField] private bool setCharacterConditionToStunned;

        [Header("Animation")]
        [SerializeField] private string flinchTriggerParameter = "Damage";
        [SerializeField] private string flinchBoolParameter = "Stunned";
        [SerializeField] private string flinchStateName;
        [SerializeField] private float flinchAnimationDelay = 0.03f;
        [SerializeField] private float animationCrossFadeDuration = 0.03f;
        [SerializeField] private bool holdFlinchStateDuringFlinch = true;
        [SerializeField] private bool replayNonLoopingFlinchState = true;
        [SerializeField] private bool restoreAnimationStateAfterFlinch = true;
        [SerializeField] private string restoreStateName = "Idle";
        [SerializeField] private bool clearFlinchAnimationOnDeath = true;
        [SerializeField] private string deathStateName = "Dead";

        [Header("Debug")]
        [SerializeField] private bool debugLogs;

        /// <summary>
        /// Non-null only while a flinch coroutine runs. HandleHit uses it to spot a repeated hit,
        /// and it is cleared at the end of FlinchRoutine, in HandleDead and in OnDisable.
        /// </summary>
        private Coroutine _flinchRoutine;

        /// <summary>
        /// The next three fields are the values ApplyFlinchState saves before overriding them and
        /// RestoreFlinchState writes back. Each is saved and restored only under the same toggle
        /// and null checks.
        /// </summary>
        private bool _brainWasActive;
        private bool _movementWasForbidden;
        private MoreMountains.TopDownEngine.CharacterStates.CharacterConditions _previousCondition;
        private bool _conditionWasChanged;
        /// <summary>
        /// True from ApplyFlinchState until RestoreFlinchState or HandleDead. Because
        /// RestoreFlinchState returns early while it is false, OnDisable and the repeated-hit path
        /// can call it unconditionally.
        /// </summary>
        private bool _flinching;
        /// <summary>
        /// Zero means no bool parameter name is set, and SetFlinchBool then does nothing.
        /// </summary>
        private int _flinchBoolHash;

        private void Awake()
        {
            // Inspector assignments are kept, and only null references are looked up. OnEnable
            // runs this again.
            ResolveComponents();
            // The hash is computed only here, while SetFlinchBool checks the parameter by name and
            // sets it by hash. Changing flinchBoolParameter after Awake therefore desynchronises
            // the two.
            _flinchBoolHash = string.IsNullOrEmpty(flinchBoolParameter) ? 0 : Animator.StringToHash(flinchBoolParameter);
        }

        private void OnEnable()
        {
            ResolveComponents();

            if (health != null)
            {
                // These handlers are added in OnEnable and removed in OnDisable as a pair.
                // HandleDead sets enabled to false, which runs OnDisable and unsubscribes. If
                // OnDead is null, the ?. skips that step.
                health.OnHit += HandleHit;
                health.OnDead?.AddListener(HandleDead);
            }
        }

        private void OnDisable()
        {
            if (health != null)
            {
                health.OnHit -= HandleHit;
                health.OnDead?.RemoveListener(HandleDead);
            }

            // The coroutine is stopped first so it cannot run another frame after the restore.
            if (_flinchRoutine != null)
            {
                StopCoroutine(_flinchRoutine);
                _flinchRoutine = null;
            }

            RestoreFlinchState();
        }

        private void ResolveComponents()
        {
            if (health == null)
            {
                health = GetComponent<Health>();
            }

            if (character == null)
            {
                character = GetComponent<Character>();
            }

            // Needs character to be resolved first, because movement is found as one of that
            // character's abilities rather than on the GameObject.
            if (characterMovement == null && character != null)
            {
                characterMovement = character.FindAbility<CharacterMovement>();
            }

            if (brain == null)
            {
                brain = GetComponentInChildren<AIBrain>();
            }

            if (targetRigidbody2D == null)
            {
                targetRigidbody2D = GetComponent<Rigidbody2D>();
            }

            if (animator == null)
            {
                animator = GetComponentInChildren<Animator>();
            }

            if (animationHandler == null)
            {
                animationHandler = GetComponent<AIActionAnimationHandler>();
            }
        }

        private void HandleHit()
        {
            // A hit while health is at or below zero, or while the condition is Dead, starts no
            // flinch. A missing Health also counts as dead here.
            if (!isActiveAndEnabled || IsDeadOrDying())
            {
                return;
            }

            // A hit during a running flinch either is ignored, or stops that flinch and restores
            // first. Restoring first lets the new ApplyFlinchState save the original values rather
            // than the overridden ones. Otherwise the brain would be saved as inactive and stay
            // off afterwards.
            if (_flinchRoutine != null)
            {
                if (!refreshFlinchOnRepeatedHits)
                {
                    return;
                }

                StopCoroutine(_flinchRoutine);
                RestoreFlinchState();
            }

            _flinchRoutine = StartCoroutine(FlinchRoutine());
        }

        /// <summary>
        /// elapsed grows by Time.deltaTime after each pass, so the first pass runs at elapsed 0.
        /// With the defaults of 0.16 s duration and 0.03 s delay, the animation starts on the first
        /// frame at which elapsed reaches 0.03.
        /// </summary>
        private IEnumerator FlinchRoutine()
        {
            ApplyFlinchState();

            float duration = Mathf.Max(0f, flinchDuration);
            float animationDelay = Mathf.Max(0f, flinchAnimationDelay);
            bool flinchAnimationStarted = false;

            // If the delay is zero, or too long to be reached inside the flinch (for example 0.2
            // against 0.16), the animation plays at once instead of never. With a duration of 0
            // the loop is skipped and restoration follows in the same frame.
            if (animationDelay <= 0f || animationDelay >= duration)
            {
                PlayFlinchAnimation();
                flinchAnimationStarted = true;
            }

            float elapsed = 0f;
            while (elapsed < duration)
            {
                // Applied on every frame rather than once, so movement stays at zero and the state
                // stays Idle for the whole flinch.
                StopMovementInput();

                // With the default of 0.08 s, velocity is zeroed on every frame from that point
                // on. force is passed, so clearRigidbodyVelocityDuringFlinch does not gate this
                // clear.
                if (elapsed >= delayRigidbodyVelocityClearAfterHit)
                {
                    StopRigidbodyVelocity(true);
                }

                if (!flinchAnimationStarted && elapsed >= animationDelay)
                {
                    PlayFlinchAnimation();
                    flinchAnimationStarted = true;
                }

                if (flinchAnimationStarted)
                {
                    HoldFlinchAnimation();
                }

                elapsed += Time.deltaTime;
                yield return null;
            }

            // These lines run only when the flinch finishes by itself. Stopping the coroutine
            // skips them, which is why every caller of StopCoroutine resets the state itself.
            RestoreFlinchState();
            _flinchRoutine = null;
        }

        private void ApplyFlinchState()
        {
            _flinching = true;

            if (pauseBrainDuringFlinch && brain != null)
            {
                _brainWasActive = brain.BrainActive;
                brain.BrainActive = false;
            }

            if (forbidCharacterMovementDuringFlinch && characterMovement != null)
            {
                _movementWasForbidden = characterMovement.MovementForbidden;
                characterMovement.MovementForbidden = true;
            }

            if (setCharacterConditionToStunned && character != null && character.ConditionState != null)
            {
                _previousCondition = character.ConditionState.CurrentState;
                // Records that a condition restore is due. Neither the brain flag nor the movement
                // flag has a matching marker.
                _conditionWasChanged = true;
                character.ConditionState.ChangeState(MoreMountains.TopDownEngine.CharacterStates.CharacterConditions.Stunned);
            }

            // This call passes no force, so the clear on hit happens only when
            // clearRigidbodyVelocityDuringFlinch is also on.
            if (clearRigidbodyVelocityOnHit && targetRigidbody2D != null)
            {
                StopRigidbodyVelocity();
            }

            StopMovementInput();
            LogSnapshot("Flinch started");
        }

        private void RestoreFlinchState()
        {
            if (!_flinching)
            {
                return;
            }

            bool deadOrDying = IsDeadOrDying();

            // When the enemy is dead or dying, the brain, movement lock and condition are left as
            // the flinch set them, so a restore cannot wake the AI or overwrite Dead.
            if (!deadOrDying && pauseBrainDuringFlinch && brain != null)
            {
                brain.BrainActive = _brainWasActive;
            }

            if (!deadOrDying && forbidCharacterMovementDuringFlinch && characterMovement != null)
            {
                characterMovement.MovementForbidden = _movementWasForbidden;
            }

            // The saved condition comes back only if the state is still Stunned. A condition set
            // by other code during the flinch is therefore kept.
            if (!deadOrDying && _conditionWasChanged && character != null && character.ConditionState != null
                && character.ConditionState.CurrentState == MoreMountains.TopDownEngine.CharacterStates.CharacterConditions.Stunned)
            {
                character.ConditionState.ChangeState(_previousCondition);
            }

            _conditionWasChanged = false;
            _flinching = false;
            // The bool is cleared even on death. Only the state jumps and the AI animation refresh
            // are skipped when dead.
            SetFlinchBool(false);

            if (!deadOrDying)
            {
                RestoreAnimationState();
                RefreshCurrentAIStateAnimation();
            }

            LogSnapshot("Flinch ended");
        }

        private void StopMovementInput()
        {
            if (characterMovement == null)
            {
                return;
            }

            // This zeroes the movement input and forces the movement state to Idle.
            characterMovement.SetMovement(Vector2.zero);
            characterMovement.MovementState.ChangeState(
                MoreMountains.TopDownEngine.CharacterStates.MovementStates.Idle);
        }

        private void StopRigidbodyVelocity(bool force = false)
        {
            // force skips the clearRigidbodyVelocityDuringFlinch check but not the null check.
            if (targetRigidbody2D == null || (!force && !clearRigidbodyVelocityDuringFlinch))
            {
                return;
            }

            targetRigidbody2D.linearVelocity = Vector2.zero;
            targetRigidbody2D.angularVelocity = 0f;
        }

        private void PlayFlinchAnimation()
        {
            if (animator == null)
            {
                return;
            }

            SetFlinchBool(true);

            // The trigger is set only if the controller has a Trigger parameter with that name, so
            // controllers without one are skipped.
            if (!string.IsNullOrEmpty(flinchTriggerParameter)
                && HasAnimatorParameter(flinchTriggerParameter, AnimatorControllerParameterType.Trigger))
            {
                animator.SetTrigger(flinchTriggerParameter);
            }

            if (!string.IsNullOrEmpty(flinchStateName))
            {
                if (HasAnimatorState(flinchStateName))
                {
                    // The state is played on layer 0 from its start. A missing state is only
                    // reported through Log.
                    animator.Play(flinchStateName, 0, 0f);
                }
                else
                {
                    Log("Flinch state '" + flinchStateName + "' was not found on animator '" + animator.name + "'.");
                }
            }
        }

        private void HoldFlinchAnimation()
        {
            // Holding needs a named flinch state. A flinch driven only by the trigger or the bool
            // is never held.
            if (!holdFlinchStateDuringFlinch || animator == null || string.IsNullOrEmpty(flinchStateName))
            {
                return;
            }

            AnimatorStateInfo stateInfo = animator.GetCurrentAnimatorStateInfo(0);

            // If the animator has moved out of the flinch state, it crossfades back. If a
            // non-looping flinch clip has played once, its normalizedTime reaches 1, and it
            // restarts so the pose lasts for the whole flinch.
            if (!stateInfo.IsName(flinchStateName))
            {
                if (HasAnimatorState(flinchStateName))
                {
                    animator.CrossFade(flinchStateName, animationCrossFadeDuration);
                }
            }
            else if (replayNonLoopingFlinchState && stateInfo.normalizedTime >= 1f)
            {
                animator.Play(flinchStateName, 0, 0f);
            }
        }

        private void SetFlinchBool(bool value)
        {
            if (animator == null || _flinchBoolHash == 0)
            {
                return;
            }

            // The parameter must exist as a Bool. A Trigger or Float with the same name does not
            // match.
            if (HasAnimatorParameter(flinchBoolParameter, AnimatorControllerParameterType.Bool))
            {
                animator.SetBool(_flinchBoolHash, value);
            }
        }

        private bool HasAnimatorParameter(string parameterName, AnimatorControllerParameterType parameterType)
        {
            if (animator == null || string.IsNullOrEmpty(parameterName))
            {
                return false;
            }

            // This is a linear scan of the controller's parameters on every call. Both the name
            // and the type must match.
            AnimatorControllerParameter[] parameters = animator.parameters;
            for (int i = 0; i < parameters.Length; i++)
            {
                if (parameters[i].type == parameterType && parameters[i].name == parameterName)
                {
                    return true;
                }
            }

            return false;
        }

        private bool HasAnimatorState(string stateName)
        {
            if (animator == null || string.IsNullOrEmpty(stateName))
            {
                return false;
            }

            // Tries the short state name first, then the full path with the layer name. For a
            // layer called Base Layer, Idle is also tried as Base Layer.Idle.
            if (animator.HasState(0, Animator.StringToHash(stateName)))
            {
                return true;
            }

            string qualifiedName = animator.GetLayerName(0) + "." + stateName;
            return animator.HasState(0, Animator.StringToHash(qualifiedName));
        }

        private void RestoreAnimationState()
        {
            if (!restoreAnimationStateAfterFlinch || animator == null || string.IsNullOrEmpty(restoreStateName))
            {
                return;
            }

            // The restore state is played only if the animator is still in the flinch state. With
            // no flinchStateName set, nothing is replayed here.
            if (!string.IsNullOrEmpty(flinchStateName))
            {
                AnimatorStateInfo stateInfo = animator.GetCurrentAnimatorStateInfo(0);
                if (stateInfo.IsName(flinchStateName) && HasAnimatorState(restoreStateName))
                {
                    animator.Play(restoreStateName, 0, 0f);
                }
            }
        }

        private void RefreshCurrentAIStateAnimation()
        {
            // This needs a brain with a current state and an animation handler. Without any of
            // them, the animation is left to the animator.
            if (brain == null || brain.CurrentState == null || animationHandler == null)
            {
                return;
            }

            animationHandler.RefreshCurrentStateAnimation();
        }

        private void HandleDead()
        {
            // Nothing is restored here. The brain, movement lock and condition keep the values the
            // flinch gave them.
            if (_flinchRoutine != null)
            {
                StopCoroutine(_flinchRoutine);
                _flinchRoutine = null;
            }

            // Clearing _flinching before disabling makes the RestoreFlinchState call in OnDisable
            // return at once.
            _flinching = false;
            _conditionWasChanged = false;
            StopRigidbodyVelocity(true);
            ClearFlinchAnimationForDeath();
            LogSnapshot("Flinch cancelled by death");
            enabled = false;
        }

        private void ClearFlinchAnimationForDeath()
        {
            // The bool is cleared even when clearFlinchAnimationOnDeath is off.
            SetFlinchBool(false);

            if (!clearFlinchAnimationOnDeath || animator == null)
            {
                return;
            }

            if (!string.IsNullOrEmpty(flinchTriggerParameter)
                && HasAnimatorParameter(flinchTriggerParameter, AnimatorControllerParameterType.Trigger))
            {
                // The trigger is reset so that a pending flinch trigger cannot fire after death.
                animator.ResetTrigger(flinchTriggerParameter);
            }

            if (!string.IsNullOrEmpty(deathStateName) && HasAnimatorState(deathStateName))
            {
                animator.Play(deathStateName, 0, 0f);
            }
        }

        private bool IsDeadOrDying()
        {
            // No Health counts as dead, so an enemy without one never flinches and never gets its
            // brain or movement restored.
            if (health == null || health.CurrentHealth <= 0f)
            {
                return true;
            }

            return character != null
                && character.ConditionState != null
                && character.ConditionState.CurrentState == MoreMountains.TopDownEngine.CharacterStates.CharacterConditions.Dead;
        }

        private void Log(string message)
        {
            if (!debugLogs)
            {
                return;
            }

            // The component is passed as the log context.
            Debug.Log("[EnemyHitReaction] " + message + " enemy='" + name + "'.", this);
        }

        private void LogSnapshot(string message)
        {
            if (!debugLogs)
            {
                return;
            }

            string movementState = characterMovement != null && characterMovement.MovementState != null
                ? characterMovement.MovementState.CurrentState.ToString()
                : "None";
            string brainState = brain != null && brain.CurrentState != null ? brain.CurrentState.StateName : "None";
            Vector2 velocity = targetRigidbody2D != null ? targetRigidbody2D.linearVelocity : Vector2.zero;
        }
    }
}
