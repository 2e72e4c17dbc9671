/// <summary>
/// Which sprite groups every canonical appearance must have. Locomotion, attack and damage/death
/// are played by every character; slide and jump only by those with those abilities.
/// </summary>
public static class OutfitSpriteGroupRules
{
    public static bool IsRequired(OutfitSpriteGroupId groupId)
    {
        switch (groupId)
        {
            case OutfitSpriteGroupId.Locomotion:
            case OutfitSpriteGroupId.Attack:
            case OutfitSpriteGroupId.DamageDead:
                return true;
            default:
                return false;
        }
    }
}
