/*
 * Turns a trigger pickup into a one-time permanent max-health and max-mana upgrade for the player.
 * On player contact, CollectRoutine hides the pickup, plays burst particles and sound, and waits
 * out the fanfare (global light flash plus sprite strobe). It then starts the flow and absorb
 * effects, waits, applies and registers the upgrade, saves the collected flag and shows a tutorial
 * panel. Finally it stops particles and deactivates the object. The serialized collected flag is
 * shared by the trigger guard, OnEnable, OnSave and OnLoad, so a collected pickup stays hidden
 * after a reload.
 */
using System.Collections;
using GallaTix.GarsaTo.UI;
using MoreMountains.Tools;
using MoreMountains.TopDownEngine;
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace GallaTix.GarsaTo.Gameplay.Pickups
{
    [RequireComponent(typeof(Collider2D))]
    public class PermanentHealthUpgradePickup : MMPersistentBase
    {
        [Header("Upgrade")]
        [SerializeField] private string upgradeId;
        /// <summary>
        /// Registered as the max-health bonus and, under a separate id, as the max-mana bonus; zero
        /// or negative skips ApplyHealthUpgrade entirely.
        /// </summary>
        [SerializeField] private float healthIncrease = 10f;
        /// <summary>
        /// Only read on the direct-apply path, where it decides whether current health also rises
        /// by the bonus.
        /// </summary>
        [SerializeField] private bool refillUpgradeAmount = true;
        [SerializeField] private float delayBeforeHealthApply = 0.5f;
        [SerializeField] private float disableAfterPickupDelay = 1.2f;
        [SerializeField] private bool moveFlowParticlesToTarget = true;
        [SerializeField] private float flowMoveDuration = 0.5f;
        [SerializeField] private float targetYOffset = 0.75f;
        [SerializeField] private bool detachParticlesOnPickup = true;
        [SerializeField] private bool stopParticlesBeforeDisable = true;
        /// <summary>
        /// When true, the disable delay is stretched to cover the pickup clip's length, scaled by
        /// the audio source pitch.
        /// </summary>
        [SerializeField] private bool keepPickupAliveUntilSFXFinishes = true;

        [Header("Custom Pickup VFX")]
        [SerializeField] private ParticleSystem pickupBurstParticles;
        [SerializeField] private ParticleSystem flowParticles;
        [SerializeField] private AudioSource audioSource;
        [SerializeField] private AudioClip pickupSFX;
        [Header("Upgrade Fanfare")]
        [SerializeField] private bool playUpgradeFanfare = true;
        [SerializeField] private AudioClip playerUpgradeSFX;
        [SerializeField] private Color globalLightFlashColor = new Color(0.25f, 1f, 0.65f, 1f);
        [SerializeField] private float globalLightFlashIntensity = 2.25f;
        [SerializeField] private float globalLightFlashDuration = 0.55f;
        [SerializeField] private float globalLightFadeOutDuration = 0.35f;
        [SerializeField] private float playerStrobeDuration = 1f;
        [SerializeField] private float playerStrobeInterval = 0.08f;
        [SerializeField] private Color playerStrobeColor = Color.white;
        /// <summary>
        /// Passed to the tutorial seen-state and panel event; empty skips the panel.
        /// </summary>
        [SerializeField] private string tutorialIdAfterFanfare = "COMMON_PermanenthealthUpgrade";
        [SerializeField] private bool showTutorialOnlyOnce = true;
        [SerializeField] private float tutorialDelayAfterHealthApply = 0.1f;
        [SerializeField] private Sprite particleSprite;

        [Header("Visuals")]
        [SerializeField] private SpriteRenderer[] renderersToHide;
        [SerializeField] private GameObject[] objectsToHideOnPickup;

        [Header("Fallback Absorb Effect")]
        [SerializeField] private bool useFallbackAbsorbParticles = true;
        [SerializeField] private int particleCount = 14;
        [SerializeField] private float particleSpreadRadius = 0.65f;
        [SerializeField] private float particleTravelDuration = 0.45f;
        [SerializeField] private Color particleColor = new Color(0.35f, 1f, 0.55f, 1f);

        /// <summary>
        /// Persisted through OnSave/OnLoad; set at the start of collection so reloads and
        /// re-enables keep the pickup gone.
        /// </summary>
        [MMReadOnly]
        [SerializeField] private bool collected;

        private Collider2D _collider;
        /// <summary>
        /// Runtime-only guard that blocks a second trigger while the collection coroutine runs.
        /// </summary>
        private bool _isCollecting;

        private void Awake()
        {
            ValidateGuid();
            _collider = GetComponent<Collider2D>();
            // Forced to a trigger so OnTriggerEnter2D fires instead of a physical collision.
            _collider.isTrigger = true;

            if (renderersToHide == null || renderersToHide.Length == 0)
            {
                renderersToHide = GetComponentsInChildren<SpriteRenderer>(true);
            }
        }

        private void OnEnable()
        {
            // Covers enabling after OnLoad has already restored a collected state.
            if (collected)
            {
                gameObject.SetActive(false);
            }
        }

        private void OnTriggerEnter2D(Collider2D other)
        {
            // Both flags block repeat entries; collected also covers a pickup restored as
            // collected that is somehow still active.
            if (collected || _isCollecting || !other.CompareTag("Player"))
            {
                return;
            }

            var character = other.GetComponentInParent<Character>();
            if (character == null || character.CharacterType != Character.CharacterTypes.Player)
            {
                return;
            }

            // Prefers the character's cached Health and falls back to a child search; without one
            // there is nothing to upgrade, so collection is skipped.
            var health = character.CharacterHealth != null
                ? character.CharacterHealth
                : character.GetComponentInChildren<Health>();

            if (health == null)
            {
                return;
            }

            StartCoroutine(CollectRoutine(character, health));
        }

        private IEnumerator CollectRoutine(Character character, Health health)
        {
            // Flags and collider are switched off before any yield, so further trigger contacts
            // during the sequence do nothing.
            _isCollecting = true;
            collected = true;

            if (_collider != null)
            {
                _collider.enabled = false;
            }

            HidePickupVisuals();
            PlayPickupBurstParticles();
            float pickupSFXDuration = PlayPickupSFX();

            // Blocks until the fanfare's longest part finishes, so flow particles and the health
            // change only start after the flash and strobe.
            yield return StartCoroutine(PlayUpgradeFanfare(character));

            float healthApplyDelay = Mathf.Max(0f, delayBeforeHealthApply);
            PlayFlowParticles();
            // The object stays active for the longest of the health delay, the configured disable
            // delay and the pickup clip length; for example max(0.5, 1.2, 0) gives 1.2 seconds.
            float disableDelay = Mathf.Max(healthApplyDelay, disableAfterPickupDelay, pickupSFXDuration);
            var vfxCoroutine = StartCoroutine(PlayPickupVFX(character.transform));
            // Tracks time already waited after the flow starts, so the final wait only covers the
            // remainder: with 0.5 plus 0.1 spent, a 1.2 delay leaves 0.6.
            float elapsedAfterFlowStarted = 0f;

            if (healthApplyDelay > 0f)
            {
                yield return MMCoroutine.WaitFor(healthApplyDelay);
                elapsedAfterFlowStarted += healthApplyDelay;
            }

            ApplyHealthUpgrade(character, health);
            // Marks the id collected and saves before the tutorial, so the persisted state is
            // written even if the panel interrupts play.
            HealthUpgradeCollectionState.MarkCollected(GetUpgradeId(), true);
            PersistCollectedState();

            float tutorialDelay = Mathf.Max(0f, tutorialDelayAfterHealthApply);
            if (tutorialDelay > 0f)
            {
                yield return MMCoroutine.WaitFor(tutorialDelay);
                elapsedAfterFlowStarted += tutorialDelay;
            }

            ShowPostFanfareTutorial();

            if (disableDelay > elapsedAfterFlowStarted)
            {
                yield return MMCoroutine.WaitFor(disableDelay - elapsedAfterFlowStarted);
            }

            // Stops the flow and absorb coroutine if it is still moving particles when the disable
            // time arrives.
            if (vfxCoroutine != null)
            {
                StopCoroutine(vfxCoroutine);
            }

            StopPickupParticles();
            // Deactivating the object also halts every coroutine still running on this component.
            gameObject.SetActive(false);
        }

        private IEnumerator PlayUpgradeFanfare(Character character)
        {
            if (!playUpgradeFanfare || character == null)
            {
                yield break;
            }

            // Light and strobe run as parallel coroutines; this routine waits only for their
            // combined length below.
            StartCoroutine(FlashGlobalLight());
            StartCoroutine(StrobeCharacterRenderer(character));

            float sfxDuration = PlayPlayerUpgradeSFX(character.transform.position);
            // Waits for the longest of flash-plus-fade, strobe and clip length; for example 0.55 +
            // 0.35 = 0.9 against a 1-second strobe waits 1 second.
            float duration = Mathf.Max(
                globalLightFlashDuration + globalLightFadeOutDuration,
                playerStrobeDuration,
                sfxDuration);
            if (duration > 0f)
            {
                yield return MMCoroutine.WaitFor(duration);
            }
        }

        private IEnumerator FlashGlobalLight()
        {
            var globalLight = FindGlobalLight();
            if (globalLight == null)
            {
                yield break;
            }

            // The light's own color and intensity are captured so the fade can return to them and
            // restore them exactly at the end.
            Color originalColor = globalLight.color;
            float originalIntensity = globalLight.intensity;
            float flashDuration = Mathf.Max(0f, globalLightFlashDuration);
            float fadeDuration = Mathf.Max(0f, globalLightFadeOutDuration);

            globalLight.color = globalLightFlashColor;
            globalLight.intensity = globalLightFlashIntensity;

            if (flashDuration > 0f)
            {
                yield return MMCoroutine.WaitFor(flashDuration);
            }

            // The loop lerps from the flash values back to the originals once per frame; a zero
            // fade skips it and restores at once.
            float elapsed = 0f;
            while (elapsed < fadeDuration)
            {
                elapsed += Time.deltaTime;
                float value = fadeDuration <= 0f ? 1f : Mathf.Clamp01(elapsed / fadeDuration);
                globalLight.color = Color.Lerp(globalLightFlashColor, originalColor, value);
                globalLight.intensity = Mathf.Lerp(globalLightFlashIntensity, originalIntensity, value);
                yield return null;
            }

            globalLight.color = originalColor;
            globalLight.intensity = originalIntensity;
        }

        private static Light2D FindGlobalLight()
        {
            // Searches inactive lights too and takes the first Global one found; with several
            // global lights, which one is used depends on search order.
            var lights = FindObjectsOfType<Light2D>(true);
            foreach (var candidate in lights)
            {
                if (candidate != null && candidate.lightType == Light2D.LightType.Global)
                {
                    return candidate;
                }
            }

            return null;
        }

        private IEnumerator StrobeCharacterRenderer(Character character)
        {
            var characterRenderer = ResolveCharacterSpriteRenderer(character);
            if (characterRenderer == null)
            {
                yield break;
            }

            Color originalColor = characterRenderer.color;
            float duration = Mathf.Max(0f, playerStrobeDuration);
            // The interval is floored at 0.01 so each iteration advances elapsed; a zero wait
            // would never yield and the loop would not end.
            float interval = Mathf.Max(0.01f, playerStrobeInterval);
            float elapsed = 0f;
            bool showingFlash = false;

            // Alternates flash and original color each step; with duration 1 and interval 0.08,
            // steps start at 0, 0.08, …, 0.96, and the last step waits only 0.04.
            while (elapsed < duration)
            {
                showingFlash = !showingFlash;
                characterRenderer.color = showingFlash ? playerStrobeColor : originalColor;

                float wait = Mathf.Min(interval, duration - elapsed);
                if (wait > 0f)
                {
                    yield return MMCoroutine.WaitFor(wait);
                }

                elapsed += wait;
            }

            // Restores the captured color even if the last toggle left the flash color on.
            characterRenderer.color = originalColor;
        }

        private static SpriteRenderer ResolveCharacterSpriteRenderer(Character character)
        {
            if (character == null)
            {
                return null;
            }

            // Prefers a SpriteRenderer on the character model; otherwise falls back to child
            // objects searched by the two fixed names, in that order.
            if (character.CharacterModel != null)
            {
                var modelRenderer = character.CharacterModel.GetComponent<SpriteRenderer>();
                if (modelRenderer != null)
                {
                    return modelRenderer;
                }
            }

            return FindNamedCharacterRenderer(character.transform, "Character_Male")
                   ?? FindNamedCharacterRenderer(character.transform, "Character_Female");
        }

        private static SpriteRenderer FindNamedCharacterRenderer(Transform root, string targetName)
        {
            if (root == null)
            {
                return null;
            }

            // Two passes over all descendants: the first returns a match that is active in the
            // hierarchy, and the second accepts any object with that name.
            Transform[] transforms = root.GetComponentsInChildren<Transform>(true);
            foreach (var candidate in transforms)
            {
                if (candidate == null || candidate.name != targetName || !candidate.gameObject.activeInHierarchy)
                {
                    continue;
                }

                return candidate.GetComponent<SpriteRenderer>();
            }

            foreach (var candidate in transforms)
            {
                if (candidate != null && candidate.name == targetName)
                {
                    return candidate.GetComponent<SpriteRenderer>();
                }
            }

            return null;
        }

        private float PlayPlayerUpgradeSFX(Vector3 position)
        {
            if (playerUpgradeSFX == null)
            {
                return 0f;
            }

            // The clip plays on a temporary one-shot source at the player's position, and its
            // length sets how long the fanfare waits.
            AudioSource.PlayClipAtPoint(playerUpgradeSFX, position);
            return playerUpgradeSFX.length;
        }

        private void ShowPostFanfareTutorial()
        {
            if (string.IsNullOrEmpty(tutorialIdAfterFanfare))
            {
                return;
            }

            // With the once-only option, the seen flag is checked and then set before showing, so
            // later pickups using the same id skip the panel.
            if (showTutorialOnlyOnce && TutorialPanelSeenState.HasSeen(tutorialIdAfterFanfare))
            {
                return;
            }

            if (showTutorialOnlyOnce)
            {
                TutorialPanelSeenState.MarkSeen(tutorialIdAfterFanfare);
            }

            TutorialPanelEvent.Show(tutorialIdAfterFanfare);
        }

        private void ApplyHealthUpgrade(Character character, Health health)
        {
            if (healthIncrease <= 0f)
            {
                return;
            }

            // Both registrations use the same amount; the mana id adds a suffix so the two stats
            // are tracked under separate keys. Only the health result is kept, to gate the direct
            // fallback.
            bool registered = PermanentStatUpgradeState.RegisterUpgrade(
                GetUpgradeId(),
                PlayerStatType.MaxHealth,
                healthIncrease,
                true);
            PermanentStatUpgradeState.RegisterUpgrade(
                GetManaUpgradeId(),
                PlayerStatType.MaxMana,
                healthIncrease,
                true);

            // The applier path is preferred because it reads registered upgrades; without it the
            // bonus is pushed straight into Health and only lasts for the session.
            var applier = character != null ? character.GetComponentInChildren<PermanentHealthApplier>(true) : null;
            if (applier != null)
            {
                applier.Apply();
            }
            else
            {
                Debug.LogWarning(
                    "PermanentHealthUpgradePickup on '" + name + "' found no PermanentHealthApplier on the player. " +
                    "The bonus will not persist across a restart.",
                    this);
                ApplyHealthUpgradeDirectly(health, registered);
            }

            var manaApplier = character != null ? character.GetComponentInChildren<PermanentManaApplier>(true) : null;
            manaApplier?.Apply();

            MobileHaptics.PlayPermanentHealthUpgrade();
        }

        private void ApplyHealthUpgradeDirectly(Health health, bool registered)
        {
            // If registration returned false, the bonus is not added again here.
            if (!registered)
            {
                return;
            }

            // Changes go to the master Health when one exists and are mirrored onto the child, so
            // both report the same maximum and initial values.
            Health master = health.MasterHealth != null ? health.MasterHealth : health;

            float previousMaximum = master.MaximumHealth;
            float newMaximum = previousMaximum + healthIncrease;

            master.MaximumHealth = newMaximum;
            master.InitialHealth += healthIncrease;

            if (master != health)
            {
                health.MaximumHealth = master.MaximumHealth;
                health.InitialHealth = master.InitialHealth;
            }

            // For example, max 100 becomes 110: with refill, current 95 becomes 105 and current
            // 100 becomes 110; without refill, current stays where it was.
            float newCurrent = refillUpgradeAmount
                ? Mathf.Min(master.MaximumHealth, master.CurrentHealth + healthIncrease)
                : master.CurrentHealth;

            master.SetHealth(newCurrent);
            master.UpdateHealthBar(true);
            health.UpdateHealthBar(true);

            var owner = health.GetComponentInParent<Character>();
            if (owner != null)
            {
                // The previous and new maximums let the bar feedback animate the growth for that
                // player.
                HealthUpgradeBarFeedback.PlayForPlayer(owner.PlayerID, previousMaximum, newMaximum);
            }
        }

        private void HidePickupVisuals()
        {
            // Renderers are disabled rather than the object deactivated, so this component's
            // coroutines keep running through the sequence.
            if (renderersToHide != null)
            {
                foreach (var renderer in renderersToHide)
                {
                    if (renderer != null)
                    {
                        renderer.enabled = false;
                    }
                }
            }

            if (objectsToHideOnPickup != null)
            {
                foreach (var objectToHide in objectsToHideOnPickup)
                {
                    if (objectToHide != null)
                    {
                        objectToHide.SetActive(false);
                    }
                }
            }
        }

        private void PlayPickupBurstParticles()
        {
            if (pickupBurstParticles != null)
            {
                PlayParticleSystem(pickupBurstParticles);
            }
        }

        private float PlayPickupSFX()
        {
            if (pickupSFX == null)
            {
                return 0f;
            }

            // PlayOneShot uses the assigned source's settings, including the pitch that
            // GetPickupSFXDuration divides by; without a source, a temporary one plays at the
            // pickup position.
            if (audioSource != null)
            {
                audioSource.PlayOneShot(pickupSFX);
            }
            else
            {
                AudioSource.PlayClipAtPoint(pickupSFX, transform.position);
            }

            return GetPickupSFXDuration();
        }

        private void PlayFlowParticles()
        {
            if (flowParticles != null)
            {
                PlayParticleSystem(flowParticles);
            }
        }

        private float GetPickupSFXDuration()
        {
            if (!keepPickupAliveUntilSFXFinishes || pickupSFX == null)
            {
                return 0f;
            }

            // Pitch scales playback time: a 2-second clip at pitch 0.5 lasts 4 seconds. Negative
            // pitch is taken as its absolute value, and zero falls back to 1.
            float pitch = audioSource != null ? Mathf.Abs(audioSource.pitch) : 1f;
            if (pitch <= 0f)
            {
                pitch = 1f;
            }

            return pickupSFX.length / pitch;
        }

        private IEnumerator PlayPickupVFX(Transform target)
        {
            // The flow system moves first, then the fallback absorb particles run, one after the
            // other inside the same coroutine.
            if (flowParticles != null && moveFlowParticlesToTarget && target != null)
            {
                yield return StartCoroutine(MoveParticleSystemToTarget(flowParticles, target));
            }

            if (useFallbackAbsorbParticles)
            {
                yield return StartCoroutine(PlayFallbackAbsorbParticles(target));
            }
        }

        private void PlayParticleSystem(ParticleSystem particles)
        {
            if (particles == null)
            {
                return;
            }

            if (detachParticlesOnPickup)
            {
                // Detaching with world position kept leaves the particles where they are while the
                // pickup is hidden, moved or deactivated.
                particles.transform.SetParent(null, true);
            }

            particles.Play(true);
        }

        private IEnumerator MoveParticleSystemToTarget(ParticleSystem particles, Transform target)
        {
            if (particles == null || target == null)
            {
                yield break;
            }

            // Moving a system that sits on the pickup root would drag the whole pickup along, so
            // this case is refused.
            if (particles.transform == transform)
            {
                Debug.LogWarning(
                    "PermanentHealthUpgradePickup on '" + name + "' has Flow Particles assigned on the pickup root. " +
                    "Put the ParticleSystem on a child object, or disable Move Flow Particles To Target, so the pickup itself is not moved.",
                    this);
                yield break;
            }

            float duration = Mathf.Max(0.01f, flowMoveDuration);
            float elapsed = 0f;
            var particleTransform = particles.transform;
            Vector3 start = particleTransform.position;

            while (elapsed < duration)
            {
                elapsed += Time.deltaTime;
                float t = Mathf.Clamp01(elapsed / duration);
                // Ease-out cubic: t = 0.5 gives 1 − 0.5³ = 0.875, so most of the travel happens
                // early.
                float eased = 1f - Mathf.Pow(1f - t, 3f);
                // The end point is recomputed every frame, so the particles follow a player who is
                // moving, offset upward by targetYOffset.
                Vector3 end = target.position + Vector3.up * targetYOffset;
                particleTransform.position = Vector3.Lerp(start, end, eased);
                yield return null;
            }
        }

        private void StopPickupParticles()
        {
            if (!stopParticlesBeforeDisable)
            {
                return;
            }

            StopParticleSystem(pickupBurstParticles);
            StopParticleSystem(flowParticles);
        }

        private static void StopParticleSystem(ParticleSystem particles)
        {
            if (particles != null)
            {
                // StopEmitting, applied to children too, halts new emission but lets live
                // particles finish their lifetime.
                particles.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            }
        }

        private IEnumerator PlayFallbackAbsorbParticles(Transform target)
        {
            // Even with nothing to animate, the travel duration is still waited, so the routine
            // takes about the same time either way.
            if (target == null || particleCount <= 0)
            {
                yield return MMCoroutine.WaitFor(particleTravelDuration);
                yield break;
            }

            var particles = new GameObject[particleCount];
            var starts = new Vector3[particleCount];
            Vector3 origin = transform.position;

            for (int i = 0; i < particleCount; i++)
            {
                // Each particle starts at a random point within particleSpreadRadius of the
                // pickup, in the XY plane only.
                Vector2 offset = Random.insideUnitCircle * particleSpreadRadius;
                starts[i] = origin + new Vector3(offset.x, offset.y, 0f);
                particles[i] = CreateAbsorbParticle(starts[i]);
            }

            float elapsed = 0f;
            while (elapsed < particleTravelDuration)
            {
                elapsed += Time.deltaTime;
                float t = particleTravelDuration <= 0f ? 1f : Mathf.Clamp01(elapsed / particleTravelDuration);
                float eased = 1f - Mathf.Pow(1f - t, 3f);
                Vector3 end = target.position + Vector3.up * targetYOffset;

                for (int i = 0; i < particles.Length; i++)
                {
                    if (particles[i] == null)
                    {
                        continue;
                    }

                    particles[i].transform.position = Vector3.Lerp(starts[i], end, eased);
                    // Scale follows linear t while position follows eased t, shrinking from 0.22
                    // to 0.04 as the particles arrive.
                    particles[i].transform.localScale = Vector3.one * Mathf.Lerp(0.22f, 0.04f, t);
                }

                yield return null;
            }

            // Particles are separate scene objects not parented to the pickup, so they are
            // destroyed explicitly once travel ends.
            foreach (var particle in particles)
            {
                if (particle != null)
                {
                    Destroy(particle);
                }
            }
        }

        private GameObject CreateAbsorbParticle(Vector3 position)
        {
            var particle = new GameObject("HealthUpgradeParticle")
            {
                transform = { position = position }
            };

            var spriteRenderer = particle.AddComponent<SpriteRenderer>();
            // Uses the configured sprite, otherwise the first non-null sprite from
            // renderersToHide; if neither exists, the sprite is null.
            spriteRenderer.sprite = particleSprite != null ? particleSprite : GetFallbackParticleSprite();
            spriteRenderer.color = particleColor;
            spriteRenderer.sortingOrder = 20;
            particle.transform.localScale = Vector3.one * 0.22f;

            return particle;
        }

        private Sprite GetFallbackParticleSprite()
        {
            if (renderersToHide == null || renderersToHide.Length == 0)
            {
                return null;
            }

            foreach (var renderer in renderersToHide)
            {
                if (renderer != null && renderer.sprite != null)
                {
                    return renderer.sprite;
                }
            }

            return null;
        }

        private void PersistCollectedState()
        {
            // Saving goes through the extended persistence manager only; if the singleton is
            // another type, the cast yields null and only the auto-save hook runs.
            var persistenceManager = MMPersistentSingleton<MMPersistenceManager>.Instance as MMPersistanceManagerExtended;
            if (persistenceManager != null)
            {
                persistenceManager.SavePersistentObject(this);
            }

            // Invoked only when something has subscribed to the delegate.
            BedController.SetAutoSave?.Invoke();
        }

        public override string OnSave()
        {
            return JsonUtility.ToJson(new SaveData
            {
                collected = collected
            });
        }

        public override void OnLoad(string data)
        {
            // Empty data leaves the serialized collected value unchanged.
            if (string.IsNullOrEmpty(data))
            {
                return;
            }

            var saveData = JsonUtility.FromJson<SaveData>(data);
            collected = saveData.collected;

            if (collected)
            {
                // Loading re-registers both bonuses so the upgrade state is rebuilt from save
                // data; appliers are not called here.
                HealthUpgradeCollectionState.MarkCollected(GetUpgradeId(), true);

                if (healthIncrease > 0f)
                {
                    PermanentStatUpgradeState.RegisterUpgrade(
                        GetUpgradeId(),
                        PlayerStatType.MaxHealth,
                        healthIncrease,
                        true);
                    PermanentStatUpgradeState.RegisterUpgrade(
                        GetManaUpgradeId(),
                        PlayerStatType.MaxMana,
                        healthIncrease,
                        true);
                }

                gameObject.SetActive(false);
            }
        }

        private string GetUpgradeId()
        {
            // A blank or whitespace id falls back to the GameObject name, so pickups relying on
            // names need unique names to stay distinct.
            return HealthUpgradeCollectionState.NormalizeUpgradeId(
                string.IsNullOrWhiteSpace(upgradeId) ? name : upgradeId);
        }

        private string GetManaUpgradeId()
        {
            // The suffixed id keeps the mana registration separate from the health one for the
            // same pickup.
            return GetUpgradeId() + " MP";
        }

        [System.Serializable]
        private struct SaveData
        {
            public bool collected;
        }
    }
}
