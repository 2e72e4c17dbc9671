// Stand-in for MoreMountains InventoryEngine: inventory events, their types and the item source tags the game adds.
using MoreMountains.Tools;

namespace MoreMountains.InventoryEngine
{
    public enum MMInventoryEventType
    {
        Pick, Select, Click, Move, UseRequest, ItemUsed, EquipRequest, ItemEquipped, UnEquipRequest, ItemUnEquipped,
        Drop, Destroy, Error, Redraw, ContentChanged, InventoryOpens, InventoryCloseRequest, InventoryCloses, InventoryLoaded,
        ContentLoaded
    }

    public enum ItemSourceType
    {
        None, Account, BUSINESS, Bank, CharacterGeneration, Chest, Currency, Debug, Enemy, Expenses, Farm, FinancialLesson,
        Fishing, Investment, Item, Looted, LotteryReward, NPC, NewEvent, OrcPayment, Other, Pickup, Property, PropertyIncome,
        Quest, Repair, Restoration, Reward, SHOP, SalePurchase, Shop, ShopNPC, ShopPostBonus, ShopPreBonus, Stash, Store,
        Tarea, WorldPickup
    }

    public struct MMInventoryEvent
    {
        public MMInventoryEventType InventoryEventType;
        public InventorySlot Slot;
        public string TargetInventoryName;
        public InventoryItem EventItem;
        public int Quantity;
        public int Index;
        public string PlayerID;
        public ItemSourceType Source;

        public MMInventoryEvent(MMInventoryEventType eventType, InventorySlot slot, string targetInventoryName, InventoryItem eventItem, int quantity, int index, string playerID, ItemSourceType source = ItemSourceType.None)
        {
            InventoryEventType = eventType; Slot = slot; TargetInventoryName = targetInventoryName; EventItem = eventItem;
            Quantity = quantity; Index = index; PlayerID = playerID ?? "Player1"; Source = source;
        }

        public static void Trigger(MMInventoryEventType eventType, InventorySlot slot, string targetInventoryName, InventoryItem eventItem, int quantity, int index, string playerID, ItemSourceType source = ItemSourceType.None)
        {
            MMEventManager.TriggerEvent(new MMInventoryEvent(eventType, slot, targetInventoryName, eventItem, quantity, index, playerID, source));
        }
    }
}
