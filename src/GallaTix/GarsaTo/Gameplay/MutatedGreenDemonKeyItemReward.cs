/*
 * Drops a physical key pickup once when the owner's Health reports death, unless the named player
 * inventory already holds the key item. The listener is attached in OnEnable and removed in
 * OnDisable. Each enable clears the once-only flag. If no item with an ID or no pickup prefab is
 * set, a warning is logged and nothing drops.
 */
using UnityEngine;
using MoreMountains.InventoryEngine;
using MoreMountains.TopDownEngine;

namespace GallaTix.GarsaTo.Gameplay
{
    [DisallowMultipleComponent]
    public sealed class MutatedGreenDemonKeyItemReward : MonoBehaviour
    {
        [SerializeField] private Health health;
        [SerializeField] private InventoryItem keyItem;
        [SerializeField] private string keyInventoryName = "KoalaKeyInventory";
        [SerializeField] private string playerId = "Player1";
        [SerializeField] private GameObject pickupPrefab;
        [SerializeField] private Vector2 dropOffset = new Vector2(0f, 0.35f);
        [SerializeField, Min(0f)] private float minimumDropRadius = 0.5f;
        [SerializeField, Min(0f)] private float maximumDropRadius = 0.9f;

        private bool _processedDeath;

        private void Awake()
        {
            if (health is null) health = GetComponent<Health>();
        }

        private void OnEnable()
        {
            _processedDeath = false;
            if (health == null) health = GetComponent<Health>();
            health?.OnDead?.AddListener(GrantReward);
        }

        private void OnDisable()
        {
            health?.OnDead?.RemoveListener(GrantReward);
        }

        private void GrantReward()
        {
            if (_processedDeath) return;
            // The flag is set before the configuration checks, so a misconfigured reward is not
            // retried until the component is enabled again.
            _processedDeath = true;

            if (keyItem == null || string.IsNullOrWhiteSpace(keyItem.ItemID))
            {
                Debug.LogWarning("[MutatedGreenDemon] The key-item reward is not configured.", this);
                return;
            }

            if (pickupPrefab == null)
            {
                Debug.LogWarning("[MutatedGreenDemon] The physical key-item pickup prefab is not configured.", this);
                return;
            }

            Inventory inventory = Inventory.FindInventory(keyInventoryName, playerId);
            // If the inventory cannot be found, the drop still happens.
            if (inventory != null && inventory.GetQuantity(keyItem.ItemID) > 0) return;

            Vector3 dropPosition = transform.position + (Vector3)dropOffset;
            GameObject instance = Object.Instantiate(pickupPrefab, dropPosition, pickupPrefab.transform.rotation);
            if (instance == null) return;

            LootDropBounce bounce = instance.GetComponent<LootDropBounce>();
            // A pickup prefab without a LootDropBounce gets one added, so every drop plays the
            // bounce.
            if (bounce == null) bounce = instance.AddComponent<LootDropBounce>();

            // Picks a random direction on the unit circle and passes it to PlayDrop along with the
            // configured minimum and maximum radius.
            Vector2 direction = Random.insideUnitCircle.normalized;
            bounce.PlayDrop(direction, minimumDropRadius, maximumDropRadius);
        }
    }
}
