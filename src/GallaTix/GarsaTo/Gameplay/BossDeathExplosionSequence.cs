/*
 * Plays the boss's death show. When its Health raises OnDeath, the AI brain, rigidbody motion and
 * the visual's Animator are stopped. A coroutine then spawns copies of the explosion prefab at
 * random offsets around the boss while the visual shakes, fires three larger blasts and hides the
 * visual. Awake keeps Health from disabling the model and stretches its destruction delay past the
 * sequence. A revive, or disabling the component, stops the coroutine and restores the visual's
 * position, active state and Animator if a sequence had started.
 */
using System.Collections;
using GallaTix.GarsaTo.Audio;
using MoreMountains.Tools;
using MoreMountains.TopDownEngine;
using UnityEngine;
using UnityEngine.Rendering;

namespace GallaTix.GarsaTo.Gameplay
{
    /// <summary>
    /// Procedural death presentation for the boss sprite. It reuses the drone
    /// explosion animation object, sequences multiple detonations over the
    /// boss, then hides its visual.
    /// </summary>
    [DisallowMultipleComponent, RequireComponent(typeof(Health))]
    public sealed class BossDeathExplosionSequence : MonoBehaviour
    {
        /// <summary>
        /// Health whose OnDeath and OnRevive events drive the sequence. Awake fills it from this
        /// GameObject when unassigned, which RequireComponent makes possible.
        /// </summary>
        [SerializeField] private Health health;
        [SerializeField] private Transform visualRoot;
        [Tooltip("The same animated sprite object used by the drones, not their smoke hierarchy.")]
        [SerializeField] private GameObject explosionPrefab;
        [SerializeField, Min(0.1f)] private float sequenceDuration = 1.6f;
        [SerializeField, Min(2)] private int explosionCount = 10;
        [SerializeField] private Vector2 explosionOffsetRange = new Vector2(0.85f, 0.65f);
        [SerializeField] private Vector2 explosionScaleRange = new Vector2(1.3f, 2.1f);
        [SerializeField, Min(0.1f)] private float finalExplosionScale = 3.5f;
        [SerializeField, Min(0f)] private float shudderAmplitude = 0.055f;
        [SerializeField, Range(0f, 1f)] private float explosionVolume = 0.45f;
        [SerializeField] private AudioClip explosionSfx;

        private Animator _animator;
        private SortingGroup _sortingGroup;
        /// <summary>
        /// Captured once in Awake so ResetSequence and the end of PlaySequence can restore the
        /// visual's local position, active state and Animator enabled flag.
        /// </summary>
        private Vector3 _initialVisualPosition;
        private bool _initialAnimatorEnabled;
        private bool _initialVisualActive;
        /// <summary>
        /// True from a started death until ResetSequence. It stays true after the sequence
        /// finishes, so a second OnDeath is ignored until a revive or disable.
        /// </summary>
        private bool _playing;

        private void Awake()
        {
            if (health == null) health = GetComponent<Health>();
            _sortingGroup = GetComponent<SortingGroup>();
            if (visualRoot != null)
            {
                _initialVisualPosition = visualRoot.localPosition;
                _initialVisualActive = visualRoot.gameObject.activeSelf;
                _animator = visualRoot.GetComponent<Animator>();
                _initialAnimatorEnabled = _animator != null && _animator.enabled;
            }
            // The model stays visible during the sequence, which hides the
            // visual itself once it ends.
            health.DisableModelOnDeath = false;
            // Keeps the object alive past the sequence. With the 1.6 s default, destruction waits
            // at least 1.8 s, so the coroutine can reach its final blasts.
            health.DelayBeforeDestruction = Mathf.Max(health.DelayBeforeDestruction,
                sequenceDuration + 0.2f);
        }

        private void OnEnable()
        {
            health.OnDeath += HandleDeath;
            health.OnRevive += ResetSequence;
        }

        private void OnDisable()
        {
            health.OnDeath -= HandleDeath;
            health.OnRevive -= ResetSequence;
            ResetSequence();
        }

        /// <summary>
        /// Restores the boss visual and its Animator after a revive or when
        /// this component is disabled.
        /// </summary>
        private void ResetSequence()
        {
            // Coroutines stop even when nothing is playing; the restore below runs only if
            // HandleDeath had started a sequence.
            StopAllCoroutines();
            if (!_playing) return;
            _playing = false;
            if (visualRoot != null)
            {
                visualRoot.localPosition = _initialVisualPosition;
                visualRoot.gameObject.SetActive(_initialVisualActive);
            }
            if (_animator != null) _animator.enabled = _initialAnimatorEnabled;
        }

        private void HandleDeath()
        {
            if (_playing || explosionPrefab == null || visualRoot == null) return;
            _playing = true;
            // Freezes the boss before the show: the AI brain is turned off, velocity is zeroed and
            // the Animator is disabled.
            var brain = GetComponent<AIBrain>();
            if (brain != null) brain.BrainActive = false;
            var body = GetComponent<Rigidbody2D>();
            if (body != null) { body.linearVelocity = Vector2.zero; body.angularVelocity = 0f; }
            if (_animator != null) _animator.enabled = false;
            StartCoroutine(PlaySequence());
        }

        private IEnumerator PlaySequence()
        {
            // World position captured once, so explosions stay centred here while the visual
            // shudders around its local rest position.
            Vector3 center = visualRoot.position;
            float elapsed = 0f;
            int spawned = 0;
            // Clamped to 2 so that count - 1 below is never zero.
            int count = Mathf.Max(2, explosionCount);
            float duration = Mathf.Max(0.1f, sequenceDuration);
            while (elapsed < duration)
            {
                // Explosion k fires once elapsed reaches 90% of the duration times
                // sqrt(k/(count-1)). With 10 explosions over 1.6 s they fire at 0, 0.48, 0.68 and
                // so on up to 1.44 s, with the gaps shrinking toward the end. The inner loop lets
                // one long frame spawn several at once.
                while (spawned < count && elapsed >= duration * 0.9f * Mathf.Sqrt((float)spawned / (count - 1)))
                {
                    Vector3 offset = new Vector3(
                        Random.Range(-explosionOffsetRange.x, explosionOffsetRange.x),
                        Random.Range(-explosionOffsetRange.y, explosionOffsetRange.y), 0f);
                    float scale = Random.Range(explosionScaleRange.x, explosionScaleRange.y);
                    SpawnExplosion(center + offset, scale);
                    // Sound plays on every third spawn, so with 10 explosions spawns 0, 3, 6 and 9
                    // play it.
                    if (spawned % 3 == 0) GameplaySfx.PlayAt(explosionSfx, center, explosionVolume);
                    spawned++;
                }
                // The shake grows from 40% to 100% of shudderAmplitude as elapsed approaches the
                // duration.
                Vector2 shudder = Random.insideUnitCircle * shudderAmplitude *
                    Mathf.Lerp(0.4f, 1f, elapsed / duration);
                visualRoot.localPosition = _initialVisualPosition + new Vector3(shudder.x, shudder.y, 0f);
                elapsed += Time.deltaTime;
                yield return null;
            }
            // Finale: one blast at finalExplosionScale and two at 65% of it, 0.6 units to either
            // side, with a louder sound capped at full volume.
            SpawnExplosion(center, finalExplosionScale);
            SpawnExplosion(center + Vector3.left * 0.6f, finalExplosionScale * 0.65f);
            SpawnExplosion(center + Vector3.right * 0.6f, finalExplosionScale * 0.65f);
            GameplaySfx.PlayAt(explosionSfx, center, Mathf.Min(1f, explosionVolume * 1.8f));
            visualRoot.localPosition = _initialVisualPosition;
            visualRoot.gameObject.SetActive(false);
        }

        private void SpawnExplosion(Vector3 position, float scale)
        {
            var instance = Object.Instantiate(explosionPrefab, position, Quaternion.identity);
            instance.name = "BossDeathExplosion";
            // The requested scale multiplies the prefab's own scale and is floored at 0.01.
            instance.transform.localScale = explosionPrefab.transform.localScale
                * Mathf.Max(0.01f, scale);
            instance.SetActive(true);
            foreach (var spriteRenderer in instance.GetComponentsInChildren<SpriteRenderer>(true))
            {
                // The explosion's renderers may start disabled; reveal them
                // and draw them above the boss.
                spriteRenderer.enabled = true;
                if (_sortingGroup != null)
                {
                    spriteRenderer.sortingLayerID = _sortingGroup.sortingLayerID;
                    // Uses the same sorting layer as the boss's SortingGroup, ten orders above it.
                    spriteRenderer.sortingOrder = _sortingGroup.sortingOrder + 10;
                }
            }
            float lifetime = 0.6f;
            var animator = instance.GetComponent<Animator>();
            if (animator != null && animator.runtimeAnimatorController != null)
            {
                // State information is read after activation so the lifetime
                // matches the current clip.
                animator.enabled = true;
                // Rebind and a zero-length Update put the Animator in its entry state so layer 0's
                // clip length can be read. Without a controller the instance lives 0.6 s, and it
                // never lives less than 0.05 s.
                animator.Rebind();
                animator.Update(0f);
                lifetime = animator.GetCurrentAnimatorStateInfo(0).length;
            }
            Object.Destroy(instance, Mathf.Max(0.05f, lifetime));
        }
    }
}
