/*
 * Describes what an enemy drops and spawns it around a given point when Drop is called. In the
 * guaranteed mode, Drop spawns one weighted pick from bossRewardItems plus a coin bundle. In any
 * other mode, RollOutcome first picks one of five weighted outcomes. Every spawn goes through
 * SpawnPrefab, which takes PickableItem prefabs from ItemDropPool and instantiates everything
 * else. It then writes the quantity onto each ItemPicker and starts a LootDropBounce toward the
 * chosen direction. All randomness comes from UnityEngine.Random.
 */
using MoreMountains.InventoryEngine;
using MoreMountains.TopDownEngine;
using UnityEngine;

namespace GallaTix.GarsaTo.Gameplay
{
    /// <summary>
    /// One candidate in a weighted item list. Entries with a null prefab are skipped, and a
    /// negative weight counts as zero.
    /// </summary>
    [System.Serializable]
    public class EnemyLootItemEntry
    {
        public GameObject prefab;
        [Min(0f)]
        public int weight = 1;
    }

    [CreateAssetMenu(fileName = "EnemyLootProfile", menuName = "CashRPG/Enemies/Enemy Loot Profile")]
    public class EnemyLootProfileSO : ScriptableObject
    {
        [Header("Drop Mode")]
        [SerializeField] private EnemyLootProfileMode dropMode;

        [Header("Outcome Weights")]
        [SerializeField, Min(0f)] private int commonItemWeight = 45;
        [SerializeField, Min(0f)] private int rareItemWeight = 5;
        [SerializeField, Min(0f)] private int singleCoinWeight = 30;
        [SerializeField, Min(0f)] private int coinBundleWeight = 18;
        [SerializeField, Min(0f)] private int nothingWeight = 2;

        [Header("Items")]
        [SerializeField] private EnemyLootItemEntry[] commonItems;
        [SerializeField] private EnemyLootItemEntry[] rareItems;
        [SerializeField] private EnemyLootItemEntry[] bossRewardItems;

        [Header("Coins")]
        [SerializeField] private GameObject coinPickupPrefab;
        [SerializeField, Min(1)] private int singleCoinValue = 1;
        /// <summary>
        /// If the minimum is above the maximum, SpawnCoinBundle swaps them. Both bounds are
        /// inclusive.
        /// </summary>
        [SerializeField, Min(1)] private int coinBundleMin = 3;
        [SerializeField, Min(1)] private int coinBundleMax = 7;
        [SerializeField, Min(1)] private int coinBundleCoinValue = 1;

        [Header("Drop Feel")]
        [SerializeField] private bool useBounce = true;
        /// <summary>
        /// spawnRadius is the largest offset from origin along the drop direction. The two drop
        /// radii are passed on to LootDropBounce.
        /// </summary>
        [SerializeField, Min(0f)] private float spawnRadius = 0.12f;
        [SerializeField, Min(0f)] private float minDropRadius = 0.45f;
        [SerializeField, Min(0f)] private float maxDropRadius = 0.95f;

        public void Drop(Vector3 origin)
        {
            if (dropMode == EnemyLootProfileMode.GuaranteedItemAndCoinBundle)
            {
                SpawnWeightedPrefab(bossRewardItems, origin);
                SpawnCoinBundle(origin);
                return;
            }

            // Nothing has no case in the switch, so it spawns nothing.
            EnemyLootOutcome outcome = RollOutcome();
            switch (outcome)
            {
                case EnemyLootOutcome.CommonItem:
                    SpawnWeightedPrefab(commonItems, origin);
                    break;

                case EnemyLootOutcome.RareItem:
                    SpawnWeightedPrefab(rareItems, origin);
                    break;

                case EnemyLootOutcome.SingleCoin:
                    SpawnCoin(origin, singleCoinValue);
                    break;

                case EnemyLootOutcome.CoinBundle:
                    SpawnCoinBundle(origin);
                    break;
            }
        }

        private EnemyLootOutcome RollOutcome()
        {
            int totalWeight = commonItemWeight + rareItemWeight + singleCoinWeight + coinBundleWeight + nothingWeight;
            if (totalWeight <= 0)
            {
                return EnemyLootOutcome.Nothing;
            }

            // Worked example with the defaults: a roll of 60 passes common (60 minus 45 leaves 15)
            // and rare (15 minus 5 leaves 10). It then lands in single coin because 10 is below
            // 30.
            int roll = Random.Range(0, totalWeight);
            if (ConsumeWeight(ref roll, commonItemWeight)) return EnemyLootOutcome.CommonItem;
            if (ConsumeWeight(ref roll, rareItemWeight)) return EnemyLootOutcome.RareItem;
            if (ConsumeWeight(ref roll, singleCoinWeight)) return EnemyLootOutcome.SingleCoin;
            if (ConsumeWeight(ref roll, coinBundleWeight)) return EnemyLootOutcome.CoinBundle;
            return EnemyLootOutcome.Nothing;
        }

        private static bool ConsumeWeight(ref int roll, int weight)
        {
            // A weight of zero or less is never chosen and does not reduce the roll.
            if (weight <= 0)
            {
                return false;
            }

            if (roll < weight)
            {
                return true;
            }

            roll -= weight;
            return false;
        }

        private void SpawnWeightedPrefab(EnemyLootItemEntry[] entries, Vector3 origin)
        {
            GameObject prefab = RollWeightedPrefab(entries);
            if (prefab == null)
            {
                return;
            }

            SpawnPrefab(prefab, origin, 1);
        }

        private void SpawnCoinBundle(Vector3 origin)
        {
            // Random.Range on ints excludes the upper bound, hence the +1. The defaults of 3 and 7
            // give 3 to 7 coins.
            int minimum = Mathf.Min(coinBundleMin, coinBundleMax);
            int maximum = Mathf.Max(coinBundleMin, coinBundleMax);
            int coinCount = Random.Range(minimum, maximum + 1);
            float baseAngle = Random.Range(0f, 360f);

            for (int i = 0; i < coinCount; i++)
            {
                // Coins are spaced evenly around a random starting angle, with up to 12 degrees of
                // jitter each. For example, 5 coins sit 72 degrees apart.
                float angle = baseAngle + (360f / coinCount * i) + Random.Range(-12f, 12f);
                Vector2 direction = new Vector2(Mathf.Cos(angle * Mathf.Deg2Rad), Mathf.Sin(angle * Mathf.Deg2Rad));
                SpawnCoin(origin, coinBundleCoinValue, direction);
            }
        }

        private void SpawnCoin(Vector3 origin, int value)
        {
            SpawnCoin(origin, value, GetDropDirection());
        }

        private void SpawnCoin(Vector3 origin, int value, Vector2 direction)
        {
            if (coinPickupPrefab == null)
            {
                return;
            }

            // The value is raised to at least 1 before it becomes the pickup quantity. With no
            // coin prefab, nothing spawns.
            SpawnPrefab(coinPickupPrefab, origin, Mathf.Max(1, value), direction);
        }

        private GameObject SpawnPrefab(GameObject prefab, Vector3 origin, int quantity)
        {
            return SpawnPrefab(prefab, origin, quantity, GetDropDirection());
        }

        private GameObject SpawnPrefab(GameObject prefab, Vector3 origin, int quantity, Vector2 direction)
        {
            if (direction == Vector2.zero)
            {
                direction = GetDropDirection();
            }

            // The spawn point lies between 0 and spawnRadius along the same direction the bounce
            // later uses.
            Vector3 spawnPosition = origin + (Vector3)(direction * Random.Range(0f, spawnRadius));
            GameObject instance;
            // A PickableItem prefab is taken from the pool with the prefab's rotation. Anything
            // else is instantiated with no rotation, and the prefab's scale is copied onto it.
            if (prefab.TryGetComponent<PickableItem>(out PickableItem pickablePrefab))
            {
                instance = ItemDropPool.Instance.Get(
                    pickablePrefab.gameObject,
                    spawnPosition,
                    pickablePrefab.transform.rotation);
            }
            else
            {
                instance = Instantiate(prefab, spawnPosition, Quaternion.identity);
                instance.transform.localScale = prefab.transform.localScale;
            }

            ApplyQuantity(instance, quantity);

            if (useBounce && instance != null)
            {
                // A LootDropBounce is added when the instance lacks one, so any prefab can bounce.
                LootDropBounce dropBounce = instance.GetComponent<LootDropBounce>();
                if (dropBounce == null)
                {
                    dropBounce = instance.AddComponent<LootDropBounce>();
                }

                dropBounce.PlayDrop(direction, minDropRadius, maxDropRadius);
            }

            return instance;
        }

        private static void ApplyQuantity(GameObject instance, int quantity)
        {
            if (instance == null)
            {
                return;
            }

            // Both Quantity and RemainingQuantity are set on every ItemPicker on the instance.
            // Item drops pass 1.
            ItemPicker[] pickers = instance.GetComponents<ItemPicker>();
            for (int i = 0; i < pickers.Length; i++)
            {
                if (pickers[i] == null)
                {
                    continue;
                }

                pickers[i].Quantity = quantity;
                pickers[i].RemainingQuantity = quantity;
            }
        }

        private static GameObject RollWeightedPrefab(EnemyLootItemEntry[] entries)
        {
            if (entries == null || entries.Length == 0)
            {
                return null;
            }

            // Two passes over the entries: the first sums the weights of valid entries, and the
            // second subtracts them until the roll goes below zero. For weights 3 and 1, a roll of
            // 3 reaches 0 after the first entry and -1 after the second, so the second is picked.
            int totalWeight = 0;
            for (int i = 0; i < entries.Length; i++)
            {
                if (entries[i] != null && entries[i].prefab != null)
                {
                    totalWeight += Mathf.Max(0, entries[i].weight);
                }
            }

            if (totalWeight <= 0)
            {
                return null;
            }

            int roll = Random.Range(0, totalWeight);
            for (int i = 0; i < entries.Length; i++)
            {
                if (entries[i] == null || entries[i].prefab == null)
                {
                    continue;
                }

                roll -= Mathf.Max(0, entries[i].weight);
                if (roll < 0)
                {
                    return entries[i].prefab;
                }
            }

            return null;
        }

        private static Vector2 GetDropDirection()
        {
            // insideUnitCircle can return the zero vector, whose normalized form is still zero, so
            // Vector2.right is used as a fallback.
            Vector2 direction = Random.insideUnitCircle.normalized;
            return direction != Vector2.zero ? direction : Vector2.right;
        }
    }
}
