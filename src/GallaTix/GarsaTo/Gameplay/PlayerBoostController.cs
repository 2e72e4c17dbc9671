/*
 * Runs three timed player boosts (speed, defense and attack) and undoes each one when its time
 * runs out, when it is cleared, on death, on an active-scene change or when the component is
 * disabled. TryApplyBoost checks the input and finds the character components lazily. It rejects a
 * weaker boost of a kind that is already active, applies the effect, stores magnitude, remaining
 * time and tier, and raises BoostApplied. Update counts every active state down and clears it at
 * zero, which raises BoostEnded. Overcharge sends speed and attack through the same path and adds
 * an armor penalty with its own timer. Each boost type also drives a particle system whose
 * emission rate eases between tier-based ranges through phases ticked each frame.
 */
using MoreMountains.TopDownEngine;
using System;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace GallaTix.GarsaTo.Gameplay
{
    [DisallowMultipleComponent]
    public class PlayerBoostController : MonoBehaviour
    {
        /// <summary>
        /// Key used both when adding the timed attack modifier and when removing it, so both calls
        /// must pass the same string.
        /// </summary>
        private const string AttackBoostSource = "player_boost_attack";
        /// <summary>
        /// Float slack for comparing magnitudes: a new magnitude within 0.0001 of the current one
        /// counts as equal, so it refreshes the boost instead of being rejected as weaker or
        /// reported as stronger.
        /// </summary>
        private const float MagnitudeComparisonTolerance = 0.0001f;
        /// <summary>
        /// Starting values for the serialized fade fields. They are in seconds, because elapsed
        /// time is built up from Time.deltaTime.
        /// </summary>
        public const float DefaultParticleFadeInDuration = 0.2f;
        public const float DefaultParticleFadeOutDuration = 0.75f;

        /// <summary>
        /// Gameplay state for one boost type. IsActive gates the other fields, and the public
        /// getters report zero whenever it is false.
        /// </summary>
        private sealed class ActiveBoostState
        {
            public bool IsActive;
            public float Magnitude;
            /// <summary>
            /// Seconds left. TickBoost lowers it once per Update while the boost is active.
            /// </summary>
            public float RemainingDuration;
            public int StrengthTier;

            /// <summary>
            /// Overwrites every field, so a refresh restarts the full duration instead of adding to
            /// the time left.
            /// </summary>
            public void Set(float magnitude, float duration, int strengthTier)
            {
                IsActive = true;
                Magnitude = magnitude;
                RemainingDuration = duration;
                StrengthTier = strengthTier;
            }

            public void Clear()
            {
                IsActive = false;
                Magnitude = 0f;
                RemainingDuration = 0f;
                StrengthTier = 0;
            }
        }

        /// <summary>
        /// FadingIn eases emission up and Steady holds it. FadingOut eases it to zero. Draining
        /// waits, with emission stopped, until no live particles remain and then deactivates the
        /// object.
        /// </summary>
        private enum ParticleVisualPhase
        {
            Inactive,
            FadingIn,
            Steady,
            FadingOut,
            Draining
        }

        /// <summary>
        /// Emission transition for one boost type. Ranges are (min, max) rate-over-time pairs
        /// written into the particle system's emission module.
        /// </summary>
        private sealed class ParticleVisualState
        {
            public ParticleVisualPhase Phase;
            public Vector2 CurrentRange;
            public Vector2 StartRange;
            public Vector2 TargetRange;
            public float Elapsed;
            public float Duration;

            /// <summary>
            /// A negative duration is clamped to zero, which TickParticleTransition treats as
            /// instant completion on its next tick.
            /// </summary>
            public void Begin(Vector2 startRange, Vector2 targetRange, float duration, ParticleVisualPhase phase)
            {
                Phase = phase;
                CurrentRange = startRange;
                StartRange = startRange;
                TargetRange = targetRange;
                Elapsed = 0f;
                Duration = Mathf.Max(0f, duration);
            }

            /// <summary>
            /// Start, current and target are set equal so that a later fade starts from exactly
            /// this range.
            /// </summary>
            public void SetSteady(Vector2 range)
            {
                Phase = ParticleVisualPhase.Steady;
                CurrentRange = range;
                StartRange = range;
                TargetRange = range;
                Elapsed = 0f;
                Duration = 0f;
            }

            /// <summary>
            /// Inactive makes TickParticleTransition skip this state and makes the next play start
            /// emission from zero.
            /// </summary>
            public void Reset()
            {
                Phase = ParticleVisualPhase.Inactive;
                CurrentRange = Vector2.zero;
                StartRange = Vector2.zero;
                TargetRange = Vector2.zero;
                Elapsed = 0f;
                Duration = 0f;
            }
        }

        [Header("Boost Particles")]
        [SerializeField] private ParticleSystem attackBoostParticles;
        [SerializeField] private ParticleSystem defenseBoostParticles;
        [SerializeField] private ParticleSystem speedBoostParticles;

        [Header("Boost Particle Transitions")]
        [SerializeField, Min(0f)] private float particleFadeInDuration = DefaultParticleFadeInDuration;
        [SerializeField, Min(0f)] private float particleFadeOutDuration = DefaultParticleFadeOutDuration;

        /// <summary>
        /// One gameplay state and one visual state per boost type, selected by GetState and
        /// GetParticleVisualState.
        /// </summary>
        private readonly ActiveBoostState _speedState = new ActiveBoostState();
        private readonly ActiveBoostState _defenseState = new ActiveBoostState();
        private readonly ActiveBoostState _attackState = new ActiveBoostState();
        private readonly ParticleVisualState _speedVisualState = new ParticleVisualState();
        private readonly ParticleVisualState _defenseVisualState = new ParticleVisualState();
        private readonly ParticleVisualState _attackVisualState = new ParticleVisualState();
        /// <summary>
        /// Filled lazily by ResolveGameplayAuthorities. Any of them may stay null, and
        /// HasGameplayAuthority checks this per boost type.
        /// </summary>
        private Character _character;
        private CharacterMovement _characterMovement;
        private Health _health;
        private CharacterBattle _characterBattle;
        /// <summary>
        /// The Health whose OnDeath currently holds HandleDeath. It is kept so that unsubscribing
        /// targets the same instance that was subscribed.
        /// </summary>
        private Health _subscribedHealth;
        /// <summary>
        /// Seconds left on the overcharge armor penalty. It is separate from the boost states, so
        /// clearing a single boost does not lift the penalty, but ClearAllBoosts does.
        /// </summary>
        private float _overchargePenaltyRemaining;

        /// <summary>
        /// Raised only on success, with Applied, Refreshed or ReplacedWithStronger as the result.
        /// </summary>
        public event Action<PlayerBoostType, PlayerBoostApplyResult> BoostApplied;
        /// <summary>
        /// Raised each time an active boost is cleared: by expiry, by an explicit call, on death,
        /// on a scene change or on disable.
        /// </summary>
        public event Action<PlayerBoostType> BoostEnded;

        private void Awake()
        {
            ResolveGameplayAuthorities();
            // Deactivates any boost particle object that starts active, so effects stay hidden
            // until a boost plays them.
            StopAllBoostParticles();
        }

        private void OnEnable()
        {
            ResolveGameplayAuthorities();
            // The death hook attaches to the Health found just before by the resolve. Both it and
            // the scene hook are removed in OnDisable.
            SubscribeToDeath();
            SceneManager.activeSceneChanged += HandleActiveSceneChanged;
        }

        private void Update()
        {
            var deltaTime = Time.deltaTime;

            // A zero delta, as happens when time scale is zero, freezes boost timers and particle
            // fades alike.
            if (deltaTime <= 0f)
            {
                return;
            }

            TickBoost(PlayerBoostType.Speed, _speedState, deltaTime);
            TickBoost(PlayerBoostType.Defense, _defenseState, deltaTime);
            TickBoost(PlayerBoostType.Attack, _attackState, deltaTime);
            TickOverchargePenalty(deltaTime);
            // Particle transitions tick last, so a fade-out started by an expiry this frame
            // already advances in the same frame.
            TickBoostParticleTransitions(deltaTime);
        }

        private void OnDisable()
        {
            SceneManager.activeSceneChanged -= HandleActiveSceneChanged;
            UnsubscribeFromDeath();
            // Uses the immediate-stop path, because Update no longer runs while the component is
            // disabled and could not finish a fade.
            ClearAllBoosts(true);
            StopAllBoostParticles();
        }

        /// <summary>
        /// Needs a positive magnitude and duration and a tier from 1 to 5. If the same type is
        /// active, a magnitude lower by more than the tolerance is rejected; otherwise the state is
        /// overwritten. Example with an active 0.20: 0.15 gives RejectedWeaker, 0.20 gives
        /// Refreshed with the full new duration, and 0.30 gives ReplacedWithStronger.
        /// </summary>
        public PlayerBoostApplyResult TryApplyBoost(
            PlayerBoostType boostType,
            float magnitude,
            float duration,
            int strengthTier)
        {
            if (magnitude <= 0f
                || duration <= 0f
                || strengthTier < 1
                || strengthTier > 5)
            {
                return PlayerBoostApplyResult.InvalidConfiguration;
            }

            // Runs on every apply so a component that appears after enabling is still picked up.
            // References already found are kept.
            ResolveGameplayAuthorities();
            var state = GetState(boostType);

            // A null state means a boost type outside speed, defense and attack.
            if (state == null || !HasGameplayAuthority(boostType))
            {
                return PlayerBoostApplyResult.MissingGameplayAuthority;
            }

            if (state.IsActive
                && magnitude + MagnitudeComparisonTolerance < state.Magnitude)
            {
                return PlayerBoostApplyResult.RejectedWeaker;
            }

            // Read before state.Set overwrites the previous magnitude.
            var wasActive = state.IsActive;
            var isStronger = wasActive && magnitude > state.Magnitude + MagnitudeComparisonTolerance;

            // The effect is applied before the state is stored, so a false return leaves any
            // previous boost state as it was.
            if (!ApplyGameplayEffect(boostType, magnitude, duration))
            {
                return PlayerBoostApplyResult.MissingGameplayAuthority;
            }

            state.Set(magnitude, duration, strengthTier);
            PlayOrRefreshBoostParticles(boostType, strengthTier);

            var result = !wasActive
                ? PlayerBoostApplyResult.Applied
                : isStronger
                    ? PlayerBoostApplyResult.ReplacedWithStronger
                    : PlayerBoostApplyResult.Refreshed;

            BoostApplied?.Invoke(boostType, result);
            return result;
        }

        /// <summary>
        /// Every value must be positive and the tier must be 1 to 5. Speed and attack each go
        /// through TryApplyBoost with the same duration and tier, and the armor penalty is added
        /// only if at least one of them succeeds. The combined result ranks ReplacedWithStronger
        /// over Applied over Refreshed. For example, speed Refreshed plus attack Applied returns
        /// Applied.
        /// </summary>
        public PlayerBoostApplyResult TryApplyOvercharge(
            float speedMagnitude,
            float attackMagnitude,
            float defensePenalty,
            float duration,
            int strengthTier)
        {
            if (speedMagnitude <= 0f
                || attackMagnitude <= 0f
                || defensePenalty <= 0f
                || duration <= 0f
                || strengthTier < 1
                || strengthTier > 5)
            {
                return PlayerBoostApplyResult.InvalidConfiguration;
            }

            ResolveGameplayAuthorities();

            // Checked up front, so neither boost is applied when the Health needed for the penalty
            // is missing.
            if (_characterMovement == null || _characterBattle == null || _health == null)
            {
                Debug.LogWarning(
                    $"[PlayerBoost] Overcharge authority missing. " +
                    $"Movement: {_characterMovement != null}. " +
                    $"Attack: {_characterBattle != null}. " +
                    $"Health: {_health != null}.",
                    this);

                return PlayerBoostApplyResult.MissingGameplayAuthority;
            }

            var speedResult = TryApplyBoost(
                PlayerBoostType.Speed,
                speedMagnitude,
                duration,
                strengthTier);

            var attackResult = TryApplyBoost(
                PlayerBoostType.Attack,
                attackMagnitude,
                duration,
                strengthTier);

            // One boost may succeed while the other is rejected as weaker. That still counts as
            // success and the penalty is applied.
            var appliedAnyBoost = WasApplied(speedResult) || WasApplied(attackResult);

            if (!appliedAnyBoost)
            {
                // With no success, the result is RejectedWeaker if either call was rejected, and
                // MissingGameplayAuthority otherwise.
                return speedResult == PlayerBoostApplyResult.RejectedWeaker
                    || attackResult == PlayerBoostApplyResult.RejectedWeaker
                        ? PlayerBoostApplyResult.RejectedWeaker
                        : PlayerBoostApplyResult.MissingGameplayAuthority;
            }

            // Set, not added: a second overcharge replaces the penalty value and restarts its
            // timer at the full duration.
            _health.SetTemporaryArmorPenalty(defensePenalty);
            _overchargePenaltyRemaining = duration;

            if (speedResult == PlayerBoostApplyResult.ReplacedWithStronger
                || attackResult == PlayerBoostApplyResult.ReplacedWithStronger)
            {
                return PlayerBoostApplyResult.ReplacedWithStronger;
            }

            if (speedResult == PlayerBoostApplyResult.Applied
                || attackResult == PlayerBoostApplyResult.Applied)
            {
                return PlayerBoostApplyResult.Applied;
            }

            return PlayerBoostApplyResult.Refreshed;
        }

        public bool IsActive(PlayerBoostType boostType)
        {
            var state = GetState(boostType);
            return state != null && state.IsActive;
        }

        /// <summary>
        /// The getters return zero for inactive or unknown types instead of the last stored values.
        /// </summary>
        public float GetMagnitude(PlayerBoostType boostType)
        {
            var state = GetState(boostType);
            return state == null || !state.IsActive ? 0f : state.Magnitude;
        }

        public float GetRemainingDuration(PlayerBoostType boostType)
        {
            var state = GetState(boostType);
            return state == null || !state.IsActive ? 0f : state.RemainingDuration;
        }

        public int GetStrengthTier(PlayerBoostType boostType)
        {
            var state = GetState(boostType);
            return state == null || !state.IsActive ? 0 : state.StrengthTier;
        }

        public void ClearBoost(PlayerBoostType boostType)
        {
            ClearBoost(boostType, false);
        }

        /// <summary>
        /// The flag picks a hard stop (used by disable, death and scene change) or a fade-out. For
        /// a boost that is already inactive, only the hard stop touches particles, which ends any
        /// fade or drain left over from an earlier expiry.
        /// </summary>
        private void ClearBoost(PlayerBoostType boostType, bool stopParticlesImmediately)
        {
            var state = GetState(boostType);

            if (state == null)
            {
                return;
            }

            if (!state.IsActive)
            {
                if (stopParticlesImmediately)
                {
                    StopBoostParticlesImmediately(boostType);
                }

                return;
            }

            // The effect is removed and the state cleared before BoostEnded fires, so listeners
            // see IsActive return false.
            RemoveGameplayEffect(boostType);

            if (stopParticlesImmediately)
            {
                StopBoostParticlesImmediately(boostType);
            }
            else
            {
                FadeOutBoostParticles(boostType);
            }

            state.Clear();
            BoostEnded?.Invoke(boostType);
        }

        public void ClearAllBoosts()
        {
            ClearAllBoosts(false);
        }

        /// <summary>
        /// Also lifts the overcharge armor penalty, which per-type clears leave in place.
        /// </summary>
        private void ClearAllBoosts(bool stopParticlesImmediately)
        {
            ClearBoost(PlayerBoostType.Speed, stopParticlesImmediately);
            ClearBoost(PlayerBoostType.Defense, stopParticlesImmediately);
            ClearBoost(PlayerBoostType.Attack, stopParticlesImmediately);
            ClearOverchargePenalty();
        }

        /// <summary>
        /// The test the inventory items use to report a use as successful. Rejected, invalid and
        /// missing-authority results all count as failure.
        /// </summary>
        public static bool WasApplied(PlayerBoostApplyResult result)
        {
            return result == PlayerBoostApplyResult.Applied
                || result == PlayerBoostApplyResult.Refreshed
                || result == PlayerBoostApplyResult.ReplacedWithStronger;
        }

        /// <summary>
        /// Maps each result to player-facing text. A value not listed yields an empty string.
        /// </summary>
        public static string GetSpanishResultMessage(PlayerBoostApplyResult result)
        {
            return result switch
            {
                PlayerBoostApplyResult.Applied => "Potenciador activado.",
                PlayerBoostApplyResult.Refreshed => "Duración del potenciador renovada.",
                PlayerBoostApplyResult.ReplacedWithStronger => "Potenciador mejorado.",
                PlayerBoostApplyResult.RejectedWeaker => "Ya tienes un potenciador más fuerte activo.",
                PlayerBoostApplyResult.InvalidConfiguration => "Este potenciador no está configurado correctamente.",
                PlayerBoostApplyResult.MissingGameplayAuthority => "No se puede aplicar este potenciador ahora.",
                _ => string.Empty
            };
        }

        /// <summary>
        /// Tier is clamped to 1..5 and mapped to a 0..1 progress. Tier 1 gives (5, 8), tier 3 gives
        /// progress 0.5 and (7.5, 34), and tier 5 gives (10, 60).
        /// </summary>
        public static Vector2 GetParticleEmissionRange(int strengthTier)
        {
            var tierProgress = (Mathf.Clamp(strengthTier, 1, 5) - 1f) / 4f;
            var minimum = Mathf.Lerp(5f, 10f, tierProgress);
            var maximum = Mathf.Lerp(8f, 60f, tierProgress);
            return new Vector2(minimum, maximum);
        }

        private void TickBoost(PlayerBoostType boostType, ActiveBoostState state, float deltaTime)
        {
            if (!state.IsActive)
            {
                return;
            }

            state.RemainingDuration -= deltaTime;

            // Overshoot is discarded. The boost ends on the first frame its remaining time reaches
            // zero or below, through the fading path of ClearBoost.
            if (state.RemainingDuration <= 0f)
            {
                ClearBoost(boostType);
            }
        }

        private void TickOverchargePenalty(float deltaTime)
        {
            if (_overchargePenaltyRemaining <= 0f)
            {
                return;
            }

            _overchargePenaltyRemaining -= deltaTime;

            if (_overchargePenaltyRemaining <= 0f)
            {
                ClearOverchargePenalty();
            }
        }

        /// <summary>
        /// Called on penalty expiry and from ClearAllBoosts. It zeroes the timer even when no
        /// Health was found.
        /// </summary>
        private void ClearOverchargePenalty()
        {
            _overchargePenaltyRemaining = 0f;

            if (_health != null)
            {
                _health.SetTemporaryArmorPenalty(0f);
            }
        }

        /// <summary>
        /// When the object was hidden or the visual state was Inactive, emission eases up from
        /// zero. Otherwise it continues from the current range. Example: a tier-5 refresh while
        /// fading out at (20, 30) eases from (20, 30) to (10, 60).
        /// </summary>
        private void PlayOrRefreshBoostParticles(PlayerBoostType boostType, int strengthTier)
        {
            var particles = GetBoostParticles(boostType);
            var visualState = GetParticleVisualState(boostType);

            if (particles == null || visualState == null)
            {
                return;
            }

            var targetRange = GetParticleEmissionRange(strengthTier);
            var gameObject = particles.gameObject;
            var wasInactive = !gameObject.activeSelf;

            if (wasInactive)
            {
                gameObject.SetActive(true);
            }

            var startRange = wasInactive || visualState.Phase == ParticleVisualPhase.Inactive
                ? Vector2.zero
                : visualState.CurrentRange;

            // The start range is written before Play, so the first emitting frame uses it instead
            // of the previous rate.
            ApplyParticleEmission(particles, startRange);

            if (!particles.isPlaying)
            {
                if (wasInactive)
                {
                    // Clears only after re-showing a hidden object. A system that is still
                    // draining (active but not playing) resumes with its live particles.
                    particles.Clear(true);
                }

                particles.Play(true);
            }

            if (particleFadeInDuration <= 0f)
            {
                ApplyParticleEmission(particles, targetRange);
                visualState.SetSteady(targetRange);
                return;
            }

            visualState.Begin(
                startRange,
                targetRange,
                particleFadeInDuration,
                ParticleVisualPhase.FadingIn);
        }

        /// <summary>
        /// If the phase is Inactive, the start range is read from the system's current emission
        /// settings.
        /// </summary>
        private void FadeOutBoostParticles(PlayerBoostType boostType)
        {
            var particles = GetBoostParticles(boostType);
            var visualState = GetParticleVisualState(boostType);

            if (particles == null || visualState == null)
            {
                return;
            }

            // A hidden object has nothing to fade, so only the visual state is reset.
            if (!particles.gameObject.activeSelf)
            {
                visualState.Reset();
                return;
            }

            var startRange = visualState.Phase == ParticleVisualPhase.Inactive
                ? ReadParticleEmission(particles)
                : visualState.CurrentRange;

            if (particleFadeOutDuration <= 0f)
            {
                BeginParticleDrain(particles, visualState);
                return;
            }

            visualState.Begin(
                startRange,
                Vector2.zero,
                particleFadeOutDuration,
                ParticleVisualPhase.FadingOut);
        }

        private void StopBoostParticlesImmediately(PlayerBoostType boostType)
        {
            StopParticles(
                GetBoostParticles(boostType),
                GetParticleVisualState(boostType));
        }

        private void StopAllBoostParticles()
        {
            StopParticles(speedBoostParticles, _speedVisualState);
            StopParticles(defenseBoostParticles, _defenseVisualState);
            StopParticles(attackBoostParticles, _attackVisualState);
        }

        /// <summary>
        /// The visual state is reset even when no particle system is assigned. Objects that are
        /// already inactive are left untouched.
        /// </summary>
        private static void StopParticles(ParticleSystem particles, ParticleVisualState visualState)
        {
            visualState?.Reset();

            if (particles == null)
            {
                return;
            }

            if (particles.gameObject.activeSelf)
            {
                particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                particles.gameObject.SetActive(false);
            }
        }

        private void TickBoostParticleTransitions(float deltaTime)
        {
            TickParticleTransition(speedBoostParticles, _speedVisualState, deltaTime);
            TickParticleTransition(defenseBoostParticles, _defenseVisualState, deltaTime);
            TickParticleTransition(attackBoostParticles, _attackVisualState, deltaTime);
        }

        private static void TickParticleTransition(
            ParticleSystem particles,
            ParticleVisualState visualState,
            float deltaTime)
        {
            if (particles == null
                || visualState == null
                || visualState.Phase == ParticleVisualPhase.Inactive)
            {
                return;
            }

            if (!particles.gameObject.activeSelf)
            {
                visualState.Reset();
                return;
            }

            // Draining is left only once IsAlive, checked with children, reports no live
            // particles. The object is then stopped, cleared and deactivated.
            if (visualState.Phase == ParticleVisualPhase.Draining)
            {
                if (!particles.IsAlive(true))
                {
                    particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                    particles.gameObject.SetActive(false);
                    visualState.Reset();
                }

                return;
            }

            if (visualState.Phase == ParticleVisualPhase.Steady)
            {
                return;
            }

            visualState.Elapsed += deltaTime;

            // A zero duration completes at once. Example: Duration 0.2 and Elapsed 0.05 give
            // progress 0.25, which SmoothStep turns into 0.15625 of the way from the start range
            // to the target range.
            var progress = visualState.Duration <= 0f
                ? 1f
                : Mathf.Clamp01(visualState.Elapsed / visualState.Duration);
            var smoothedProgress = Mathf.SmoothStep(0f, 1f, progress);

            visualState.CurrentRange = Vector2.Lerp(
                visualState.StartRange,
                visualState.TargetRange,
                smoothedProgress);

            ApplyParticleEmission(particles, visualState.CurrentRange);

            // Only a progress of exactly 1 ends the transition, and by then the target range has
            // been applied.
            if (progress < 1f)
            {
                return;
            }

            // A finished fade-out moves on to draining, while a finished fade-in holds its target
            // as Steady.
            if (visualState.Phase == ParticleVisualPhase.FadingOut)
            {
                BeginParticleDrain(particles, visualState);
            }
            else
            {
                visualState.SetSteady(visualState.TargetRange);
            }
        }

        /// <summary>
        /// StopEmitting lets existing particles finish their lifetime, and the Draining phase
        /// watches for the last one.
        /// </summary>
        private static void BeginParticleDrain(ParticleSystem particles, ParticleVisualState visualState)
        {
            ApplyParticleEmission(particles, Vector2.zero);
            visualState.Begin(Vector2.zero, Vector2.zero, 0f, ParticleVisualPhase.Draining);
            particles.Stop(true, ParticleSystemStopBehavior.StopEmitting);
        }

        /// <summary>
        /// Forces the emission module on and clamps negative components to zero before writing the
        /// (min, max) rate.
        /// </summary>
        private static void ApplyParticleEmission(ParticleSystem particles, Vector2 range)
        {
            var emission = particles.emission;

            emission.enabled = true;
            emission.rateOverTime = new ParticleSystem.MinMaxCurve(
                Mathf.Max(0f, range.x),
                Mathf.Max(0f, range.y));
        }

        /// <summary>
        /// Reads only the constant min and max of the rate curve.
        /// </summary>
        private static Vector2 ReadParticleEmission(ParticleSystem particles)
        {
            var rateOverTime = particles.emission.rateOverTime;
            return new Vector2(
                Mathf.Max(0f, rateOverTime.constantMin),
                Mathf.Max(0f, rateOverTime.constantMax));
        }

        private ParticleSystem GetBoostParticles(PlayerBoostType boostType)
        {
            return boostType switch
            {
                PlayerBoostType.Speed => speedBoostParticles,
                PlayerBoostType.Defense => defenseBoostParticles,
                PlayerBoostType.Attack => attackBoostParticles,
                _ => null
            };
        }

        private ParticleVisualState GetParticleVisualState(PlayerBoostType boostType)
        {
            return boostType switch
            {
                PlayerBoostType.Speed => _speedVisualState,
                PlayerBoostType.Defense => _defenseVisualState,
                PlayerBoostType.Attack => _attackVisualState,
                _ => null
            };
        }

        /// <summary>
        /// Speed sets a multiplier of 1 plus magnitude, so 0.15 becomes 1.15. Defense sets a flat
        /// armor bonus. Attack adds a modifier keyed by AttackBoostSource and also passes the
        /// duration. Each setter replaces the previous value rather than stacking.
        /// </summary>
        private bool ApplyGameplayEffect(PlayerBoostType boostType, float magnitude, float duration)
        {
            switch (boostType)
            {
                case PlayerBoostType.Speed:
                    _characterMovement.SetTemporarySpeedMultiplier(1f + magnitude);
                    return true;
                case PlayerBoostType.Defense:
                    _health.SetTemporaryArmorBonus(magnitude);
                    return true;
                case PlayerBoostType.Attack:
                    _characterBattle.AddTimedAttackModifier(AttackBoostSource, magnitude, duration);
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Resets speed to a multiplier of 1 and armor bonus to 0, and removes the keyed attack
        /// modifier. Each step is skipped if its component is missing.
        /// </summary>
        private void RemoveGameplayEffect(PlayerBoostType boostType)
        {
            switch (boostType)
            {
                case PlayerBoostType.Speed:
                    if (_characterMovement != null)
                    {
                        _characterMovement.SetTemporarySpeedMultiplier(1f);
                    }
                    break;
                case PlayerBoostType.Defense:
                    if (_health != null)
                    {
                        _health.SetTemporaryArmorBonus(0f);
                    }
                    break;
                case PlayerBoostType.Attack:
                    if (_characterBattle != null)
                    {
                        _characterBattle.RemoveAttackModifier(AttackBoostSource);
                    }
                    break;
            }
        }

        private bool HasGameplayAuthority(PlayerBoostType boostType)
        {
            return boostType switch
            {
                PlayerBoostType.Speed => _characterMovement != null,
                PlayerBoostType.Defense => _health != null,
                PlayerBoostType.Attack => _characterBattle != null,
                _ => false
            };
        }

        private ActiveBoostState GetState(PlayerBoostType boostType)
        {
            return boostType switch
            {
                PlayerBoostType.Speed => _speedState,
                PlayerBoostType.Defense => _defenseState,
                PlayerBoostType.Attack => _attackState,
                _ => null
            };
        }

        /// <summary>
        /// Only null fields are searched, so found references stay fixed. The Character is looked
        /// for on this object and then its parents. Movement and battle are found through the
        /// Character's abilities and otherwise among children, including inactive ones; Health
        /// comes from CharacterHealth and otherwise from children.
        /// </summary>
        private void ResolveGameplayAuthorities()
        {
            if (_character == null)
            {
                _character = GetComponent<Character>();

                if (_character == null)
                {
                    _character = GetComponentInParent<Character>();
                }
            }

            if (_characterMovement == null)
            {
                _characterMovement = _character != null ? _character.FindAbility<CharacterMovement>() : null;

                if (_characterMovement == null)
                {
                    _characterMovement = GetComponentInChildren<CharacterMovement>(true);
                }
            }

            if (_health == null)
            {
                _health = _character != null ? _character.CharacterHealth : null;

                if (_health == null)
                {
                    _health = GetComponentInChildren<Health>(true);
                }
            }

            if (_characterBattle == null)
            {
                _characterBattle = _character != null ? _character.FindAbility<CharacterBattle>() : null;

                if (_characterBattle == null)
                {
                    _characterBattle = GetComponentInChildren<CharacterBattle>(true);
                }
            }
        }

        private void SubscribeToDeath()
        {
            // Prefers the resolved Health and falls back to the Character's health.
            var health = _health != null ? _health : _character != null ? _character.CharacterHealth : null;

            // Already subscribed to this instance, so the handler is not added twice.
            if (_subscribedHealth == health)
            {
                return;
            }

            UnsubscribeFromDeath();

            _subscribedHealth = health;

            if (_subscribedHealth != null)
            {
                _subscribedHealth.OnDeath += HandleDeath;
            }
        }

        private void UnsubscribeFromDeath()
        {
            if (_subscribedHealth != null)
            {
                _subscribedHealth.OnDeath -= HandleDeath;
                _subscribedHealth = null;
            }
        }

        private void HandleDeath()
        {
            // Death and scene changes remove every effect and the penalty, and hide particles
            // without fading.
            ClearAllBoosts(true);
        }

        private void HandleActiveSceneChanged(Scene previousScene, Scene nextScene)
        {
            ClearAllBoosts(true);
        }

        private void OnValidate()
        {
            // Clamps fade durations that are set negative in the editor.
            particleFadeInDuration = Mathf.Max(0f, particleFadeInDuration);
            particleFadeOutDuration = Mathf.Max(0f, particleFadeOutDuration);
        }
    }
}
