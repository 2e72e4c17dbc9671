/*
 * Four ways to handle an item: repair, recycle, dismantle or discard.
 */
namespace GallaTix.GarsaTo.Gameplay.SideQuests
{
    public enum RepairOperation
    {
        Repair,
        Recycle,
        Dismantle,
        Discard
    }
}
