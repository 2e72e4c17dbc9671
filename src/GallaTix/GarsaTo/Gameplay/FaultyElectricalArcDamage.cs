/*
 * Damages and knocks back the player while they touch an active electrical arc. Configure supplies
 * the hit values, and SetArcActive switches the arc on and off. The trigger callbacks collect
 * player colliders. Each frame, Update prunes those colliders, resolves each to a Health only
 * once, and hits it if its cooldown has passed. Cooldowns live in a static dictionary, so they are
 * shared by every arc. No damage is applied while a farm investment canvas or the property
 * purchase panel is open.
 */
using System.Collections.Generic;
using MoreMountains.TopDownEngine;
using UnityEngine;

namespace GallaTix.GarsaTo.Gameplay
{
    [DisallowMultipleComponent]
    public sealed class FaultyElectricalArcDamage : MonoBehaviour
    {
        /// <summary>
        /// Static and keyed by Health instance ID, so a player touching two arcs is still hit at
        /// most once per cooldown across all of them.
        /// </summary>
        private static readonly Dictionary<int, float> NextAllowedDamageTimeByHealth = new Dictionary<int, float>();

        private readonly HashSet<Collider2D> _playerContacts = new HashSet<Collider2D>();
        /// <summary>
        /// Cleared each frame, so several colliders of one player resolve to a single hit per
        /// frame.
        /// </summary>
        private readonly HashSet<Health> _processedHealth = new HashSet<Health>();

        private EdgeCollider2D _edgeCollider;
        private GameObject _instigator;
        private float _damage;
        private float _cooldown;
        private float _invincibilityDuration;
        private float _knockbackForce;
        private bool _arcActive;

        /// <summary>
        /// Runs before a scene loads when play starts, so cooldown times from an earlier play
        /// session cannot block damage.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStaticState()
        {
            NextAllowedDamageTimeByHealth.Clear();
        }

        internal void Configure(EdgeCollider2D edgeCollider, GameObject instigator, float damage, float cooldown,
            float invincibilityDuration, float knockbackForce)
        {
            _edgeCollider = edgeCollider;
            // Without an instigator, this arc's own GameObject is reported as the damage source.
            _instigator = instigator != null ? instigator : gameObject;
            // Negative values clamp to 0; a damage of 0 makes Update return at once.
            _damage = Mathf.Max(0f, damage);
            _cooldown = Mathf.Max(0f, cooldown);
            _invincibilityDuration = Mathf.Max(0f, invincibilityDuration);
            _knockbackForce = Mathf.Max(0f, knockbackForce);
        }

        internal void SetArcActive(bool active)
        {
            _arcActive = active;
            if (!active)
            {
                // Deactivation forgets contacts; OnTriggerStay2D adds them back while the player
                // still overlaps, once the arc is active again.
                _playerContacts.Clear();
            }
        }

        private void OnTriggerEnter2D(Collider2D other)
        {
            if (IsPlayerCollider(other))
            {
                _playerContacts.Add(other);
            }
        }

        private void OnTriggerExit2D(Collider2D other)
        {
            if (other != null)
            {
                _playerContacts.Remove(other);
            }
        }

        private void OnTriggerStay2D(Collider2D other)
        {
            // Stay also adds contacts, so a player already standing in the arc, or dropped by
            // SetArcActive(false), is picked up without a new enter event.
            if (IsPlayerCollider(other))
            {
                _playerContacts.Add(other);
            }
        }

        private void OnDisable()
        {
            _arcActive = false;
            _playerContacts.Clear();
            _processedHealth.Clear();
        }

        private void Update()
        {
            if (!_arcActive || _damage <= 0f || _playerContacts.Count == 0 || IsPlayerProtectedByInvestmentUi())
            {
                return;
            }

            float now = Time.time;
            _processedHealth.Clear();
            // Prunes colliders that were destroyed, disabled or deactivated, since those may leave
            // without an exit callback.
            _playerContacts.RemoveWhere(collider => collider == null || !collider.enabled || !collider.gameObject.activeInHierarchy);

            foreach (Collider2D playerCollider in _playerContacts)
            {
                Health playerHealth = ResolvePlayerHealth(playerCollider);

                // Skips dead players and any Health already handled this frame.
                if (playerHealth == null || playerHealth.CurrentHealth <= 0f || !_processedHealth.Add(playerHealth))
                {
                    continue;
                }

                int healthId = playerHealth.GetInstanceID();
                // Example: with a cooldown of 0.8 and a hit at time 10, this Health is skipped by
                // every arc until time 10.8.
                if (NextAllowedDamageTimeByHealth.TryGetValue(healthId, out float nextAllowedTime) &&
                    now < nextAllowedTime)
                {
                    continue;
                }

                Vector3 attackPoint = playerHealth.transform.position;
                // Damage points away from the closest spot on the arc's edge line, or from this
                // transform's position when no edge collider is set.
                Vector3 axisDirection = _edgeCollider != null
                    ? (Vector3)_edgeCollider.ClosestPoint(attackPoint)
                    : transform.position;
                Vector3 damageDirection = (attackPoint - axisDirection).normalized;
                // A player lying on the line gives a near-zero vector, so straight up is used
                // instead.
                if (damageDirection.sqrMagnitude < 0.001f)
                {
                    damageDirection = Vector3.up;
                }

                playerHealth.Damage(_damage, _instigator, 0f, _invincibilityDuration, damageDirection);
                // The next allowed time is recorded after every Damage call, whatever Health did
                // with it.
                NextAllowedDamageTimeByHealth[healthId] = now + _cooldown;

                // There is no knockback on a killing hit or when the force is 0.
                if (playerHealth.CurrentHealth <= 0f || _knockbackForce <= 0f)
                {
                    continue;
                }

                TopDownController playerController = ResolvePlayerController(playerCollider);
                if (playerController != null && playerController.isActiveAndEnabled)
                {
                    playerController.Impact(damageDirection, _knockbackForce);
                }
            }
        }

        private static bool IsPlayerProtectedByInvestmentUi()
        {
            if (FarmInvestCanvasController.IsAnyCanvasOpen)
            {
                return true;
            }

            // The purchase panel also blocks damage, but only when an instance exists and reports
            // that it is open.
            PropertyPurchaseDecisionPanel purchasePanel = PropertyPurchaseDecisionPanel.Instance;
            return purchasePanel != null && purchasePanel.IsOpen;
        }

        private static bool IsPlayerCollider(Collider2D collider)
        {
            if (collider == null)
            {
                return false;
            }

            if (collider.CompareTag("Player"))
            {
                return true;
            }

            return collider.attachedRigidbody != null && collider.attachedRigidbody.CompareTag("Player");
        }

        private static Health ResolvePlayerHealth(Collider2D collider)
        {
            if (collider == null)
            {
                return null;
            }

            // Prefers the Health on the attached rigidbody's object, then searches the collider
            // and its parents. ResolvePlayerController below uses the same order.
            if (collider.attachedRigidbody != null)
            {
                Health rigidbodyHealth = collider.attachedRigidbody.GetComponent<Health>();
                if (rigidbodyHealth != null)
                {
                    return rigidbodyHealth;
                }
            }

            return collider.GetComponentInParent<Health>();
        }

        private static TopDownController ResolvePlayerController(Collider2D collider)
        {
            if (collider == null)
            {
                return null;
            }

            if (collider.attachedRigidbody != null)
            {
                TopDownController rigidbodyController = collider.attachedRigidbody.GetComponent<TopDownController>();
                if (rigidbodyController != null)
                {
                    return rigidbodyController;
                }
            }

            return collider.GetComponentInParent<TopDownController>();
        }
    }
}
