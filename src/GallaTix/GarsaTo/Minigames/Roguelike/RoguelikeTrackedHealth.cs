/*
 * Links a spawned enemy's Health death event to the arena. Initialize first releases any earlier
 * binding, then subscribes to the first Health among the children. On death, the enemy is reported
 * once to the arena together with its entry. Release, which also runs on destroy, drops the
 * subscription and references, and _released stops a late death event from reporting again.
 */
using MoreMountains.TopDownEngine;
using UnityEngine;

namespace GallaTix.GarsaTo.Minigames.Roguelike
{
    [DisallowMultipleComponent]
    public sealed class RoguelikeTrackedHealth : MonoBehaviour
    {
        private RoguelikeArenaController _arena;
        private RoguelikeEnemyEntry _entry;
        private Health _health;
        private bool _released;

        public void Initialize(RoguelikeArenaController arena, RoguelikeEnemyEntry entry)
        {
            Release();
            _arena = arena;
            _entry = entry;
            _health = GetComponentInChildren<Health>();
            _released = false;
            if (_health != null)
            {
                _health.OnDeath += HandleDeath;
            }
        }

        public void Release()
        {
            if (_health != null)
            {
                _health.OnDeath -= HandleDeath;
            }

            _health = null;
            _arena = null;
            _entry = null;
            _released = true;
        }

        private void OnDestroy()
        {
            Release();
        }

        private void HandleDeath()
        {
            if (_released)
            {
                return;
            }

            // Copies the fields before Release nulls them, so the notification still receives the
            // arena, health and entry.
            var arena = _arena;
            var health = _health;
            var entry = _entry;
            Release();

            if (arena != null)
            {
                arena.NotifyEnemyDeath(this, health, entry);
            }
        }
    }
}
