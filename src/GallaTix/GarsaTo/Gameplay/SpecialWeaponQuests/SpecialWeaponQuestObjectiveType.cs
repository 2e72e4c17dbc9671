/*
 * Four objective sources for a special weapon quest; ExternalSignal is the default.
 */
namespace GallaTix.GarsaTo.Gameplay.SpecialWeaponQuests
{
    public enum SpecialWeaponQuestObjectiveType
    {
        ExternalSignal,
        InventoryItem,
        DialogueQuestSuccess,
        AshShrineGroup
    }
}
