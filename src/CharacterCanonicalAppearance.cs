/*
 * A ScriptableObject asset holds one sprite-group set per gender, looks a set up by gender index,
 * and validates both sets. Validation collects readable error strings instead of throwing. It
 * walks every OutfitSpriteGroupId and reports missing required groups, groups with no sprites, and
 * null sprite slots.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(fileName = "CharacterCanonicalAppearance", menuName = "ScriptableObjects/Character/Canonical Appearance")]
public class CharacterCanonicalAppearanceSO : ScriptableObject
{
    public CanonicalGenderVisualSet male;
    public CanonicalGenderVisualSet female;

    public CanonicalGenderVisualSet GetVisualSet(int genderIndex)
    {
        // Only index 0 gives male. Any other value, including negative or out-of-range ones,
        // returns female.
        return genderIndex == 0 ? male : female;
    }

    public bool TryValidate(out List<string> errors)
    {
        errors = new List<string>();
        ValidateVisualSet("Male", male, errors);
        ValidateVisualSet("Female", female, errors);
        return errors.Count == 0;
    }

    private static void ValidateVisualSet(string label, CanonicalGenderVisualSet visualSet, List<string> errors)
    {
        // A missing or empty set is an error only for Male. An empty Female set passes silently
        // and skips all group checks.
        if (visualSet == null || IsEmpty(visualSet))
        {
            if (label == "Male")
            {
                errors.Add($"{label}: visual set is missing.");
            }

            return;
        }

        foreach (OutfitSpriteGroupId groupId in Enum.GetValues(typeof(OutfitSpriteGroupId)))
        {
            bool required = OutfitSpriteGroupRules.IsRequired(groupId);
            // Absent groups are errors only when required. A group that is present, required or
            // not, must hold at least one sprite.
            if (!visualSet.TryGetGroup(groupId, out CanonicalSpriteGroup group))
            {
                if (required)
                {
                    errors.Add($"{label}: missing group {groupId}.");
                }

                continue;
            }

            if (group.baseSprites == null || group.baseSprites.Length == 0)
            {
                errors.Add($"{label}: group {groupId} is empty.");
                continue;
            }

            // Each null slot is reported on its own with its index, so one group can add several
            // errors.
            for (int spriteIndex = 0; spriteIndex < group.baseSprites.Length; spriteIndex++)
            {
                if (group.baseSprites[spriteIndex] == null)
                {
                    errors.Add($"{label}: group {groupId} sprite {spriteIndex} is null.");
                }
            }
        }
    }

    private static bool IsEmpty(CanonicalGenderVisualSet visualSet)
    {
        return visualSet.groups == null || visualSet.groups.Length == 0;
    }
}

[Serializable]
public class CanonicalGenderVisualSet
{
    public CanonicalSpriteGroup[] groups;

    /// <summary>
    /// A linear scan that skips null entries and returns the first match. Later groups with the
    /// same id are never seen.
    /// </summary>
    public bool TryGetGroup(OutfitSpriteGroupId groupId, out CanonicalSpriteGroup canonicalSpriteGroup)
    {
        if (groups != null)
        {
            for (int i = 0; i < groups.Length; i++)
            {
                if (groups[i] != null && groups[i].groupId == groupId)
                {
                    canonicalSpriteGroup = groups[i];
                    return true;
                }
            }
        }

        canonicalSpriteGroup = null;
        return false;
    }
}

[Serializable]
public class CanonicalSpriteGroup
{
    public OutfitSpriteGroupId groupId;
    public Sprite[] baseSprites;
}
