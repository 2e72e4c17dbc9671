/*
 * Holds one electrical node's network, ray, rhythm, damage and audio settings, and plays its buzz.
 * While enabled in play mode, the node registers with FaultyElectricalNetworkController, which
 * reads the settings through internal properties and uses CanConnectTo to pair nodes. Arcs report
 * on and off through NotifyArcAudioState, which counts them and sets a target volume. Update fades
 * the audio source toward that target and stops it once it is silent. OnValidate clamps the
 * settings and, during play, marks the node's scene dirty.
 */
using UnityEngine;

namespace GallaTix.GarsaTo.Gameplay
{
    [DisallowMultipleComponent]
    public sealed class FaultyElectricalEquipmentNode : MonoBehaviour
    {
        [Header("Network")]
        [SerializeField] private string networkId = "FaultyElectricalNetwork";
        /// <summary>
        /// Local offset turned into world space by ConnectionPosition; the gizmo sphere is drawn
        /// there.
        /// </summary>
        [SerializeField] private Vector2 connectionOffset = new Vector2(0f, 0.7f);
        [Tooltip("0 allows connections at any distance. Use a positive value to split distant clusters.")]
        [SerializeField] private float maximumConnectionDistance = 0f;

        [Header("Ray Visuals")]
        [SerializeField] private Material rayMaterial;
        /// <summary>
        /// RayPointCount is segments + 1 with a floor of 3, so 9 gives 10 points and the minimum of
        /// 2 gives 3.
        /// </summary>
        [SerializeField, Min(2)] private int raySegments = 9;
        [SerializeField, Min(0.01f)] private float rayWidth = 0.16f;
        [SerializeField, Min(0f)] private float rayJitter = 0.22f;
        /// <summary>
        /// Read as GeometryRefreshInterval = 1 / max(1, rate), so 12 gives about 0.083 s between
        /// refreshes.
        /// </summary>
        [SerializeField, Min(1f)] private float geometryRefreshRate = 12f;
        [SerializeField, Min(1f)] private float pixelsPerUnit = 16f;
        [SerializeField] private string sortingLayerName = "Above";
        [SerializeField] private int sortingOrder = 5;

        [Header("Zap Rhythm")]
        [Tooltip("The repeating on/off pattern used by arcs whose rhythm is driven by this node.")]
        [SerializeField] private FaultyElectricalRhythm rhythm = FaultyElectricalRhythm.DoublePulse;
        [Tooltip("Higher values make the pattern run faster. 1 uses the preset's authored tempo.")]
        [SerializeField, Min(0.1f)] private float rhythmTempo = 1f;
        [Tooltip("Offsets this node within its repeating pattern. Useful for desynchronizing nearby nodes.")]
        [SerializeField, Range(0f, 1f)] private float rhythmPhaseOffset;
        [Tooltip("Adds proportional timing variation while preserving the selected pattern. Keep near 0 for learnable hazards.")]
        [SerializeField, Range(0f, 0.35f)] private float rhythmTimingVariation = 0.02f;
        [Tooltip("The higher-priority endpoint controls a connecting ray. Ties prefer the faster/harder rhythm.")]
        [SerializeField, Min(0)] private int rhythmPriority;

        [Header("Ray Audio")]
        [Tooltip("Dedicated positional source used only by this electrical node.")]
        [SerializeField] private AudioSource buzzAudioSource;
        [SerializeField, Range(0f, 1f)] private float buzzVolume = 0.32f;
        [SerializeField, Min(0.005f)] private float buzzFadeDuration = 0.035f;
        [SerializeField, Range(0f, 0.2f)] private float buzzPitchVariation = 0.04f;
        /// <summary>
        /// Number of arcs currently reporting active audio; the buzz fades out only when it returns
        /// to zero.
        /// </summary>
        private int _activeAudioArcCount;
        /// <summary>
        /// Volume that Update fades toward: buzzVolume while any arc is active, otherwise 0.
        /// </summary>
        private float _targetBuzzVolume;

        [Header("Player Damage")]
        [SerializeField, Min(0f)] private float damage = 8f;
        [SerializeField, Min(0f)] private float damageCooldown = 0.8f;
        [SerializeField, Min(0f)] private float invincibilityDuration = 0.35f;
        [SerializeField, Min(0.01f)] private float damageRadius = 0.11f;
        [SerializeField, Min(0f)] private float knockbackForce = 4f;

        internal string NetworkId => string.IsNullOrWhiteSpace(networkId)
            ? "FaultyElectricalNetwork"
            : networkId;
        internal Vector3 ConnectionPosition => transform.TransformPoint(connectionOffset);
        internal float MaximumConnectionDistance => maximumConnectionDistance;
        internal Material RayMaterial => rayMaterial;
        internal int RayPointCount => Mathf.Max(3, raySegments + 1);
        internal float RayWidth => rayWidth;
        internal float RayJitter => rayJitter;
        internal float GeometryRefreshInterval => 1f / Mathf.Max(1f, geometryRefreshRate);
        internal float PixelsPerUnit => pixelsPerUnit;
        internal string SortingLayerName => sortingLayerName;
        internal int SortingOrder => sortingOrder;
        internal FaultyElectricalRhythm Rhythm => rhythm;
        internal float RhythmTempo => rhythmTempo;
        internal float RhythmPhaseOffset => rhythmPhaseOffset;

        /// <summary>
        /// The Unstable rhythm gets at least 0.15 variation, so an authored 0.02 is read as 0.15;
        /// other rhythms return the value unchanged.
        /// </summary>
        internal float RhythmTimingVariation => rhythm == FaultyElectricalRhythm.Unstable
            ? Mathf.Max(0.15f, rhythmTimingVariation)
            : rhythmTimingVariation;

        internal int RhythmPriority => rhythmPriority;
        internal float Damage => damage;
        internal float DamageCooldown => damageCooldown;
        internal float InvincibilityDuration => invincibilityDuration;
        internal float DamageRadius => damageRadius;
        internal float KnockbackForce => knockbackForce;

        private void Awake()
        {
            ConfigureBuzzAudioSource();
        }

        private void OnEnable()
        {
            // Registration happens only in play mode, and OnDisable unregisters under the same
            // condition.
            if (Application.isPlaying)
            {
                FaultyElectricalNetworkController.Register(this);
            }
        }

        private void OnDisable()
        {
            if (Application.isPlaying)
            {
                FaultyElectricalNetworkController.Unregister(this);
            }

            // Disabling resets the arc count and silences the source at once, so a re-enabled node
            // starts quiet.
            StopBuzzImmediately();
        }

        private void Update()
        {
            // Fading only runs while the source is playing; a stopped source is started again by
            // NotifyArcAudioState.
            if (buzzAudioSource == null || !buzzAudioSource.isPlaying)
            {
                return;
            }

            // A full fade from buzzVolume to 0 takes buzzFadeDuration: 0.32 / 0.035 is about 9.1
            // volume per second, so it lasts about 35 ms.
            float fadeRate = buzzVolume / Mathf.Max(0.005f, buzzFadeDuration);
            buzzAudioSource.volume = Mathf.MoveTowards(
                buzzAudioSource.volume, _targetBuzzVolume, fadeRate * Time.deltaTime);
            // Once the target is 0 and the volume has nearly reached it, the source stops, so a
            // silent loop does not keep playing.
            if (_targetBuzzVolume <= 0f && buzzAudioSource.volume <= 0.001f)
            {
                buzzAudioSource.Stop();
                buzzAudioSource.volume = 0f;
            }
        }

        internal void NotifyArcAudioState(bool active)
        {
            if (active)
            {
                _activeAudioArcCount++;
                _targetBuzzVolume = buzzVolume;
                // A new start begins at volume 0 with a random pitch within plus or minus
                // buzzPitchVariation (1 ± 0.04 by default), and Update fades it in. A source that
                // is already playing keeps its pitch.
                if (buzzAudioSource != null && buzzAudioSource.clip != null && !buzzAudioSource.isPlaying)
                {
                    buzzAudioSource.volume = 0f;
                    buzzAudioSource.pitch = 1f + Random.Range(-buzzPitchVariation, buzzPitchVariation);
                    buzzAudioSource.Play();
                }
                return;
            }

            // Clamped at 0, so extra off reports cannot push the count negative and keep later
            // arcs silent.
            _activeAudioArcCount = Mathf.Max(0, _activeAudioArcCount - 1);
            if (_activeAudioArcCount == 0)
            {
                _targetBuzzVolume = 0f;
            }
        }

        private void ConfigureBuzzAudioSource()
        {
            // Without a source, only the counter and target change.
            if (buzzAudioSource == null)
            {
                return;
            }

            buzzAudioSource.playOnAwake = false;
            buzzAudioSource.loop = true;
            // Fully positional 3D sound with the doppler effect turned off.
            buzzAudioSource.spatialBlend = 1f;
            buzzAudioSource.dopplerLevel = 0f;
            buzzAudioSource.volume = 0f;
        }

        private void StopBuzzImmediately()
        {
            _activeAudioArcCount = 0;
            _targetBuzzVolume = 0f;
            if (buzzAudioSource == null)
            {
                return;
            }

            buzzAudioSource.Stop();
            buzzAudioSource.volume = 0f;
        }

        internal bool CanConnectTo(FaultyElectricalEquipmentNode other)
        {
            // A node never connects to null or to itself.
            if (other == null || other == this)
            {
                return false;
            }

            float allowedDistance = ResolveAllowedDistance(maximumConnectionDistance, other.maximumConnectionDistance);
            // 0 from the resolver means no limit, so any distance connects.
            if (allowedDistance <= 0f)
            {
                return true;
            }

            // Squared distances are compared, which avoids a square root.
            return (ConnectionPosition - other.ConnectionPosition).sqrMagnitude <= allowedDistance * allowedDistance;
        }

        private static float ResolveAllowedDistance(float first, float second)
        {
            // Non-positive means unlimited: 0 and 0 give 0 (no limit), 0 and 5 give 5, and 3 and 5
            // give 3.
            if (first <= 0f)
            {
                return Mathf.Max(0f, second);
            }

            if (second <= 0f)
            {
                return first;
            }

            return Mathf.Min(first, second);
        }

        private void OnValidate()
        {
            // Repeats the inspector limits in code, so values set outside the Min and Range
            // attributes are pulled back into the ranges the properties assume.
            raySegments = Mathf.Max(2, raySegments);
            rayWidth = Mathf.Max(0.01f, rayWidth);
            rayJitter = Mathf.Max(0f, rayJitter);
            geometryRefreshRate = Mathf.Max(1f, geometryRefreshRate);
            pixelsPerUnit = Mathf.Max(1f, pixelsPerUnit);
            maximumConnectionDistance = Mathf.Max(0f, maximumConnectionDistance);
            damage = Mathf.Max(0f, damage);
            damageCooldown = Mathf.Max(0f, damageCooldown);
            invincibilityDuration = Mathf.Max(0f, invincibilityDuration);
            damageRadius = Mathf.Max(0.01f, damageRadius);
            knockbackForce = Mathf.Max(0f, knockbackForce);
            rhythmTempo = Mathf.Max(0.1f, rhythmTempo);
            rhythmPhaseOffset = Mathf.Clamp01(rhythmPhaseOffset);
            rhythmTimingVariation = Mathf.Clamp(rhythmTimingVariation, 0f, 0.35f);
            rhythmPriority = Mathf.Max(0, rhythmPriority);
            buzzVolume = Mathf.Clamp01(buzzVolume);
            buzzFadeDuration = Mathf.Max(0.005f, buzzFadeDuration);
            buzzPitchVariation = Mathf.Clamp(buzzPitchVariation, 0f, 0.2f);

            // During play, an edited enabled node asks the controller to rebuild its scene's
            // network, identified by the scene handle.
            if (Application.isPlaying && isActiveAndEnabled)
            {
                FaultyElectricalNetworkController.MarkDirty(gameObject.scene.handle);
            }
        }

        private void OnDrawGizmosSelected()
        {
            Gizmos.color = new Color(0.2f, 0.9f, 1f, 0.9f);
            // The sphere radius never drops below 0.06, so the gizmo stays visible for tiny damage
            // radii.
            Gizmos.DrawWireSphere(ConnectionPosition, Mathf.Max(0.06f, damageRadius));
        }
    }
}
