/*
 * Workshop modes: two tutorials, a paid mode and practice; TutorialOne is the default.
 */
namespace GallaTix.GarsaTo.Gameplay.SideQuests
{
    public enum RepairWorkshopMode
    {
        TutorialOne,
        TutorialTwo,
        Paid,
        Practice
    }
}
