/*
 * Trigger pickup that hands its definition to the touching player's powerup controller, adding the
 * controller when none exists. A collider counts as the player through its own tag or its
 * rigidbody's tag. The Character is looked up on the rigidbody, then the collider, then the
 * collider's parents. The pickup destroys itself only when the controller accepted the powerup and
 * destroyOnPickup is set, so a rejected pickup stays in the scene.
 */
using MoreMountains.TopDownEngine;
using UnityEngine;

namespace GallaTix.GarsaTo.Minigames.Roguelike
{
    [RequireComponent(typeof(Collider2D))]
    public sealed class RoguelikePowerupPickup : MonoBehaviour
    {
        [SerializeField] private RoguelikePowerupDefinition definition;
        [SerializeField] private bool destroyOnPickup = true;

        public RoguelikePowerupDefinition Definition => definition;

        /// <summary>
        /// Runs when the component is added or reset in the editor, making the collider a trigger
        /// so OnTriggerEnter2D fires.
        /// </summary>
        private void Reset()
        {
            var collider = GetComponent<Collider2D>();
            if (collider != null)
            {
                collider.isTrigger = true;
            }
        }

        private void OnTriggerEnter2D(Collider2D collision)
        {
            if (!IsPlayerCollider(collision) || definition == null)
            {
                return;
            }

            var character = collision.attachedRigidbody != null
                ? collision.attachedRigidbody.GetComponent<Character>()
                : collision.GetComponent<Character>();
            if (character == null)
            {
                character = collision.GetComponentInParent<Character>();
            }

            if (character == null)
            {
                return;
            }

            var controller = character.GetComponent<RoguelikePlayerPowerupController>();
            if (controller == null)
            {
                // A controller added here has no arena bound, so its ApplyPowerup returns false
                // and this pickup is kept.
                controller = character.gameObject.AddComponent<RoguelikePlayerPowerupController>();
            }

            if (controller.ApplyPowerup(definition) && destroyOnPickup)
            {
                Destroy(gameObject);
            }
        }

        private static bool IsPlayerCollider(Collider2D collision)
        {
            // && binds tighter than ||, so the rigidbody tag is checked only when a rigidbody
            // exists.
            return collision != null
                   && (collision.CompareTag("Player")
                       || collision.attachedRigidbody != null
                       && collision.attachedRigidbody.CompareTag("Player"));
        }
    }
}
