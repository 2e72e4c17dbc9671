/*
 * Serializable save record storing which option of a binary NPC offer was chosen.
 */
namespace GallaTix.GarsaTo.Gameplay
{
    [System.Serializable]
    public struct NPCBinaryOfferTargetData
    {
        public NPCBinaryOfferChoice choice;
    }
}
