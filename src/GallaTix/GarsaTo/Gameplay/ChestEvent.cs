using MoreMountains.Tools;

namespace GallaTix.GarsaTo.Gameplay
{
    /// <summary>
    /// Raised by a chest when it opens, closes, is restored as opened, or cannot fit its item.
    /// </summary>
    public struct ChestEvent
    {
        public ChestActionType EventType;
        public Chest ItemChest;

        static ChestEvent e;

        public static void Trigger(Chest itemChest, ChestActionType eventType)
        {
            e.ItemChest = itemChest;
            e.EventType = eventType;
            MMEventManager.TriggerEvent(e);
        }
    }
}
