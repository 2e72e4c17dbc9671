// Stand-in for MoreMountains InventoryEngine: item definitions (copied into inventories) and item pickers.
using System;
using UnityEngine;

namespace MoreMountains.InventoryEngine
{
    public enum ItemClasses { Neutral, Armor, Weapon, Ammo, HealthBonus, Money }

    // Level an item comes from; the game compares it and casts it to int.
    public enum ItemSourceLevel { None, Level1, Level2, Level3, Level4, Level5, NonEvolutionaryPart }

    // Ordered from least to most valuable: the game compares rarities with >.
    public enum ItemRarity { None, Common, Rare, Epic, Legendary, Mythical }

    [Serializable]
    public class InventoryItem : ScriptableObject
    {
        // The game's categories, reached from its subclass as BaseItem.CategoryItem.
        public enum CategoryItem { ConsumableItem, KeyItem, QuestItem, QuestLogOnly, Valuable, Salud, Bonus, Revelado }

        public string ItemID;
        public string TargetInventoryName = "MainInventory";
        public bool ForceSlotIndex = false;
        public int TargetIndex = 0;
        public bool Usable = false;
        public bool Consumable = true;
        public int ConsumeQuantity = 1;
        public bool Equippable = false;
        public bool MoveWhenEquipped = true;
        public bool Droppable = true;
        public bool CanMoveObject = true;
        public bool CanSwapObject = true;
        public int Quantity = 1;
        public string ItemName;
        public string ShortDescription;
        [TextArea] public string Description;
        public Sprite Icon;
        public GameObject Prefab;
        public int MaximumStack = 1;
        public int MaximumQuantity = 999999999;
        public ItemClasses ItemClass;
        public string TargetEquipmentInventoryName;
        public AudioClip UsedSound;
        public bool UseDefaultSoundsIfNull = true;
        public int PrizeInStore;
        public ItemSourceLevel SourceLevel;
        public CategoryItem categoryName;

        public virtual bool IsUsable => Usable;
        public virtual bool IsEquippable => Equippable;

        public static bool IsNull(InventoryItem item) => item == null || string.IsNullOrEmpty(item.ItemID);

        public virtual InventoryItem Copy()
        {
            string itemName = name;
            InventoryItem clone = Instantiate(this);
            clone.name = itemName;
            return clone;
        }

        public virtual Inventory TargetInventory(string playerID) => TargetInventoryName == null ? null : Inventory.FindInventory(TargetInventoryName, playerID);
        public virtual Inventory TargetEquipmentInventory(string playerID) => TargetEquipmentInventoryName == null ? null : Inventory.FindInventory(TargetEquipmentInventoryName, playerID);

        public virtual void SpawnPrefab(string playerID)
        {
            Inventory inventory = TargetInventory(playerID);
            if (inventory == null || Prefab == null || inventory.TargetTransform == null) return;
            GameObject dropped = Instantiate(Prefab);
            dropped.transform.position = inventory.TargetTransform.position;
            ItemPicker picker = dropped.GetComponent<ItemPicker>();
            if (picker != null)
            {
                picker.Quantity = Quantity;
                picker.RemainingQuantity = picker.Quantity;
            }
        }

        public virtual bool Pick(string playerID) => true;
        public virtual bool Use(string playerID) => true;
        public virtual bool Equip(string playerID) => true;
        public virtual bool UnEquip(string playerID) => true;
        public virtual void Swap(string playerID) { }
        public virtual bool Drop(string playerID) => true;
    }

    public class ItemPicker : MonoBehaviour
    {
        public InventoryItem Item;
        public int Quantity = 1;
        public bool PickableIfInventoryIsFull = false;
        public bool DisableObjectWhenDepleted = false;
        public int RemainingQuantity { get => _remainingQuantity; set => _remainingQuantity = value; }
        protected int _remainingQuantity = 1;
        protected Inventory _targetInventory;
        protected int _pickedQuantity = 0;

        protected virtual void Start() { Initialization(); }

        public virtual void Initialization()
        {
            if (Item != null) FindTargetInventory(Item.TargetInventoryName);
            _remainingQuantity = Quantity;
        }

        /// <summary>
        /// Only 2D triggers start a pick here; the library's picker also picks on the 3D
        /// OnTriggerEnter.
        /// </summary>
        public virtual void OnTriggerEnter2D(Collider2D collider)
        {
            if (!collider.CompareTag("Player")) return;
            Pick(Item.TargetInventoryName);
        }

        public virtual void Pick() { Pick(Item.TargetInventoryName); }

        public virtual void Pick(string targetInventoryName, string playerID = "Player1")
        {
            FindTargetInventory(targetInventoryName, playerID);
            if (_targetInventory == null) return;
            if (!Pickable()) return;
            DetermineMaxQuantity();
            MMInventoryEvent.Trigger(MMInventoryEventType.Pick, null, Item.TargetInventoryName, Item, _pickedQuantity, 0, playerID);
            if (Item.Pick(playerID))
            {
                RemainingQuantity -= _pickedQuantity;
                PickSuccess();
                DisableObjectIfNeeded();
            }
        }

        protected virtual void DetermineMaxQuantity()
        {
            _pickedQuantity = _targetInventory.NumberOfStackableSlots(Item.ItemID, Item.MaximumStack);
            if (_remainingQuantity < _pickedQuantity) _pickedQuantity = _remainingQuantity;
        }

        public virtual bool Pickable()
        {
            if (!PickableIfInventoryIsFull && _targetInventory.NumberOfFreeSlots == 0)
                return _targetInventory.NumberOfStackableSlots(Item.ItemID, Item.MaximumStack) > 0;
            return true;
        }

        protected virtual void DisableObjectIfNeeded()
        {
            if (DisableObjectWhenDepleted && RemainingQuantity <= 0) gameObject.SetActive(false);
        }

        protected virtual void PickSuccess() { }

        public virtual void FindTargetInventory(string targetInventoryName, string playerID = "Player1")
        {
            if (targetInventoryName == null) return;
            _targetInventory = Inventory.FindInventory(targetInventoryName, playerID);
        }
    }
}
