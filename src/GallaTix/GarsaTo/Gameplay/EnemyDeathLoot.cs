/*
 * Drops loot at most once per life when the linked Health fires its death event. A runtime
 * override registered by another component gets the first chance to drop; if there is none or it
 * reports no drop, a directly assigned profile is used, else one resolved from the profile set by
 * tier for the active scene.
 */
using MoreMountains.TopDownEngine;
using UnityEngine;
using UnityEngine.Events;

namespace GallaTix.GarsaTo.Gameplay
{
    /// <summary>
    /// Bridges TopDownEngine death events to GARSATO's loot profiles.
    /// </summary>
    [DisallowMultipleComponent]
    public class EnemyDeathLoot : MonoBehaviour
    {
        [SerializeField] private Health health;
        [SerializeField] private EnemyLootProfileSO lootProfile;
        [SerializeField] private EnemyLootProfileSetSO lootProfileSet;
        [SerializeField] private EnemyLootTier lootTier;

        /// <summary>
        /// Set on the first death event and cleared on enable and revive, so each life drops at
        /// most once.
        /// </summary>
        private bool _dropped;
        private IEnemyDeathLootOverride _runtimeDropOverride;

        public EnemyLootTier LootTier => lootTier;
        public Health HealthAuthority => health;

        public void SetRuntimeDropOverride(IEnemyDeathLootOverride dropOverride)
        {
            _runtimeDropOverride = dropOverride;
        }

        /// <summary>
        /// Clears only if the caller's override is the one currently set, so one component cannot
        /// remove another's.
        /// </summary>
        public void ClearRuntimeDropOverride(IEnemyDeathLootOverride dropOverride)
        {
            if (ReferenceEquals(_runtimeDropOverride, dropOverride))
            {
                _runtimeDropOverride = null;
            }
        }

        private void Awake()
        {
            if (health == null) health = GetComponentInParent<Health>();
        }

        private void OnEnable()
        {
            if (health != null)
            {
                // OnDead is a UnityEvent field and is null-checked before adding or removing the
                // listener.
                if (health.OnDead != null) health.OnDead.AddListener(HandleDead);
                health.OnRevive += HandleRevive;
            }
            _dropped = false;
        }

        private void OnDisable()
        {
            if (health != null)
            {
                if (health.OnDead != null) health.OnDead.RemoveListener(HandleDead);
                health.OnRevive -= HandleRevive;
            }
        }

        private void HandleRevive() => _dropped = false;

        private void HandleDead()
        {
            if (_dropped) return;
            _dropped = true;

            // The override returning false falls through to the profile drop.
            if (_runtimeDropOverride != null && _runtimeDropOverride.TryDropLoot(transform.position)) return;

            EnemyLootProfileSO profile = ResolveLootProfile();
            if (profile == null) return;
            profile.Drop(transform.position);
        }

        private EnemyLootProfileSO ResolveLootProfile()
        {
            if (lootProfile != null) return lootProfile;
            return lootProfileSet != null ? lootProfileSet.ResolveForActiveScene(lootTier) : null;
        }
    }
}
