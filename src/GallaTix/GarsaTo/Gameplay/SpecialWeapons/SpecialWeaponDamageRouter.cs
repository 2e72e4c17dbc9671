/*
 * Routes special-weapon damage to the enemy type a collider belongs to, tried in a fixed order.
 * First comes an IA_BasicEnemy anywhere in the collider's hierarchy, then a GunnerEnemy on the
 * collider itself, then a Health of an AI character or an object tagged Enemy. IsDamageableEnemy,
 * ResolveTargetTransform and TryDamage all use this order, so a target that passes the check
 * resolves to the same root that takes the damage. Damage is rounded to a whole number, and a
 * popup shows only the health actually lost, read from the master health when one is set.
 */
using MoreMountains.TopDownEngine;
using UnityEngine;

namespace GallaTix.GarsaTo.Gameplay.SpecialWeapons
{
    public static class SpecialWeaponDamageRouter
    {
        /// <summary>
        /// Returns true once a damage call is made on a matched enemy, even if its health does not
        /// change. It returns false for null candidates, non-positive damage, invulnerable targets
        /// and unmatched ones.
        /// </summary>
        public static bool TryDamage(GameObject candidate, float damage, bool isCrit, GameObject instigator, bool showPopup = true)
        {
            // Any damage above 0 becomes at least 1 below; e.g. 0.3 becomes 1 and 7.6 becomes 8.
            if (candidate == null || damage <= 0f)
                return false;

            // Keep whole damage values, at least 1.
            damage = Mathf.Max(1, Mathf.RoundToInt(damage));

            // Checked before any enemy branch, on the Health found through the hierarchy, or on
            // its master health when one is set.
            if (IsCurrentlyInvulnerable(candidate))
                return false;

            if (TryGetComponentInHierarchy(candidate, out IA_BasicEnemy iaEnemy))
            {
                Health iaEnemyHealth = ResolveHealth(iaEnemy.gameObject);
                // Health is read before and after the hit so that the popup shows what was
                // actually taken rather than the requested amount.
                float previousHealth = GetTrackedHealthValue(iaEnemyHealth);
                Vector3 popupPosition = GetPopupPosition(iaEnemy.gameObject, candidate);

                iaEnemy.GetDamaged(damage, null);
                ShowPopup(showPopup, popupPosition, isCrit, iaEnemyHealth, previousHealth);
                return true;
            }

            if (TryGetDamageableGunnerEnemy(candidate, out GunnerEnemy gunnerEnemy))
            {
                Health gunnerHealth = ResolveHealth(gunnerEnemy.gameObject);
                float previousHealth = GetTrackedHealthValue(gunnerHealth);
                Vector3 popupPosition = GetPopupPosition(gunnerEnemy.gameObject, candidate);

                gunnerEnemy.GetDamaged(damage);
                ShowPopup(showPopup, popupPosition, isCrit, gunnerHealth, previousHealth);
                return true;
            }

            if (TryGetDamageableHealthEnemy(candidate, out Health health, out GameObject owner))
            {
                float previousHealth = GetTrackedHealthValue(health);
                Vector3 popupPosition = GetPopupPosition(owner, candidate);

                // This is the only branch that passes the instigator along.
                health.Damage(damage, instigator, 0f, 0.05f, Vector3.up);
                ShowPopup(showPopup, popupPosition, isCrit, health, previousHealth);
                return true;
            }

            return false;
        }

        /// <summary>
        /// For the two specific enemy types, a missing Health still counts as damageable; otherwise
        /// tracked health must be above 0. The generic branch applies its own AI, tag and alive
        /// checks.
        /// </summary>
        public static bool IsDamageableEnemy(GameObject candidate)
        {
            if (candidate == null)
                return false;

            if (TryGetComponentInHierarchy(candidate, out IA_BasicEnemy iaEnemy))
            {
                Health iaEnemyHealth = ResolveHealth(iaEnemy.gameObject);
                return iaEnemyHealth == null || GetTrackedHealthValue(iaEnemyHealth) > 0f;
            }

            if (TryGetDamageableGunnerEnemy(candidate, out GunnerEnemy gunnerEnemy))
            {
                Health gunnerHealth = ResolveHealth(gunnerEnemy.gameObject);
                return gunnerHealth == null || GetTrackedHealthValue(gunnerHealth) > 0f;
            }

            return TryGetDamageableHealthEnemy(candidate, out _, out _);
        }

        /// <summary>
        /// Returns the enemy root rather than the collider, so several colliders of one enemy map
        /// to one key. The IA and gunner branches do not check health here.
        /// </summary>
        public static Transform ResolveTargetTransform(GameObject candidate)
        {
            if (candidate == null)
                return null;

            if (TryGetComponentInHierarchy(candidate, out IA_BasicEnemy iaEnemy))
                return iaEnemy.transform;

            if (TryGetDamageableGunnerEnemy(candidate, out GunnerEnemy gunnerEnemy))
                return gunnerEnemy.transform;

            if (TryGetDamageableHealthEnemy(candidate, out _, out GameObject owner))
                return owner.transform;

            return null;
        }

        /// <summary>
        /// Prefers the bounds center of a collider on the contact object itself, then the first
        /// collider under the target, then the target's position. It returns Vector3.zero when the
        /// target is null.
        /// </summary>
        public static Vector3 GetPopupPosition(GameObject target, GameObject contactObject)
        {
            if (contactObject != null && contactObject.TryGetComponent<Collider2D>(out Collider2D contactCollider))
                return contactCollider.bounds.center;

            Collider2D targetCollider = target != null ? target.GetComponentInChildren<Collider2D>() : null;
            if (targetCollider != null)
                return targetCollider.bounds.center;

            return target != null ? target.transform.position : Vector3.zero;
        }

        private static void ShowPopup(bool showPopup, Vector3 worldPosition, bool isCrit, Health targetHealth, float previousHealth)
        {
            // A negative previous value means no Health was found, since GetTrackedHealthValue
            // returns -1 in that case.
            if (!showPopup || targetHealth == null || previousHealth < 0f)
                return;

            // E.g. 50 before and 42 after shows 8. A hit that leaves health unchanged or higher
            // shows nothing, and the crit feedback plays only alongside a shown number.
            int dealtDamage = Mathf.RoundToInt(previousHealth - GetTrackedHealthValue(targetHealth));
            if (dealtDamage <= 0)
                return;

            DamagePopupSpawner.Instance?.Play(worldPosition, dealtDamage, isCrit);
            if (isCrit)
                CritHitFeedbackSpawner.Instance?.Play(worldPosition);
        }

        private static bool IsCurrentlyInvulnerable(GameObject candidate)
        {
            Health health = ResolveHealth(candidate);
            if (health == null)
                return false;

            Health trackedHealth = health.MasterHealth != null ? health.MasterHealth : health;
            return !trackedHealth.CanTakeDamageThisFrame();
        }

        /// <summary>
        /// -1 marks a missing Health; otherwise the value comes from the master health when one is
        /// set.
        /// </summary>
        private static float GetTrackedHealthValue(Health health)
        {
            if (health == null)
                return -1f;

            return health.MasterHealth != null ? health.MasterHealth.CurrentHealth : health.CurrentHealth;
        }

        private static Health ResolveHealth(GameObject target)
        {
            return TryGetComponentInHierarchy(target, out Health health) ? health : null;
        }

        /// <summary>
        /// Looks only at the candidate object itself, not its parents or children. Colliders
        /// carrying GunnerDetectionZone2D are excluded, and the object must be tagged Enemy or
        /// carry a Health.
        /// </summary>
        private static bool TryGetDamageableGunnerEnemy(GameObject candidate, out GunnerEnemy gunnerEnemy)
        {
            gunnerEnemy = null;
            if (candidate == null)
                return false;

            if (candidate.GetComponent<GunnerDetectionZone2D>() != null)
                return false;

            if (!candidate.CompareTag("Enemy") && candidate.GetComponent<Health>() == null)
                return false;

            gunnerEnemy = candidate.GetComponent<GunnerEnemy>();
            return gunnerEnemy != null;
        }

        /// <summary>
        /// Searches parents first and then children for a Health. Under a Character, only AI
        /// characters qualify; without one, either the health's object or the candidate must be
        /// tagged Enemy. A Health at 0 still qualifies while its master health is above 0.
        /// </summary>
        private static bool TryGetDamageableHealthEnemy(GameObject candidate, out Health health, out GameObject owner)
        {
            health = null;
            owner = null;

            if (candidate == null)
                return false;

            health = candidate.GetComponentInParent<Health>();
            if (health == null)
                health = candidate.GetComponentInChildren<Health>();

            if (health == null)
                return false;

            Character character = health.GetComponentInParent<Character>();
            owner = character != null ? character.gameObject : health.gameObject;

            if (character != null)
            {
                if (character.CharacterType != Character.CharacterTypes.AI)
                    return false;
            }
            else if (!owner.CompareTag("Enemy") && !candidate.CompareTag("Enemy"))
            {
                return false;
            }

            if (health.CurrentHealth <= 0f)
            {
                if (health.MasterHealth == null || health.MasterHealth.CurrentHealth <= 0f)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Checks the object itself, then its parents, then its children, and returns the first
        /// match found.
        /// </summary>
        private static bool TryGetComponentInHierarchy<T>(GameObject target, out T component) where T : Component
        {
            component = null;
            if (target == null)
                return false;

            if (target.TryGetComponent(out component))
                return true;

            component = target.GetComponentInParent<T>();
            if (component != null)
                return true;

            component = target.GetComponentInChildren<T>();
            return component != null;
        }
    }
}
