/*
 * Damages a Player-tagged collider at most once per cooldown while it overlaps this object's
 * trigger. The trigger callbacks keep a contact count and the latest player collider. Update
 * applies the damage, shows a popup and pushes the player away. Health changes are read from
 * MasterHealth when it is set.
 */
using System.Collections.Generic;
using MoreMountains.TopDownEngine;
using UnityEngine;

namespace GallaTix.GarsaTo.Gameplay
{
    public class ContactDamage : MonoBehaviour
    {
        [SerializeField] private float contactDamage = 2f;
        [SerializeField] private float cooldown = 1f;
        [SerializeField] private float invincibilityDuration = 0.5f;
        [SerializeField] private Vector3 knockbackForce = new Vector3(10f, 10f, 0f);

        /// <summary>
        /// Negative infinity lets the first contact hit at once. After a hit at 3.2 seconds with a
        /// cooldown of 1, the next hit waits until 4.2.
        /// </summary>
        private float _lastDamageTime = float.NegativeInfinity;
        private Health _health;
        private SlimeCombatController2D _combatController;
        private Collider2D _playerCollider;
        /// <summary>
        /// Counts overlapping player colliders, so contact continues while any of them still
        /// overlaps. _playerCollider holds only the last one that entered.
        /// </summary>
        private int _playerContacts;

        private void Awake()
        {
            _health = GetComponent<Health>();
            _combatController = GetComponent<SlimeCombatController2D>();
        }

        private void OnTriggerEnter2D(Collider2D other)
        {
            if (!other.CompareTag("Player")) return;

            _playerContacts++;
            _playerCollider = other;
        }

        private void OnTriggerExit2D(Collider2D other)
        {
            if (!other.CompareTag("Player")) return;

            // The clamp at zero keeps an exit without a counted enter from driving the count
            // negative.
            _playerContacts = Mathf.Max(0, _playerContacts - 1);
            if (_playerContacts == 0)
                _playerCollider = null;
        }

        private void Update()
        {
            if (_playerContacts == 0 || _playerCollider == null) return;

            Collider2D damagedCollider = _playerCollider;
            // A disabled or inactive player collider resets tracking, so polling stops until a new
            // enter.
            if (!damagedCollider.enabled || !damagedCollider.gameObject.activeInHierarchy)
            {
                _playerContacts = 0;
                _playerCollider = null;
                return;
            }

            if (Time.time < _lastDamageTime + cooldown) return;

            // A dead hazard does no contact damage.
            if (_health != null && _health.CurrentHealth <= 0f) return;

            Health health = damagedCollider.GetComponent<Health>();
            if (health == null || health.CurrentHealth <= 0f) return;

            // Points from this hazard to the player; if both share a position, normalized gives a
            // zero vector.
            Vector3 knockbackDirection = (damagedCollider.transform.position - transform.position).normalized;
            TopDownController topDownController = damagedCollider.GetComponent<TopDownController>();
            float previousHealth = GetTrackedHealthValue(health);

            health.Damage(contactDamage, gameObject, 0f, invincibilityDuration, knockbackDirection, (List<TypedDamage>)null);
            TryShowDamagePopup(health, damagedCollider, previousHealth);

            if (GetTrackedHealthValue(health) > 0f
                && topDownController != null
                && topDownController.isActiveAndEnabled)
            {
                if (_combatController != null && _combatController.CombatSpacingActive)
                {
                    // Recoil happens only when the hit actually lowered health, so a hit absorbed
                    // by invincibility gives none.
                    if (GetTrackedHealthValue(health) < previousHealth)
                        _combatController.ApplyContactRecoil(health, knockbackDirection);
                }
                else
                {
                    // Pushes away from this hazard; the force vector's length gives the strength
                    // ((10,10,0) is about 14.1).
                    topDownController.Impact(knockbackDirection, knockbackForce.magnitude);
                }
            }

            // The cooldown restarts after every call to Damage, even one that did not lower
            // health.
            _lastDamageTime = Time.time;
        }

        private static void TryShowDamagePopup(Health damagedHealth, Collider2D damagedCollider, float previousHealth)
        {
            // CharacterHealth targets get no popup here, and a negative previous value marks a
            // missing health reading.
            if (damagedHealth == null || damagedHealth is CharacterHealth || previousHealth < 0f) return;

            // 10 to 8 shows 2, while 10 to 9.6 rounds to 0 and shows nothing.
            int shownDamage = Mathf.RoundToInt(previousHealth - GetTrackedHealthValue(damagedHealth));
            if (shownDamage <= 0) return;

            Vector3 popupPosition = damagedCollider != null
                ? damagedCollider.bounds.center
                : damagedHealth.transform.position;

            DamagePopupSpawner.Instance?.Play(popupPosition, shownDamage, false);
        }

        private static float GetTrackedHealthValue(Health health)
        {
            // -1 marks a missing health, which TryShowDamagePopup treats as unknown.
            if (health == null) return -1f;

            return health.MasterHealth != null ? health.MasterHealth.CurrentHealth : health.CurrentHealth;
        }
    }
}
