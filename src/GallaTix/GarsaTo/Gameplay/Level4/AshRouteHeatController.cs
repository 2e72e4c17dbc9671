/*
 * Runs the heat hazard for one level as a single shared instance. Zone and safe-zone trigger
 * components register themselves while the player overlaps them. Each frame, Update finds the
 * player, drops disabled entries and picks the winning heat zone. Heat applies only when nothing
 * suppresses it: no safe zone, no pause source, no open offer panel and no permanent disable.
 * Active heat fades in a tinted overlay, drives a flickering light and drains health on a fixed
 * tick. A Perlin noise multiplier, sampled once per frame, scales the damage, overlay color and
 * light together. LateUpdate keeps the overlay on the player after movement.
 */
using System.Collections;
using System.Collections.Generic;
using MoreMountains.TopDownEngine;
using UnityEngine;
using UnityEngine.UI;

namespace GallaTix.GarsaTo.Gameplay.Level4
{
    public class AshRouteHeatController : MonoBehaviour
    {
        [Header("Overlay")]
        [SerializeField] private Transform overlayTransform;
        [SerializeField] private SpriteRenderer overlaySpriteRenderer;
        [SerializeField] private Image overlayImage;
        [SerializeField] private BrokenMaskLight2D overlayBrokenMaskLight;
        [SerializeField] private Vector3 overlayOffset;
        /// <summary>
        /// Used as a per-second rate: each frame the overlay moves deltaTime * speed of the way
        /// toward its target. A value of 0 or less snaps it there at once.
        /// </summary>
        [SerializeField] private float overlayFadeSpeed = 8f;

        [Header("Damage")]
        [SerializeField, Min(0.05f)] private float damageTickInterval = 0.5f;
        /// <summary>
        /// While true, Update treats heat as inactive whatever zones the player is in.
        /// </summary>
        [SerializeField] private bool heatDisabledForever;
        /// <summary>
        /// True lowers health directly through ApplySubtleHeatDrain. False sends the amount through
        /// Health.Damage with this object as the instigator.
        /// </summary>
        [SerializeField] private bool useSubtleHeatDrain = true;
        [SerializeField] private bool respectPlayerDamageImmunity = true;
        [SerializeField] private bool pauseWhileNPCOfferDecisionOpen = true;
        /// <summary>
        /// When set, this root is used first to find the sprites that flash on heat damage, ahead
        /// of the character model.
        /// </summary>
        [SerializeField] private Transform heatFlashRendererRootOverride;

        [Header("Heat Drain Flash")]
        [SerializeField] private Color heatFlashColor = new Color(1f, 0.12f, 0.06f, 1f);
        [SerializeField, Min(0.01f)] private float heatFlashDuration = 0.18f;
        [SerializeField, Range(0f, 1f)] private float heatFlashStrength = 0.65f;

        [Header("Heat Drain Audio")]
        [SerializeField] private AudioSource heatAudioSource;
        [SerializeField] private AudioClip heatDamageSfx;
        [SerializeField, Range(0f, 1f)] private float heatDamageSfxVolume = 0.65f;
        /// <summary>
        /// Minimum seconds between two heat sounds. Drain ticks inside this window stay silent but
        /// still flash.
        /// </summary>
        [SerializeField, Min(0f)] private float heatDamageSfxCooldown = 0.75f;
        /// <summary>
        /// The two ends may be given in either order; PlayHeatDamageSfx sorts them before picking a
        /// pitch.
        /// </summary>
        [SerializeField] private Vector2 heatDamageSfxPitchRange = new Vector2(0.96f, 1.04f);
        /// <summary>
        /// When it holds at least one clip, it is used instead of heatDamageSfx.
        /// </summary>
        [SerializeField] private AudioClip[] heatDamageSfxPool;

        [Header("Transient Heat Noise")]
        [SerializeField] private bool useTransientHeatNoise = true;
        [SerializeField, Min(0.01f)] private float noiseScale = 0.35f;
        [SerializeField] private Vector2 noiseScrollSpeed = new Vector2(0.18f, 0.07f);
        /// <summary>
        /// Sets how far damage can swing around 1x: 0.45 gives multipliers from 0.55 to 1.45.
        /// </summary>
        [SerializeField, Range(0f, 1f)] private float damageNoiseStrength = 0.45f;
        [SerializeField, Range(0f, 1f)] private float overlayAlphaNoiseStrength = 0.35f;
        [SerializeField, Range(0f, 1f)] private float overlayColorNoiseStrength = 0.25f;

        private readonly List<AshRouteHeatProfileZone> _activeZones = new List<AshRouteHeatProfileZone>();
        private readonly List<AshRouteSafeZone> _activeSafeZones = new List<AshRouteSafeZone>();
        /// <summary>
        /// Any live object here pauses heat. Entries that Unity reports as destroyed are dropped
        /// when checked.
        /// </summary>
        private readonly List<Object> _pauseSources = new List<Object>();

        private Health _playerHealth;
        private Transform _playerTransform;
        private Character _playerCharacter;
        /// <summary>
        /// Seconds gathered toward the next damage tick. It is reset whenever heat is inactive, so
        /// leaving a zone discards partial progress.
        /// </summary>
        private float _damageTimer;
        private Color _currentOverlayColor;
        private Coroutine _heatFlashCoroutine;
        private SpriteRenderer[] _heatFlashRenderers;
        /// <summary>
        /// Sprite colors taken before the first flash of a sequence, matched by index to
        /// _heatFlashRenderers, and used to restore them afterwards.
        /// </summary>
        private Color[] _heatFlashOriginalColors;
        private float _nextHeatDamageSfxTime;
        /// <summary>
        /// Sampled once per Update and shared by the damage, overlay and light. It stays at 1 while
        /// heat is inactive.
        /// </summary>
        private float _currentNoiseMultiplier = 1f;

        public static AshRouteHeatController Instance { get; private set; }
        public bool HeatDisabledForever => heatDisabledForever;
        /// <summary>
        /// Applies the same conditions Update uses. It also skips zones that are disabled but not
        /// yet pruned, because GetCurrentZone checks isActiveAndEnabled.
        /// </summary>
        public bool IsHeatActive => !heatDisabledForever && GetCurrentZone() != null && !IsSafe && !IsPausedByNPCOffer();
        public bool IsSafe => HasActiveSafeZone();

        private void Awake()
        {
            // Only one controller is kept. A later duplicate destroys its own GameObject, and
            // zones always talk to Instance.
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }

            Instance = this;
            // force makes sure the renderers get the transparent start color even if it matches
            // the cached value.
            ApplyOverlayColor(new Color(1f, 1f, 1f, 0f), true);
        }

        private void OnDestroy()
        {
            if (Instance == this)
            {
                Instance = null;
            }
        }

        private void Update()
        {
            ResolvePlayerIfNeeded();
            // Pruning runs before the zone lookup, so a zone disabled last frame no longer counts.
            PruneNullEntries();

            AshRouteHeatProfileZone zone = GetCurrentZone();
            bool active = zone != null && !heatDisabledForever && !HasActiveSafeZone() && !IsPausedByNPCOffer();
            // Computed before the overlay, light and damage calls, so all three react to the same
            // noise sample this frame.
            _currentNoiseMultiplier = active ? GetTransientHeatMultiplier() : 1f;
            UpdateOverlay(zone, active);
            UpdateBrokenMaskLight(zone, active);

            if (!active)
            {
                _damageTimer = 0f;
                return;
            }

            ApplyHeatDamage(zone);
        }

        private void LateUpdate()
        {
            // Running in LateUpdate places the overlay after the player has moved this frame, so
            // it does not trail by a frame.
            if (overlayTransform == null)
            {
                return;
            }

            ResolvePlayerIfNeeded();
            if (_playerTransform != null)
            {
                overlayTransform.position = _playerTransform.position + overlayOffset;
            }
        }

        public void RegisterZone(AshRouteHeatProfileZone zone)
        {
            // Zones call this on every trigger-stay step, so the Contains check keeps the list
            // free of duplicates.
            if (zone != null && !_activeZones.Contains(zone))
            {
                _activeZones.Add(zone);
            }
        }

        public void UnregisterZone(AshRouteHeatProfileZone zone)
        {
            if (zone != null)
            {
                _activeZones.Remove(zone);
            }
        }

        public void RegisterSafeZone(AshRouteSafeZone safeZone)
        {
            if (safeZone != null && !_activeSafeZones.Contains(safeZone))
            {
                _activeSafeZones.Add(safeZone);
            }
        }

        public void UnregisterSafeZone(AshRouteSafeZone safeZone)
        {
            if (safeZone != null)
            {
                _activeSafeZones.Remove(safeZone);
            }
        }

        public void SetHeatDisabledForever(bool disabled)
        {
            heatDisabledForever = disabled;
            if (disabled)
            {
                // Lists are emptied so nothing stale is left behind. Zones the player still
                // overlaps will register again on their next stay event.
                _activeZones.Clear();
                _activeSafeZones.Clear();
                _pauseSources.Clear();
                _damageTimer = 0f;
            }
        }

        public void RegisterPauseSource(Object source)
        {
            if (source != null && !_pauseSources.Contains(source))
            {
                _pauseSources.Add(source);
            }
        }

        public void UnregisterPauseSource(Object source)
        {
            if (source != null)
            {
                _pauseSources.Remove(source);
            }
        }

        private void ApplyHeatDamage(AshRouteHeatProfileZone zone)
        {
            // Dead or missing health stops the timer here as well, so no damage is saved up for
            // later.
            Health targetHealth = GetTargetHealth();
            if (targetHealth == null || targetHealth.CurrentHealth <= 0f)
            {
                return;
            }

            _damageTimer += Time.deltaTime;
            if (_damageTimer < damageTickInterval)
            {
                return;
            }

            // Example: 2 damage per second, noise multiplier 1.2, timer at 0.52 s gives 2 * 1.2 *
            // 0.52 = 1.248 damage for this tick.
            float damage = zone.DamagePerSecond * _currentNoiseMultiplier * _damageTimer;
            _damageTimer = 0f;
            if (damage <= 0f)
            {
                return;
            }

            // The subtle path plays the flash and sound itself. The Damage path below plays
            // neither.
            if (useSubtleHeatDrain)
            {
                ApplySubtleHeatDrain(targetHealth, damage);
                return;
            }

            (_playerHealth != null ? _playerHealth : targetHealth).Damage(
                damage,
                gameObject,
                0f,
                0f,
                Vector3.zero);
        }

        private void ApplySubtleHeatDrain(Health targetHealth, float damage)
        {
            if (targetHealth == null || targetHealth.CurrentHealth <= 0f)
            {
                return;
            }

            // With the flag on, invulnerable or damage-immune health is left untouched, and no
            // flash or sound plays.
            if (respectPlayerDamageImmunity && (targetHealth.Invulnerable || targetHealth.ImmuneToDamage))
            {
                return;
            }

            // Health is set directly and clamped at 0. Kill is then called only when this drain
            // brings it to 0.
            float nextHealth = Mathf.Max(0f, targetHealth.CurrentHealth - damage);
            targetHealth.SetHealth(nextHealth);
            targetHealth.UpdateHealthBar(true);
            PlayHeatFlash();
            PlayHeatDamageSfx();

            if (nextHealth <= 0f)
            {
                targetHealth.Kill();
            }
        }

        private Health GetTargetHealth()
        {
            if (_playerHealth == null)
            {
                return null;
            }

            // Damage goes to the master health when there is one, so linked parts share a single
            // pool.
            return _playerHealth.MasterHealth != null ? _playerHealth.MasterHealth : _playerHealth;
        }

        private void UpdateOverlay(AshRouteHeatProfileZone zone, bool active)
        {
            // When fading out, the target keeps the current RGB and only drops alpha to 0, so the
            // tint does not shift color while it vanishes.
            Color target = active && zone != null
                ? ApplyTransientNoiseToOverlay(zone.OverlayColor)
                : new Color(_currentOverlayColor.r, _currentOverlayColor.g, _currentOverlayColor.b, 0f);
            // Example: speed 8 at 60 fps gives t of about 0.133, so each frame covers about 13% of
            // the remaining gap.
            float t = overlayFadeSpeed <= 0f ? 1f : Time.deltaTime * overlayFadeSpeed;
            Color next = Color.Lerp(_currentOverlayColor, target, t);
            ApplyOverlayColor(next, false);
        }

        private void ApplyOverlayColor(Color color, bool force)
        {
            // Writes to the renderers are skipped when the color has not changed, unless force is
            // set.
            if (!force && color == _currentOverlayColor)
            {
                return;
            }

            _currentOverlayColor = color;
            if (overlaySpriteRenderer != null)
            {
                overlaySpriteRenderer.color = color;
            }

            if (overlayImage != null)
            {
                overlayImage.color = color;
            }
        }

        private void PlayHeatFlash()
        {
            if (heatFlashStrength <= 0f)
            {
                return;
            }

            // Renderers and their colors are cached only when no flash is running. A restarted
            // flash keeps the first baseline, because recaching mid-flash would capture already
            // tinted colors.
            if (_heatFlashCoroutine != null)
            {
                StopCoroutine(_heatFlashCoroutine);
            }
            else
            {
                CacheHeatFlashRenderers();
            }

            _heatFlashCoroutine = StartCoroutine(HeatFlashRoutine());
        }

        private void PlayHeatDamageSfx()
        {
            AudioClip clipToPlay = GetHeatDamageSfx();
            // The cooldown is checked after a clip is chosen. No clip means no sound and no new
            // cooldown.
            if (clipToPlay == null || Time.time < _nextHeatDamageSfxTime)
            {
                return;
            }

            _nextHeatDamageSfxTime = Time.time + heatDamageSfxCooldown;
            float minPitch = Mathf.Min(heatDamageSfxPitchRange.x, heatDamageSfxPitchRange.y);
            float maxPitch = Mathf.Max(heatDamageSfxPitchRange.x, heatDamageSfxPitchRange.y);
            float pitch = Random.Range(minPitch, maxPitch);

            if (heatAudioSource != null)
            {
                // The source's own pitch is put back right after the one-shot call.
                float previousPitch = heatAudioSource.pitch;
                heatAudioSource.pitch = pitch;
                heatAudioSource.PlayOneShot(clipToPlay, heatDamageSfxVolume);
                heatAudioSource.pitch = previousPitch;
                return;
            }

            // With no audio source assigned, a one-shot clip plays at the player's position, or at
            // the controller if there is no player.
            Vector3 position = _playerTransform != null ? _playerTransform.position : transform.position;
            AudioSource.PlayClipAtPoint(clipToPlay, position, heatDamageSfxVolume);
        }

        private AudioClip GetHeatDamageSfx()
        {
            if (heatDamageSfxPool != null && heatDamageSfxPool.Length > 0)
            {
                // Starts at a random slot and wraps around, returning the first non-null clip.
                // Example: length 4, start 2 tries 2, 3, 0, 1. If every slot is null, it falls
                // back to heatDamageSfx.
                int startIndex = Random.Range(0, heatDamageSfxPool.Length);
                for (int i = 0; i < heatDamageSfxPool.Length; i++)
                {
                    AudioClip clip = heatDamageSfxPool[(startIndex + i) % heatDamageSfxPool.Length];
                    if (clip != null)
                    {
                        return clip;
                    }
                }
            }

            return heatDamageSfx;
        }

        private void CacheHeatFlashRenderers()
        {
            if (_playerTransform == null)
            {
                return;
            }

            Health targetHealth = _playerHealth != null && _playerHealth.MasterHealth != null
                ? _playerHealth.MasterHealth
                : _playerHealth;
            Transform root = ResolveHeatFlashRendererRoot(targetHealth);
            if (root == null)
            {
                return;
            }

            // Inactive children are included too. Null entries get white as a placeholder so the
            // two arrays keep the same length.
            _heatFlashRenderers = root.GetComponentsInChildren<SpriteRenderer>(true);
            _heatFlashOriginalColors = new Color[_heatFlashRenderers.Length];
            for (int i = 0; i < _heatFlashRenderers.Length; i++)
            {
                _heatFlashOriginalColors[i] = _heatFlashRenderers[i] != null
                    ? _heatFlashRenderers[i].color
                    : Color.white;
            }
        }

        private IEnumerator HeatFlashRoutine()
        {
            // With nothing cached, the routine clears its handle and ends, so the next
            // PlayHeatFlash will recache.
            if (_heatFlashRenderers == null || _heatFlashOriginalColors == null || _heatFlashRenderers.Length == 0)
            {
                _heatFlashCoroutine = null;
                yield break;
            }

            float elapsed = 0f;
            // Duration is kept at 0.01 s or more so the division below never uses 0.
            float duration = Mathf.Max(0.01f, heatFlashDuration);
            while (elapsed < duration)
            {
                elapsed += Time.deltaTime;
                float normalizedTime = Mathf.Clamp01(elapsed / duration);
                // The sine rises from 0 to its peak at mid-flash and falls back to 0. Example:
                // strength 0.65 gives 65% toward the flash color at the midpoint.
                float pulse = Mathf.Sin(normalizedTime * Mathf.PI) * heatFlashStrength;

                for (int i = 0; i < _heatFlashRenderers.Length; i++)
                {
                    SpriteRenderer renderer = _heatFlashRenderers[i];
                    if (renderer == null)
                    {
                        continue;
                    }

                    // Falls back to the renderer's current color if the arrays differ in length.
                    Color original = i < _heatFlashOriginalColors.Length ? _heatFlashOriginalColors[i] : renderer.color;
                    renderer.color = Color.Lerp(original, heatFlashColor, pulse);
                }

                yield return null;
            }

            // Exact colors are restored, then the caches are cleared so the next flash reads fresh
            // colors.
            RestoreHeatFlashColors();
            _heatFlashCoroutine = null;
            _heatFlashRenderers = null;
            _heatFlashOriginalColors = null;
        }

        private void RestoreHeatFlashColors()
        {
            if (_heatFlashRenderers == null || _heatFlashOriginalColors == null)
            {
                return;
            }

            // Only indexes present in both arrays are restored.
            int count = Mathf.Min(_heatFlashRenderers.Length, _heatFlashOriginalColors.Length);
            for (int i = 0; i < count; i++)
            {
                if (_heatFlashRenderers[i] != null)
                {
                    _heatFlashRenderers[i].color = _heatFlashOriginalColors[i];
                }
            }
        }

        private Transform ResolveHeatFlashRendererRoot(Health targetHealth)
        {
            // Candidates are checked in order: override, character model, health model, animator
            // object. The first one found is used.
            if (heatFlashRendererRootOverride != null)
            {
                return heatFlashRendererRootOverride;
            }

            if (_playerCharacter != null && _playerCharacter.CharacterModel != null)
            {
                return _playerCharacter.CharacterModel.transform;
            }

            if (targetHealth != null && targetHealth.Model != null)
            {
                return targetHealth.Model.transform;
            }

            if (_playerCharacter != null && _playerCharacter.CharacterAnimator != null)
            {
                return _playerCharacter.CharacterAnimator.transform;
            }

            return null;
        }

        private void UpdateBrokenMaskLight(AshRouteHeatProfileZone zone, bool active)
        {
            // Looked up once, including inactive children, only when no light was assigned.
            if (overlayBrokenMaskLight == null && overlayTransform != null)
            {
                overlayBrokenMaskLight = overlayTransform.GetComponentInChildren<BrokenMaskLight2D>(true);
            }

            if (overlayBrokenMaskLight == null)
            {
                return;
            }

            // The light is turned down with a multiplier of 0, not disabled, so its flicker
            // settings stay in place.
            if (!active || zone == null)
            {
                overlayBrokenMaskLight.SetExternalIntensityMultiplier(0f);
                return;
            }

            // The light gets the same noise-shifted color as the overlay.
            Color color = ApplyTransientNoiseToOverlay(zone.OverlayColor);
            overlayBrokenMaskLight.SetBaseColor(color);
            overlayBrokenMaskLight.SetFlickerProfile(
                zone.OverlayMinIntensity,
                zone.OverlayMaxIntensity,
                zone.OverlayFlickerSpeed);
            overlayBrokenMaskLight.SetExternalIntensityMultiplier(1f);
        }

        private float GetTransientHeatMultiplier()
        {
            if (!useTransientHeatNoise || _playerTransform == null)
            {
                return 1f;
            }

            Vector3 playerPosition = _playerTransform.position;
            // Sampling at the player's position plus a time scroll makes the heat vary both across
            // the area and over time while standing still.
            float sampleX = playerPosition.x * noiseScale + Time.time * noiseScrollSpeed.x;
            float sampleY = playerPosition.y * noiseScale + Time.time * noiseScrollSpeed.y;
            float noise = Mathf.PerlinNoise(sampleX, sampleY);
            // PerlinNoise returns roughly 0 to 1. With strength 0.45, noise 0.5 gives 1.0 and
            // noise 0 gives 0.55.
            return Mathf.Lerp(1f - damageNoiseStrength, 1f + damageNoiseStrength, noise);
        }

        private Color ApplyTransientNoiseToOverlay(Color baseColor)
        {
            if (!useTransientHeatNoise || _playerTransform == null)
            {
                return baseColor;
            }

            // Maps the damage multiplier back to 0..1. Example: strength 0.45 and multiplier 1.0
            // give t = 0.5.
            float t = Mathf.InverseLerp(
                1f - damageNoiseStrength,
                1f + damageNoiseStrength,
                _currentNoiseMultiplier);
            // shiftedColor is overlayColorNoiseStrength of the way to white. At t = 0.5 with
            // strength 0.25, the result is 12.5% toward white.
            Color shiftedColor = Color.Lerp(baseColor, Color.white, overlayColorNoiseStrength);
            Color color = Color.Lerp(baseColor, shiftedColor, t);
            // With alpha strength 0.35 and t = 0.5, the multiplier is 1.0, so a base alpha of 0.55
            // stays 0.55. The clamp keeps alpha within 0..1.
            float alphaMultiplier = Mathf.Lerp(1f - overlayAlphaNoiseStrength, 1f + overlayAlphaNoiseStrength, t);
            color.a = Mathf.Clamp01(baseColor.a * alphaMultiplier);
            return color;
        }

        private AshRouteHeatProfileZone GetCurrentZone()
        {
            AshRouteHeatProfileZone selected = null;
            for (int i = 0; i < _activeZones.Count; i++)
            {
                AshRouteHeatProfileZone zone = _activeZones[i];
                if (zone == null || !zone.isActiveAndEnabled)
                {
                    continue;
                }

                // Higher Priority wins. A tie goes to higher HeatIntensity, and a full tie keeps
                // the zone that registered first.
                if (selected == null
                    || zone.Priority > selected.Priority
                    || (zone.Priority == selected.Priority && zone.HeatIntensity > selected.HeatIntensity))
                {
                    selected = zone;
                }
            }

            return selected;
        }

        private bool HasActiveSafeZone()
        {
            for (int i = 0; i < _activeSafeZones.Count; i++)
            {
                AshRouteSafeZone safeZone = _activeSafeZones[i];
                // A registered safe zone counts only while its IsSafeActive is true.
                if (safeZone != null && safeZone.isActiveAndEnabled && safeZone.IsSafeActive)
                {
                    return true;
                }
            }

            return false;
        }

        private bool IsPausedByNPCOffer()
        {
            // A registered pause source pauses heat even when pauseWhileNPCOfferDecisionOpen is
            // off.
            return HasPauseSource()
                || (pauseWhileNPCOfferDecisionOpen
                    && NPCOfferDecisionPanel.Instance != null
                    && NPCOfferDecisionPanel.Instance.IsOpen);
        }

        private bool HasPauseSource()
        {
            // Unity's overloaded null check also removes sources that were destroyed without
            // unregistering.
            _pauseSources.RemoveAll(source => source == null);
            return _pauseSources.Count > 0;
        }

        private void ResolvePlayerIfNeeded()
        {
            // The cached player is kept until its health or transform reads as null, for example
            // after it is destroyed. Then the lookup runs again.
            if (_playerHealth != null && _playerTransform != null)
            {
                return;
            }

            LevelManager levelManager = LevelManager.Instance;
            if (levelManager == null || levelManager.Players == null || levelManager.Players.Count == 0)
            {
                return;
            }

            _playerCharacter = ResolvePlayerCharacter(levelManager);
            if (_playerCharacter == null)
            {
                return;
            }

            _playerTransform = _playerCharacter.transform;
            _playerHealth = _playerCharacter.CharacterHealth;
            // Health is looked up through the Character's reference, then on the same object, then
            // in its children.
            if (_playerHealth == null)
            {
                _playerHealth = _playerCharacter.GetComponent<Health>();
            }
            if (_playerHealth == null)
            {
                _playerHealth = _playerCharacter.GetComponentInChildren<Health>();
            }
        }

        private static Character ResolvePlayerCharacter(LevelManager levelManager)
        {
            // The first Character of type Player is preferred.
            for (int i = 0; i < levelManager.Players.Count; i++)
            {
                Character player = levelManager.Players[i];
                if (player != null && player.CharacterType == Character.CharacterTypes.Player)
                {
                    return player;
                }
            }

            // With no Player-type character, the first non-null entry is used.
            for (int i = 0; i < levelManager.Players.Count; i++)
            {
                Character player = levelManager.Players[i];
                if (player != null)
                {
                    return player;
                }
            }

            return null;
        }

        private void PruneNullEntries()
        {
            // Disabled zones are dropped here. A zone enabled again is added back by its next
            // trigger-stay event.
            _activeZones.RemoveAll(zone => zone == null || !zone.isActiveAndEnabled);
            _activeSafeZones.RemoveAll(safeZone => safeZone == null || !safeZone.isActiveAndEnabled);
        }
    }
}
