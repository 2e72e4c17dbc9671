/*
 * Saves player progress as one JSON string in PlayerPrefs under a single key, and restores it into
 * the scene. Awake reads and deserializes the stored JSON, or starts from a new GameData. The
 * Start coroutine waits one frame, restores money, time, health, attack level and inventory into
 * the player, marks chests and pickable items by GameObject name, then hands mission data to
 * MissionsManager. SaveAllGame rebuilds gameData from the live scene in the same categories and
 * serializes it. Chests and pickables are matched only by name, so saves and loads must see the
 * same parents with stable, distinct names.
 */
using System.Collections;
using System.Collections.Generic;
using GallaTix.GarsaTo.Entities;
using GallaTix.GarsaTo.Gameplay;
using GallaTix.GarsaTo.UI;
using MoreMountains.InventoryEngine;
using MoreMountains.TopDownEngine;
using UnityEngine;

namespace GallaTix.GarsaTo.Handlers
{
    public class LocalStorageHandler : MonoBehaviour
    {
        #region SerializeFields

        /// <summary>
        /// Catalogue that maps saved item IDs back to item assets. A saved ID that is not in this
        /// list is dropped on load without a warning.
        /// </summary>
        [SerializeField] private List<InventoryItem> availableItems;
        [SerializeField] private TimeOfDayHandler timeOfDayHandler;
        [SerializeField] private MoneyHandler moneyHandler;
        [SerializeField] private MissionsManager missionsManager;
        [SerializeField] private Inventory inventory;
        [SerializeField] private EquipablesHandler equipablesHandler;
        [SerializeField] private UI_Quests uiQuests;
        
        [Header("Component Parents")]
        [SerializeField] private Transform chestsParent;
        [SerializeField] private Transform npcsParent;
        [SerializeField] private Transform pickableItemsParent;

        #endregion
        
        #region Variables

        /// <summary>
        /// Cached by LoadPlayerFeatures and reused by SavePlayerAttributes, which resolves them
        /// again if they are still null.
        /// </summary>
        private CharacterBattle characterBattle;
        private Health playerHealth;
        /// <summary>
        /// Holds the data loaded in Awake until Start applies it. Each SaveAllGame replaces it.
        /// </summary>
        private GameData gameData;
        /// <summary>
        /// Awake, ClearSavedData and SaveAllGame all use this one key, so changing it leaves
        /// earlier saves unread.
        /// </summary>
        private const string DATA_KEY = "Player_Data";

        #endregion

        #region Unity functions

        // Loads local storage saved data if exists at Awake phase.
        private void Awake()
        {
            // On first run, or after ClearSavedData, every load step runs against a new GameData
            // and applies its default values.
            if(PlayerPrefs.HasKey(DATA_KEY))
            {
                var dataJson = PlayerPrefs.GetString(DATA_KEY);
                gameData = JsonUtility.FromJson<GameData>(dataJson);
                Debug.Log("Loading data: " + dataJson);
            }
            else
            {
                gameData = new GameData();
            }
        }

        /// <summary>
        /// Clears saved data. Can be executed from the inspector.
        /// </summary>
        [ContextMenu("Clear saved data")]
        public void ClearSavedData()
        {
            // Only deletes the stored string. The running session keeps its state, and a later
            // SaveAllGame writes it again.
            PlayerPrefs.DeleteKey(DATA_KEY);
        }

        /// <summary>
        /// Start is a coroutine so it can yield before loading.
        /// </summary>
        private IEnumerator Start()
        {
            // Delay respawn until after LevelManager has spawned the player.
            yield return new WaitForEndOfFrame();

            // The load steps after this one do not depend on the player, so chests,
            // collectables and missions still load when this returns early.
            LoadPlayerFeatures();
            LoadChests();
            LoadCollectables();
            // The manager is optional. It receives npcsParent along with the saved mission data.
            if (missionsManager != null) missionsManager.LoadMission(gameData.missionsData, npcsParent);
        }

        #endregion

        #region Load methods

        /// <summary>
        /// Load player features
        /// </summary>
        private void LoadPlayerFeatures()
        {
            // This return comes before the money and time setters, so without an inventory those
            // values are not restored either.
            if (inventory == null)
            {
                Debug.LogWarning($"{nameof(LocalStorageHandler)} on {name} is missing its inventory reference.", this);
                return;
            }

            var inventoryOwner = ResolveInventoryOwner();
            if (inventoryOwner == null)
            {
                Debug.LogWarning($"{nameof(LocalStorageHandler)} on {name} couldn't resolve an inventory owner for {inventory.name}.", this);
                return;
            }

            // Either component may be missing. Each one is null-checked before use.
            playerHealth = inventoryOwner.GetComponent<Health>();
            characterBattle = inventoryOwner.GetComponent<CharacterBattle>();
            // moneyHandler and timeOfDayHandler are used without null checks, so both must be
            // assigned in the inspector.
            moneyHandler.SetMoney(gameData.money);
            timeOfDayHandler.SetTime(gameData.timeElapsed);
            if (playerHealth != null) playerHealth.SetHealth(gameData.health);
            if (characterBattle != null) characterBattle.ChangeDamageDoneByWeapon(gameData.attackLevel);
            foreach (var item in gameData.obtainedItems)
            {
                // Find returns the first match, so if availableItems holds duplicate IDs, the
                // earliest entry wins.
                var inventoryItem = availableItems.Find(i => i.ItemID == item.itemId);
                if (inventoryItem != null)
                {
                    // Skip the inventory's persisted default items. EquipablesHandler has already
                    // added and equipped them, and restoring the saved stack count would duplicate
                    // them on load.
                    if (equipablesHandler != null && equipablesHandler.HasDefaultItem(inventoryItem.ItemID, out _))
                    {
                        continue;
                    }

                    // Each saved stack is added by its own call. Two saved stacks of one ID, for
                    // example 3 and 2, become two AddItem calls of 3 and 2.
                    inventory.AddItem(inventoryItem, item.quantity);
                }
            }
        }

        /// <summary>
        /// Prefers the inventory's own owner. Otherwise it takes the first player registered with
        /// LevelManager and also sets that player as owner, so later calls return it directly. It
        /// returns null when neither exists. Both callers check that inventory is not null first.
        /// </summary>
        private GameObject ResolveInventoryOwner()
        {
            if (inventory.Owner != null)
            {
                return inventory.Owner;
            }

            var levelManager = LevelManager.Instance;
            if (levelManager != null && levelManager.Players != null && levelManager.Players.Count > 0)
            {
                var playerGameObject = levelManager.Players[0].gameObject;
                inventory.SetOwner(playerGameObject);
                return playerGameObject;
            }

            return null;
        }

        /// <summary>
        /// Only saved entries with isOpened set have an effect. Saved closed chests, and chests not
        /// in the save, keep their scene state.
        /// </summary>
        private void LoadChests()
        {
            var chestComponents = ResolveComponentsFromParent<Chest>(chestsParent, nameof(chestsParent));
            foreach (var storedChest in gameData.chests)
            {
                var chest = chestComponents.Find(c => c.name == storedChest.name);
                if (chest != null && storedChest.isOpened)
                {
                    chest.SetOpened();
                }
            }
        }

        /// <summary>
        /// Same rule as chests: only entries marked picked change anything, and unknown names are
        /// ignored.
        /// </summary>
        private void LoadCollectables()
        {
            var pickableItems = ResolveComponentsFromParent<PickableItem>(pickableItemsParent, nameof(pickableItemsParent));
            foreach (var itemPicked in gameData.pickedItems)
            {
                var pickableItem = pickableItems.Find(p => p.name == itemPicked.name);
                if (pickableItem != null && itemPicked.picked)
                {
                    pickableItem.SetPicked();
                }
            }
        }

        #endregion

        #region Save Methods

        /// <summary>
        /// Saves all game data in player prefs as JSON.
        /// </summary>
        public void SaveAllGame()
        {
            // A new GameData keeps the lists from adding to entries left over from the load or
            // from an earlier save.
            gameData = new GameData();

            SavePlayerAttributes();
            SaveInventoryItems();
            SaveCollectables();
            SaveChests();
            SaveMissions();
            
            // Serialization runs only after all five collectors have filled gameData. The second
            // argument turns on indented, readable JSON.
            var json = JsonUtility.ToJson(gameData, true);
            PlayerPrefs.SetString(DATA_KEY, json);
            // uiQuests is not null-checked. The confirmation shows for 2 seconds after the data
            // has been written.
            uiQuests.ShowQuestMessage("Juego Guardado", 2f);
            Debug.Log("Data Saved: " + json);
        }

        /// <summary>
        /// Save player states such as coins, time elapsed, etc.
        /// </summary>
        private void SavePlayerAttributes()
        {
            gameData.money = moneyHandler.CoinsQuantity;
            gameData.timeElapsed = timeOfDayHandler.ElapsedTime;
            // playerHealth and characterBattle are only set by LoadPlayerFeatures; if it returned
            // early, they are resolved here from the inventory owner when possible.
            if ((playerHealth == null || characterBattle == null) && inventory != null)
            {
                var inventoryOwner = ResolveInventoryOwner();
                if (inventoryOwner != null)
                {
                    playerHealth = inventoryOwner.GetComponent<Health>();
                    characterBattle = inventoryOwner.GetComponent<CharacterBattle>();
                }
            }
            // If neither reference can be resolved, health and attackLevel keep GameData's
            // defaults, and those are what a later load applies.
            if (playerHealth != null) gameData.health = playerHealth.CurrentHealth;
            if (characterBattle != null) gameData.attackLevel = characterBattle.DamageLevel;
        }

        /// <summary>
        /// Save the inventory items
        /// </summary>
        private void SaveInventoryItems()
        {
            // Empty slots are null entries. Stacks with zero quantity are skipped as well, so only
            // real items are saved.
            foreach (InventoryItem item in inventory.Content)
            {
                if (!ReferenceEquals(item, null) && item.Quantity > 0)
                {
                    gameData.obtainedItems.Add(new ItemObtained(item.ItemID, item.Quantity));
                }
            }
        }

        /// <summary>
        /// Saves the collectables picked
        /// </summary>
        private void SaveCollectables()
        {
            // Every pickable is recorded, picked or not, together with its current IsPicked value.
            var pickableItems = ResolveComponentsFromParent<PickableItem>(pickableItemsParent, nameof(pickableItemsParent));
            foreach (var item in pickableItems)
            {
                var pickableItem = new ItemPicked();
                pickableItem.name = item.name;
                pickableItem.picked = item.IsPicked;
                gameData.pickedItems.Add(pickableItem);
            }
        }
        
        /// <summary>
        /// Saves all the chest opened
        /// </summary>
        private void SaveChests()
        {
            // Every chest is recorded, and its IsUsed value is stored as isOpened.
            var chestComponents = ResolveComponentsFromParent<Chest>(chestsParent, nameof(chestsParent));
            foreach (var chest in chestComponents)
            {
                var chestData = new ChestStoredData();
                chestData.name = chest.name;
                chestData.isOpened = chest.IsUsed;
                gameData.chests.Add(chestData);
            }
        }

        /// <summary>
        /// Save all the state from missions
        /// </summary>
        private void SaveMissions()
        {
            // Without a manager, missionsData keeps GameData's default value.
            if (missionsManager == null) return;

            gameData.missionsData = missionsManager.GetMissionsData();
            var npcs = ResolveComponentsFromParent<NPC>(npcsParent, nameof(npcsParent));
            foreach (var npc in npcs)
            {
                var npcData = npc.GetNPCState();
                // NPC states are appended to the npcs list of the object the manager returned.
                gameData.missionsData.npcs.Add(npcData);
            }
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Resolves components from a parent. Falls back to scene search only if parent is missing (with warning).
        /// </summary>
        private List<T> ResolveComponentsFromParent<T>(Transform parent, string parentFieldName) where T : Component
        {
            // The search includes inactive children, and the parent itself if it carries T.
            if (parent != null)
            {
                var found = new List<T>(parent.GetComponentsInChildren<T>(true));
                return found;
            }

            // The fallback searches the whole scene, including inactive objects, so it can pick up
            // objects outside the intended group.
            var allInstances = FindObjectsOfType<T>(true);
            if (allInstances.Length == 0)
            {
                Debug.LogWarning($"{nameof(LocalStorageHandler)} on {name} is missing {parentFieldName} and couldn't find any {typeof(T).Name} components in the scene.", this);
                // An empty list makes the callers' loops run zero times.
                return new List<T>();
            }

            Debug.LogWarning($"{nameof(LocalStorageHandler)} on {name} is missing {parentFieldName}. Falling back to all scene {typeof(T).Name} components.", this);
            return new List<T>(allInstances);
        }
        
        #endregion
    }
}
