/*
 * Plays frame-by-frame sprite animations for a character. Idle and walk loop, melee, hurl and
 * damage play once, and the death clip holds on its last frame. Update advances frames at a rate
 * set per state and, while idle or walking, picks between the two from the controller's current
 * movement. Health events drive the hit, death and revive transitions, and _isDead blocks every
 * state except Dead until a revive clears it. When a one-shot clip has passed its last frame,
 * control returns to idle or walk.
 */
using MoreMountains.TopDownEngine;
using UnityEngine;

namespace GallaTix.GarsaTo.Gameplay
{
    [DisallowMultipleComponent]
    public sealed class MutatedGreenDemonSpriteAnimator : MonoBehaviour
    {
        public enum AnimationState
        {
            Idle,
            Walk,
            Melee,
            Hurl,
            Damage,
            Dead
        }

        [Header("References")]
        [SerializeField] private SpriteRenderer spriteRenderer;
        /// <summary>
        /// Filled from this GameObject in Awake when left empty; with no controller, the character
        /// always counts as not moving.
        /// </summary>
        [SerializeField] private TopDownController controller;
        [SerializeField] private Health health;

        [Header("Frames")]
        [SerializeField] private Sprite[] idleFrames;
        [SerializeField] private Sprite[] walkFrames;
        [SerializeField] private Sprite[] meleeFrames;
        [SerializeField] private Sprite[] hurlFrames;
        [SerializeField] private Sprite[] damageFrames;
        [SerializeField] private Sprite[] deadFrames;

        [Header("Playback")]
        [SerializeField, Min(1f)] private float idleFramesPerSecond = 5f;
        [SerializeField, Min(1f)] private float walkFramesPerSecond = 8f;
        [SerializeField, Min(1f)] private float attackFramesPerSecond = 9f;
        [SerializeField, Min(1f)] private float damageFramesPerSecond = 10f;
        [SerializeField, Min(1f)] private float deathFramesPerSecond = 7f;
        /// <summary>
        /// Compared squared against the movement vector; e.g. 0.01 means the squared magnitude must
        /// exceed 0.0001.
        /// </summary>
        [SerializeField, Min(0f)] private float movingThreshold = 0.01f;

        private AnimationState _currentState = AnimationState.Idle;
        private float _frameTimer;
        private int _frameIndex;
        /// <summary>
        /// While true, the current clip returns to locomotion at its end instead of looping.
        /// </summary>
        private bool _oneShot;
        private bool _isDead;

        public AnimationState CurrentState => _currentState;

        public bool IsDead => _isDead;

        private void Awake()
        {
            ResolveSpriteRenderer();
            if (controller == null)
            {
                controller = GetComponent<TopDownController>();
            }

            if (health == null)
            {
                health = GetComponent<Health>();
            }

            // Shows the first idle frame at once instead of waiting one frame period.
            Play(AnimationState.Idle, false, restart: true);
        }

        /// <summary>
        /// Searches this object and its children, inactive ones included. It prefers a renderer on
        /// an object named DemonModel, then takes the first renderer that already has a sprite. If
        /// neither exists, the field stays null and Update does nothing.
        /// </summary>
        private void ResolveSpriteRenderer()
        {
            if (spriteRenderer != null)
            {
                return;
            }

            SpriteRenderer[] renderers = GetComponentsInChildren<SpriteRenderer>(true);
            foreach (SpriteRenderer candidate in renderers)
            {
                if (candidate != null && candidate.gameObject.name == "DemonModel")
                {
                    spriteRenderer = candidate;
                    return;
                }
            }

            foreach (SpriteRenderer candidate in renderers)
            {
                if (candidate != null && candidate.sprite != null)
                {
                    spriteRenderer = candidate;
                    return;
                }
            }
        }

        /// <summary>
        /// Subscribing here and unsubscribing in OnDisable stops a disabled animator from reacting,
        /// and a re-enabled one from subscribing twice.
        /// </summary>
        private void OnEnable()
        {
            if (health == null)
            {
                health = GetComponent<Health>();
            }

            if (health != null)
            {
                health.OnHit += HandleHit;
                // OnDead is subscribed through AddListener rather than +=, and is skipped when
                // null.
                health.OnDead?.AddListener(HandleDeath);
                health.OnRevive += HandleRevive;
            }
        }

        private void OnDisable()
        {
            if (health != null)
            {
                health.OnHit -= HandleHit;
                health.OnDead?.RemoveListener(HandleDeath);
                health.OnRevive -= HandleRevive;
            }
        }

        private void Update()
        {
            Sprite[] frames = GetFrames(_currentState);
            if (frames == null || frames.Length == 0 || spriteRenderer == null)
            {
                return;
            }

            _frameTimer += Time.deltaTime;
            // E.g. at 8 fps each frame lasts 0.125 s, so a 0.3 s delta advances two frames and
            // keeps 0.05 s for the next one.
            float secondsPerFrame = 1f / GetFramesPerSecond(_currentState);
            while (_frameTimer >= secondsPerFrame)
            {
                _frameTimer -= secondsPerFrame;
                _frameIndex++;

                if (_frameIndex >= frames.Length)
                {
                    // Dead holds its last frame, a one-shot hands over to locomotion, and looping
                    // states wrap to 0.
                    if (_currentState == AnimationState.Dead)
                    {
                        _frameIndex = frames.Length - 1;
                    }
                    else if (_oneShot)
                    {
                        _oneShot = false;
                        PlayLocomotion();
                        // Returns because PlayLocomotion has already reset the index and shown the
                        // new clip; continuing would index the old frames array.
                        return;
                    }
                    else
                    {
                        _frameIndex = 0;
                    }
                }

                spriteRenderer.sprite = frames[_frameIndex];
            }

            // Switching between idle and walk restarts the new clip at its first frame.
            if (!_oneShot && !_isDead && (_currentState == AnimationState.Idle || _currentState == AnimationState.Walk))
            {
                AnimationState movementState = IsMoving() ? AnimationState.Walk : AnimationState.Idle;
                if (movementState != _currentState)
                {
                    Play(movementState, false);
                }
            }
        }

        public void PlayMelee()
        {
            Play(AnimationState.Melee, oneShot: true, restart: true);
        }

        public void PlayHurl()
        {
            Play(AnimationState.Hurl, oneShot: true, restart: true);
        }

        /// <summary>
        /// With restart false and the same state, this can only turn on the one-shot flag, and the
        /// clip keeps its frame. E.g. Play(Idle, true) while idle lets the current loop finish and
        /// then go to locomotion. Any other call resets the timer and index and shows the first
        /// frame at once.
        /// </summary>
        public void Play(AnimationState state, bool oneShot, bool restart = false)
        {
            // After death only Dead gets through, so late melee, hurl or hit calls cannot replace
            // the death clip.
            if (_isDead && state != AnimationState.Dead)
            {
                return;
            }

            if (!restart && _currentState == state)
            {
                _oneShot |= oneShot;
                return;
            }

            _currentState = state;
            _oneShot = oneShot;
            _frameTimer = 0f;
            _frameIndex = 0;

            Sprite[] frames = GetFrames(state);
            if (spriteRenderer != null && frames != null && frames.Length > 0)
            {
                spriteRenderer.sprite = frames[0];
            }
        }

        /// <summary>
        /// Restarts the damage clip on every hit, even one that arrives while it is already
        /// playing.
        /// </summary>
        private void HandleHit()
        {
            if (!_isDead)
            {
                Play(AnimationState.Damage, oneShot: true, restart: true);
            }
        }

        private void HandleDeath()
        {
            // Once set, every later non-Dead Play call returns early.
            _isDead = true;
            Play(AnimationState.Dead, false, restart: true);
        }

        private void HandleRevive()
        {
            // Cleared before Play, which would otherwise refuse Idle.
            _isDead = false;
            Play(AnimationState.Idle, false, restart: true);
        }

        private void PlayLocomotion()
        {
            Play(IsMoving() ? AnimationState.Walk : AnimationState.Idle, false, restart: true);
        }

        private bool IsMoving()
        {
            return controller != null && controller.CurrentMovement.sqrMagnitude > movingThreshold * movingThreshold;
        }

        private Sprite[] GetFrames(AnimationState state)
        {
            // Idle, and any state not listed, maps to the idle frames.
            return state switch
            {
                AnimationState.Walk => walkFrames,
                AnimationState.Melee => meleeFrames,
                AnimationState.Hurl => hurlFrames,
                AnimationState.Damage => damageFrames,
                AnimationState.Dead => deadFrames,
                _ => idleFrames
            };
        }

        private float GetFramesPerSecond(AnimationState state)
        {
            return state switch
            {
                AnimationState.Walk => walkFramesPerSecond,
                AnimationState.Melee => attackFramesPerSecond,
                AnimationState.Hurl => attackFramesPerSecond,
                AnimationState.Damage => damageFramesPerSecond,
                AnimationState.Dead => deathFramesPerSecond,
                _ => idleFramesPerSecond
            };
        }
    }
}
