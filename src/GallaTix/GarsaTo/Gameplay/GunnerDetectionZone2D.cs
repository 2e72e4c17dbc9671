/*
 * Forwards trigger enter and exit events from this collider to the GunnerEnemy it belongs to. The
 * gunner's own tag checks and counting decide whether an event concerns a player.
 */
using UnityEngine;

namespace GallaTix.GarsaTo.Gameplay
{
    [RequireComponent(typeof(Collider2D))]
    public class GunnerDetectionZone2D : MonoBehaviour
    {
        [SerializeField] private GunnerEnemy gunner;

        private void Reset()
        {
            // Reset runs when the component is added in the editor. Making the collider a trigger
            // is what lets the OnTrigger callbacks fire.
            GetComponent<Collider2D>().isTrigger = true;
            gunner = GetComponentInParent<GunnerEnemy>();
        }

        private void Awake()
        {
            // This finds the parent gunner at runtime when none was assigned in the inspector.
            if (gunner == null) gunner = GetComponentInParent<GunnerEnemy>();
        }

        private void OnTriggerEnter2D(Collider2D other)
        {
            if (gunner != null) gunner.PlayerEntered(other);
        }

        private void OnTriggerExit2D(Collider2D other)
        {
            if (gunner != null) gunner.PlayerExited(other);
        }
    }
}
