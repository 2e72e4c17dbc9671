/*
 * Applies pickup powerups to the character this component sits on, and times out the ones that
 * last. ApplyPowerup needs an arena bound through BindArena that is running. Heal and blast act
 * once; damage, speed and shield effects record a TimedPowerup holding what must be undone. Update
 * counts down each entry with a positive duration and reverts it at zero, and ClearAll reverts all
 * of them. Every undo goes through RevertPowerup, and ActivePowerupsChanged fires whenever the
 * list changes.
 */
using System;
using System.Collections.Generic;
using MoreMountains.TopDownEngine;
using UnityEngine;

namespace GallaTix.GarsaTo.Minigames.Roguelike
{
    [DisallowMultipleComponent]
    public sealed class RoguelikePlayerPowerupController : MonoBehaviour
    {
        private readonly List<TimedPowerup> _activePowerups = new List<TimedPowerup>();
        private RoguelikeArenaController _arena;
        private Gameplay.CharacterBattle _battle;
        private CharacterMovement _movement;
        private Health _health;

        public event Action ActivePowerupsChanged;

        /// <summary>
        /// Builds a new list on every read, so callers get a snapshot that does not shift as
        /// powerups expire.
        /// </summary>
        public IReadOnlyList<RoguelikePowerupDefinition> ActiveDefinitions
        {
            get
            {
                var values = new List<RoguelikePowerupDefinition>();
                for (var index = 0; index < _activePowerups.Count; index++)
                {
                    values.Add(_activePowerups[index].Definition);
                }

                return values;
            }
        }

        public void BindArena(RoguelikeArenaController arena)
        {
            _arena = arena;
            ResolveComponents();
        }

        /// <summary>
        /// Returns false for a null definition, no bound arena, a stopped arena or an unknown
        /// effect type. Handled types return true even when the effect found no component to act
        /// on.
        /// </summary>
        public bool ApplyPowerup(RoguelikePowerupDefinition definition)
        {
            if (definition == null || _arena == null || !_arena.IsRunning)
            {
                return false;
            }

            // Fills any component references still null before the effect needs them.
            ResolveComponents();
            switch (definition.EffectType)
            {
                case RoguelikePowerupEffectType.Heal:
                    ApplyHeal(definition);
                    return true;
                case RoguelikePowerupEffectType.BlastRadius:
                    ApplyBlast(definition);
                    return true;
                case RoguelikePowerupEffectType.DamageBoost:
                    ApplyDamageBoost(definition);
                    return true;
                case RoguelikePowerupEffectType.MoveSpeedBoost:
                    ApplyMoveSpeedBoost(definition);
                    return true;
                case RoguelikePowerupEffectType.Shield:
                    ApplyShield(definition);
                    return true;
                default:
                    return false;
            }
        }

        public void ClearAll()
        {
            // Walks back from the newest entry, so when entries changed the same value, the oldest
            // saved value is restored last.
            for (var index = _activePowerups.Count - 1; index >= 0; index--)
            {
                RevertPowerup(_activePowerups[index]);
            }

            _activePowerups.Clear();
            ActivePowerupsChanged?.Invoke();
        }

        private void Update()
        {
            for (var index = _activePowerups.Count - 1; index >= 0; index--)
            {
                var powerup = _activePowerups[index];
                // Zero-duration entries never count down here; they stay until ClearAll or until a
                // same-id or same-type powerup replaces them.
                if (powerup.Definition == null || powerup.Definition.Duration <= 0f)
                {
                    continue;
                }

                // Example: Duration 5 at about 60 frames per second loses about 0.0167 per frame
                // and expires after roughly 300 frames.
                powerup.Remaining -= Time.deltaTime;
                if (powerup.Remaining > 0f)
                {
                    continue;
                }

                RevertPowerup(powerup);
                // Removing while iterating backwards leaves the indices still to visit unchanged;
                // the event fires once per expired entry.
                _activePowerups.RemoveAt(index);
                ActivePowerupsChanged?.Invoke();
            }
        }

        private void ApplyHeal(RoguelikePowerupDefinition definition)
        {
            if (_health == null)
            {
                return;
            }

            // Heals the master Health when this one forwards to it. A Value of 0 or less means a
            // full heal: with max 100 and current 30, Value 0 gives min(100, 130) = 100, while
            // Value 25 gives 55.
            var targetHealth = _health.MasterHealth != null ? _health.MasterHealth : _health;
            var healAmount = definition.Value <= 0f ? targetHealth.MaximumHealth : definition.Value;
            targetHealth.SetHealth(Mathf.Min(targetHealth.MaximumHealth, targetHealth.CurrentHealth + healAmount));
            targetHealth.UpdateHealthBar(true);
        }

        private void ApplyBlast(RoguelikePowerupDefinition definition)
        {
            var hits = Physics2D.OverlapCircleAll(transform.position, definition.Radius, definition.AffectedLayers);
            for (var index = 0; index < hits.Length; index++)
            {
                var hit = hits[index];
                // Skips colliders on the player itself or its children, so the blast never damages
                // its user.
                if (hit == null || IsSelf(hit))
                {
                    continue;
                }

                var health = hit.GetComponentInParent<Health>();
                if (health == null)
                {
                    continue;
                }

                // A Value of 0 or less deals damage equal to the target's own maximum health.
                var damage = definition.Value <= 0f ? health.MaximumHealth : definition.Value;
                // Passes the player as the instigator and a direction pointing from the player
                // toward the hit.
                health.Damage(damage, gameObject, 0f, 0f, hit.transform.position - transform.position, null);
            }
        }

        private void ApplyDamageBoost(RoguelikePowerupDefinition definition)
        {
            if (_battle == null)
            {
                return;
            }

            // The source string keys both the modifier and its later removal in RevertPowerup.
            // Value is clamped to at least 0.01, so the multiplier never reaches zero or goes
            // negative.
            var source = "Roguelike." + definition.PowerupId;
            _battle.AddCombatModifier(new CombatModifier
            {
                Source = source,
                DamageMultiplier = Mathf.Max(0.01f, definition.Value),
                Duration = definition.Duration
            });
            AddTimedPowerup(new TimedPowerup
            {
                Definition = definition,
                Remaining = definition.Duration,
                CombatSource = source
            });
        }

        private void ApplyMoveSpeedBoost(RoguelikePowerupDefinition definition)
        {
            if (_movement == null)
            {
                return;
            }

            // Reverting any earlier speed boost first means the new one multiplies the base value.
            // With base 1, a ×2 boost followed by ×1.5 gives 1.5, not 3.
            RemoveActivePowerups(RoguelikePowerupEffectType.MoveSpeedBoost);
            var powerup = new TimedPowerup
            {
                Definition = definition,
                Remaining = definition.Duration,
                PreviousMovementMultiplier = _movement.MovementSpeedMultiplier,
                ChangedMovement = true
            };
            _movement.MovementSpeedMultiplier = powerup.PreviousMovementMultiplier * Mathf.Max(0.01f, definition.Value);
            AddTimedPowerup(powerup);
        }

        private void ApplyShield(RoguelikePowerupDefinition definition)
        {
            if (_health == null)
            {
                return;
            }

            // Reverting the old shield before reading Invulnerable makes the saved value the state
            // from before any shield.
            RemoveActivePowerups(RoguelikePowerupEffectType.Shield);
            var previous = _health.Invulnerable;
            _health.Invulnerable = true;
            AddTimedPowerup(new TimedPowerup
            {
                Definition = definition,
                Remaining = definition.Duration,
                ChangedShield = true,
                PreviousInvulnerable = previous
            });
        }

        /// <summary>
        /// Replaces and reverts any entry with the same PowerupId before adding. Entries that reach
        /// the list always have a non-null Definition, which that comparison relies on.
        /// </summary>
        private void AddTimedPowerup(TimedPowerup powerup)
        {
            if (powerup == null || powerup.Definition == null)
            {
                return;
            }

            for (var index = _activePowerups.Count - 1; index >= 0; index--)
            {
                if (_activePowerups[index].Definition.PowerupId != powerup.Definition.PowerupId)
                {
                    continue;
                }

                RevertPowerup(_activePowerups[index]);
                _activePowerups.RemoveAt(index);
            }

            _activePowerups.Add(powerup);
            ActivePowerupsChanged?.Invoke();
        }

        /// <summary>
        /// Restores only what the entry's flags or combat source say it changed, and skips a part
        /// whose component is missing.
        /// </summary>
        private void RevertPowerup(TimedPowerup powerup)
        {
            if (powerup == null)
            {
                return;
            }

            if (powerup.ChangedMovement && _movement != null)
            {
                _movement.MovementSpeedMultiplier = powerup.PreviousMovementMultiplier;
            }

            if (!string.IsNullOrEmpty(powerup.CombatSource) && _battle != null)
            {
                _battle.RemoveCombatModifier(powerup.CombatSource);
            }

            if (powerup.ChangedShield && _health != null)
            {
                _health.Invulnerable = powerup.PreviousInvulnerable;
            }
        }

        /// <summary>
        /// Reverts and removes every entry of one effect type, so speed and shield never stack on
        /// top of each other.
        /// </summary>
        private void RemoveActivePowerups(RoguelikePowerupEffectType effectType)
        {
            for (var index = _activePowerups.Count - 1; index >= 0; index--)
            {
                if (_activePowerups[index].Definition == null
                    || _activePowerups[index].Definition.EffectType != effectType)
                {
                    continue;
                }

                RevertPowerup(_activePowerups[index]);
                _activePowerups.RemoveAt(index);
            }
        }

        /// <summary>
        /// Resolves only references that are still null. Health prefers Character.CharacterHealth
        /// and otherwise takes the first Health among the children.
        /// </summary>
        private void ResolveComponents()
        {
            if (_battle == null)
            {
                _battle = GetComponent<Gameplay.CharacterBattle>();
            }

            if (_movement == null)
            {
                _movement = GetComponent<CharacterMovement>();
            }

            if (_health == null)
            {
                var character = GetComponent<Character>();
                _health = character != null && character.CharacterHealth != null
                    ? character.CharacterHealth
                    : GetComponentInChildren<Health>();
            }
        }

        private bool IsSelf(Collider2D hit)
        {
            return hit.transform == transform || hit.transform.IsChildOf(transform);
        }

        /// <summary>
        /// Holds one application's remaining time plus exactly what to undo when it ends.
        /// </summary>
        private sealed class TimedPowerup
        {
            public RoguelikePowerupDefinition Definition;
            public float Remaining;
            public float PreviousMovementMultiplier;
            public bool ChangedMovement;
            public string CombatSource;
            public bool ChangedShield;
            public bool PreviousInvulnerable;
        }
    }
}
