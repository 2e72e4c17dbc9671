/*
 * Forwards this object's 2D trigger and collision callbacks to two C# events, passing true on
 * enter and false on exit, together with the other GameObject. SetEnabled and IsEnabled both act
 * on the whole GameObject's own active flag.
 */
using System;
using UnityEngine;

namespace GallaTix.GarsaTo.Gameplay
{
    [RequireComponent(typeof(Collider2D))]
    [RequireComponent(typeof(Rigidbody2D))]
    public class PhysicsEventSensor2D : MonoBehaviour
    {
        public event Action<bool, GameObject> OnTrigger;
        public event Action<bool, GameObject> OnCollision;

        /// <summary>
        /// Reads activeSelf, so this stays true even while an inactive parent keeps the object out
        /// of the scene.
        /// </summary>
        public bool IsEnabled => gameObject.activeSelf;

        public void SetEnabled(bool enabled)
        {
            gameObject.SetActive(enabled);
        }

        private void OnTriggerEnter2D(Collider2D other)
        {
            OnTrigger?.Invoke(true, other.gameObject);
        }

        private void OnTriggerExit2D(Collider2D other)
        {
            OnTrigger?.Invoke(false, other.gameObject);
        }

        private void OnCollisionEnter2D(Collision2D collision)
        {
            OnCollision?.Invoke(true, collision.gameObject);
        }

        private void OnCollisionExit2D(Collision2D collision)
        {
            OnCollision?.Invoke(false, collision.gameObject);
        }
    }
}
