/*
 * Takes coins from the player at most once per cooldown while a Player-tagged collider overlaps
 * this object's trigger and both sides are alive. Contact is tracked by counting enters and exits,
 * and tracking resets when the tracked collider is disabled or inactive.
 */
using GallaTix.GarsaTo.Handlers;
using MoreMountains.InventoryEngine;
using MoreMountains.TopDownEngine;
using UnityEngine;

namespace GallaTix.GarsaTo.Gameplay
{
    public class ContactMoneyLoss : MonoBehaviour
    {
        [SerializeField] private int coinsLostOnContact = 1;
        [SerializeField] private float cooldown = 1f;
        [SerializeField] private ItemSourceType source = ItemSourceType.Enemy;

        private float _lastMoneyLossTime = float.NegativeInfinity;
        private Health _health;
        private Collider2D _playerCollider;
        private int _playerContacts;

        private void Awake()
        {
            _health = GetComponent<Health>();
        }

        private void OnTriggerEnter2D(Collider2D other)
        {
            if (!other.CompareTag("Player")) return;

            _playerContacts++;
            _playerCollider = other;
        }

        private void OnTriggerExit2D(Collider2D other)
        {
            if (!other.CompareTag("Player")) return;

            _playerContacts = Mathf.Max(0, _playerContacts - 1);
            if (_playerContacts == 0)
                _playerCollider = null;
        }

        private void Update()
        {
            if (_playerContacts == 0 || _playerCollider == null) return;

            if (!_playerCollider.enabled || !_playerCollider.gameObject.activeInHierarchy)
            {
                _playerContacts = 0;
                _playerCollider = null;
                return;
            }

            // The cooldown counts from the last actual coin removal.
            if (Time.time < _lastMoneyLossTime + cooldown) return;

            if (_health != null && _health.CurrentHealth <= 0f) return;

            Health health = _playerCollider.GetComponent<Health>();
            if (health == null || health.CurrentHealth <= 0f) return;

            if (MoneyHandler.instance == null || coinsLostOnContact <= 0) return;

            // Never takes more than the player holds: with 3 lost per contact and 2 coins held, 2
            // are removed.
            int coinsToRemove = Mathf.Min(coinsLostOnContact, MoneyHandler.instance.CoinsQuantity);
            // With no coins to take, nothing is removed and the cooldown does not restart, so
            // coins are lost as soon as the player has some again.
            if (coinsToRemove <= 0) return;

            MoneyHandler.LessMoneyToPlayer(coinsToRemove, source);

            _lastMoneyLossTime = Time.time;
        }
    }
}
