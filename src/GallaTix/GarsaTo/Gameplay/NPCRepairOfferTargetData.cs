/*
 * Serializable save record with one flag for whether an NPC repair was done.
 */
namespace GallaTix.GarsaTo.Gameplay
{
    [System.Serializable]
    public struct NPCRepairOfferTargetData
    {
        public bool isRepaired;
    }
}
