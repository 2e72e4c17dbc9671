/*
 * Drives a 2D flame cone that grows to full reach while burning and shrinks back after Stop, then
 * destroys its own GameObject. Initialize must be called first, because Update does nothing until
 * then; it sets up this renderer's material copy, the heading and the quad's size. Each frame
 * Update moves one 0–1 progress value that feeds the shader, the light intensity and radius, and
 * the loop volume together. While burning, damage scans run at most once per scan interval. Each
 * scan filters overlap-circle hits through an exact cone test and a cover raycast, and a
 * per-Health cooldown table limits how often the same target is hit.
 */
using System.Collections.Generic;
using MoreMountains.TopDownEngine;
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace GallaTix.GarsaTo.Gameplay
{
    /// <summary>
    /// A gameplay-owned, moving 2D fire cone. This component owns
    /// growth/retract timing, direction, damage, light, material state and
    /// loop teardown.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class MutatedFireDemonFlameStream : MonoBehaviour
    {
        [Header("Components")]
        [SerializeField] private MeshRenderer flameQuad;
        [SerializeField] private Light2D flameLight;
        [SerializeField] private AudioSource loopSource;

        [Header("Presentation")]
        [SerializeField, Range(0f, 1f)] private float loopVolume = 0.72f;
        /// <summary>
        /// Minimum seconds between damage scans; TickDamage returns early on frames before this
        /// much time has passed.
        /// </summary>
        [SerializeField, Min(0.02f)] private float scanInterval = 0.08f;
        /// <summary>
        /// Multiplies the tip width when sizing the quad, so the quad is wider than the cone tip
        /// that the shader receives.
        /// </summary>
        [SerializeField, Min(1f)] private float quadWidthPadding = 1.35f;
        /// <summary>
        /// Used when the heading points mostly upward (y above 0.5) so the flame draws behind;
        /// every other heading uses sortingOrderInFront.
        /// </summary>
        [SerializeField] private int sortingOrderBehind = -1;
        [SerializeField] private int sortingOrderInFront = 1;

        /// <summary>
        /// Shared by every instance and reused on each scan; one scan returns at most 32 colliders,
        /// and entries are only read inside that scan's loop.
        /// </summary>
        private static readonly Collider2D[] SearchBuffer = new Collider2D[32];
        private static readonly int RangeId = Shader.PropertyToID("_Range");
        private static readonly int WidthId = Shader.PropertyToID("_Width");
        private static readonly int NozzleWidthId = Shader.PropertyToID("_NozzleWidth");
        private static readonly int TipWidthId = Shader.PropertyToID("_TipWidth");
        private static readonly int ProgressId = Shader.PropertyToID("_Progress");
        private static readonly int FadeId = Shader.PropertyToID("_Fade");

        private MutatedFireDemonFlameData _data;
        private GameObject _owner;
        private Material _materialInstance;
        private Transform _quadTransform;
        private Vector2 _heading = Vector2.right;
        /// <summary>
        /// Earliest Time.time at which each damaged Health may be hit again; destroyed or dead
        /// entries are pruned before each scan.
        /// </summary>
        private readonly Dictionary<Health, float> _nextHitTimes = new Dictionary<Health, float>();
        /// <summary>
        /// Scratch list, so stale keys are removed after enumerating the dictionary rather than
        /// during it.
        /// </summary>
        private readonly List<Health> _staleTargets = new List<Health>();
        /// <summary>
        /// 0 means no flame and 1 means full Range; it scales reach, shader progress, light and
        /// loop volume.
        /// </summary>
        private float _progress;
        private float _nextScanTime;
        private float _lightBaseIntensity;
        private float _lightBaseRadius;
        private bool _burning;
        private bool _initialized;

        public bool IsBurning => _burning;
        /// <summary>
        /// Reach grows with progress; for example, Range 6 at progress 0.5 gives 3.
        /// </summary>
        public float CurrentReach => _data.Range * _progress;

        private void Awake()
        {
            // Fallback lookups, which include inactive children, for when the inspector fields are
            // left empty.
            if (flameQuad == null) flameQuad = GetComponentInChildren<MeshRenderer>(true);
            if (flameLight == null) flameLight = GetComponentInChildren<Light2D>(true);
            if (loopSource == null) loopSource = GetComponent<AudioSource>();
            _quadTransform = flameQuad != null ? flameQuad.transform : null;
            if (flameLight != null)
            {
                // The prefab's light values act as defaults; Initialize replaces them only with
                // positive data values.
                _lightBaseIntensity = flameLight.intensity;
                _lightBaseRadius = flameLight.pointLightOuterRadius;
            }
        }

        public void Initialize(MutatedFireDemonFlameData data, GameObject owner, Vector2 direction)
        {
            _data = data;
            _owner = owner;
            _burning = true;
            _initialized = true;
            _progress = 0f;
            // The material copy must exist before ApplyShape so that the shape floats are written
            // to it.
            ApplyMaterial();
            SetDirection(direction);
            ApplyShape();
            if (flameLight != null)
            {
                // A value of zero or less in the data keeps the prefab's captured light value.
                _lightBaseIntensity = data.LightIntensity > 0f ? data.LightIntensity : _lightBaseIntensity;
                _lightBaseRadius = data.LightRadius > 0f ? data.LightRadius : _lightBaseRadius;
                // The light and loop start dark and silent; PushPresentationState then scales them
                // by progress, which is 0 here.
                flameLight.intensity = 0f;
            }
            if (loopSource != null && data.LoopClip != null)
            {
                loopSource.clip = data.LoopClip;
                loopSource.loop = true;
                loopSource.volume = 0f;
                loopSource.Play();
            }
            PushPresentationState();
        }

        public void SetDirection(Vector2 direction)
        {
            // Near-zero directions are ignored and the previous heading is kept, so a zero vector
            // is never normalized.
            if (direction.sqrMagnitude < 0.0001f) return;
            _heading = direction.normalized;
            // Points this transform's +X along the heading; the quad and the cone test both extend
            // from this transform's position along +X.
            transform.rotation = Quaternion.FromToRotation(Vector3.right, _heading);
            if (flameQuad != null)
                flameQuad.sortingOrder = _heading.y > 0.5f ? sortingOrderBehind : sortingOrderInFront;
        }

        public void Stop()
        {
            _burning = false;
        }

        private void Update()
        {
            if (!_initialized) return;
            float target = _burning ? 1f : 0f;
            // The step is deltaTime/duration, so a full 0→1 sweep takes duration seconds; for
            // example, ExtendDuration 0.5 at 60 fps gives about 0.033 per frame. The 0.01 floor
            // prevents a division by zero.
            float duration = Mathf.Max(0.01f, _burning ? _data.ExtendDuration : _data.RetractDuration);
            _progress = Mathf.MoveTowards(_progress, target, Time.deltaTime / duration);

            PushPresentationState();
            if (_burning)
            {
                // Only an extending or fully burning flame deals damage; a retracting flame deals
                // none.
                TickDamage();
            }
            else if (_progress <= 0f)
            {
                // Teardown happens only after Stop and a full retract; OnDestroy then frees the
                // material copy.
                Destroy(gameObject);
            }
        }

        private void ApplyMaterial()
        {
            if (flameQuad == null) return;
            // Reading .material after setting sharedMaterial gives this renderer its own copy, so
            // SetFloat calls here do not change other flames.
            if (_data.FlameMaterial != null) flameQuad.sharedMaterial = _data.FlameMaterial;
            _materialInstance = flameQuad.material;
        }

        private void ApplyShape()
        {
            if (_quadTransform == null) return;
            // The quad is always sized to the full Range, because ApplyShape runs only in
            // Initialize; growth is sent separately as _Progress.
            float range = Mathf.Max(0.01f, _data.Range);
            float width = Mathf.Max(0.01f, _data.TipWidth * quadWidthPadding);
            _quadTransform.localScale = new Vector3(range, width, 1f);
            // For a unit quad centered on its origin, an offset of half the range puts its near
            // edge at this transform.
            _quadTransform.localPosition = new Vector3(range * 0.5f, 0f, 0f);
            if (_materialInstance != null)
            {
                _materialInstance.SetFloat(RangeId, range);
                _materialInstance.SetFloat(WidthId, width);
                _materialInstance.SetFloat(NozzleWidthId, _data.NozzleWidth);
                _materialInstance.SetFloat(TipWidthId, _data.TipWidth);
            }
        }

        private void PushPresentationState()
        {
            if (_materialInstance != null)
            {
                _materialInstance.SetFloat(ProgressId, _progress);
                // While retracting, fade stays at 1 until progress drops below about 0.71 (1/1.4)
                // and then falls linearly; for example, progress 0.5 gives 0.7.
                _materialInstance.SetFloat(FadeId, _burning ? 1f : Mathf.Clamp01(_progress * 1.4f));
            }
            if (flameLight != null)
            {
                flameLight.intensity = _lightBaseIntensity * _progress;
                // The radius bottoms out at a quarter of its base value; at low progress the
                // near-zero intensity keeps the light dim anyway.
                flameLight.pointLightOuterRadius = Mathf.Max(0.01f, _lightBaseRadius * Mathf.Max(0.25f, _progress));
            }
            if (loopSource != null) loopSource.volume = loopVolume * _progress;
        }

        private void TickDamage()
        {
            if (Time.time < _nextScanTime) return;
            _nextScanTime = Time.time + scanInterval;
            float reach = CurrentReach;
            // Skips the physics query when the cone has almost no length.
            if (reach <= 0.01f) return;
            PruneHitTimes();

            // Triggers are included, and only colliders on the player mask are returned.
            ContactFilter2D filter = new ContactFilter2D
            {
                useLayerMask = true,
                layerMask = _data.PlayerLayerMask,
                useTriggers = true
            };
            Vector2 nozzle = transform.position;
            // This circle encloses the whole current cone before the exact test; for example,
            // reach 4 and tip width 2 give a center 2 ahead and a radius of 3.
            Vector2 center = nozzle + _heading * (reach * 0.5f);
            float radius = reach * 0.5f + _data.TipWidth * 0.5f;
            int count = Physics2D.OverlapCircle(center, radius, filter, SearchBuffer);
            for (int i = 0; i < count; i++)
            {
                Collider2D candidate = SearchBuffer[i];
                if (candidate != null && IsInsideCone(candidate, nozzle, reach))
                    TryBurn(candidate, nozzle);
            }
        }

        private bool IsInsideCone(Collider2D candidate, Vector2 nozzle, float reach)
        {
            // Checks the bounds center and the collider point nearest the nozzle, so a large
            // collider that is only partly inside still counts.
            return IsPointInsideCone(candidate.bounds.center, nozzle, reach) ||
                   IsPointInsideCone(candidate.ClosestPoint(nozzle), nozzle, reach);
        }

        private bool IsPointInsideCone(Vector2 point, Vector2 nozzle, float reach)
        {
            Vector2 offset = point - nozzle;
            // Distance along the heading, which must fall between 0 and the current reach.
            float distance = Vector2.Dot(offset, _heading);
            if (distance < 0f || distance > reach) return false;
            Vector2 normal = new Vector2(-_heading.y, _heading.x);
            float side = Mathf.Abs(Vector2.Dot(offset, normal));
            // Width is interpolated over the full Range rather than the current reach, so the cone
            // keeps its shape as it lengthens. For example, nozzle 0.4, tip 2, Range 6 and
            // distance 3 give width 1.2 and a half width of 0.6.
            float halfWidth = 0.5f * Mathf.Lerp(_data.NozzleWidth, _data.TipWidth, distance / Mathf.Max(0.0001f, _data.Range));
            return side <= halfWidth;
        }

        private void TryBurn(Collider2D candidate, Vector2 nozzle)
        {
            // Several colliders under one Health share a single cooldown entry.
            Health health = candidate.GetComponentInParent<Health>();
            if (!IsPlayerHealth(health) ||
                (_nextHitTimes.TryGetValue(health, out float nextHitTime) && Time.time < nextHitTime) ||
                IsBehindCover(health.transform, nozzle))
                return;

            float damage = Random.Range(_data.MinDamage, _data.MaxDamage);
            // The hit direction runs from the flame origin to the target.
            Vector3 direction = (health.transform.position - transform.position).normalized;
            health.Damage(damage, _owner, Mathf.Max(0f, _data.InvincibilityDuration),
                Mathf.Max(0f, _data.FlickerDuration), direction, null);
            // The cooldown is never shorter than 0.05 seconds, even if DamageInterval is zero.
            _nextHitTimes[health] = Time.time + Mathf.Max(0.05f, _data.DamageInterval);
        }

        private bool IsPlayerHealth(Health candidate)
        {
            if (candidate == null || candidate.CurrentHealth <= 0f) return false;
            int layerBit = 1 << candidate.gameObject.layer;
            // Membership in the layer mask or the Player tag is enough to qualify.
            return (_data.PlayerLayerMask.value & layerBit) != 0 || candidate.CompareTag("Player");
        }

        private bool IsBehindCover(Transform target, Vector2 nozzle)
        {
            // An empty obstacle mask turns the cover check off.
            if (_data.ObstacleLayerMask.value == 0) return false;
            Vector2 offset = (Vector2)target.position - nozzle;
            float distance = offset.magnitude;
            if (distance <= 0.01f) return false;
            // The ray aims at the target's transform position rather than at the collider point
            // that tested inside the cone.
            return Physics2D.Raycast(nozzle, offset / distance, distance, _data.ObstacleLayerMask).collider != null;
        }

        private void PruneHitTimes()
        {
            _staleTargets.Clear();
            foreach (KeyValuePair<Health, float> entry in _nextHitTimes)
                if (entry.Key == null || entry.Key.CurrentHealth <= 0f)
                    _staleTargets.Add(entry.Key);
            for (int i = 0; i < _staleTargets.Count; i++) _nextHitTimes.Remove(_staleTargets[i]);
        }

        private void OnDestroy()
        {
            // Frees the per-renderer copy made in ApplyMaterial.
            if (_materialInstance != null) Destroy(_materialInstance);
        }
    }
}
