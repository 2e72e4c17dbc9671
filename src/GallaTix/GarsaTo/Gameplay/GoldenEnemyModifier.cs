/*
 * Gives an enemy a fresh chance, each life, to become golden. On Start and on every revive it
 * restores the base health it captured once, asks the reward profile whether this life is golden,
 * and if a reward rolls it multiplies health, starts the particles and keeps the reward. While
 * enabled it registers itself as the death loot's runtime drop override, so TryDropLoot lets the
 * profile drop the rolled reward for golden enemies and returns false otherwise. References come
 * from Configure or are found on this object, a parent or a child. ForceGoldenForPreview skips
 * both rolls and applies a chosen band directly.
 */
using MoreMountains.TopDownEngine;
using UnityEngine;

namespace GallaTix.GarsaTo.Gameplay
{
    /// <summary>
    /// Decorates a cloned enemy root with a golden state: boosted health, particles
    /// and an overriding loot drop.
    /// </summary>
    [DisallowMultipleComponent]
    [DefaultExecutionOrder(1000)]
    public sealed class GoldenEnemyModifier : MonoBehaviour, IEnemyDeathLootOverride
    {
        /// <summary>
        /// This Health's base values are captured and scaled; if left empty it is found on this
        /// object or its parent by ResolveReferences.
        /// </summary>
        [SerializeField] private Health health;
        [SerializeField] private EnemyDeathLoot deathLoot;
        [SerializeField] private GoldenEnemyRewardProfileSO rewardProfile;
        [SerializeField] private GameObject goldenParticles;

        /// <summary>
        /// Captured once, floored at 1, and reused for every later life, so golden multipliers
        /// never compound across revives.
        /// </summary>
        private float _baseInitialHealth;
        private float _baseMaximumHealth;
        private bool _baseHealthCaptured;
        /// <summary>
        /// Lets Start skip its roll when ForceGoldenForPreview has already set up this life.
        /// </summary>
        private bool _initialLifeRolled;
        private bool _isGolden;
        private GoldenEnemyRewardRoll _reward;

        public Health HealthAuthority => health;
        public EnemyDeathLoot DeathLoot => deathLoot;
        public GoldenEnemyRewardProfileSO RewardProfile => rewardProfile;
        public GameObject GoldenParticles => goldenParticles;
        public bool IsGolden => _isGolden;
        public GoldenEnemyRewardRoll CurrentReward => _reward;

        /// <summary>
        /// Only stores the references and hides the particles; subscription and override
        /// registration happen in OnEnable.
        /// </summary>
        public void Configure(
            Health healthAuthority,
            EnemyDeathLoot enemyDeathLoot,
            GoldenEnemyRewardProfileSO profile,
            GameObject particles)
        {
            health = healthAuthority;
            deathLoot = enemyDeathLoot;
            rewardProfile = profile;
            goldenParticles = particles;
            SetParticlesActive(false);
        }

        private void Awake()
        {
            ResolveReferences();
            SetParticlesActive(false);
        }

        private void OnEnable()
        {
            ResolveReferences();
            // Registers this component as the drop override while enabled; OnDisable removes the
            // same registration.
            deathLoot?.SetRuntimeDropOverride(this);
            SubscribeToHealth();
        }

        private void Start()
        {
            if (!_initialLifeRolled)
            {
                RollForNewLife();
            }
        }

        private void OnDisable()
        {
            UnsubscribeFromHealth();
            deathLoot?.ClearRuntimeDropOverride(this);
            SetParticlesActive(false);
        }

        /// <summary>
        /// Returns false for a normal enemy, when there is no profile, or when the profile's Drop
        /// reports no drop.
        /// </summary>
        public bool TryDropLoot(Vector3 origin)
        {
            return _isGolden && rewardProfile != null && rewardProfile.Drop(origin, _reward);
        }

        /// <summary>
        /// Editor QA hook: makes the already-cloned preview golden using an exact
        /// configured reward band, independent of probability and wave scaling.
        /// </summary>
        public bool ForceGoldenForPreview(int rewardBandIndex)
        {
            ResolveReferences();
            // Base health must be captured before ApplyNormalState, because the restore is skipped
            // until it has been captured.
            CaptureBaseHealth();

            if (rewardProfile == null ||
                !rewardProfile.TryCreateRewardForBand(rewardBandIndex, out var forcedReward))
            {
                return false;
            }

            // Resets to normal first, so an earlier golden boost or reward is cleared before the
            // forced one is applied.
            ApplyNormalState();
            ApplyGoldenState(forcedReward);
            _initialLifeRolled = true;
            return true;
        }

        private void HandleRevive()
        {
            RollForNewLife();
        }

        private void HandleDead()
        {
            // Only stops the particles on death; the reward stays stored until the next roll, so
            // it is still available to TryDropLoot.
            SetParticlesActive(false);
        }

        private void RollForNewLife()
        {
            ResolveReferences();
            CaptureBaseHealth();
            // Each life starts from base health and no reward, so a golden previous life never
            // carries over.
            ApplyNormalState();
            _initialLifeRolled = true;

            // Two separate rolls decide the outcome: first whether this life is golden at all,
            // then which reward; if the reward roll fails the enemy stays normal.
            if (rewardProfile == null || !rewardProfile.RollGoldenState())
            {
                return;
            }

            if (rewardProfile.TryRollReward(out var reward))
            {
                ApplyGoldenState(reward);
            }
        }

        private void ApplyNormalState()
        {
            _isGolden = false;
            _reward = default;
            SetParticlesActive(false);

            if (health == null || !_baseHealthCaptured)
            {
                return;
            }

            health.InitialHealth = _baseInitialHealth;
            health.MaximumHealth = _baseMaximumHealth;
            // SetHealth refills the enemy to its base initial health for the new life.
            health.SetHealth(_baseInitialHealth);
        }

        private void ApplyGoldenState(GoldenEnemyRewardRoll reward)
        {
            if (health == null || rewardProfile == null || !reward.IsValid)
            {
                return;
            }

            // The multiplier is floored at 1, so a profile value below 1 never weakens the enemy;
            // a base of 20 with ×3 gives 60.
            var multiplier = Mathf.Max(1f, rewardProfile.HealthMultiplier);
            health.InitialHealth = Mathf.Max(1f, _baseInitialHealth * multiplier);
            health.MaximumHealth = Mathf.Max(1f, _baseMaximumHealth * multiplier);
            // Refills to the boosted initial health, so the golden life starts at full strength.
            health.SetHealth(health.InitialHealth);

            _reward = reward;
            _isGolden = true;
            SetParticlesActive(true);
        }

        private void ResolveReferences()
        {
            // Looks on this object first and then up the parent chain; the death loot is searched
            // on this object and then in children, including inactive ones.
            if (health == null)
            {
                health = GetComponent<Health>();
                if (health == null)
                {
                    health = GetComponentInParent<Health>();
                }
            }

            if (deathLoot == null)
            {
                deathLoot = GetComponent<EnemyDeathLoot>();
                if (deathLoot == null)
                {
                    deathLoot = GetComponentInChildren<EnemyDeathLoot>(true);
                }
            }
        }

        private void CaptureBaseHealth()
        {
            if (_baseHealthCaptured || health == null)
            {
                return;
            }

            _baseInitialHealth = Mathf.Max(1f, health.InitialHealth);
            _baseMaximumHealth = Mathf.Max(1f, health.MaximumHealth);
            _baseHealthCaptured = true;
        }

        private void SubscribeToHealth()
        {
            if (health == null)
            {
                return;
            }

            // Removing before adding keeps exactly one subscription, even if this method runs
            // again without an unsubscribe in between.
            health.OnRevive -= HandleRevive;
            health.OnRevive += HandleRevive;

            // When OnDead is null no death handler is attached, and particles then stop only on
            // disable or on the next roll.
            if (health.OnDead != null)
            {
                health.OnDead.RemoveListener(HandleDead);
                health.OnDead.AddListener(HandleDead);
            }
        }

        private void UnsubscribeFromHealth()
        {
            if (health == null)
            {
                return;
            }

            health.OnRevive -= HandleRevive;
            health.OnDead?.RemoveListener(HandleDead);
        }

        private void SetParticlesActive(bool active)
        {
            if (goldenParticles == null)
            {
                return;
            }

            // Includes inactive children, so systems under a disabled particles object are still
            // found.
            var systems = goldenParticles.GetComponentsInChildren<ParticleSystem>(true);
            if (active)
            {
                // The object is activated before Play; while the root is inactive the systems
                // would not run.
                goldenParticles.SetActive(true);
                for (var i = 0; i < systems.Length; i++)
                {
                    systems[i].Play(true);
                }

                return;
            }

            for (var i = 0; i < systems.Length; i++)
            {
                systems[i].Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            }

            // The object is deactivated only after each system has been stopped and cleared, so no
            // old particles show when it is activated again.
            goldenParticles.SetActive(false);
        }
    }
}
