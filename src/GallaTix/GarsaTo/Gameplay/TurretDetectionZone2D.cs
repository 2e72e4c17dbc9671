/*
 * Forwards trigger enter and exit events from this object's 2D collider to a GunnerTurret2D. If no
 * turret is assigned, it looks one up on this object or a parent.
 */
using UnityEngine;

namespace GallaTix.GarsaTo.Gameplay
{
    [RequireComponent(typeof(Collider2D))]
    public class TurretDetectionZone2D : MonoBehaviour
    {
        [SerializeField] private GunnerTurret2D turret;
        /// <summary>
        /// Reset runs when the component is added or reset in the editor, and it turns the collider
        /// into a trigger so these callbacks fire.
        /// </summary>
        private void Reset() { GetComponent<Collider2D>().isTrigger = true; turret = GetComponentInParent<GunnerTurret2D>(); }
        private void Awake() { if (turret == null) turret = GetComponentInParent<GunnerTurret2D>(); }
        private void OnTriggerEnter2D(Collider2D other) { if (turret != null) turret.PlayerEntered(other); }
        private void OnTriggerExit2D(Collider2D other) { if (turret != null) turret.PlayerExited(other); }
    }
}
