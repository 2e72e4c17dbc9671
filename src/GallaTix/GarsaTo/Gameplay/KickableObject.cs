/*
 * Pushes this object's Rigidbody2D away from the player's attack when a DamageOnTouch owned by a
 * Player-type Character enters its trigger.
 */
using MoreMountains.TopDownEngine;
using UnityEngine;

namespace GallaTix.GarsaTo.Gameplay
{
    public class KickableObject : MonoBehaviour
    {
        [Header("Colliders")]
        [Tooltip("Trigger collider that detects the player's damage collider on attack.")]
        [SerializeField] private Collider2D triggerCollider;

        [Header("Attack Kick")]
        [SerializeField] private float attackForce = 8f;

        private Rigidbody2D _rb;

        private void Awake()
        {
            _rb = GetComponent<Rigidbody2D>();
        }

        private void OnTriggerEnter2D(Collider2D other)
        {
            DamageOnTouch damage = other.GetComponent<DamageOnTouch>();
            // Ignores colliders without DamageOnTouch, or whose owner is unset.
            if (damage == null || damage.Owner == null)
            {
                return;
            }

            Character character = damage.Owner.GetComponentInParent<Character>();
            if (character == null || character.CharacterType != Character.CharacterTypes.Player)
            {
                return;
            }

            // The direction runs from the attack owner to this object in 2D, so the impulse of
            // attackForce pushes it away from the attacker.
            Vector2 kickDirection = ((Vector2)transform.position - (Vector2)damage.Owner.transform.position).normalized;
            _rb.AddForce(kickDirection * attackForce, ForceMode2D.Impulse);
        }
    }
}
