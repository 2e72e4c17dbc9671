// Stand-in for MoreMountains InventoryEngine: inventories of item slots (stacking, use, equip, drop) saved through MMSaveLoadManager.
using System;
using System.Collections.Generic;
using MoreMountains.Tools;
using UnityEngine;

namespace MoreMountains.InventoryEngine
{
    [Serializable]
    public class SerializedInventory
    {
        public Inventory.InventoryTypes InventoryType;
        public bool DrawContentInInspector = false;
        public string[] ContentType;
        public int[] ContentQuantity;
    }

    public class Inventory : MonoBehaviour, MMEventListener<MMInventoryEvent>, MMEventListener<MMGameEvent>
    {
        public enum InventoryTypes { Main, Equipment }

        public static List<Inventory> RegisteredInventories;
        public static string _resourceItemPath = "Items/";
        public static string _saveFolderName = "InventoryEngine/";
        public const string _saveFileExtension = ".inventory";

        public string PlayerID = "Player1";
        public InventoryItem[] Content = new InventoryItem[0];
        public InventoryTypes InventoryType = InventoryTypes.Main;
        public Transform TargetTransform;
        public bool Persistent = true;
        public bool ResetThisInventorySaveOnStart = false;
        public bool DrawContentInInspector = false;
        public GameObject Owner { get; set; }
        protected InventoryItem _loadedInventoryItem;

        /// <summary>
        /// Registered inventories are dropped on each EngineRuntime reset, a hook that the
        /// MoreMountains library does not have.
        /// </summary>
        static Inventory() { EngineRuntime.OnReset += () => RegisteredInventories = null; }

        public int NumberOfFreeSlots => Content.Length - NumberOfFilledSlots;
        public bool IsFull => NumberOfFreeSlots <= 0;

        public int NumberOfFilledSlots
        {
            get
            {
                int count = 0;
                foreach (InventoryItem item in Content) if (!InventoryItem.IsNull(item)) count++;
                return count;
            }
        }

        public static Inventory FindInventory(string inventoryName, string playerID)
        {
            if (inventoryName == null || RegisteredInventories == null) return null;
            foreach (Inventory inventory in RegisteredInventories)
                if (inventory != null && inventory.name == inventoryName && inventory.PlayerID == playerID) return inventory;
            return null;
        }

        protected virtual void Awake() { RegisterInventory(); }

        public virtual void RegisterInventory()
        {
            if (RegisteredInventories == null) RegisteredInventories = new List<Inventory>();
            RegisteredInventories.RemoveAll(inventory => inventory == null);
            if (!RegisteredInventories.Contains(this)) RegisteredInventories.Add(this);
        }

        protected virtual void Start() { if (ResetThisInventorySaveOnStart) ResetSavedInventory(); }

        public virtual void SetOwner(GameObject newOwner) { Owner = newOwner; }

        public virtual int NumberOfStackableSlots(string searchedItemID, int maxStackSize)
        {
            int stackable = 0;
            foreach (InventoryItem item in Content)
            {
                if (InventoryItem.IsNull(item)) stackable += maxStackSize;
                else if (item.ItemID == searchedItemID) stackable += maxStackSize - item.Quantity;
            }
            return stackable;
        }

        protected virtual int CapMaxQuantity(InventoryItem item, int quantity) => Mathf.Min(quantity, item.MaximumQuantity - GetQuantity(item.ItemID));

        public virtual bool AddItem(InventoryItem itemToAdd, int quantity)
        {
            // A null item gives false here with no log, whereas the library's AddItem logs a
            // warning before returning false.
            if (itemToAdd == null) return false;
            quantity = CapMaxQuantity(itemToAdd, quantity);
            if (itemToAdd.MaximumStack > 1)
            {
                foreach (int index in InventoryContains(itemToAdd.ItemID))
                {
                    InventoryItem stack = Content[index];
                    if (stack.Quantity >= itemToAdd.MaximumStack) continue;
                    stack.Quantity += quantity;
                    if (stack.Quantity > stack.MaximumStack)
                    {
                        int rest = stack.Quantity - stack.MaximumStack;
                        stack.Quantity = stack.MaximumStack;
                        AddItem(itemToAdd, rest);
                    }
                    ContentChanged();
                    return true;
                }
            }
            if (NumberOfFilledSlots >= Content.Length) return false;
            while (quantity > 0)
            {
                int part = Mathf.Min(quantity, Mathf.Max(1, itemToAdd.MaximumStack));
                if (!AddItemToArray(itemToAdd, part)) break;
                quantity -= part;
            }
            ContentChanged();
            return true;
        }

        public virtual bool AddItemAt(InventoryItem itemToAdd, int quantity, int destinationIndex)
        {
            if (itemToAdd == null || destinationIndex < 0 || destinationIndex >= Content.Length) return false;
            quantity = CapMaxQuantity(itemToAdd, quantity);
            InventoryItem current = Content[destinationIndex];
            if (!InventoryItem.IsNull(current))
            {
                if (current.ItemID != itemToAdd.ItemID || current.MaximumStack <= 1) return false;
                current.Quantity += quantity;
            }
            else
            {
                Content[destinationIndex] = itemToAdd.Copy();
                Content[destinationIndex].Quantity = quantity;
            }
            ContentChanged();
            return true;
        }

        protected virtual bool AddItemToArray(InventoryItem itemToAdd, int quantity)
        {
            for (int i = 0; i < Content.Length; i++)
            {
                if (!InventoryItem.IsNull(Content[i])) continue;
                Content[i] = itemToAdd.Copy();
                Content[i].Quantity = quantity;
                return true;
            }
            return false;
        }

        protected virtual bool RemoveItemFromArray(int i)
        {
            if (i < 0 || i >= Content.Length) return false;
            Content[i] = null;
            return true;
        }

        public virtual void ResizeArray(int newSize)
        {
            var resized = new InventoryItem[newSize];
            for (int i = 0; i < Mathf.Min(newSize, Content.Length); i++) resized[i] = Content[i];
            Content = resized;
        }

        public virtual int GetQuantity(string searchedItemID)
        {
            int total = 0;
            foreach (int index in InventoryContains(searchedItemID)) total += Content[index].Quantity;
            return total;
        }

        public virtual List<int> InventoryContains(string searchedItemID)
        {
            var found = new List<int>();
            for (int i = 0; i < Content.Length; i++)
                if (!InventoryItem.IsNull(Content[i]) && Content[i].ItemID == searchedItemID) found.Add(i);
            return found;
        }

        public virtual List<int> InventoryContains(ItemClasses searchedClass)
        {
            var found = new List<int>();
            for (int i = 0; i < Content.Length; i++)
                if (!InventoryItem.IsNull(Content[i]) && Content[i].ItemClass == searchedClass) found.Add(i);
            return found;
        }

        public virtual bool RemoveItem(int i, int quantity)
        {
            if (i < 0 || i >= Content.Length || InventoryItem.IsNull(Content[i]) || quantity <= 0) return false;
            Content[i].Quantity -= quantity;
            bool removed = true;
            if (Content[i].Quantity <= 0) removed = RemoveItemFromArray(i);
            ContentChanged();
            return removed;
        }

        public virtual bool RemoveItemByID(string itemID, int quantity)
        {
            if (quantity < 1 || string.IsNullOrEmpty(itemID)) return false;
            int left = quantity;
            foreach (int index in InventoryContains(itemID))
            {
                int held = Content[index].Quantity;
                RemoveItem(index, left);
                left -= held;
                if (left <= 0) return true;
            }
            return false;
        }

        public virtual bool DestroyItem(int i)
        {
            if (i < 0 || i >= Content.Length) return false;
            Content[i] = null;
            ContentChanged();
            return true;
        }

        public virtual void EmptyInventory()
        {
            Content = new InventoryItem[Content.Length];
            ContentChanged();
        }

        protected virtual void ContentChanged()
        {
            MMInventoryEvent.Trigger(MMInventoryEventType.ContentChanged, null, name, null, 0, 0, PlayerID);
        }

        public virtual bool UseItem(InventoryItem item, int index, InventorySlot slot = null)
        {
            if (index < 0 || index >= Content.Length || InventoryItem.IsNull(Content[index]))
            {
                MMInventoryEvent.Trigger(MMInventoryEventType.Error, slot, name, null, 0, index, PlayerID);
                return false;
            }
            if (!item.IsUsable) return false;
            if (item.Use(PlayerID))
            {
                MMInventoryEvent.Trigger(MMInventoryEventType.ItemUsed, slot, name, item.Copy(), 0, index, PlayerID);
                if (item.Consumable) RemoveItem(index, item.ConsumeQuantity);
            }
            return true;
        }

        public virtual bool UseItem(string itemName)
        {
            List<int> found = InventoryContains(itemName);
            if (found.Count == 0) return false;
            int index = found[found.Count - 1];
            UseItem(Content[index], index);
            return true;
        }

        public virtual void EquipItem(InventoryItem item, int index, InventorySlot slot = null)
        {
            if (InventoryType != InventoryTypes.Main || InventoryItem.IsNull(item) || !item.IsEquippable) return;
            Inventory equipment = item.TargetEquipmentInventory(PlayerID);
            if (equipment == null) return;
            InventoryItem oldItem = null;
            if (equipment.Content.Length == 1 && !InventoryItem.IsNull(equipment.Content[0]))
            {
                InventoryItem equipped = equipment.Content[0];
                if (!item.CanSwapObject || !equipped.CanMoveObject || !equipped.CanSwapObject) return;
                oldItem = equipped.Copy();
                oldItem.UnEquip(PlayerID);
                MMInventoryEvent.Trigger(MMInventoryEventType.ItemUnEquipped, slot, name, oldItem, oldItem.Quantity, index, PlayerID);
                equipment.EmptyInventory();
            }
            if (!item.Equip(PlayerID)) return;
            if (item.MoveWhenEquipped)
            {
                equipment.AddItem(item.Copy(), item.Quantity);
                RemoveItem(index, item.Quantity);
                if (oldItem != null)
                {
                    oldItem.Swap(PlayerID);
                    if (oldItem.ForceSlotIndex) AddItemAt(oldItem, oldItem.Quantity, oldItem.TargetIndex);
                    else AddItem(oldItem, oldItem.Quantity);
                }
                MMInventoryEvent.Trigger(MMInventoryEventType.Redraw, null, name, item, 0, 0, PlayerID);
            }
            MMInventoryEvent.Trigger(MMInventoryEventType.ItemEquipped, slot, name, item, item.Quantity, index, PlayerID);
        }

        public virtual void UnEquipItem(InventoryItem item, int itemIndex, InventorySlot slot = null)
        {
            if (InventoryItem.IsNull(item) || InventoryType != InventoryTypes.Equipment) return;
            if (!item.UnEquip(PlayerID)) return;
            MMInventoryEvent.Trigger(MMInventoryEventType.ItemUnEquipped, slot, name, item, item.Quantity, itemIndex, PlayerID);
            Inventory target = item.TargetInventory(PlayerID);
            if (target == null) return;
            bool added = item.ForceSlotIndex ? target.AddItemAt(item, item.Quantity, item.TargetIndex) : target.AddItem(item, item.Quantity);
            if (added) DestroyItem(itemIndex);
            else MMInventoryEvent.Trigger(MMInventoryEventType.Drop, slot, name, item, item.Quantity, itemIndex, PlayerID);
        }

        public virtual void DropItem(InventoryItem itemToDrop, int index, InventorySlot slot = null)
        {
            if (InventoryItem.IsNull(itemToDrop)) return;
            itemToDrop.SpawnPrefab(PlayerID);
            if (name == itemToDrop.TargetEquipmentInventoryName && !itemToDrop.UnEquip(PlayerID)) return;
            DestroyItem(index);
        }

        public virtual string DetermineSaveName() => gameObject.name + "_" + PlayerID + _saveFileExtension;

        public virtual void SaveInventory()
        {
            var serializedInventory = new SerializedInventory();
            FillSerializedInventory(serializedInventory);
            MMSaveLoadManager.Save(serializedInventory, DetermineSaveName(), _saveFolderName);
        }

        public virtual void LoadSavedInventory()
        {
            var serializedInventory = (SerializedInventory)MMSaveLoadManager.Load(typeof(SerializedInventory), DetermineSaveName(), _saveFolderName);
            ExtractSerializedInventory(serializedInventory);
            MMInventoryEvent.Trigger(MMInventoryEventType.InventoryLoaded, null, name, null, 0, 0, PlayerID);
        }

        public virtual void ResetSavedInventory() { MMSaveLoadManager.DeleteSave(DetermineSaveName(), _saveFolderName); }

        protected virtual void FillSerializedInventory(SerializedInventory serializedInventory)
        {
            serializedInventory.InventoryType = InventoryType;
            serializedInventory.DrawContentInInspector = DrawContentInInspector;
            serializedInventory.ContentType = new string[Content.Length];
            serializedInventory.ContentQuantity = new int[Content.Length];
            for (int i = 0; i < Content.Length; i++)
            {
                bool empty = InventoryItem.IsNull(Content[i]);
                serializedInventory.ContentType[i] = empty ? null : Content[i].ItemID;
                serializedInventory.ContentQuantity[i] = empty ? 0 : Content[i].Quantity;
            }
        }

        protected virtual void ExtractSerializedInventory(SerializedInventory serializedInventory)
        {
            if (serializedInventory == null) return;
            InventoryType = serializedInventory.InventoryType;
            DrawContentInInspector = serializedInventory.DrawContentInInspector;
            Content = new InventoryItem[serializedInventory.ContentType.Length];
            for (int i = 0; i < serializedInventory.ContentType.Length; i++)
            {
                if (string.IsNullOrEmpty(serializedInventory.ContentType[i])) continue;
                _loadedInventoryItem = LoadInventoryItemResource(serializedInventory.ContentType[i]);
                if (_loadedInventoryItem == null) { Debug.LogError("InventoryEngine : couldn't find item " + serializedInventory.ContentType[i] + " under Resources/" + _resourceItemPath); continue; }
                Content[i] = _loadedInventoryItem.Copy();
                Content[i].Quantity = serializedInventory.ContentQuantity[i];
            }
        }

        protected virtual InventoryItem LoadInventoryItemResource(string resourceName) => Resources.Load<InventoryItem>(_resourceItemPath + resourceName);

        public virtual void OnMMEvent(MMInventoryEvent inventoryEvent)
        {
            if (inventoryEvent.TargetInventoryName != name || inventoryEvent.PlayerID != PlayerID) return;
            switch (inventoryEvent.InventoryEventType)
            {
                case MMInventoryEventType.Pick:
                    if (inventoryEvent.EventItem == null) break;
                    if (inventoryEvent.EventItem.ForceSlotIndex) AddItemAt(inventoryEvent.EventItem, inventoryEvent.Quantity, inventoryEvent.EventItem.TargetIndex);
                    else AddItem(inventoryEvent.EventItem, inventoryEvent.Quantity);
                    break;
                case MMInventoryEventType.UseRequest: UseItem(inventoryEvent.EventItem, inventoryEvent.Index, inventoryEvent.Slot); break;
                case MMInventoryEventType.EquipRequest: EquipItem(inventoryEvent.EventItem, inventoryEvent.Index, inventoryEvent.Slot); break;
                case MMInventoryEventType.UnEquipRequest: UnEquipItem(inventoryEvent.EventItem, inventoryEvent.Index, inventoryEvent.Slot); break;
                case MMInventoryEventType.Drop: DropItem(inventoryEvent.EventItem, inventoryEvent.Index, inventoryEvent.Slot); break;
                case MMInventoryEventType.Destroy: DestroyItem(inventoryEvent.Index); break;
            }
        }

        public virtual void OnMMEvent(MMGameEvent gameEvent)
        {
            if (!Persistent) return;
            if (gameEvent.EventName == "Save") SaveInventory();
            if (gameEvent.EventName == "Load")
            {
                if (ResetThisInventorySaveOnStart) ResetSavedInventory();
                LoadSavedInventory();
            }
        }

        protected virtual void OnEnable()
        {
            this.MMEventStartListening<MMGameEvent>();
            this.MMEventStartListening<MMInventoryEvent>();
        }

        protected virtual void OnDisable()
        {
            this.MMEventStopListening<MMGameEvent>();
            this.MMEventStopListening<MMInventoryEvent>();
        }
    }
}
