/*
 * Runs a melee enemy as a small state machine on a per-frame coroutine for as long as it is alive.
 * Start hooks the death event and animator update, waits for the end of the first frame, finds the
 * Player-tagged object and begins the loop. Idle becomes Moving when the player comes within
 * detectionRadius. Moving becomes Attacking once the enemy is within minimumDistance on both axes,
 * and returns to Idle if the player gets too far away. Attacking hits any Health in range, then
 * ResetAttack returns to Idle. GetDamaged switches to Damaged for invencibleTime. On death, loot
 * drops, colliders turn off and the object is destroyed two seconds later.
 */
using System;
using System.Collections;
using UnityEngine;
using MoreMountains.Tools;
using MoreMountains.TopDownEngine;
using GallaTix.GarsaTo.Handlers;

namespace GallaTix.GarsaTo.Gameplay
{
    public class IA_BasicEnemy : MonoBehaviour
    {
        protected const string attackParameterName = "Attacking";

        /// <summary>
        /// Raised from OnDestroy, which means it also fires when the object is destroyed without
        /// dying.
        /// </summary>
        public event Action<IA_BasicEnemy> OnEnemyDestroyed;

        [Header("Components")]
        [SerializeField] private Health _health;
        [SerializeField] private Character _character;
        [SerializeField] private CharacterMovement _characterMovement;
        [SerializeField] private TopDownController _topDownController;
        [SerializeField] private PickableItem itemToPick;
        [SerializeField] private EnemyLootProfileSO lootProfile;
        [SerializeField] private EnemyLootProfileSetSO lootProfileSet;
        [SerializeField] private DamageOnTouch _damageOnTouch;
        [SerializeField] private Rigidbody2D _rigidbody;
        [SerializeField] private int givenMoneyAmount;

        [Header("Parameters")]
        [SerializeField][Range(0f, 20f)] private float detectionRadius = 3f;
        [SerializeField][Range(0.1f, 2f)] private float invencibleTime = 1f;
        [SerializeField][Range(0f, 2f)] private float minimumDistance = .5f;
        [SerializeField][Range(0.1f, 3f)] private float attackRadius = 1f;
        [SerializeField] private Vector3 _knockBackForce;

        private float damagedTime;
        /// <summary>
        /// Animator parameter id, filled in by RegisterIndividualParameter through the ref argument
        /// and then used by the animator update callback.
        /// </summary>
        private int fightParameter;
        private Transform Target;
        private Vector3 _velocity;
        private Vector3 _lastPosition;
        private Vector3 _lastDamagePosition;

        [MMReadOnly]
        [SerializeField]private EnemyState state;

        private bool isAlive;
        /// <summary>
        /// Set once an attack lands. While it is set, AttackAction skips the overlap probe until
        /// ResetAttack clears it half a second later.
        /// </summary>
        private bool impactPlayer;
        private bool lootDropped;
        [MMReadOnly]
        [SerializeField] private bool isStanding;

        /// <summary>
        /// While true, the loop only stops movement and does not advance the state, unless the
        /// target is hidden.
        /// </summary>
        public void SetStanding(bool isStanding)
        {
            this.isStanding = isStanding;
        }

        private IEnumerator Start()
        {
            state = Gameplay.EnemyState.Idle;
            isAlive = true;

            impactPlayer = false;

            _health.OnDead.AddListener(TriggerDead);
            _characterMovement.OnAnimatorUpdated += _characterMovement_OnAnimatorUpdated;
            _characterMovement.RegisterIndividualParameter(attackParameterName, AnimatorControllerParameterType.Bool, ref fightParameter);
            // The Player lookup and the behaviour loop begin only after the first frame has
            // finished.
            yield return new WaitForEndOfFrame();
            Target = GameObject.FindGameObjectWithTag("Player").transform;
            StartCoroutine(SimulateUpdate());
        }

        /// <summary>
        /// Loot is dropped before the colliders are disabled. The colliders are off at once, but
        /// the object itself lasts two more seconds.
        /// </summary>
        private void TriggerDead()
        {
            isAlive = false;
            DropLoot();
            foreach (var collider in GetComponentsInChildren<Collider2D>())
            {
                collider.enabled = false;
            }

            LeanTween.delayedCall(gameObject, 2, Die);
        }

        void Die()
        {
            Destroy(gameObject);
        }

        private void DropLoot()
        {
            var resolvedLootProfile = ResolveLootProfile();

            // The guard makes a second death notification drop nothing.
            if (lootDropped)
            {
                return;
            }

            lootDropped = true;

            // A loot profile takes priority over the single item. Money is granted only when there
            // is no profile, so a profile replaces both.
            if (resolvedLootProfile != null)
            {
                resolvedLootProfile.Drop(transform.position);
            }
            else if (itemToPick != null)
            {
                var obj = ItemDropPool.Instance.Get(itemToPick.gameObject, transform.position, itemToPick.transform.rotation);
                var bounce = obj.GetComponent<LootDropBounce>();
                if (bounce == null)
                {
                    bounce = obj.AddComponent<LootDropBounce>();
                }
                // The bounce component is added if the pooled object lacks it, and the drop is
                // kicked in a random direction of unit length.
                bounce.PlayDrop(UnityEngine.Random.insideUnitCircle.normalized);
            }

            if (resolvedLootProfile == null && givenMoneyAmount > 0)
            {
                MoneyHandler.AddMoneyToPlayer(givenMoneyAmount, MoreMountains.InventoryEngine.ItemSourceType.WorldPickup);
            }
        }

        private EnemyLootProfileSO ResolveLootProfile()
        {
            // A directly assigned profile wins over the per-scene set.
            if (lootProfile != null)
            {
                return lootProfile;
            }

            if (lootProfileSet != null)
            {
                return lootProfileSet.ResolveForActiveScene();
            }

            return null;
        }

        private void OnDestroy()
        {
            OnEnemyDestroyed?.Invoke(this);
        }

        private void _characterMovement_OnAnimatorUpdated()
        {
            // Keeps the animator's attack boolean in step with the movement state that
            // AttackAction sets.
            _characterMovement.Animator.UpdateAnimatorBool(fightParameter, _characterMovement.MovementState.CurrentState == CharacterStates.MovementStates.Attacking, _character._animatorParameters, _character.RunAnimatorSanityChecks);
        }

        private IEnumerator SimulateUpdate()
        {
            while (isAlive)
            {
                ComputeVelocity();
                // A hidden target stops the enemy and resets it to Idle from any state except
                // Damaged, so knockback recovery still runs its timer.
                if (AITargetConcealment.IsHidden(Target) && state != Gameplay.EnemyState.Damaged)
                {
                    Still();
                    state = Gameplay.EnemyState.Idle;
                }
                else if (!isStanding)
                {
                    if (state == Gameplay.EnemyState.Idle)
                    {
                        WaitingForAnEnemy();
                    }
                    else if (state == Gameplay.EnemyState.Moving)
                    {
                        MoveAgainsTarget();
                    }
                    else if (state == Gameplay.EnemyState.Attacking)
                    {
                        AttackAction();
                    }
                    else if (state == Gameplay.EnemyState.Damaged)
                    {
                        GettingDamaged();
                    }
                }
                else
                {
                    Still();
                }

                yield return null;
            }
        }

        void WaitingForAnEnemy()
        {
            if (Vector3.Distance(transform.position, Target.position) < detectionRadius)
            {
                state = Gameplay.EnemyState.Moving;
            }
        }

        void MoveAgainsTarget()
        {
            // Each axis steers at full input toward the target, then is zeroed below once it is
            // within minimumDistance on that axis.
            if (transform.position.x < Target.position.x)
            {
                _characterMovement.SetHorizontalMovement(1f);
            }
            else
            {
                _characterMovement.SetHorizontalMovement(-1f);
            }

            if (transform.position.y < Target.position.y)
            {
                _characterMovement.SetVerticalMovement(1f);
            }
            else
            {
                _characterMovement.SetVerticalMovement(-1f);
            }

            if (Mathf.Abs(transform.position.x - Target.position.x) < minimumDistance)
            {
                _characterMovement.SetHorizontalMovement(0f);
            }

            if (Mathf.Abs(transform.position.y - Target.position.y) < minimumDistance)
            {
                _characterMovement.SetVerticalMovement(0f);
            }

            float dist = Vector3.Distance(transform.position, Target.position);

            // The switch to attacking requires closeness on both axes, so a target directly above
            // or below is chased until the vertical gap is closed too.
            if (Mathf.Abs(transform.position.x - Target.position.x) < minimumDistance && Mathf.Abs(transform.position.y - Target.position.y) < minimumDistance)
            {
                Still();
                state = Gameplay.EnemyState.Attacking;
            }
            else if (dist > detectionRadius)
            {
                Still();
                state = Gameplay.EnemyState.Idle;
            }
        }

        void Still()
        {
            _characterMovement.SetHorizontalMovement(0f);
            _characterMovement.SetVerticalMovement(0f);
        }

        void AttackAction()
        {
            // Set every frame spent in Attacking, which the animator callback turns into the
            // attack boolean.
            _characterMovement.MovementState.ChangeState(CharacterStates.MovementStates.Attacking);

            if (impactPlayer)
            {
                return;
            }

            // The probe circle is centred one unit above the pivot, matching the red gizmo. Any
            // Health in it is hit except this enemy's own.
            var colliders = Physics2D.OverlapCircleAll(transform.position + Vector3.up, attackRadius);

            foreach (var collider in colliders)
            {
                if (collider.transform.IsChildOf(transform)) continue;
                if (collider.TryGetComponent<Health>(out var health))
                {
                    _damageOnTouch.Colliding(collider.gameObject);
                    impactPlayer = true;
                    LeanTween.delayedCall(gameObject, 0.5f, ResetAttack);
                }
            }

            // A probe that hit nothing returns to Idle, and the next frames re-run detection and
            // chasing.
            if (!impactPlayer)
            {   state = Gameplay.EnemyState.Idle;
            }
        }

        /// <summary>
        /// Called half a second after a hit, which lets the next Attacking frame probe again.
        /// </summary>
        void ResetAttack()
        {
            impactPlayer = false;
            state = Gameplay.EnemyState.Idle;
        }

        public void GetDamaged(float damage, TopDownController _colliderTopDownController)
        {
            var point = Vector3.up;
            _health.Damage(damage, gameObject, 0, 1, point);
            // Damage is always applied, but knockback and the Damaged state need both controllers.
            if (_topDownController != null && _colliderTopDownController != null)
            {
                var storedSpeed = _colliderTopDownController.Speed + _velocity;

                // A maxRadiansDelta of 10 exceeds pi, so the knockback turns fully onto the
                // direction of storedSpeed. A maxMagnitudeDelta of 0 keeps its length unchanged.
                var forceReal = Vector3.RotateTowards(_knockBackForce, storedSpeed.normalized, 10f, 0f);

                Still();
                _topDownController.AddForce(forceReal);

                // Restarts the timer, so a hit during Damaged prolongs the state.
                damagedTime = 0;
                state = Gameplay.EnemyState.Damaged;
            }
        }

        void ComputeVelocity()
        {
            // Skipping zero-length frames, such as while paused, avoids dividing by zero.
            if (Time.deltaTime == 0)
            {
                return;
            }

            _velocity = (_lastPosition - transform.position) / Time.deltaTime;

            float dist = Vector3.Distance(_lastDamagePosition, transform.position);

            // The stored position moves only after the enemy has travelled more than half a unit
            // from it.
            if (dist > 0.5f)
            {
                _lastDamagePosition = transform.position;
            }

            _lastPosition = transform.position;
        }

        void GettingDamaged()
        {
            // Counts real frame time, so at 60 fps an invencibleTime of 1 ends the state after
            // about 61 frames.
            damagedTime += Time.deltaTime;

            if (damagedTime > invencibleTime)
            {
                state = Gameplay.EnemyState.Idle;
            }
        }

        private void OnDrawGizmos()
        {
            // Green shows the detection radius and red shows the attack probe. The red circle uses
            // the same one-unit upward offset as AttackAction.
            Gizmos.color = Color.green;
            Gizmos.DrawWireSphere(transform.position, detectionRadius);

            Gizmos.color = Color.red;
            Gizmos.DrawWireSphere(transform.position + Vector3.up, attackRadius);
        }
    }
}
