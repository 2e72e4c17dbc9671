/*
 * Marks a 2D trigger area as a heat zone and holds its damage rate, overlay color and flicker
 * range. While the player overlaps it, enter and every stay event register it with the shared
 * controller, which picks one zone among all registered ones. Exit unregisters it. A collider
 * counts as the player if it or its attached rigidbody has the Player tag, or if a parent
 * Character has the Player type. Reset turns the collider into a trigger when the component is
 * added.
 */
using MoreMountains.TopDownEngine;
using UnityEngine;

namespace GallaTix.GarsaTo.Gameplay.Level4
{
    [RequireComponent(typeof(Collider2D))]
    public class AshRouteHeatProfileZone : MonoBehaviour
    {
        /// <summary>
        /// Checked first when several zones overlap. HeatIntensity only breaks ties.
        /// </summary>
        [SerializeField] private int priority;
        [SerializeField, Min(0f)] private float damagePerSecond = 1f;
        [SerializeField, Range(0f, 1f)] private float heatIntensity = 1f;
        [SerializeField] private Color overlayColor = new Color(1f, 0.28f, 0.08f, 0.55f);
        [Header("Overlay Flicker")]
        [SerializeField, Min(0f)] private float overlayMinIntensity = 0.15f;
        [SerializeField, Min(0f)] private float overlayMaxIntensity = 1f;
        [SerializeField, Min(0.01f)] private float overlayFlickerSpeed = 8f;

        public int Priority => priority;
        public float DamagePerSecond => damagePerSecond;
        public float HeatIntensity => heatIntensity;
        public Color OverlayColor => overlayColor;
        public float OverlayMinIntensity => overlayMinIntensity;
        public float OverlayMaxIntensity => overlayMaxIntensity;
        public float OverlayFlickerSpeed => overlayFlickerSpeed;

        private void Reset()
        {
            // Runs when the component is added or reset in the editor. RequireComponent guarantees
            // the collider exists.
            GetComponent<Collider2D>().isTrigger = true;
        }

        private void OnTriggerEnter2D(Collider2D other)
        {
            if (!IsPlayerCollider(other))
            {
                return;
            }

            AshRouteHeatController.Instance?.RegisterZone(this);
        }

        private void OnTriggerStay2D(Collider2D other)
        {
            if (!IsPlayerCollider(other))
            {
                return;
            }

            // Registering again on stay restores the zone after the controller prunes it while
            // disabled or clears its lists. The controller ignores duplicates, and nothing happens
            // when no controller exists.
            AshRouteHeatController.Instance?.RegisterZone(this);
        }

        private void OnTriggerExit2D(Collider2D other)
        {
            if (!IsPlayerCollider(other))
            {
                return;
            }

            AshRouteHeatController.Instance?.UnregisterZone(this);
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
