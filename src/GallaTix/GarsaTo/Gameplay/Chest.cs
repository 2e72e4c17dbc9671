/*
 * A one-time loot container that gives either a random coin amount or an inventory item when the
 * player interacts with it. Interact decides the outcome. A successful opening runs
 * ChestInteracting, which shows the obtained-item canvas, starts a four-second timer and saves
 * progress; Update ticks that timer, and its TimerEnded event hides the canvas again. The isUsed
 * flag blocks repeat opening, is written by OnSave and is read back by OnLoad, which redraws an
 * opened chest through SetOpened.
 */
using GallaTix.GarsaTo.Handlers;
using MoreMountains.InventoryEngine;
using MoreMountains.Tools;
using MoreMountains.TopDownEngine;
using System;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace GallaTix.GarsaTo.Gameplay
{
    public class Chest : MMPersistentBase, IInteractor, IMinimapInsides, MMEventListener<TimeCounterEvent>
    {
        [Header("Item")]
        [SerializeField] private InventoryItem itemToGive;
        [SerializeField] private int itemQuantity;
        [SerializeField] private int minCoins, maxCoins;

        [Header("Components")]
        [SerializeField] private SpriteRenderer m_SpriteRenderer;
        [SerializeField] private GameObject obtainedCanvas;
        [SerializeField] private Image obtainedItem;
        [SerializeField] private Text quantityText;
        [SerializeField] private Sprite openedSprite, closedSprite;
        [SerializeField] private SpriteRenderer minimapIcon;
        [Tooltip("Optional light object disabled when the chest opens. Leave empty for chests without a light.")]
        [SerializeField] private Transform chestLight;

        [Header("Audio Effects")]
        [SerializeField] private AudioSource audioSource;
        [SerializeField] private AudioClip audioClip;

        [Header("Debug")]
        [MMReadOnly][SerializeField] private bool isUsed;

        /// <summary>
        /// Each chest has its own timer, and OnMMEvent uses this reference to pick out that timer's
        /// events.
        /// </summary>
        [NonSerialized] private TimerCounter _timerCounter;
        private Inventory _currentInventory;
        /// <summary>
        /// True only from opening until the display timer ends, and gates ticking in Update.
        /// </summary>
        private bool _openChest;

        public bool IsUsed => isUsed;

        #region ChestLogic
        void Awake()
        {
            _timerCounter = new TimerCounter();
            _openChest = false;
        }

        void Start()
        {
            // Default lookup only; Interact replaces it with the item's own target inventory
            // before anything is saved.
            _currentInventory = Inventory.FindInventory("KoalaMainInventory", "Player1");
            // Whatever sprite the renderer starts with becomes the closed look that Restart
            // returns to.
            closedSprite = m_SpriteRenderer.sprite;
            obtainedCanvas.SetActive(false);
            SetActiveMinimapIcon(false);
        }

        void Update()
        {
            if (!_openChest) return;

            _timerCounter.UpdateTimer();
        }

        /// <summary>
        /// Restores a previously opened chest after scene/save restore.
        /// </summary>
        public void SetOpened()
        {
            isUsed = true;
            gameObject.SetActive(true);
            m_SpriteRenderer.sprite = openedSprite;
            SetActiveChestLight(false);
            UpdateChestCounter();
        }

        void UpdateChestCounter()
        {
            // Called from SetOpened after isUsed is set, so a restore reports Open.
            ChestEvent.Trigger(this, isUsed ? ChestActionType.Open : ChestActionType.Closed);
        }

        void NotifyChestOpened()
        {
            ChestEvent.Trigger(this, ChestActionType.OpenSave);
        }

        void PersistChestProgress()
        {
            if (_currentInventory != null)
                _currentInventory.SaveInventory();

            // The chest is saved here only when the persistence manager is of the extended type;
            // otherwise this step is skipped.
            if (MMPersistentSingleton<MMPersistenceManager>.Instance is MMPersistanceManagerExtended persistence)
                persistence.SavePersistentObject(this);
        }

        public void Interact()
        {
            if (!isUsed)
            {
                #region Chest Send Item
                string targetInventoryName = itemToGive.TargetInventoryName;
                string playerID = LevelManager.Instance.Players[0].PlayerID;
                string itemID = itemToGive.ItemID;

                // The inventory is resolved from the item, so the full-check and the later save
                // use the item's target inventory.
                _currentInventory = Inventory.FindInventory(targetInventoryName, playerID);
                bool isInventoryFull = _currentInventory.IsFull;

                // Coins bypass the inventory, so a chest holding coins opens even when the
                // inventory is full.
                if (itemID == "Coin")
                {
                    // Unity's integer Random.Range excludes the upper bound, so minCoins 5 and
                    // maxCoins 10 give 5 to 9 coins, while equal bounds give exactly that number.
                    // The roll overwrites itemQuantity.
                    itemQuantity = UnityEngine.Random.Range(minCoins, maxCoins);
                    MoneyHandler.AddMoneyToPlayer(itemQuantity, ItemSourceType.Chest);
                    ChestInteracting();
                    return;
                }

                // A full inventory leaves the chest closed and unused, so the player can come back
                // after making space.
                if (isInventoryFull)
                {
                    ChestEvent.Trigger(this, ChestActionType.InventoryFilled);
                    return;
                }

                string itemPlayerID = LevelManager.Instance.Players[0].PlayerID;

                // The pick is requested through an inventory event, and the chest is marked opened
                // right after the event is raised.
                MMInventoryEvent.Trigger(MMInventoryEventType.Pick, null, _currentInventory.name, itemToGive, itemQuantity, 0, itemPlayerID, ItemSourceType.Chest);
                #endregion

                ChestInteracting();
            }
        }

        void ChestInteracting()
        {
            isUsed = true;
            _openChest = true;
            m_SpriteRenderer.sprite = openedSprite;

            obtainedCanvas.SetActive(true);

            obtainedItem.sprite = itemToGive.Icon;

            string jsonData;
            jsonData = JsonUtility.ToJson(new ActionData()
            {
                type = "Chest",
                action = "Open",
                scene = SceneManager.GetActiveScene().name,
                save_id = GameDataSaveLoaderController.SaveId
            });
            ApiManager.Instance.PostRequest("actions", jsonData, (response) =>
            {
            }, true);

            // The listener stays subscribed only while the canvas is shown, because HideItemPicked
            // unsubscribes it.
            EventRegister.MMEventStartListening<TimeCounterEvent>(this);

            // When these four seconds run out, OnMMEvent hides the obtained-item canvas.
            _timerCounter.StartCounting(4f);
            audioSource.PlayOneShot(audioClip);
            SetActiveChestLight(false);
            PersistChestProgress();
            NotifyChestOpened();
        }

        void HideItemPicked()
        {
            _openChest = false;
            EventRegister.MMEventStopListening<TimeCounterEvent>(this);

            // Unsubscribing comes before these checks, so the listener is removed even when the
            // canvas is missing or already hidden.
            if (obtainedCanvas == null) return;

            if (!obtainedCanvas.activeInHierarchy) return;

            obtainedCanvas.SetActive(false);
        }

        void SetActiveChestLight(bool isActive)
        {
            if (chestLight == null) return;

            chestLight.gameObject.SetActive(isActive);
        }

        [ContextMenu("Reset")]
        public void Restart()
        {
            m_SpriteRenderer.sprite = closedSprite;
            isUsed = false;
        }
        #endregion

        #region MinimapLogic
        public void SetActiveInside(bool isActive)
        {
            SetActiveMinimapIcon(isActive);
        }

        void SetActiveMinimapIcon(bool isActive)
        {
            minimapIcon.gameObject.SetActive(isActive);
        }
        #endregion

        #region SAVE

        public override string OnSave()
        {
            return JsonUtility.ToJson(new ChestData { isUsedSaved = isUsed });
        }

        public override void OnLoad(string data)
        {
            // Null data means nothing was saved for this chest, so it keeps its scene state.
            if (data == null) return;
            var _data = JsonUtility.FromJson<ChestData>(data);

            isUsed = _data.isUsedSaved;
            if (isUsed) SetOpened();
        }

        public virtual void OnMMEvent(TimeCounterEvent eventType)
        {
            // TimeCounterEvent is shared by all timers, so only the end of this chest's own timer
            // closes its canvas.
            if (eventType.EventSender == _timerCounter && eventType.EventType == TimeCounterTypes.TimerEnded)
                HideItemPicked();
        }
        #endregion
    }
}
