/*
 * Drives the look and sound of a hovering drone, from live flight through a scripted crash. The
 * owner calls PlaySpawn, then Tick every frame, and PlayHitReaction, PlayLowPowerWarning and
 * PlayDeath as events happen. While the drone is alive, Tick flips or rotates the facing root,
 * bobs the visual root and shapes a looping buzz. The shared _dead flag stops all of this once
 * PlayDeath runs. Death turns off physics and colliders, then a coroutine drops and bounces the
 * drone, with repeating mini explosions and smoke until impact, and ends with a final explosion.
 */
using GallaTix.GarsaTo.Audio;
using MoreMountains.TopDownEngine;
using System.Collections;
using UnityEngine;

namespace GallaTix.GarsaTo.Gameplay.SpecialWeapons
{
    [DisallowMultipleComponent]
    [AddComponentMenu("CashRPG/Weapons/Special Drone Visuals")]
    public class SpecialDroneVisuals : MonoBehaviour
    {
        /// <summary>
        /// Selects how UpdateFacing turns the drone: mirror the facing root on X, spin it about Z
        /// toward the facing direction, or do both.
        /// </summary>
        private enum DroneFacingMode
        {
            FlipX,
            RotateZ,
            FlipXAndRotateZ
        }

        [Header("Components")]
        [SerializeField] private Health health;
        [SerializeField] private Rigidbody2D body;
        [SerializeField] private Transform visualRoot;
        [SerializeField] private SpriteRenderer[] spriteRenderers;
        [SerializeField] private Collider2D[] collidersToDisableOnDeath;

        [Header("Propeller Visual States")]
        [SerializeField] private GameObject[] activePropellerVisuals;
        [SerializeField] private GameObject[] dyingPropellerVisuals;
        [SerializeField] private GameObject[] deadPropellerVisuals;
        [SerializeField] private bool showActivePropellersOnEnable = true;
        [SerializeField] private bool showDyingPropellersOnDeath = true;
        [SerializeField]
        private bool showDeadPropellersAfterExplosion;

        [Header("Facing")]
        [SerializeField] private Transform facingRoot;
        [SerializeField] private DroneFacingMode facingMode = DroneFacingMode.FlipX;
        [SerializeField] private bool faceTarget = true;
        [SerializeField] private bool frontFacesRight = true;
        [SerializeField] private bool rotateFrontFacesUp = true;
        [SerializeField] private float facingRotationOffset;
        /// <summary>
        /// Degrees per second passed to RotateTowards; zero or less snaps straight to the target
        /// angle. At 720 and 60 fps the root turns at most 12 degrees per frame.
        /// </summary>
        [SerializeField] private float facingTurnSpeed = 720f;

        [Tooltip("With no enemy to aim at, turn to whichever way the owner is facing instead of freezing on the last shot's direction.")]
        [SerializeField]
        private bool faceOwnerWhenIdle = true;

        [Tooltip("Minimum horizontal component an idle facing needs before it may flip the drone. Keeps a straight up/down owner facing from snapping the sprite around.")]
        [SerializeField]
        private float idleFacingDeadzone = 0.05f;

        [Header("Hover")]
        [SerializeField] private float hoverBobHeight = 0.24f;
        /// <summary>
        /// The bob is a sine of amplitude hoverBobHeight. At 0.54 Hz one full rise and fall takes
        /// about 1.85 s, moving the visual root 0.24 up and down.
        /// </summary>
        [SerializeField] private float hoverBobFrequency = 0.54f;

        [Header("Hit Reaction")]
        [SerializeField] private float hitDestabilizeDuration = 0.35f;
        [SerializeField] private Vector2 hitDestabilizeLocalJitter = new Vector2(0.08f, 0.06f);
        [SerializeField] private float hitDestabilizeFrequency = 22f;

        [Header("Death Sequence")]
        [SerializeField] private GameObject fallingParticlesPrefab;
        [SerializeField] private GameObject explosionParticlesPrefab;
        [SerializeField] private Vector3 particlesOffset = Vector3.zero;
        /// <summary>
        /// When on and deathSequenceDuration is positive, fall and bounce times are scaled together
        /// so that their sum equals deathSequenceDuration; see GetDeathPhaseDurations.
        /// </summary>
        [SerializeField] private bool useDeathSequenceDurationOverride = true;
        [SerializeField] private float deathSequenceDuration = 1.1f;
        [SerializeField] private float fallDistance = 1.2f;
        [SerializeField] private float fallDuration = 0.45f;
        [SerializeField] private int bounceCount = 2;
        [SerializeField] private float bounceHeight = 0.35f;
        [SerializeField] private float bounceDuration = 0.32f;
        [SerializeField] private bool hideVisualsAfterExplosion = true;
        /// <summary>
        /// Makes Awake raise Health's destruction delay to DeathSequenceDuration, so the object is
        /// not destroyed mid-fall.
        /// </summary>
        [SerializeField] private bool extendHealthDestructionDelay = true;
        [SerializeField] private float destructionDelayPadding = 0.2f;
        [SerializeField] private float spawnedDeathParticlesLifetime = 2f;
        [SerializeField] private bool stopSpawnedDeathParticlesBeforeDestroy = true;

        [Header("Dying Smoke")]
        [SerializeField] private GameObject[] dyingSmokeObjects;
        [SerializeField] private ParticleSystem[] dyingSmokeParticles;
        [SerializeField] private bool stopDyingSmokeOnFinalExplosion = true;

        [Header("Dying Explosion Animation")]
        [SerializeField] private GameObject dyingExplosionAnimationPrefab;
        [SerializeField] private Transform dyingExplosionOrigin;
        [SerializeField] private float dyingExplosionInterval = 0.12f;
        [SerializeField] private Vector2 dyingExplosionOffsetRange = new Vector2(0.35f, 0.2f);
        [SerializeField] private Vector2 dyingExplosionScaleRange = new Vector2(0.75f, 1.25f);
        [SerializeField] private bool randomizeDyingExplosionRotation = true;
        [SerializeField] private float dyingExplosionLifetime = 1.5f;
        [SerializeField]
        private string dyingExplosionAnimatorStateName;

        [Header("Audio")]
        [SerializeField] private AudioSource audioSource;
        [SerializeField, Range(0f, 1f)] private float sfxVolume = 0.85f;
        [SerializeField] private AudioClip spawnSfx;
        [SerializeField] private AudioClip hurtSfx;
        [SerializeField] private AudioClip fallingSfx;
        [SerializeField] private AudioClip explosionSfx;

        [Header("Buzz Loop")]
        [SerializeField] private AudioSource buzzAudioSource;
        [SerializeField] private AudioClip buzzLoopClip;
        [SerializeField] private float buzzActiveVolume = 0.45f;
        [SerializeField] private float buzzBasePitch = 1.85f;
        [SerializeField] private float buzzMovementPitchBoost = 0.79f;
        [SerializeField] private float buzzHoverPitchWobble = 0.23f;
        [SerializeField] private float buzzHoverWobbleFrequency = 2.04f;
        [SerializeField] private float buzzPitchLerpSpeed = 8f;
        [SerializeField] private float buzzVolumeLerpSpeed = 6f;
        /// <summary>
        /// Movement speed at which the buzz reaches base pitch plus the full movement boost; slower
        /// speeds add a proportional share.
        /// </summary>
        [SerializeField] private float buzzSpeedForFullPitch = 3.5f;

        /// <summary>
        /// Resting local position of the visual root, captured in Awake. Hover and jitter offsets
        /// are added to it each frame rather than accumulated.
        /// </summary>
        private Vector3 _visualInitialLocalPosition;
        /// <summary>
        /// Random time shift of 0 to 10 s, so several drones bob, wobble and jitter out of step
        /// with one another.
        /// </summary>
        private float _phaseOffset;
        /// <summary>
        /// Time stamp until which the hit jitter plays; zero means no jitter.
        /// </summary>
        private float _hitDestabilizeUntil;
        /// <summary>
        /// Handle of the repeating dying-explosion coroutine, kept so that only one runs and it can
        /// be stopped at impact or on disable.
        /// </summary>
        private Coroutine _dyingExplosionRoutine;
        /// <summary>
        /// Set by PlayDeath and cleared by PlaySpawn. It gates Tick and the event methods, and
        /// keeps the dying-explosion loop running while true.
        /// </summary>
        private bool _dead;
        /// <summary>
        /// Total time from PlayDeath to the end of the fall and bounce, plus padding. With the
        /// defaults the override gives 1.1 s of fall and bounce, plus 0.2 s of padding, so 1.3 s.
        /// </summary>
        public float DeathSequenceDuration
        {
            get
            {
                GetDeathPhaseDurations(out float fallDuration, out float bounceDuration);
                return fallDuration + bounceDuration + Mathf.Max(0f, destructionDelayPadding);
            }
        }

        /// <summary>
        /// Default wiring in the editor when the component is added. The first child becomes the
        /// visual root, the general AudioSource also serves the buzz, and every child sprite and 2D
        /// collider is collected.
        /// </summary>
        private void Reset()
        {
            health = GetComponent<Health>();
            body = GetComponent<Rigidbody2D>();
            visualRoot = transform.childCount > 0 ? transform.GetChild(0) : transform;
            facingRoot = visualRoot;
            audioSource = GetComponent<AudioSource>();
            buzzAudioSource = audioSource;
            spriteRenderers = GetComponentsInChildren<SpriteRenderer>(true);
            collidersToDisableOnDeath = GetComponentsInChildren<Collider2D>(true);
        }

        private void Awake()
        {
            if (health == null) health = GetComponent<Health>();
            if (body == null) body = GetComponent<Rigidbody2D>();
            // Unlike Reset, a missing visual root falls back to the drone's own transform. That
            // turns off the hover bob and the visual reset in DeathSequence, because both only
            // move a separate child.
            if (visualRoot == null) visualRoot = transform;
            if (facingRoot == null) facingRoot = visualRoot;
            if (audioSource == null) audioSource = GetComponent<AudioSource>();
            if (buzzAudioSource == null) buzzAudioSource = audioSource;
            if (spriteRenderers == null || spriteRenderers.Length == 0) spriteRenderers = GetComponentsInChildren<SpriteRenderer>(true);
            if (collidersToDisableOnDeath == null || collidersToDisableOnDeath.Length == 0) collidersToDisableOnDeath = GetComponentsInChildren<Collider2D>(true);

            // Captured after the fallbacks, so the bob baseline matches the root actually in use.
            _visualInitialLocalPosition = visualRoot.localPosition;
            _phaseOffset = Random.Range(0f, 10f);
            InitializeBuzzLoop();
            // Runs here so that Health carries the longer delay before any death can happen.
            EnsureHealthWaitsForDeathSequence();
        }

        private void OnDisable()
        {
            // Clearing the handle here lets a later death start a fresh explosion loop, and the
            // buzz is silenced while the object is inactive.
            StopDyingExplosionAnimations();
            StopBuzzLoop();
        }

        public void PlaySpawn()
        {
            // Clearing _dead lets Tick and the other event methods work again, and clearing the
            // hit time removes leftover jitter.
            _dead = false;
            _hitDestabilizeUntil = 0f;
            SetPropellerVisualState(showActivePropellersOnEnable, false, false);
            SetObjectsActive(dyingSmokeObjects, false);
            PlaySfx(spawnSfx);
        }

        /// <summary>
        /// Called each frame by the owner. The magnitude of worldVelocity drives the buzz pitch,
        /// and target, when present, wins over idleFacing for the facing.
        /// </summary>
        public void Tick(Vector2 worldVelocity, Transform target, Vector2 idleFacing)
        {
            if (_dead)
            {
                return;
            }

            UpdateFacing(target, idleFacing);
            UpdateHoverBob();
            UpdateBuzzLoop(worldVelocity.magnitude);
        }

        public void PlayHitReaction()
        {
            if (_dead)
            {
                return;
            }

            // Each hit restarts the window from now rather than adding to it, so rapid hits keep
            // the jitter at full strength.
            _hitDestabilizeUntil = Time.time + Mathf.Max(0f, hitDestabilizeDuration);
            PlaySfx(hurtSfx);
        }

        public void PlayLowPowerWarning()
        {
            if (_dead)
            {
                return;
            }

            // Shows the dying propellers and smoke while the drone is still alive. It does not set
            // _dead, so Tick keeps running.
            SetPropellerVisualState(false, true, false);
            StartDyingSmoke();
        }

        public void PlayDeath()
        {
            if (_dead)
            {
                return;
            }

            // _dead is set before anything else, so repeated calls return early. It also means
            // DyingExplosionAnimationRoutine, which loops while _dead, finds it true when it
            // starts.
            _dead = true;
            SetCollidersEnabled(false);

            if (body != null)
            {
                body.linearVelocity = Vector2.zero;
                body.angularVelocity = 0f;
                // Simulation is switched off so the rigidbody no longer moves the transform while
                // DeathSequence positions it directly.
                body.simulated = false;
            }

            SetPropellerVisualState(false, showDyingPropellersOnDeath, false);
            SpawnPrefab(fallingParticlesPrefab);
            PlaySfx(fallingSfx);
            StartDyingSmoke();
            StartDyingExplosionAnimations();
            StartCoroutine(DeathSequence());
        }

        /// <summary>
        /// Moves the whole drone, not just the visual root. It runs an eased drop of fallDistance,
        /// then decaying bounces on the landing spot, then the final explosion and cleanup.
        /// </summary>
        private IEnumerator DeathSequence()
        {
            if (visualRoot != null && visualRoot != transform)
            {
                // Removes any bob or jitter offset left from the last Tick, since Tick no longer
                // runs after death.
                visualRoot.localPosition = _visualInitialLocalPosition;
            }

            Vector3 startPosition = transform.position;
            Vector3 groundPosition = startPosition + Vector3.down * Mathf.Max(0f, fallDistance);
            GetDeathPhaseDurations(out float effectiveFallDuration, out float effectiveBounceDuration);
            float elapsed = 0f;
            float duration = Mathf.Max(0.01f, effectiveFallDuration);

            while (elapsed < duration)
            {
                float t = elapsed / duration;
                // Quadratic ease-out: the drop starts fast and slows toward landing. At t = 0.5
                // the drone has covered 0.75 of the drop.
                float eased = 1f - Mathf.Pow(1f - t, 2f);
                transform.position = Vector3.Lerp(startPosition, groundPosition, eased);
                elapsed += Time.deltaTime;
                yield return null;
            }

            // Snaps to the exact end point, because the loop exits before t reaches 1.
            transform.position = groundPosition;

            elapsed = 0f;
            duration = Mathf.Max(0.01f, effectiveBounceDuration);
            // At least one bounce, so the sine term is never flat zero.
            int safeBounceCount = Mathf.Max(1, bounceCount);

            while (elapsed < duration)
            {
                float t = elapsed / duration;
                // |sin(t·n·π)| makes n equal arcs over the bounce time, and (1 − t) shrinks them.
                // With n = 2 and a height of 0.35, at t = 0.25 the drone sits 1 × 0.35 × 0.75 ≈
                // 0.26 above the ground.
                float bounce = Mathf.Abs(Mathf.Sin(t * safeBounceCount * Mathf.PI));
                float decay = 1f - t;
                transform.position = groundPosition + Vector3.up * (bounce * bounceHeight * decay);
                elapsed += Time.deltaTime;
                yield return null;
            }

            transform.position = groundPosition;
            // Impact ends the repeating mini explosions, and the final explosion follows.
            StopDyingExplosionAnimations();

            if (stopDyingSmokeOnFinalExplosion)
            {
                StopDyingSmoke();
            }

            SpawnExplosion();
            GameplaySfx.PlayAt(explosionSfx, transform.position, sfxVolume);
            StopBuzzLoop();

            // Sprites are hidden only when no dead propellers are meant to stay visible.
            if (hideVisualsAfterExplosion && !showDeadPropellersAfterExplosion)
            {
                SetSpriteRenderersEnabled(false);
            }

            SetPropellerVisualState(false, false, showDeadPropellersAfterExplosion);
        }

        /// <summary>
        /// Derives the fall and bounce times. Without the override they are the configured values,
        /// clamped at zero. With it they keep their ratio but sum to deathSequenceDuration: 0.45
        /// and 0.32 sum to 0.77, the scale is 1.1 / 0.77 ≈ 1.43, and the result is about 0.64 and
        /// 0.46. If both base times are zero, the override is split in half.
        /// </summary>
        private void GetDeathPhaseDurations(out float effectiveFallDuration, out float effectiveBounceDuration)
        {
            float baseFallDuration = Mathf.Max(0f, fallDuration);
            float baseBounceDuration = Mathf.Max(0f, bounceDuration);

            if (!useDeathSequenceDurationOverride || deathSequenceDuration <= 0f)
            {
                effectiveFallDuration = baseFallDuration;
                effectiveBounceDuration = baseBounceDuration;
                return;
            }

            float baseDuration = baseFallDuration + baseBounceDuration;

            if (baseDuration <= 0f)
            {
                effectiveFallDuration = deathSequenceDuration * 0.5f;
                effectiveBounceDuration = deathSequenceDuration * 0.5f;
                return;
            }

            float durationScale = deathSequenceDuration / baseDuration;
            effectiveFallDuration = baseFallDuration * durationScale;
            effectiveBounceDuration = baseBounceDuration * durationScale;
        }

        /// <summary>
        /// Picks a facing vector: toward the target if there is one, else the owner's idle facing
        /// when allowed, else nothing changes. Vectors with a squared length of 0.001 or less are
        /// ignored, so a near-zero direction cannot pick an arbitrary side or angle.
        /// </summary>
        private void UpdateFacing(Transform target, Vector2 idleFacing)
        {
            if (!faceTarget || facingRoot == null)
            {
                return;
            }

            bool hasTarget = target != null;
            Vector2 facing;

            if (hasTarget)
            {
                facing = (Vector2)target.position - (Vector2)facingRoot.position;
            }
            else if (faceOwnerWhenIdle)
            {
                facing = idleFacing;
            }
            else
            {
                return;
            }

            if (facing.sqrMagnitude <= 0.001f)
            {
                return;
            }

            if (facingMode == DroneFacingMode.FlipX || facingMode == DroneFacingMode.FlipXAndRotateZ)
            {
                // Facing toward a target may always flip. Idle facing must clear the dead zone
                // horizontally: (0.03, 1) with the 0.05 dead zone keeps the current side.
                if (hasTarget || Mathf.Abs(facing.x) > Mathf.Max(0f, idleFacingDeadzone))
                {
                    bool desiredFacingRight = facing.x >= 0f;
                    float visualSign = desiredFacingRight == frontFacesRight ? 1f : -1f;
                    Vector3 scale = facingRoot.localScale;

                    // Flips only when the sign of the current scale disagrees with the wanted one,
                    // and keeps the scale's magnitude. Example: the front faces right and the
                    // target is to the left, so visualSign is −1; a scale.x of +1 makes the
                    // product negative, so scale.x becomes −1.
                    if (scale.x * visualSign < 0f)
                    {
                        scale.x = -scale.x;
                        facingRoot.localScale = scale;
                    }
                }
            }

            if (facingMode == DroneFacingMode.RotateZ || facingMode == DroneFacingMode.FlipXAndRotateZ)
            {
                // The angle is measured from +X. If the sprite's front points up, subtracting 90
                // turns its up axis toward the facing, so facing right gives −90 degrees.
                float angle = Mathf.Atan2(facing.y, facing.x) * Mathf.Rad2Deg;

                if (rotateFrontFacesUp)
                {
                    angle -= 90f;
                }

                angle += facingRotationOffset;
                Quaternion desiredRotation = Quaternion.Euler(0f, 0f, angle);

                facingRoot.rotation = facingTurnSpeed <= 0f
                    ? desiredRotation
                    : Quaternion.RotateTowards(facingRoot.rotation, desiredRotation, facingTurnSpeed * Time.deltaTime);
            }
        }

        private void UpdateHoverBob()
        {
            if (visualRoot == null || visualRoot == transform)
            {
                return;
            }

            // Computed from absolute time rather than a per-frame step, so the offset never
            // drifts.
            float bob = Mathf.Sin((Time.time + _phaseOffset) * hoverBobFrequency * Mathf.PI * 2f) * hoverBobHeight;
            Vector3 localOffset = Vector3.up * bob;

            if (Time.time < _hitDestabilizeUntil)
            {
                // Strength runs from 0 at the hit to 1 at the end of the window, so fade goes from
                // full jitter to none. With a hitDestabilizeDuration of zero the window is empty
                // and this branch never runs.
                float strength = Mathf.InverseLerp(
                    _hitDestabilizeUntil - Mathf.Max(0.01f, hitDestabilizeDuration),
                    _hitDestabilizeUntil,
                    Time.time);
                float fade = 1f - Mathf.Clamp01(strength);
                float jitterPhase = Time.time * Mathf.Max(0f, hitDestabilizeFrequency) * Mathf.PI * 2f;
                // Different rates on X and Y (the second is ×1.17) keep the shake from tracing a
                // regular line.
                Vector3 jitter = new Vector3(
                    Mathf.Sin(jitterPhase + _phaseOffset) * hitDestabilizeLocalJitter.x,
                    Mathf.Cos(jitterPhase * 1.17f + _phaseOffset) * hitDestabilizeLocalJitter.y,
                    0f) * fade;

                localOffset += jitter;
            }

            visualRoot.localPosition = _visualInitialLocalPosition + localOffset;
        }

        /// <summary>
        /// Leaves the buzz source silent and not playing. UpdateBuzzLoop fades it in and starts it
        /// on the first Tick.
        /// </summary>
        private void InitializeBuzzLoop()
        {
            if (buzzAudioSource == null)
            {
                return;
            }

            if (buzzLoopClip != null)
            {
                buzzAudioSource.clip = buzzLoopClip;
            }

            buzzAudioSource.loop = true;
            buzzAudioSource.playOnAwake = false;
            buzzAudioSource.pitch = buzzBasePitch;
            buzzAudioSource.volume = 0f;
        }

        private void UpdateBuzzLoop(float speed)
        {
            if (buzzAudioSource == null || buzzAudioSource.clip == null)
            {
                return;
            }

            // Volume ramps linearly at buzzVolumeLerpSpeed per second: going from 0 to 0.45 at 6
            // per second takes 0.075 s.
            float targetVolume = Mathf.Max(0f, buzzActiveVolume);
            buzzAudioSource.volume = Mathf.MoveTowards(
                buzzAudioSource.volume,
                targetVolume,
                Mathf.Max(0f, buzzVolumeLerpSpeed) * Time.deltaTime);

            // Playback starts once the volume is audible, and starts again after StopBuzzLoop if
            // Tick runs again.
            if (buzzAudioSource.volume > 0.001f && !buzzAudioSource.isPlaying)
            {
                buzzAudioSource.Play();
            }

            // Pitch target example: a speed of 1.75 against a full-pitch speed of 3.5 gives a
            // speedT of 0.5, so 1.85 + 0.5 × 0.79 ≈ 2.25, then plus or minus up to 0.23 of hover
            // wobble.
            float speedT = Mathf.InverseLerp(0f, Mathf.Max(0.01f, buzzSpeedForFullPitch), speed);
            float hoverWobble = Mathf.Sin((Time.time + _phaseOffset) * Mathf.PI * 2f *
                Mathf.Max(0f, buzzHoverWobbleFrequency)) * buzzHoverPitchWobble;
            float targetPitch = buzzBasePitch + speedT * buzzMovementPitchBoost + hoverWobble;

            // The factor 1 − e^(−k·dt) makes the smoothing independent of frame rate. At k = 8 and
            // 60 fps each frame closes about 12.5% of the gap, and pitch is floored at 0.01.
            buzzAudioSource.pitch = Mathf.Lerp(
                buzzAudioSource.pitch,
                Mathf.Max(0.01f, targetPitch),
                1f - Mathf.Exp(-Mathf.Max(0f, buzzPitchLerpSpeed) * Time.deltaTime));
        }

        private void StopBuzzLoop()
        {
            if (buzzAudioSource == null)
            {
                return;
            }

            buzzAudioSource.volume = 0f;

            if (buzzAudioSource.isPlaying)
            {
                buzzAudioSource.Stop();
            }
        }

        private void StartDyingSmoke()
        {
            SetObjectsActive(dyingSmokeObjects, true);

            if (dyingSmokeParticles == null)
            {
                return;
            }

            for (int i = 0; i < dyingSmokeParticles.Length; i++)
            {
                if (dyingSmokeParticles[i] == null)
                {
                    continue;
                }

                // Each smoke object is activated before Play, so a system on an inactive object
                // still starts.
                dyingSmokeParticles[i].gameObject.SetActive(true);
                dyingSmokeParticles[i].Play(true);
            }
        }

        private void StopDyingSmoke()
        {
            if (dyingSmokeParticles != null)
            {
                for (int i = 0; i < dyingSmokeParticles.Length; i++)
                {
                    if (dyingSmokeParticles[i] == null)
                    {
                        continue;
                    }

                    // StopEmittingAndClear removes live particles at once instead of letting them
                    // fade.
                    dyingSmokeParticles[i].Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                }
            }

            SetObjectsActive(dyingSmokeObjects, false);
        }

        private void StartDyingExplosionAnimations()
        {
            // The handle check prevents a second loop if death effects are started again while one
            // is already running.
            if (dyingExplosionAnimationPrefab == null || _dyingExplosionRoutine != null)
            {
                return;
            }

            _dyingExplosionRoutine = StartCoroutine(DyingExplosionAnimationRoutine());
        }

        private void StopDyingExplosionAnimations()
        {
            if (_dyingExplosionRoutine == null)
            {
                return;
            }

            StopCoroutine(_dyingExplosionRoutine);
            _dyingExplosionRoutine = null;
        }

        private IEnumerator DyingExplosionAnimationRoutine()
        {
            // Spawns one explosion per interval for as long as _dead holds. With the 1.1 s default
            // fall and bounce at 0.12 s spacing, about ten appear before impact stops the loop.
            while (_dead)
            {
                SpawnDyingExplosionAnimation();
                yield return new WaitForSeconds(Mathf.Max(0.01f, dyingExplosionInterval));
            }

            // Clears the handle when the loop ends by itself, which happens after PlaySpawn resets
            // _dead.
            _dyingExplosionRoutine = null;
        }

        private void SpawnDyingExplosionAnimation()
        {
            if (dyingExplosionAnimationPrefab == null)
            {
                return;
            }

            // An explicit origin is used first, then the visual root, then the drone root.
            Transform origin = dyingExplosionOrigin != null
                ? dyingExplosionOrigin
                : visualRoot != null
                    ? visualRoot
                    : transform;

            // Abs lets either sign be entered for the ranges. Offsets spread evenly around the
            // origin, by ±0.35 on X and ±0.2 on Y with the defaults.
            Vector3 offset = new Vector3(
                Random.Range(-Mathf.Abs(dyingExplosionOffsetRange.x), Mathf.Abs(dyingExplosionOffsetRange.x)),
                Random.Range(-Mathf.Abs(dyingExplosionOffsetRange.y), Mathf.Abs(dyingExplosionOffsetRange.y)),
                0f);

            Quaternion rotation = randomizeDyingExplosionRotation
                ? Quaternion.Euler(0f, 0f, Random.Range(0f, 360f))
                : Quaternion.identity;

            GameObject instance = Instantiate(dyingExplosionAnimationPrefab, origin.position + offset, rotation);

            // Min and Max tolerate a reversed range. The result multiplies the prefab's own scale,
            // floored at 0.01.
            float scale = Random.Range(
                Mathf.Min(dyingExplosionScaleRange.x, dyingExplosionScaleRange.y),
                Mathf.Max(dyingExplosionScaleRange.x, dyingExplosionScaleRange.y));

            instance.transform.localScale = dyingExplosionAnimationPrefab.transform.localScale * Mathf.Max(0.01f, scale);
            instance.SetActive(true);
            PlaySpawnedVisuals(instance, dyingExplosionAnimatorStateName);

            // A lifetime of zero or less leaves the instance alive.
            if (dyingExplosionLifetime > 0f)
            {
                Destroy(instance, dyingExplosionLifetime);
            }
        }

        /// <summary>
        /// Without a configured explosion prefab, a small particle burst is built in code instead.
        /// </summary>
        private void SpawnExplosion()
        {
            if (explosionParticlesPrefab != null)
            {
                SpawnPrefab(explosionParticlesPrefab);
                return;
            }

            CreateFallbackExplosionParticles();
        }

        private void SpawnPrefab(GameObject prefab)
        {
            if (prefab == null)
            {
                return;
            }

            GameObject instance = Instantiate(prefab, transform.position + particlesOffset, Quaternion.identity);
            instance.SetActive(true);
            PlaySpawnedVisuals(instance, null);

            // A lifetime of zero or less skips the cleanup, so the instance stays until something
            // else destroys it.
            if (spawnedDeathParticlesLifetime <= 0f)
            {
                return;
            }

            SpawnedParticlesCleanup.Schedule(
                instance,
                spawnedDeathParticlesLifetime,
                stopSpawnedDeathParticlesBeforeDestroy);
        }

        /// <summary>
        /// Turns on every particle system and animator in the instance, active or not, and sets
        /// them playing. A non-empty state name also restarts each animator's base layer at the
        /// start of that state.
        /// </summary>
        private void PlaySpawnedVisuals(GameObject instance, string animatorStateName)
        {
            if (instance == null)
            {
                return;
            }

            ParticleSystem[] particleSystems = instance.GetComponentsInChildren<ParticleSystem>(true);

            for (int i = 0; i < particleSystems.Length; i++)
            {
                if (particleSystems[i] == null)
                {
                    continue;
                }

                particleSystems[i].gameObject.SetActive(true);
                particleSystems[i].Play(true);
            }

            Animator[] animators = instance.GetComponentsInChildren<Animator>(true);

            for (int i = 0; i < animators.Length; i++)
            {
                if (animators[i] == null)
                {
                    continue;
                }

                animators[i].gameObject.SetActive(true);
                animators[i].enabled = true;

                if (!string.IsNullOrEmpty(animatorStateName))
                {
                    animators[i].Play(animatorStateName, 0, 0f);
                }
            }
        }

        private void CreateFallbackExplosionParticles()
        {
            // Builds a one-shot burst of 22 particles at time 0 from a circle of radius 0.12, with
            // no continuous emission. Destroying it after 1.25 s outlasts the 0.35 s duration plus
            // the 0.45 s particle lifetime.
            GameObject particleObject = new GameObject("SpecialDroneExplosionParticles");
            particleObject.transform.position = transform.position + particlesOffset;

            ParticleSystem particleSystem = particleObject.AddComponent<ParticleSystem>();
            ParticleSystem.MainModule main = particleSystem.main;
            main.duration = 0.35f;
            main.startLifetime = 0.45f;
            main.startSpeed = 3.5f;
            main.startSize = 0.18f;
            main.loop = false;

            ParticleSystem.EmissionModule emission = particleSystem.emission;
            emission.rateOverTime = 0f;
            emission.SetBursts(new[] { new ParticleSystem.Burst(0f, 22) });

            ParticleSystem.ShapeModule shape = particleSystem.shape;
            shape.shapeType = ParticleSystemShapeType.Circle;
            shape.radius = 0.12f;

            particleSystem.Play();
            Destroy(particleObject, 1.25f);
        }

        private void SetCollidersEnabled(bool value)
        {
            if (collidersToDisableOnDeath == null)
            {
                return;
            }

            for (int i = 0; i < collidersToDisableOnDeath.Length; i++)
            {
                if (collidersToDisableOnDeath[i] != null)
                {
                    collidersToDisableOnDeath[i].enabled = value;
                }
            }
        }

        private void SetSpriteRenderersEnabled(bool value)
        {
            if (spriteRenderers == null)
            {
                return;
            }

            for (int i = 0; i < spriteRenderers.Length; i++)
            {
                if (spriteRenderers[i] != null)
                {
                    spriteRenderers[i].enabled = value;
                }
            }
        }

        /// <summary>
        /// Each propeller group is set on its own. PlaySpawn, the low-power warning, death and the
        /// end of DeathSequence each pass the combination for their phase.
        /// </summary>
        private void SetPropellerVisualState(bool active, bool dying, bool dead)
        {
            SetObjectsActive(activePropellerVisuals, active);
            SetObjectsActive(dyingPropellerVisuals, dying);
            SetObjectsActive(deadPropellerVisuals, dead);
        }

        private void SetObjectsActive(GameObject[] objects, bool active)
        {
            if (objects == null)
            {
                return;
            }

            for (int i = 0; i < objects.Length; i++)
            {
                if (objects[i] != null)
                {
                    objects[i].SetActive(active);
                }
            }
        }

        private void PlaySfx(AudioClip clip)
        {
            if (clip == null)
            {
                return;
            }

            if (audioSource != null && audioSource != buzzAudioSource)
            {
                // PlayOneShot lets sounds overlap on the shared source. GameplaySfx is used when
                // no AudioSource exists or it is also the buzz loop source.
                audioSource.PlayOneShot(clip, sfxVolume);
                return;
            }

            GameplaySfx.PlayAt(clip, transform.position, sfxVolume);
        }

        /// <summary>
        /// Makes Health keep the object for at least DeathSequenceDuration before destroying it,
        /// without shortening a longer configured delay. Turning off DisableModelOnDeath leaves
        /// sprite visibility to DeathSequence.
        /// </summary>
        private void EnsureHealthWaitsForDeathSequence()
        {
            if (!extendHealthDestructionDelay || health == null)
            {
                return;
            }

            health.DelayBeforeDestruction = Mathf.Max(health.DelayBeforeDestruction, DeathSequenceDuration);
            health.DisableModelOnDeath = false;
        }
    }
}
