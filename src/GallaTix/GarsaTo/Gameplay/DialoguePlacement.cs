/*
 * Whether a dialogue shows before or after damage; BeforeDamage is the default.
 */
using UnityEngine;
using GallaTix.GarsaTo.Gameplay;

namespace GallaTix.GarsaTo.Gameplay
{
    public enum DialoguePlacement
    {
        BeforeDamage,
        AfterDamage
    }
}
