/*
 * Runs a one-shot chest that picks one of three outcomes by weight: a random coin amount, a
 * weighted item reward, or a weighted enemy spawn. Coins and items are granted at once, and the
 * chest is completed in the same call. The enemy outcome runs as a coroutine that plays a sound,
 * particles and a shake before it spawns the enemy and completes the chest. Completion marks the
 * chest used, opens it, posts an open action record, plays audio and saves inventory and
 * persistence state. A reward panel is shown and later hidden when its timer's end event arrives
 * through OnMMEvent.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.UI;
using MoreMountains.InventoryEngine;
using MoreMountains.Tools;
using MoreMountains.TopDownEngine;

namespace GallaTix.GarsaTo.Gameplay
{
    /// <summary>
    /// The explicit IInteractor members forward to the public Interact and Restart.
    /// </summary>
    public class TrickChest : Chest, IInteractor
    {
        private enum TrickChestOutcome
        {
            Coins,
            Item,
            Enemy
        }

        [Header("Trick Chest Outcome Weights")]
        [SerializeField, Min(0)] private int coinsWeight = 45;
        [SerializeField, Min(0)] private int itemWeight = 35;
        [SerializeField, Min(0)] private int enemyWeight = 20;

        [Header("Coins")]
        [FormerlySerializedAs("minCoins")]
        [SerializeField] private int trickMinCoins = 10;
        [FormerlySerializedAs("maxCoins")]
        [SerializeField] private int trickMaxCoins = 40;
        /// <summary>
        /// Only its icon is used, for the reward panel.
        /// </summary>
        [SerializeField] private InventoryItem coinReference;

        [Header("Items")]
        [SerializeField] private TrickChestItemReward[] itemRewards;

        [Header("Enemies")]
        [SerializeField] private TrickChestEnemyReward[] enemyRewards;

        [Header("Enemy Spawn Sequence")]
        [SerializeField] private Transform shakeTarget;
        [SerializeField, Min(0f)] private float enemyShakeDuration = 0.25f;
        [SerializeField, Min(0f)] private float enemyShakeMagnitude = 0.04f;
        /// <summary>
        /// Extra wait after the shake; zero skips it.
        /// </summary>
        [SerializeField, Min(0f)] private float enemySpawnDelay = 0.1f;
        [SerializeField] private ParticleSystem enemySpawnParticlePrefab;
        [SerializeField] private AudioClip enemyPreSpawnAudioClip;

        [Header("Optional Reward UI")]
        [FormerlySerializedAs("obtainedCanvas")]
        [SerializeField] private GameObject trickObtainedCanvas;
        [FormerlySerializedAs("obtainedItem")]
        [SerializeField] private Image trickObtainedItem;
        [FormerlySerializedAs("quantityText")]
        [SerializeField] private Text trickQuantityText;
        [SerializeField] private Sprite enemyOutcomeSprite;
        /// <summary>
        /// Seconds the reward panel stays up before its timer hides it.
        /// </summary>
        [SerializeField, Min(0.1f)] private float obtainedCanvasDuration = 4f;

        [Header("Audio Effects")]
        [FormerlySerializedAs("audioSource")]
        [SerializeField] private AudioSource trickAudioSource;
        [SerializeField] private AudioClip openAudioClip;
        [SerializeField] private AudioClip enemyAudioClip;
        [Header("Debug")]
        [FormerlySerializedAs("isUsed")]
        [MMReadOnly][SerializeField] private bool trickIsUsed = false;

        /// <summary>
        /// Created in Awake and ticked in Update only while a reward is shown.
        /// </summary>
        [System.NonSerialized] private TimerCounter _rewardTimerCounter;
        /// <summary>
        /// Set in Start to the main inventory. TryGiveItem replaces it with the reward's target
        /// inventory, and PersistProgress saves whichever one is held.
        /// </summary>
        private Inventory _trickInventory;
        private bool _showingReward;
        /// <summary>
        /// Non-null while the enemy coroutine runs, which keeps a second one from starting.
        /// </summary>
        private Coroutine _enemySpawnSequence;

        bool IInteractor.IsUsed => trickIsUsed;

        private void Awake()
        {
            _rewardTimerCounter = new TimerCounter();
        }

        private void Start()
        {
            _trickInventory = Inventory.FindInventory("KoalaMainInventory", "Player1");

            if (trickObtainedCanvas != null)
            {
                trickObtainedCanvas.SetActive(false);
            }
        }

        private void Update()
        {
            if (_showingReward)
            {
                _rewardTimerCounter.UpdateTimer();
            }
        }

        public void Interact()
        {
            if (trickIsUsed)
            {
                return;
            }

            TrickChestOutcome outcome = RollOutcome();

            switch (outcome)
            {
                case TrickChestOutcome.Coins:
                    GiveCoins();
                    break;

                case TrickChestOutcome.Item:
                    // If the item can't be placed (no inventory, or a full one), the chest stays
                    // unused, and the next Interact rolls again.
                    if (!TryGiveItem())
                    {
                        return;
                    }
                    break;

                case TrickChestOutcome.Enemy:
                    // Returns early because CompleteInteraction runs at the end of the coroutine,
                    // not here.
                    if(_enemySpawnSequence == null)
                        _enemySpawnSequence = StartCoroutine(EnemySpawnSequence(outcome));
                    return;
            }

            CompleteInteraction(outcome);
        }

        void IInteractor.Interact()
        {
            Interact();
        }

        /// <summary>
        /// Hides Chest.Restart with new; clearing trickIsUsed first lets Interact run again.
        /// </summary>
        public new void Restart()
        {
            trickIsUsed = false;
            base.Restart();
        }

        void IInteractor.Restart()
        {
            Restart();
        }

        /// <summary>
        /// Builds cumulative bands. Example with the defaults and valid rewards: total 100, so
        /// rolls 0–44 give Coins, 45–79 Item and 80–99 Enemy. With no valid items, the item band
        /// has zero width and Enemy takes 45–64 of a total of 65.
        /// </summary>
        private TrickChestOutcome RollOutcome()
        {
            int sanitizedCoinsWeight = coinsWeight > 0 ? coinsWeight : 0;
            int sanitizedItemWeight = HasValidItemReward() ? Mathf.Max(0, itemWeight) : 0;
            int sanitizedEnemyWeight = HasValidEnemyReward() ? Mathf.Max(0, enemyWeight) : 0;
            int totalWeight = sanitizedCoinsWeight + sanitizedItemWeight + sanitizedEnemyWeight;

            // When every weight is zero, the outcome falls back to coins.
            if (totalWeight <= 0)
            {
                return TrickChestOutcome.Coins;
            }

            // Integer Random.Range excludes the upper bound, so roll runs from 0 to totalWeight −
            // 1.
            int roll = Random.Range(0, totalWeight);

            if (roll < sanitizedCoinsWeight)
            {
                return TrickChestOutcome.Coins;
            }

            roll -= sanitizedCoinsWeight;

            if (roll < sanitizedItemWeight)
            {
                return TrickChestOutcome.Item;
            }

            return TrickChestOutcome.Enemy;

        }

        private void GiveCoins()
        {
            int min = Mathf.Min(trickMinCoins, trickMaxCoins);
            int max = Mathf.Max(trickMinCoins, trickMaxCoins);
            // The + 1 makes the top value reachable; for example, 10 and 40 give 10 to 40
            // inclusive.
            int coins = Random.Range(min, max + 1);

            GallaTix.GarsaTo.Handlers.MoneyHandler.AddMoneyToPlayer(coins, ItemSourceType.Looted);
            // Without a coin reference, the panel shows no icon.
            ShowReward(coinReference != null ? coinReference.Icon : null, coins);
        }

        private bool TryGiveItem()
        {
            TrickChestItemReward reward = RollItemReward();

            // With no usable reward this still counts as success, so the chest completes with
            // nothing given.
            if (reward == null || reward.item == null)
            {
                return true;
            }

            // The first player in the level manager receives the item.
            string playerId = LevelManager.Instance.Players[0].PlayerID;
            string targetInventoryName = reward.item.TargetInventoryName;
            _trickInventory = Inventory.FindInventory(targetInventoryName, playerId);
            if (_trickInventory == null)
            {
                Debug.LogWarning($"TrickChest '{name}' could not find inventory '{targetInventoryName}' for player '{playerId}'.");
                return false;
            }

            // A full inventory raises the chest's InventoryFilled event and leaves the chest
            // unused.
            if (_trickInventory.IsFull)
            {
                ChestEvent.Trigger(this, ChestActionType.InventoryFilled);
                return false;
            }

            // A quantity below 1 is raised to 1.
            int quantity = Mathf.Max(1, reward.quantity);

            MMInventoryEvent.Trigger(MMInventoryEventType.Pick,
                                     null,
                                     _trickInventory.name,
                                     reward.item,
                                     quantity,
                                     0,
                                     playerId,
                                     ItemSourceType.Looted);

            ShowReward(reward.item.Icon, quantity);
            return true;
        }

        /// <summary>
        /// trickIsUsed is set first, so Interact ignores the chest during the shake and the delay.
        /// </summary>
        private IEnumerator EnemySpawnSequence(TrickChestOutcome outcome)
        {
            trickIsUsed = true;

            if(trickAudioSource != null && enemyPreSpawnAudioClip != null)
                trickAudioSource.PlayOneShot(enemyPreSpawnAudioClip);

            PlayEnemySpawnParticles();

            // Waits for the whole shake coroutine to end before continuing.
            yield return ShakeBeforeEnemySpawn();

            if (enemySpawnDelay > 0f)
            {
                yield return new WaitForSeconds(enemySpawnDelay);
            }

            SpawnEnemy();
            CompleteInteraction(outcome);

            // Cleared last, so after a Restart the sequence can run again.
            _enemySpawnSequence = null;
        }

        /// <summary>
        /// Shakes the target in local X and Y with a radius that shrinks linearly to zero, then
        /// puts it back. Example: a magnitude of 0.04 at half the duration gives offsets of up to
        /// 0.02.
        /// </summary>
        private IEnumerator ShakeBeforeEnemySpawn()
        {
            Transform target = shakeTarget != null ? shakeTarget : transform;

            // A zero duration or magnitude skips the shake, leaving the position untouched.
            if (enemyShakeDuration <= 0f || enemyShakeMagnitude <= 0f)
            {
                yield break;
            }

            Vector3 originalLocalPosition = target.localPosition;
            float elapsed = 0f;

            while (elapsed < enemyShakeDuration)
            {
                float progress = 1f - (elapsed / enemyShakeDuration);
                Vector2 offset = Random.insideUnitCircle * enemyShakeMagnitude * progress;
                target.localPosition = originalLocalPosition + new Vector3(offset.x, offset.y, 0f);
                elapsed += Time.deltaTime;
                yield return null;
            }

            target.localPosition = originalLocalPosition;
        }

        private void PlayEnemySpawnParticles()
        {
            if (enemySpawnParticlePrefab == null)
            {
                return;
            }

            ParticleSystem particleInstance = Instantiate(
                enemySpawnParticlePrefab,
                GetEnemySpawnPosition(),
                Quaternion.identity
            );

            particleInstance.Play();

            ParticleSystem.MainModule main = particleInstance.main;
            // Destroyed after the duration plus the largest start lifetime, and never sooner than
            // one second; for example, 0.5 + 0.8 gives 1.3 seconds.
            float lifetime = Mathf.Max(main.duration + main.startLifetime.constantMax, 1f);
            Destroy(particleInstance.gameObject, lifetime);
        }

        private void SpawnEnemy()
        {
            TrickChestEnemyReward reward = RollEnemyReward();

            // With no usable enemy nothing spawns, but the caller still completes the chest.
            if (reward == null || reward.enemyPrefab == null)
            {
                return;
            }

            Vector3 spawnPosition = GetEnemySpawnPosition();
            GameObject enemy = Instantiate(reward.enemyPrefab, spawnPosition, Quaternion.identity);
            AnchorPatrolPathsToSpawnPoint(enemy);

            // Passing quantity 1 shows the enemy sprite with no number.
            ShowReward(enemyOutcomeSprite, 1);

            if (trickAudioSource != null && enemyAudioClip != null)
            {
                trickAudioSource.PlayOneShot(enemyAudioClip);
            }
        }

        /// <summary>
        /// Weighted pick over entries that have an item and a positive weight; both passes use the
        /// same filter, so the bands line up. Example: weights 3 and 1 give a total of 4, so rolls
        /// 0–2 pick the first and 3 picks the second.
        /// </summary>
        private TrickChestItemReward RollItemReward()
        {
            if (itemRewards == null)
            {
                return null;
            }

            int totalWeight = 0;

            for (int i = 0; i < itemRewards.Length; i++)
            {
                TrickChestItemReward reward = itemRewards[i];
                if (reward == null || reward.item == null || reward.weight <= 0)
                {
                    continue;
                }

                totalWeight += reward.weight;
            }

            if (totalWeight <= 0)
            {
                return null;
            }

            int roll = Random.Range(0, totalWeight);

            for (int i = 0; i < itemRewards.Length; i++)
            {
                TrickChestItemReward reward = itemRewards[i];
                if (reward == null || reward.item == null || reward.weight <= 0)
                {
                    continue;
                }

                if (roll < reward.weight)
                {
                    return reward;
                }

                roll -= reward.weight;
            }

            return null;
        }

        /// <summary>
        /// Same two-pass weighted pick as RollItemReward, filtered on the enemy prefab instead of
        /// the item.
        /// </summary>
        private TrickChestEnemyReward RollEnemyReward()
        {
            if (enemyRewards == null)
            {
                return null;
            }

            int totalWeight = 0;

            for (int i = 0; i < enemyRewards.Length; i++)
            {
                TrickChestEnemyReward reward = enemyRewards[i];
                if (reward == null || reward.enemyPrefab == null || reward.weight <= 0)
                {
                    continue;
                }

                totalWeight += reward.weight;
            }

            if (totalWeight <= 0)
            {
                return null;
            }

            int roll = Random.Range(0, totalWeight);

            for (int i = 0; i < enemyRewards.Length; i++)
            {
                TrickChestEnemyReward reward = enemyRewards[i];
                if (reward == null || reward.enemyPrefab == null || reward.weight <= 0)
                {
                    continue;
                }

                if (roll < reward.weight)
                {
                    return reward;
                }

                roll -= reward.weight;
            }

            return null;
        }

        private Vector3 GetEnemySpawnPosition()
        {
            return transform.position;
        }

        // Enemy prefabs carry their own patrol paths (MMPath elements). We
        // instantiate them at the chest center, so we offset every path element
        // by the first element's position — the first point becomes origin and
        // the rest stay relative.
        private static void AnchorPatrolPathsToSpawnPoint(GameObject enemy)
        {
            if (enemy == null)
            {
                return;
            }

            MoreMountains.Tools.MMPath[] paths = enemy.GetComponentsInChildren<MoreMountains.Tools.MMPath>(true);
            for (int p = 0; p < paths.Length; p++)
            {
                MoreMountains.Tools.MMPath path = paths[p];
                // Paths that reference another MMPath, or that have no elements, are left as they
                // are.
                if (path == null || path.ReferenceMMPath != null || path.PathElements == null || path.PathElements.Count == 0)
                {
                    continue;
                }

                MoreMountains.Tools.MMPathMovementElement first = path.PathElements[0];
                // A first point already at zero needs no shift.
                if (first == null || first.PathElementPosition == Vector3.zero)
                {
                    continue;
                }

                Vector3 offset = first.PathElementPosition;
                for (int i = 0; i < path.PathElements.Count; i++)
                {
                    MoreMountains.Tools.MMPathMovementElement element = path.PathElements[i];
                    if (element != null)
                    {
                        element.PathElementPosition -= offset;
                    }
                }
            }
        }

        /// <summary>
        /// Lets RollOutcome give the item outcome zero weight when RollItemReward could pick
        /// nothing.
        /// </summary>
        private bool HasValidItemReward()
        {
            if (itemRewards == null)
            {
                return false;
            }

            for (int i = 0; i < itemRewards.Length; i++)
            {
                TrickChestItemReward reward = itemRewards[i];
                if (reward != null && reward.item != null && reward.weight > 0)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Lets RollOutcome give the enemy outcome zero weight when RollEnemyReward could pick
        /// nothing.
        /// </summary>
        private bool HasValidEnemyReward()
        {
            if (enemyRewards == null)
            {
                return false;
            }

            for (int i = 0; i < enemyRewards.Length; i++)
            {
                TrickChestEnemyReward reward = enemyRewards[i];
                if (reward != null && reward.enemyPrefab != null && reward.weight > 0)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Marks the chest used and opened, then posts an open record with the scene name and save
        /// id. The response is ignored, and no post is sent without an ApiManager instance.
        /// Progress is saved before OpenSave is triggered.
        /// </summary>
        private void CompleteInteraction(TrickChestOutcome outcome)
        {
            trickIsUsed = true;
            SetOpened();

            var evidence = new ActionData
            {
                type = Types.Chest.ToString(),
                action = Actions.Open.ToString(),
                scene = UnityEngine.SceneManagement.SceneManager.GetActiveScene().name,
                save_id = GameDataSaveLoaderController.SaveId
            };

            string postData = JsonUtility.ToJson(evidence);

            if(ApiManager.Instance != null)
            {
                ApiManager.Instance.PostRequest("actions", postData, (response) => {

                }, true);
            }

            if (trickAudioSource != null && openAudioClip != null)
            {
                trickAudioSource.PlayOneShot(openAudioClip);
            }

            PersistProgress();
            ChestEvent.Trigger(this, ChestActionType.OpenSave);
        }

        private void PersistProgress()
        {
            // Saves whichever inventory TryGiveItem last found, or the main inventory from Start.
            if (_trickInventory != null)
            {
                _trickInventory.SaveInventory();
            }

            // The chest is saved only when the persistence singleton is the extended type.
            MMPersistanceManagerExtended persistenceManager = MMPersistentSingleton<MMPersistenceManager>.Instance as MMPersistanceManagerExtended;
            if (persistenceManager != null)
            {
                persistenceManager.SavePersistentObject(this);
            }
        }

        private void ShowReward(Sprite icon, int quantity)
        {
            if (trickObtainedCanvas == null)
            {
                return;
            }

            trickObtainedCanvas.SetActive(true);

            if (trickObtainedItem != null)
            {
                trickObtainedItem.sprite = icon;
                trickObtainedItem.enabled = icon != null;
            }

            if (trickQuantityText != null)
            {
                // A quantity of 1 shows no number; 25 coins show 25.
                trickQuantityText.text = quantity > 1 ? quantity.ToString() : string.Empty;
            }

            // Listening starts with each shown reward and stops in HideReward, so the timer's end
            // event hides the panel.
            this.MMEventStartListening<TimeCounterEvent>();
            _rewardTimerCounter.StartCounting(obtainedCanvasDuration);
            _showingReward = true;
        }

        private void HideReward()
        {
            _showingReward = false;
            this.MMEventStopListening<TimeCounterEvent>();

            if (trickObtainedCanvas != null && trickObtainedCanvas.activeInHierarchy)
            {
                trickObtainedCanvas.SetActive(false);
            }
        }

        /// <summary>
        /// Only the used flag is saved.
        /// </summary>
        public override string OnSave()
        {
            TrickChestData data = new TrickChestData
            {
                isUsedSaved = trickIsUsed
            };

            return JsonUtility.ToJson(data);
        }

        public override void OnLoad(string data)
        {
            // Null data leaves the current state unchanged.
            if (data == null)
            {
                return;
            }

            TrickChestData loadedData = JsonUtility.FromJson<TrickChestData>(data);
            trickIsUsed = loadedData.isUsedSaved;

            // Restores the opened look; a false flag leaves the chest as it is.
            if (trickIsUsed)
            {
                SetOpened();
            }
        }

        public override void OnMMEvent(TimeCounterEvent eventType)
        {
            // The sender check ignores end events from any other timer.
            if (eventType.EventSender == _rewardTimerCounter && eventType.EventType == TimeCounterTypes.TimerEnded)
            {
                HideReward();
            }
        }
    }
}
