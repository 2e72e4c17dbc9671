/*
 * Serializable group of a title, a multi-line summary and an ordered list of quest objective
 * assets, editable in the Unity inspector.
 */
using System;
using System.Collections.Generic;
using MoreMountains.InventoryEngine;
using UnityEngine;

namespace GallaTix.GarsaTo.Gameplay.SpecialWeaponQuests
{
    [Serializable]
    public class SpecialWeaponQuestGuideSection
    {
        public string title;
        [TextArea] public string summary;
        public List<SpecialWeaponQuestObjectiveSO> objectives = new();
    }
}
