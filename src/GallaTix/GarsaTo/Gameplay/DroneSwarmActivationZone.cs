using UnityEngine;

namespace GallaTix.GarsaTo.Gameplay
{
    /// <summary>
    /// Player-only activation surface for a drone encounter. Its collider must
    /// act as a trigger.
    /// </summary>
    public class DroneSwarmActivationZone : MonoBehaviour
    {
        [SerializeField] private DroneSwarmOperator droneOperator;
        [SerializeField] private string playerTag = "Player";

        private void Awake()
        {
            // Falls back to an operator on a parent when none is assigned.
            if (droneOperator == null) droneOperator = GetComponentInParent<DroneSwarmOperator>();
        }

        private void OnTriggerEnter2D(Collider2D other)
        {
            // Only colliders with the player tag trigger the encounter. Activate runs on every
            // such entry, so repeated entries call it again.
            if (droneOperator == null || other == null || !other.CompareTag(playerTag)) return;
            droneOperator.Activate(other.transform);
        }
    }
}
