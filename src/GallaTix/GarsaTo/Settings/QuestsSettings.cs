/*
 * Empty settings asset type for quests, created from the Create Settings/Quest Settings menu.
 */
using UnityEngine;

namespace GallaTix.GarsaTo.Settings
{
    [CreateAssetMenu(fileName = "Quests Settings", menuName = "Create Settings/Quest Settings")]
    public class QuestsSettings : ScriptableObject
    {
    }
}
