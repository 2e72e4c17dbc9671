/*
 * Decides whether an enemy becomes golden and, if it does, which coin reward it drops, then
 * scatters that reward as coin pickups around a point. TryRollReward picks a band by weight and
 * passes its index to TryCreateRewardForBand, which draws a total coin count and a pickup count
 * from that band's ranges into a GoldenEnemyRewardRoll. Drop then splits the total across the
 * pickups, and SpawnCoin places each one. SpawnCoin takes the coin from ItemDropPool when the
 * prefab has a PickableItem and instantiates it otherwise. The asset holds only serialized
 * settings and does not change them between calls.
 */
using UnityEngine;

namespace GallaTix.GarsaTo.Gameplay
{
    public readonly struct GoldenEnemyRewardRoll
    {
        public GoldenEnemyRewardRoll(int totalCoins, int pickupCount, int bandIndex)
        {
            TotalCoins = totalCoins;
            PickupCount = pickupCount;
            BandIndex = bandIndex;
        }

        public int TotalCoins { get; }
        public int PickupCount { get; }
        public int BandIndex { get; }

        /// <summary>
        /// A roll counts as valid only with at least one coin and one pickup. The default value
        /// that the Try methods leave on failure is therefore invalid, and Drop rejects it.
        /// </summary>
        public bool IsValid => TotalCoins > 0 && PickupCount > 0;
    }

    [CreateAssetMenu(fileName = "GoldenEnemyReward_Profile", menuName = "CashRPG/Enemies/Golden Enemy Reward Profile")]
    public sealed class GoldenEnemyRewardProfileSO : ScriptableObject
    {
        [SerializeField, Range(0f, 1f)] private float goldenChance = 0.02f;
        [SerializeField, Min(1f)] private float healthMultiplier = 2f;

        [SerializeField] private GameObject coinPickupPrefab;
        [SerializeField, Min(0f)] private float spawnRadius = 0.12f;
        [SerializeField, Min(0f)] private float minimumDropRadius = 0.65f;
        [SerializeField, Min(0f)] private float maximumDropRadius = 1.25f;

        [SerializeField] private GoldenEnemyRewardBand[] rewardBands;

        public float GoldenChance => goldenChance;
        public float HealthMultiplier => healthMultiplier;
        public GameObject CoinPickupPrefab => coinPickupPrefab;
        public GoldenEnemyRewardBand[] RewardBands => rewardBands;

        public bool RollGoldenState()
        {
            // Clamping keeps an out-of-range serialized chance usable, and a chance of 0 never
            // rolls golden.
            return Random.value < Mathf.Clamp01(goldenChance);
        }

        public bool TryRollReward(out GoldenEnemyRewardRoll reward)
        {
            reward = default;
            if (rewardBands == null || rewardBands.Length == 0) return false;

            var totalWeight = 0;
            for (var i = 0; i < rewardBands.Length; i++)
            {
                // Null bands and negative weights count as zero, so when no band has a positive
                // weight no reward is rolled.
                if (rewardBands[i] is not null) totalWeight += Mathf.Max(0, rewardBands[i].Weight);
            }

            if (totalWeight <= 0) return false;
            // The integer Random.Range excludes its upper bound, so the roll falls in [0,
            // totalWeight).
            var roll = Random.Range(0, totalWeight);
            for (var i = 0; i < rewardBands.Length; i++)
            {
                var band = rewardBands[i];
                var weight = band != null ? Mathf.Max(0, band.Weight) : 0;
                // Example: with weights 3, 0 and 5 the total is 8, and a roll of 5 goes as
                // follows. Band 0 fails because 5 < 3 is false, leaving 2. Band 1 fails because 2
                // < 0 is false. Band 2 matches because 2 < 5. Zero-weight bands can never match.
                if (roll < weight) return TryCreateRewardForBand(i, out reward);
                roll -= weight;
            }

            return false;
        }

        public bool TryCreateRewardForBand(int bandIndex, out GoldenEnemyRewardRoll reward)
        {
            reward = default;
            if (rewardBands == null || bandIndex < 0 || bandIndex >= rewardBands.Length) return false;

            var band = rewardBands[bandIndex];
            // A band with no positive weight is refused even when its index is requested directly.
            if (band == null || band.Weight <= 0) return false;

            // Bounds entered the wrong way round are swapped, and the minimum is at least 1.
            // Example: MinimumCoins 10 and MaximumCoins 4 give 4..10, and the +1 below makes 10
            // reachable.
            var minimumCoins = Mathf.Max(1, Mathf.Min(band.MinimumCoins, band.MaximumCoins));
            var maximumCoins = Mathf.Max(minimumCoins, Mathf.Max(band.MinimumCoins, band.MaximumCoins));
            var totalCoins = Random.Range(minimumCoins, maximumCoins + 1);

            // Pickups are capped at 64 and at the coin total, so every pickup can carry at least
            // one coin. Example: with 3 coins and a band range of 5..8, both bounds clamp to 3.
            var minimumPickups = Mathf.Clamp(Mathf.Min(band.MinimumPickups, band.MaximumPickups), 1, Mathf.Min(64, totalCoins));
            var maximumPickups = Mathf.Clamp(Mathf.Max(band.MinimumPickups, band.MaximumPickups), minimumPickups, Mathf.Min(64, totalCoins));
            var pickupCount = Random.Range(minimumPickups, maximumPickups + 1);
            reward = new GoldenEnemyRewardRoll(totalCoins, pickupCount, bandIndex);
            return true;
        }

        public bool Drop(Vector3 origin, GoldenEnemyRewardRoll reward)
        {
            if (!reward.IsValid || coinPickupPrefab == null) return false;

            // The roll may come from elsewhere, so the pickup count is clamped again with the same
            // limits.
            var count = Mathf.Clamp(reward.PickupCount, 1, Mathf.Min(64, reward.TotalCoins));
            // Example: 10 coins over 4 pickups gives a base of 2 and a remainder of 2, so two
            // pickups carry 3 coins. startOffset rotates which angle slots receive the extra coin.
            var baseQuantity = reward.TotalCoins / count;
            var remainder = reward.TotalCoins % count;
            var startOffset = Random.Range(0, count);
            var startAngle = Random.Range(0f, 360f);
            for (var i = 0; i < count; i++)
            {
                var quantityIndex = (i + startOffset) % count;
                var quantity = baseQuantity + (quantityIndex < remainder ? 1 : 0);
                // Pickups are spaced evenly around the circle from a random start, each jittered
                // by up to 10 degrees.
                var angle = startAngle + (360f / count * i) + Random.Range(-10f, 10f);
                var direction = new Vector2(Mathf.Cos(angle * Mathf.Deg2Rad), Mathf.Sin(angle * Mathf.Deg2Rad));
                SpawnCoin(origin, quantity, direction);
            }

            return true;
        }

        private void SpawnCoin(Vector3 origin, int quantity, Vector2 direction)
        {
            // Each coin starts up to spawnRadius out from the origin, along the same direction it
            // will bounce.
            var position = origin + (Vector3)(direction * Random.Range(0f, spawnRadius));
            GameObject coin;
            // Prefabs with a PickableItem are taken from the shared ItemDropPool, and any other
            // prefab is instantiated directly.
            if (coinPickupPrefab.TryGetComponent<MoreMountains.TopDownEngine.PickableItem>(out var pickable))
            {
                coin = ItemDropPool.Instance.Get(pickable.gameObject, position, pickable.transform.rotation);
            }
            else
            {
                coin = Instantiate(coinPickupPrefab, position, Quaternion.identity);
                coin.transform.localScale = coinPickupPrefab.transform.localScale;
            }
            if (coin == null) return;

            // Inactive children are included, and both quantity fields are set so that each pickup
            // grants its share of the coins.
            foreach (var picker in coin.GetComponentsInChildren<MoreMountains.InventoryEngine.ItemPicker>(true))
            {
                picker.Quantity = Mathf.Max(1, quantity);
                picker.RemainingQuantity = Mathf.Max(1, quantity);
            }

            var bounce = coin.GetComponent<LootDropBounce>();
            // LootDropBounce is added when missing, so every dropped coin gets the outward bounce
            // between the two drop radii.
            if (bounce == null) bounce = coin.AddComponent<LootDropBounce>();
            bounce.PlayDrop(direction, minimumDropRadius, maximumDropRadius);
        }
    }
}
