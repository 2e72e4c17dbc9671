/*
 * Runs a repeating on/off cycle for a child object built at runtime, which carries a line
 * renderer, a trigger edge collider, a damage component and a looping audio source. Update flips
 * the state whenever Time.time passes _nextStateChangeTime, alternating fixed active periods with
 * randomized inactive ones. SetBoltActive switches every child part together and starts the buzz
 * or lets it fade. While the bolt is active, its jagged points are regenerated at
 * geometryRefreshRate, and the line and the collider receive the same pixel-snapped points, so the
 * visible shape and the hit area match.
 */
using UnityEngine;
using UnityEngine.Audio;

namespace GallaTix.GarsaTo.Gameplay
{
    /// <summary>
    /// Creates a pixel-aligned electric bolt that periodically sparks between
    /// two local offsets, damages the player while active, then dies out.
    /// It supports one origin and one end per instance so multiple bolts can be
    /// placed at different ledges.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class PeriodicElectricBoltHazard : MonoBehaviour
    {
        private const string RuntimeBoltName = "[Periodic Electric Bolt]";
        private const string FallbackShaderName = "CashRPG/Faulty Electrical Ray";

        /// <summary>
        /// These IDs are set through a MaterialPropertyBlock, so per-instance values leave the
        /// shared material asset unchanged.
        /// </summary>
        private static readonly int ArcSeedId = Shader.PropertyToID("_ArcSeed");
        private static readonly int CoreColorId = Shader.PropertyToID("_CoreColor");
        private static readonly int GlowColorId = Shader.PropertyToID("_GlowColor");

        [Header("Bolt Placement")]
        [Tooltip("Start of the bolt in this object's local space.")]
        [SerializeField] private Vector2 startOffset = new Vector2(-1.05f, -0.18f);
        [Tooltip("End of the bolt in this object's local space.")]
        [SerializeField] private Vector2 endOffset = new Vector2(1.05f, -0.18f);

        [Header("Timing")]
        [SerializeField, Min(0f)] private float initialDelay = 1f;
        [SerializeField, Min(0.02f)] private float activeDuration = 0.42f;
        [SerializeField, Min(0.02f)] private float inactiveDuration = 2.1f;
        [Tooltip("Random proportional variation applied to each inactive period.")]
        [SerializeField, Range(0f, 0.5f)] private float inactiveTimingVariation = 0.12f;

        [Header("Bolt Visuals")]
        [SerializeField] private Material boltMaterial;
        /// <summary>
        /// HDR colours may exceed 1 per channel, as in the green channel of 2.5 here.
        /// </summary>
        [SerializeField, ColorUsage(true, true)] private Color coreColor = new Color(0.8f, 2.5f, 1.1f, 1f);
        [SerializeField, ColorUsage(true, true)] private Color glowColor = new Color(0.02f, 2.8f, 0.18f, 1f);
        [SerializeField, Min(2)] private int boltSegments = 11;
        [SerializeField, Min(0.01f)] private float boltWidth = 0.09f;
        [SerializeField, Min(0f)] private float boltJitter = 0.13f;
        /// <summary>
        /// Refreshes per second while active: 18 gives a new shape about every 0.056 s.
        /// </summary>
        [SerializeField, Min(1f)] private float geometryRefreshRate = 18f;
        /// <summary>
        /// Grid used by SnapToPixelGrid: 100 rounds positions to multiples of 0.01 units.
        /// </summary>
        [SerializeField, Min(1f)] private float pixelsPerUnit = 100f;
        [SerializeField] private string sortingLayerName = "Above";
        [SerializeField] private int sortingOrder = 6;

        [Header("Player Damage")]
        [SerializeField, Min(0f)] private float damage = 8f;
        [SerializeField, Min(0f)] private float damageCooldown = 0.8f;
        [SerializeField, Min(0f)] private float invincibilityDuration = 0.35f;
        [SerializeField, Min(0.01f)] private float damageRadius = 0.08f;
        [SerializeField, Min(0f)] private float knockbackForce = 4f;

        [Header("Bolt Audio")]
        [SerializeField] private AudioClip buzzClip;
        [SerializeField] private AudioMixerGroup outputMixerGroup;
        [SerializeField, Range(0f, 1f)] private float buzzVolume = 0.32f;
        /// <summary>
        /// Time the volume takes to ramp between 0 and buzzVolume in either direction.
        /// </summary>
        [SerializeField, Min(0.005f)] private float buzzFadeDuration = 0.035f;
        [SerializeField, Range(0f, 0.2f)] private float buzzPitchVariation = 0.04f;
        [SerializeField, Min(0f)] private float audioMinDistance = 1.5f;
        [SerializeField, Min(0.01f)] private float audioMaxDistance = 14f;

        private LineRenderer _lineRenderer;
        private EdgeCollider2D _edgeCollider;
        private FaultyElectricalArcDamage _arcDamage;
        private AudioSource _audioSource;
        private Material _runtimeMaterial;
        /// <summary>
        /// Both arrays are sized once in CreateRuntimeBolt and refilled in place on every refresh.
        /// </summary>
        private Vector3[] _linePoints;
        private Vector2[] _colliderPoints;

        /// <summary>
        /// Absolute Time.time at which the bolt next flips state.
        /// </summary>
        private float _nextStateChangeTime;
        private float _nextGeometryRefreshTime;
        private float _targetBuzzVolume;
        private bool _boltActive;

        private void Awake()
        {
            CreateRuntimeBolt();
        }

        private void OnEnable()
        {
            // Builds the child only when the line renderer is missing, so re-enabling does not add
            // a second child.
            if (_lineRenderer == null)
                CreateRuntimeBolt();

            // Every enable restarts the cycle in the off state, waiting initialDelay before the
            // first spark.
            SetBoltActive(false);
            _nextStateChangeTime = Time.time + initialDelay;
        }

        private void Update()
        {
            UpdateAudioFade();

            float now = Time.time;
            if (now >= _nextStateChangeTime)
            {
                // The new duration is picked after the flip: entering active waits activeDuration,
                // entering inactive waits a randomized gap. With the defaults the bolt sparks at 1
                // s and ends at 1.42 s. The next spark follows 1.848 to 2.352 s later. Timing is
                // measured from the current frame, so a late frame shifts the rest of the cycle.
                SetBoltActive(!_boltActive);
                _nextStateChangeTime = now + (_boltActive ? activeDuration : GetNextInactiveDuration());
            }

            if (_boltActive && now >= _nextGeometryRefreshTime)
                RefreshGeometry();
        }

        private void OnDisable()
        {
            // Update no longer runs once the object is disabled, so the audio is stopped at once
            // instead of faded.
            SetBoltActive(false);
            StopAudioImmediately();
        }

        private void OnDestroy()
        {
            // Only a material created by ResolveMaterial is destroyed; an assigned boltMaterial is
            // left alone.
            if (_runtimeMaterial != null)
                Destroy(_runtimeMaterial);
        }

        private void CreateRuntimeBolt()
        {
            GameObject child = new GameObject(RuntimeBoltName);
            // Keeping the local transform at identity means the offsets are effectively in this
            // object's local space; the child also shares this object's physics layer.
            child.transform.SetParent(transform, false);
            child.layer = gameObject.layer;

            _lineRenderer = child.AddComponent<LineRenderer>();
            ConfigureLineRenderer();

            _edgeCollider = child.AddComponent<EdgeCollider2D>();
            // A trigger whose edgeRadius thickens the polyline into the damage zone, disabled
            // until the first spark.
            _edgeCollider.isTrigger = true;
            _edgeCollider.edgeRadius = damageRadius;
            _edgeCollider.enabled = false;

            _arcDamage = child.AddComponent<FaultyElectricalArcDamage>();
            // The damage component gets the collider, this game object and the damage settings,
            // and starts inactive.
            _arcDamage.Configure(_edgeCollider, gameObject, damage, damageCooldown, invincibilityDuration, knockbackForce);
            _arcDamage.SetArcActive(false);

            _audioSource = child.AddComponent<AudioSource>();
            ConfigureAudioSource();

            // Point count is segments plus one, floored at 3: the default 11 segments give 12
            // points.
            int pointCount = Mathf.Max(3, boltSegments + 1);
            _linePoints = new Vector3[pointCount];
            _colliderPoints = new Vector2[pointCount];
            RefreshGeometry();
            // Geometry is prepared up front, but the line stays hidden until the bolt activates.
            _lineRenderer.enabled = false;
        }

        private void ConfigureLineRenderer()
        {
            // Points are local to the child, so the bolt follows this object when it moves.
            _lineRenderer.useWorldSpace = false;
            _lineRenderer.loop = false;
            _lineRenderer.widthMultiplier = boltWidth;
            _lineRenderer.numCornerVertices = 0;
            _lineRenderer.numCapVertices = 0;
            _lineRenderer.textureMode = LineTextureMode.Stretch;
            _lineRenderer.alignment = LineAlignment.View;
            _lineRenderer.generateLightingData = false;
            _lineRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            _lineRenderer.receiveShadows = false;
            _lineRenderer.motionVectorGenerationMode = MotionVectorGenerationMode.ForceNoMotion;
            _lineRenderer.sortingLayerName = sortingLayerName;
            _lineRenderer.sortingOrder = sortingOrder;
            // Can be null when neither an assigned material nor the fallback shader is available.
            _lineRenderer.sharedMaterial = ResolveMaterial();

            MaterialPropertyBlock block = new MaterialPropertyBlock();
            // A random seed per instance, so several bolts using the same material can vary.
            block.SetFloat(ArcSeedId, Random.Range(0f, 1000f));
            block.SetColor(CoreColorId, coreColor);
            block.SetColor(GlowColorId, glowColor);
            _lineRenderer.SetPropertyBlock(block);
        }

        private Material ResolveMaterial()
        {
            if (boltMaterial != null)
                return boltMaterial;

            // Shader.Find returns null when no shader by that name is available.
            Shader shader = Shader.Find(FallbackShaderName);
            if (shader == null)
                return null;

            _runtimeMaterial = new Material(shader)
            {
                name = "Runtime Periodic Electric Bolt"
            };

            return _runtimeMaterial;
        }

        private void ConfigureAudioSource()
        {
            _audioSource.clip = buzzClip;
            _audioSource.outputAudioMixerGroup = outputMixerGroup;
            _audioSource.playOnAwake = false;
            _audioSource.loop = true;
            // Fully 3D sound; the max distance is clamped so it never falls below the min
            // distance.
            _audioSource.spatialBlend = 1f;
            _audioSource.dopplerLevel = 0f;
            _audioSource.rolloffMode = AudioRolloffMode.Logarithmic;
            _audioSource.minDistance = audioMinDistance;
            _audioSource.maxDistance = Mathf.Max(audioMinDistance, audioMaxDistance);
            // The source starts silent; StartBuzz sets the target and UpdateAudioFade ramps toward
            // it.
            _audioSource.volume = 0f;
        }

        private void SetBoltActive(bool active)
        {
            _boltActive = active;

            if (_lineRenderer != null)
                _lineRenderer.enabled = active;

            if (_edgeCollider != null)
                _edgeCollider.enabled = active;

            if (_arcDamage != null)
                _arcDamage.SetArcActive(active);

            // Each activation draws a fresh shape at once, so a spark never reuses the last shape
            // from the previous spark. Deactivation only zeroes the target volume, and
            // UpdateAudioFade later fades and stops the source.
            if (active)
            {
                RefreshGeometry();
                StartBuzz();
            }
            else
            {
                _targetBuzzVolume = 0f;
            }
        }

        private void StartBuzz()
        {
            // Without a clip the bolt runs silently and the target volume is left unchanged.
            if (_audioSource == null || _audioSource.clip == null)
                return;

            _targetBuzzVolume = buzzVolume;

            // If the source is still fading out from the last spark, raising the target is enough;
            // it keeps playing without a restart or a new pitch.
            if (_audioSource.isPlaying)
                return;

            _audioSource.volume = 0f;
            // A variation of 0.04 gives a pitch between 0.96 and 1.04.
            _audioSource.pitch = 1f + Random.Range(-buzzPitchVariation, buzzPitchVariation);
            _audioSource.Play();
        }

        private void UpdateAudioFade()
        {
            if (_audioSource == null || !_audioSource.isPlaying)
                return;

            // The rate covers the full range in buzzFadeDuration: 0.32 / 0.035 is about 9.1 volume
            // per second, so a full ramp takes 0.035 s.
            float fadePerSecond = buzzVolume / Mathf.Max(0.005f, buzzFadeDuration);
            _audioSource.volume = Mathf.MoveTowards(_audioSource.volume, _targetBuzzVolume, fadePerSecond * Time.deltaTime);

            // Once a fade-out target is reached, the source is stopped so the loop doesn't keep
            // playing at zero volume.
            if (_targetBuzzVolume <= 0f && _audioSource.volume <= 0.001f)
                StopAudioImmediately();
        }

        private void StopAudioImmediately()
        {
            _targetBuzzVolume = 0f;

            if (_audioSource == null)
                return;

            _audioSource.Stop();
            _audioSource.volume = 0f;
        }

        private void RefreshGeometry()
        {
            if (_lineRenderer == null || _edgeCollider == null || _linePoints == null || _colliderPoints == null)
                return;

            Vector3 start = startOffset;
            Vector3 end = endOffset;
            Vector3 run = end - start;
            // The normal is the run rotated 90 degrees in the XY plane; when the endpoints nearly
            // coincide, straight up is used instead.
            Vector3 normal = run.sqrMagnitude > 0.0001f
                ? new Vector3(-run.y, run.x, 0f).normalized
                : Vector3.up;

            for (int index = 0; index < _linePoints.Length; index++)
            {
                // t runs from 0 at the first point to 1 at the last; the two end points get no
                // jitter, so the bolt stays anchored.
                float t = (float)index / (_linePoints.Length - 1);
                Vector3 point = Vector3.Lerp(start, end, t);

                if (index > 0 && index < _linePoints.Length - 1)
                {
                    // A sine envelope makes the jitter largest mid-bolt and zero at the ends: with
                    // 12 points, index 6 has t of about 0.545 and a falloff of about 0.99.
                    float falloff = Mathf.Sin(t * Mathf.PI);
                    point += normal * Random.Range(-boltJitter, boltJitter) * falloff;
                }

                // The snapped point is shared by the line and the collider, so damage follows
                // exactly what is drawn.
                point = SnapToPixelGrid(point);

                _linePoints[index] = point;
                _colliderPoints[index] = point;
            }

            _lineRenderer.positionCount = _linePoints.Length;
            _lineRenderer.SetPositions(_linePoints);
            _edgeCollider.points = _colliderPoints;
            // Schedules the next reshape; Update calls this again only while the bolt is active.
            _nextGeometryRefreshTime = Time.time + 1f / Mathf.Max(1f, geometryRefreshRate);
        }

        private Vector3 SnapToPixelGrid(Vector3 position)
        {
            if (pixelsPerUnit <= 0f)
                return position;

            // Example with 100 pixels per unit: x 0.1234 becomes 12.34, rounds to 12, and returns
            // 0.12.
            position.x = Mathf.Round(position.x * pixelsPerUnit) / pixelsPerUnit;
            position.y = Mathf.Round(position.y * pixelsPerUnit) / pixelsPerUnit;
            return position;
        }

        private float GetNextInactiveDuration()
        {
            // A variation of 0.12 scales the gap by 0.88 to 1.12, so the 2.1 s default becomes
            // 1.848 to 2.352 s, floored at 0.02 s.
            float variation = inactiveTimingVariation > 0f
                ? 1f + Random.Range(-inactiveTimingVariation, inactiveTimingVariation)
                : 1f;

            return Mathf.Max(0.02f, inactiveDuration * variation);
        }

        /// <summary>
        /// Applies the same bounds as the inspector attributes, and also keeps audioMaxDistance at
        /// or above audioMinDistance.
        /// </summary>
        private void OnValidate()
        {
            initialDelay = Mathf.Max(0f, initialDelay);
            activeDuration = Mathf.Max(0.02f, activeDuration);
            inactiveDuration = Mathf.Max(0.02f, inactiveDuration);
            inactiveTimingVariation = Mathf.Clamp(inactiveTimingVariation, 0f, 0.5f);
            boltSegments = Mathf.Max(2, boltSegments);
            boltWidth = Mathf.Max(0.01f, boltWidth);
            boltJitter = Mathf.Max(0f, boltJitter);
            geometryRefreshRate = Mathf.Max(1f, geometryRefreshRate);
            pixelsPerUnit = Mathf.Max(1f, pixelsPerUnit);
            damage = Mathf.Max(0f, damage);
            damageCooldown = Mathf.Max(0f, damageCooldown);
            invincibilityDuration = Mathf.Max(0f, invincibilityDuration);
            damageRadius = Mathf.Max(0.01f, damageRadius);
            knockbackForce = Mathf.Max(0f, knockbackForce);
            buzzVolume = Mathf.Clamp01(buzzVolume);
            buzzFadeDuration = Mathf.Max(0.005f, buzzFadeDuration);
            buzzPitchVariation = Mathf.Clamp(buzzPitchVariation, 0f, 0.2f);
            audioMinDistance = Mathf.Max(0f, audioMinDistance);
            audioMaxDistance = Mathf.Max(audioMinDistance, audioMaxDistance);
        }

        private void OnDrawGizmosSelected()
        {
            // Draws the straight, unjittered path with spheres of the damage radius at each end;
            // spheres are at least 0.04 units so they stay visible.
            Gizmos.color = new Color(0.15f, 1f, 0.25f, 0.95f);
            Gizmos.DrawLine(
                transform.TransformPoint(startOffset),
                transform.TransformPoint(endOffset));
            Gizmos.DrawWireSphere(transform.TransformPoint(startOffset), Mathf.Max(0.04f, damageRadius));
            Gizmos.DrawWireSphere(transform.TransformPoint(endOffset), Mathf.Max(0.04f, damageRadius));
        }
    }
}
