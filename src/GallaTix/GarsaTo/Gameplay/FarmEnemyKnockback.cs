/*
 * Pushes the player along a direction at a speed that falls linearly to zero over a set duration,
 * stepped by physics updates. The static Apply checks its input and looks for the player's
 * TopDownController and Rigidbody2D on the Health object, then its parents, then its children. On
 * first use it adds a receiver component to the Health object. The receiver suspends free
 * movement, moves the body with MovePosition each FixedUpdate, and restores the controller when
 * time runs out, the player dies, the body stops simulating or the component is disabled.
 */
using MoreMountains.TopDownEngine;
using UnityEngine;

namespace GallaTix.GarsaTo.Gameplay
{
    internal static class FarmEnemyPlayerKnockback
    {
        public static void Apply(Health playerHealth, Vector2 direction, float speed, float duration)
        {
            if (playerHealth == null || speed <= 0f || duration <= 0f)
            {
                return;
            }

            // A near-zero direction cannot be normalized into a usable vector, so the push falls
            // back to straight up.
            if (direction.sqrMagnitude <= Mathf.Epsilon)
            {
                direction = Vector2.up;
            }

            direction.Normalize();
            GameObject owner = playerHealth.gameObject;
            TopDownController controller = ResolveComponent<TopDownController>(owner);
            Rigidbody2D body = ResolveComponent<Rigidbody2D>(owner);
            // Only simulated dynamic bodies are pushed; otherwise the call returns before any
            // receiver is added.
            if (body == null || !body.simulated || body.bodyType != RigidbodyType2D.Dynamic)
            {
                return;
            }

            FarmEnemyPlayerKnockbackReceiver receiver =
                owner.GetComponent<FarmEnemyPlayerKnockbackReceiver>();
            if (receiver == null)
            {
                receiver = owner.AddComponent<FarmEnemyPlayerKnockbackReceiver>();
            }

            receiver.Apply(playerHealth, controller, body, direction, speed, duration);
        }

        /// <summary>
        /// Looks on the object itself, then its parents, then its children; a null owner gives
        /// null.
        /// </summary>
        private static T ResolveComponent<T>(GameObject owner)
            where T : Component
        {
            if (owner == null)
            {
                return null;
            }

            T component = owner.GetComponent<T>();
            if (component != null)
            {
                return component;
            }

            component = owner.GetComponentInParent<T>();
            return component != null ? component : owner.GetComponentInChildren<T>();
        }
    }

    [DisallowMultipleComponent]
    public sealed class FarmEnemyPlayerKnockbackReceiver : MonoBehaviour
    {
        private Health _health;
        private TopDownController _controller;
        private Rigidbody2D _body;
        private Vector2 _direction;
        private float _initialSpeed;
        private float _duration;
        private float _elapsed;
        /// <summary>
        /// The controller's FreeMovement value as it was before the knockback, put back by Finish.
        /// </summary>
        private bool _freeMovementBeforeKnockback;
        private bool _active;

        public void Apply(
            Health health,
            TopDownController controller,
            Rigidbody2D body,
            Vector2 direction,
            float speed,
            float duration)
        {
            _health = health;
            _controller = controller;
            _body = body;
            _direction = direction.normalized;
            _initialSpeed = Mathf.Max(0f, speed);
            // At least one physics step, so the push lasts at least one FixedUpdate and the
            // division in FixedUpdate never divides by zero.
            _duration = Mathf.Max(Time.fixedDeltaTime, duration);
            _elapsed = 0f;

            // Captured only when no knockback is running, so a hit during a knockback does not
            // record the forced false value and Finish restores the earlier setting.
            if (!_active)
            {
                _freeMovementBeforeKnockback = _controller == null || _controller.FreeMovement;
            }

            _active = true;
            if (_controller != null)
            {
                _controller.SetMovement(Vector3.zero);
                _controller.FreeMovement = false;
            }

            // Clears existing velocity so the body moves only by the MovePosition displacement in
            // FixedUpdate.
            _body.linearVelocity = Vector2.zero;
        }

        private void FixedUpdate()
        {
            if (!_active)
            {
                return;
            }

            if (_health == null || _health.CurrentHealth <= 0f || _body == null || !_body.simulated)
            {
                Finish();
                return;
            }

            // Speed eases linearly. With speed 10, duration 0.2 and a 0.02 step, the first step
            // moves 10 × 0.02 = 0.2 units. The sixth step, at elapsed 0.1, moves 5 × 0.02 = 0.1
            // units. The tenth step brings elapsed to about 0.2 and finishes.
            float normalized = Mathf.Clamp01(_elapsed / _duration);
            float speed = Mathf.Lerp(_initialSpeed, 0f, normalized);
            Vector2 displacement = _direction * speed * Time.fixedDeltaTime;
            _body.MovePosition(_body.position + displacement);
            _elapsed += Time.fixedDeltaTime;

            if (_elapsed >= _duration)
            {
                Finish();
            }
        }

        private void OnDisable()
        {
            Finish();
        }

        /// <summary>
        /// Returns at once when inactive, so OnDisable after a normal finish does not restore the
        /// controller a second time.
        /// </summary>
        private void Finish()
        {
            if (!_active)
            {
                return;
            }

            _active = false;
            if (_body != null)
            {
                _body.linearVelocity = Vector2.zero;
            }

            if (_controller != null)
            {
                _controller.SetMovement(Vector3.zero);
                _controller.FreeMovement = _freeMovementBeforeKnockback;
            }
        }
    }
}
