/*
 * Runs one flamethrower burn. Initialize makes a per-renderer material, aims the stream and starts
 * the audio loop. Each Update then moves _progress toward 1 while burning, or toward 0 after Stop,
 * and pushes that value to the shader, the light and the loop volume. While burning, TickDamage
 * scans on a timer and keeps colliders whose center or nearest point lies inside the tapered cone.
 * It hands those to SpecialWeaponDamageRouter, with a cooldown for each target. Once the flame has
 * retracted to zero, Finish invokes the callback once and destroys the object, and nothing ticks
 * before Initialize.
 */
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace GallaTix.GarsaTo.Gameplay.SpecialWeapons
{
    // Runtime driver for the flamethrower. _Range is set to the full reach, and
    // progress collapses the front inward on retract and pushes it out on extend.
    //
    // Shader properties are set on a per-renderer material instance, so several
    // flames can run side by side without sharing state.
    //
    // Coordinate contract with the shader: WORLD space. The stream is rotated onto a
    // world heading, and the cone hitbox is measured along that same heading.
    [AddComponentMenu("CashRPG/Weapons/Special Flame Stream")]
    public class SpecialFlameStream : MonoBehaviour
    {
        /// <summary>
        /// Each of these may be left empty. Awake falls back to the first MeshRenderer or Light2D
        /// in the children, inactive ones included, and to an AudioSource on this object, and every
        /// later use is null-checked.
        /// </summary>
        [Header("Components")]
        [Tooltip("Quad rendering the flame shader. Its pivot is offset to the nozzle at runtime.")]
        [SerializeField] private MeshRenderer flameQuad;
        [Tooltip("Optional. Intensity and radius follow the flame front.")]
        [SerializeField] private Light2D flameLight;
        [SerializeField] private AudioSource loopSource;

        [Header("Audio")]
        [Tooltip("Volume the burn loop reaches at full reach. The loop is faded between 0 and " +
                 "this by the flame front, so ignition and burn-off never snap.")]
        [Range(0f, 1f)]
        [SerializeField] private float loopVolume = 0.7f;

        /// <summary>
        /// TickDamage clamps this to at least 0.02 seconds, so a zero or negative value still scans
        /// at most about 50 times per second.
        /// </summary>
        [Header("Hitbox")]
        [Tooltip("How often the cone is re-scanned for enemies. The per-enemy damage interval " +
                 "comes from the tier profile.")]
        [SerializeField] private float scanInterval = 0.1f;
        /// <summary>
        /// ApplyShape treats values below 1 as 1; e.g. a tip width of 2 with the default 1.35 gives
        /// a quad 2.7 wide.
        /// </summary>
        [Tooltip("Quad width relative to the tier's tip width. Headroom so turbulence at the " +
                 "edges is not clipped by the quad.")]
        [SerializeField] private float quadWidthPadding = 1.35f;

        /// <summary>
        /// SetDirection picks sortingOrderBehind when the normalized heading's y exceeds 0.5, which
        /// means within about 60 degrees of straight up.
        /// </summary>
        [Header("Sorting")]
        [Tooltip("Order used while the flame points away from the camera (north), so it reads " +
                 "as coming from behind Cash.")]
        [SerializeField] private int sortingOrderBehind = -1;
        [Tooltip("Order used for every other facing.")]
        [SerializeField] private int sortingOrderInFront = 1;

        /// <summary>
        /// Set only in Initialize, and read by CurrentReach and every tick method, so those are
        /// meaningful only after that call.
        /// </summary>
        private FlameCastData _data;
        private GameObject _owner;
        /// <summary>
        /// Cleared in Finish before it is invoked, so the callback fires at most once.
        /// </summary>
        private System.Action<SpecialFlameStream> _onFinished;
        private Material _materialInstance;
        private Transform _quadTransform;
        /// <summary>
        /// Ranges from 0 to 1 and is the fraction of full Range the front currently reaches; it
        /// drives the shader, light, volume and CurrentReach.
        /// </summary>
        private float _progress;
        private float _nextScanTime;
        /// <summary>
        /// Captured from the scene light in Awake, then replaced in Initialize by positive values
        /// from the cast data; PushShaderState scales both by _progress.
        /// </summary>
        private float _lightBaseIntensity;
        private float _lightBaseRadius;
        /// <summary>
        /// True from Initialize until Stop. Damage ticks only while it is set, and clearing it
        /// starts the retract.
        /// </summary>
        private bool _burning;
        /// <summary>
        /// Gates Update and is cleared in Finish, so the object does nothing while its destruction
        /// is pending.
        /// </summary>
        private bool _initialized;

        /// <summary>
        /// Keyed by enemy root transform and holds the Time.time before which that enemy cannot be
        /// hit again; PruneHitTimes removes destroyed keys.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<Transform, float> _nextHitTimes = new System.Collections.Generic.Dictionary<Transform, float>();
        /// <summary>
        /// Reused scratch list, so pruning never removes from the dictionary while it is being
        /// enumerated.
        /// </summary>
        private readonly System.Collections.Generic.List<Transform> _staleTargets = new System.Collections.Generic.List<Transform>();
        /// <summary>
        /// Shared by every instance. OverlapCircle writes at most 32 results, so any further
        /// colliders in one scan are not considered.
        /// </summary>
        private static readonly Collider2D[] SearchBuffer = new Collider2D[32];

        /// <summary>
        /// Unit world-space direction of the stream. It stays +X until SetDirection receives a
        /// non-zero vector.
        /// </summary>
        private Vector2 _heading = Vector2.right;

        private static readonly int RangeID = Shader.PropertyToID("_Range");
        private static readonly int WidthID = Shader.PropertyToID("_Width");
        private static readonly int NozzleWidthID = Shader.PropertyToID("_NozzleWidth");
        private static readonly int TipWidthID = Shader.PropertyToID("_TipWidth");
        private static readonly int ProgressID = Shader.PropertyToID("_Progress");
        private static readonly int FadeID = Shader.PropertyToID("_Fade");

        public bool IsBurning { get { return _burning; } }
        public float Progress { get { return _progress; } }
        /// <summary>
        /// E.g. a Range of 6 at progress 0.5 gives a reach of 3 units, and TickDamage sizes its
        /// search from this.
        /// </summary>
        public float CurrentReach { get { return _data.Range * _progress; } }

        private void Awake()
        {
            if (flameQuad == null) flameQuad = GetComponentInChildren<MeshRenderer>(true);
            if (flameLight == null) flameLight = GetComponentInChildren<Light2D>(true);
            if (loopSource == null) loopSource = GetComponent<AudioSource>();

            _quadTransform = flameQuad != null ? flameQuad.transform : null;

            if (flameLight != null)
            {
                _lightBaseIntensity = flameLight.intensity;
                _lightBaseRadius = flameLight.pointLightOuterRadius;
            }
        }

        /// <summary>
        /// Starts a burn at zero progress with _burning set, so the following Updates extend the
        /// flame over ExtendDuration.
        /// </summary>
        public void Initialize(FlameCastData data, GameObject owner, Vector2 direction,
                               System.Action<SpecialFlameStream> onFinished)
        {
            _data = data;
            _owner = owner;
            _onFinished = onFinished;
            _burning = true;
            _progress = 0f;
            _initialized = true;

            // ApplyMaterial has to run first, because ApplyShape and PushShaderState write to the
            // material instance it creates.
            ApplyMaterial();
            SetDirection(direction);
            ApplyShape();
            PushShaderState();

            // Light and loop are ramped from zero rather than snapped on.
            if (flameLight != null)
            {
                // Zero or negative light values in the cast data keep the base values captured in
                // Awake.
                if (data.LightIntensity > 0f) _lightBaseIntensity = data.LightIntensity;
                if (data.LightRadius > 0f) _lightBaseRadius = data.LightRadius;
                flameLight.intensity = 0f;
            }

            StartLoop(data.LoopClip);
        }

        /// <summary>
        /// A null clip keeps any clip already on the AudioSource, and with no clip at all the loop
        /// does not start. Volume starts at 0 and PushShaderState raises it with progress.
        /// </summary>
        private void StartLoop(AudioClip clip)
        {
            if (loopSource == null) return;
            if (clip != null) loopSource.clip = clip;
            if (loopSource.clip == null) return;
            loopSource.loop = true;
            loopSource.volume = 0f;
            loopSource.Play();
        }

        // Re-aims the running burn. `direction` is a WORLD heading; the stream's
        // transform is rotated onto it, which is what the shader and the cone test
        // both expect.
        public void SetDirection(Vector2 direction)
        {
            // Near-zero input is ignored, so the previous heading and rotation stay instead of
            // normalizing a zero vector.
            if (direction.sqrMagnitude < 0.0001f) return;

            _heading = direction.normalized;
            // Maps local +X, the quad's length axis, onto the heading. ApplyShape offsets the quad
            // along that axis so its near end sits at this transform, the nozzle.
            transform.rotation = Quaternion.FromToRotation(Vector3.right, _heading);

            // Pointing north draws the flame behind the owner.
            if (flameQuad != null)
                flameQuad.sortingOrder = _heading.y > 0.5f ? sortingOrderBehind : sortingOrderInFront;
        }

        /// <summary>
        /// Only begins the retract: damage stops at once, but the object keeps updating until
        /// progress reaches 0, and then Finish destroys it.
        /// </summary>
        public void Stop()
        {
            if (!_burning) return;
            _burning = false;
        }

        /// <summary>
        /// After Stop, each frame retracts and pushes state; Finish runs on the frame where
        /// _progress reaches 0.
        /// </summary>
        private void Update()
        {
            if (!_initialized) return;

            TickProgress();
            PushShaderState();

            if (_burning)
            {
                TickDamage();
                return;
            }

            if (_progress <= 0f) Finish();
        }

        private void TickProgress()
        {
            float target = _burning ? 1f : 0f;
            // A step of deltaTime/duration makes a full 0-to-1 sweep take the whole duration; e.g.
            // an ExtendDuration of 0.25 at 60 fps moves about 0.067 per frame. The 0.01 floor
            // avoids division by zero.
            float duration = _burning ? Mathf.Max(0.01f, _data.ExtendDuration)
                                      : Mathf.Max(0.01f, _data.RetractDuration);
            _progress = Mathf.MoveTowards(_progress, target, Time.deltaTime / duration);
        }

        private void ApplyMaterial()
        {
            if (flameQuad == null) return;

            // The optional material from the cast data is set as the shared material before
            // duplication, so the instance starts from it.
            if (_data.FlameMaterial != null)
                flameQuad.sharedMaterial = _data.FlameMaterial;

            // Accessing .material is what duplicates the shared material.
            _materialInstance = flameQuad.material;
        }

        // Quad whose local +X spans the distance and +Y the width.
        private void ApplyShape()
        {
            if (_quadTransform == null) return;

            float range = Mathf.Max(0.01f, _data.Range);
            float width = Mathf.Max(0.01f, _data.TipWidth * Mathf.Max(1f, quadWidthPadding));

            // For a unit quad centered on its pivot, scaling X by range and shifting half a range
            // forward puts the near edge at the nozzle and the far edge at full reach; e.g. a
            // range of 6 gives scale 6 and a center at x = 3.
            _quadTransform.localScale = new Vector3(range, width, 1f);
            _quadTransform.localPosition = new Vector3(range * 0.5f, 0f, 0f);

            if (_materialInstance == null) return;
            // The shader always receives the full range and padded width, while the extension is
            // sent separately as _Progress on every frame.
            _materialInstance.SetFloat(RangeID, range);
            _materialInstance.SetFloat(WidthID, width);
            _materialInstance.SetFloat(NozzleWidthID, _data.NozzleWidth);
            _materialInstance.SetFloat(TipWidthID, _data.TipWidth);
        }

        private void PushShaderState()
        {
            if (_materialInstance != null)
            {
                _materialInstance.SetFloat(ProgressID, _progress);
                // Stays 1 while burning. During the retract it is 1.4 times progress, clamped, so
                // it holds 1 until progress drops below about 0.71 and then falls to 0 along with
                // it.
                _materialInstance.SetFloat(FadeID, _burning ? 1f : Mathf.Clamp01(_progress * 1.4f));
            }

            if (flameLight != null)
            {
                flameLight.intensity = _lightBaseIntensity * _progress;
                // The radius never shrinks below a quarter of its base, or 0.01 absolute, while
                // intensity goes to 0; e.g. progress 0.1 gives 10% intensity at 25% radius.
                flameLight.pointLightOuterRadius = Mathf.Max(0.01f, _lightBaseRadius *
                    Mathf.Max(0.25f, _progress));
            }

            if (loopSource != null)
                loopSource.volume = loopVolume * _progress;
        }

        // ------------------------------------------------------------------
        // Cone hitbox. Re-scanned on an interval while burning; each enemy is
        // re-hit after the tier's damage interval.
        // ------------------------------------------------------------------
        private void TickDamage()
        {
            if (Time.time < _nextScanTime) return;
            // Scanning runs on its own timer. The per-target cooldown in TryBurn then decides
            // whether a found enemy is actually damaged.
            _nextScanTime = Time.time + Mathf.Max(0.02f, scanInterval);

            float reach = CurrentReach;
            // Skips the first sliver of extension, when the cone is too short to hit anything.
            if (reach <= 0.01f) return;

            // Drops the entries of destroyed enemies before new hits are recorded.
            PruneHitTimes();

            // Trigger colliders count as well, but only on the cast data's target layers.
            ContactFilter2D filter = new ContactFilter2D
            {
                useLayerMask = true,
                layerMask = _data.TargetLayerMask,
                useTriggers = true
            };

            // Over the cone's *center* with radius = half the current length plus half
            // the tip width, so the search circle reaches the tip. The over-broad search
            // is narrowed by the IsInsideCone rejection below.
            Vector2 nozzleWorld = transform.position;
            Vector2 center = nozzleWorld + _heading * (reach * 0.5f);
            // E.g. a reach of 4 and a tip width of 2 give a center 2 units out and a radius of 2 +
            // 1 = 3. That covers the tip corners, which lie about 2.24 from the center.
            float searchRadius = reach * 0.5f + _data.TipWidth * 0.5f;
            int count = Physics2D.OverlapCircle(center, searchRadius, filter, SearchBuffer);

            for (int i = 0; i < count; i++)
            {
                Collider2D candidate = SearchBuffer[i];
                if (candidate == null) continue;
                // Each collider that passes the circle search must also pass the exact cone test
                // before it can be burned.
                if (!IsInsideCone(candidate, nozzleWorld, reach)) continue;
                TryBurn(candidate, nozzleWorld);
            }
        }

        // Candidate collider against the cone, measured from the NOZZLE world point.
        private bool IsInsideCone(Collider2D candidate, Vector2 nozzle, float reach)
        {
            // Either the collider's center or its point closest to the nozzle counts.
            return IsPointInsideCone(candidate.bounds.center, nozzle, reach) ||
                   IsPointInsideCone(candidate.ClosestPoint(nozzle), nozzle, reach);
        }

        /// <summary>
        /// Projects the offset onto the heading to get distance and onto its perpendicular to get
        /// the sideways offset. The allowed half-width grows linearly from NozzleWidth/2 at the
        /// nozzle to TipWidth/2 at full Range, whatever the current reach. E.g. with nozzle 0.4,
        /// tip 2 and range 6, a point 3 along allows 0.5 * lerp(0.4, 2, 0.5) = 0.6.
        /// </summary>
        private bool IsPointInsideCone(Vector2 point, Vector2 nozzle, float reach)
        {
            Vector2 toPoint = point - nozzle;
            float along = Vector2.Dot(toPoint, _heading);
            // Points behind the nozzle or beyond the current front are rejected.
            if (along < 0f || along > reach) return false;

            Vector2 lateralAxis = new Vector2(-_heading.y, _heading.x);
            float lateral = Mathf.Abs(Vector2.Dot(toPoint, lateralAxis));
            float halfWidth = 0.5f * Mathf.Lerp(_data.NozzleWidth, _data.TipWidth,
                along / Mathf.Max(0.0001f, _data.Range));

            return lateral <= halfWidth;
        }

        private void TryBurn(Collider2D candidate, Vector2 nozzle)
        {
            if (!SpecialWeaponDamageRouter.IsDamageableEnemy(candidate.gameObject)) return;

            // Several colliders of one enemy resolve to the same root, so the cooldown keyed on
            // that root limits the enemy to one hit per interval.
            Transform target = SpecialWeaponDamageRouter.ResolveTargetTransform(candidate.gameObject);
            if (target == null) return;

            float retryAt;
            // A missing entry means the target has never been hit, so it can be hit now.
            if (_nextHitTimes.TryGetValue(target, out retryAt) && Time.time < retryAt) return;

            if (IsBehindCover(target, nozzle)) return;

            // Random.value below CritChance rolls a crit. Multipliers under 1 are raised to 1, so
            // a crit never lowers damage.
            bool critical = _data.CritChance > 0f && Random.value < _data.CritChance;
            float damage = Random.Range(_data.MinDamage, _data.MaxDamage);
            if (critical) damage *= Mathf.Max(1f, _data.CritMultiplier);

            // The cooldown is recorded only when the router reports a hit, so an invulnerable or
            // unmatched target is tried again on the next scan. The interval is at least 0.05
            // seconds.
            if (SpecialWeaponDamageRouter.TryDamage(candidate.gameObject, damage, critical, _owner, true))
            {
                _nextHitTimes[target] = Time.time + Mathf.Max(0.05f, _data.DamageInterval);
            }
        }

        /// <summary>
        /// An empty obstacle mask turns the check off. Otherwise any obstacle-layer hit on a ray
        /// from the nozzle to the target's transform position counts as cover, and targets within
        /// 0.01 units are never covered.
        /// </summary>
        private bool IsBehindCover(Transform target, Vector2 nozzle)
        {
            if (_data.ObstacleLayerMask.value == 0) return false;

            Vector2 toTarget = (Vector2)target.position - nozzle;
            float distance = toTarget.magnitude;
            if (distance <= 0.01f) return false;

            return Physics2D.Raycast(nozzle, toTarget / distance, distance,
                                     _data.ObstacleLayerMask).collider != null;
        }

        /// <summary>
        /// A destroyed Unity object compares equal to null, so this removes the entries of enemies
        /// that no longer exist.
        /// </summary>
        private void PruneHitTimes()
        {
            if (_nextHitTimes.Count == 0) return;

            _staleTargets.Clear();
            foreach (var entry in _nextHitTimes)
            {
                if (entry.Key == null) _staleTargets.Add(entry.Key);
            }
            for (int i = 0; i < _staleTargets.Count; i++)
                _nextHitTimes.Remove(_staleTargets[i]);
        }

        /// <summary>
        /// _initialized is cleared first so that Update stops before destruction takes effect. The
        /// callback is detached before it is invoked, so it can fire only once.
        /// </summary>
        private void Finish()
        {
            _initialized = false;
            var callback = _onFinished;
            _onFinished = null;
            callback?.Invoke(this);
            Destroy(gameObject);
        }

        /// <summary>
        /// The material instance belongs to this component and is destroyed here, while the shared
        /// material from the cast data is left alone.
        /// </summary>
        private void OnDestroy()
        {
            if (_materialInstance != null)
            {
                Destroy(_materialInstance);
                _materialInstance = null;
            }
        }
    }
}
