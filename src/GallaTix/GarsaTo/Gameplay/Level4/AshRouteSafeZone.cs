/*
 * Marks a 2D trigger area that suspends heat while the player overlaps it and IsSafeActive is
 * true. It registers with the controller on enter and on every stay event, unregisters on exit,
 * and uses the same player check as the heat zones. With a shrine linked, it works only once that
 * shrine is activated.
 */
using MoreMountains.TopDownEngine;
using UnityEngine;

namespace GallaTix.GarsaTo.Gameplay.Level4
{
    [RequireComponent(typeof(Collider2D))]
    public class AshRouteSafeZone : MonoBehaviour
    {
        [SerializeField] private AshRouteShrineTarget activatedShrineTarget;
        [SerializeField] private bool safeWhenNoShrineTarget = true;

        /// <summary>
        /// With no shrine linked, the inspector flag decides. Otherwise the shrine's activation
        /// state does.
        /// </summary>
        public bool IsSafeActive => activatedShrineTarget == null
            ? safeWhenNoShrineTarget
            : activatedShrineTarget.IsActivated;

        private void Reset()
        {
            GetComponent<Collider2D>().isTrigger = true;
        }

        private void OnTriggerEnter2D(Collider2D other)
        {
            if (!IsPlayerCollider(other))
            {
                return;
            }

            AshRouteHeatController.Instance?.RegisterSafeZone(this);
        }

        private void OnTriggerStay2D(Collider2D other)
        {
            if (!IsPlayerCollider(other))
            {
                return;
            }

            // Registering again on stay restores the zone after the controller prunes or clears
            // it. The controller ignores duplicates.
            AshRouteHeatController.Instance?.RegisterSafeZone(this);
        }

        private void OnTriggerExit2D(Collider2D other)
        {
            if (!IsPlayerCollider(other))
            {
                return;
            }

            AshRouteHeatController.Instance?.UnregisterSafeZone(this);
        }

        private static bool IsPlayerCollider(Collider2D other)
        {
            if (other == null)
            {
                return false;
            }

            if (other.CompareTag("Player"))
            {
                return true;
            }

            if (other.attachedRigidbody != null && other.attachedRigidbody.CompareTag("Player"))
            {
                return true;
            }

            Character character = other.GetComponentInParent<Character>();
            return character != null && character.CharacterType == Character.CharacterTypes.Player;
        }
    }
}
