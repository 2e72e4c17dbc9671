/*
 * Lets one enemy or hazard opt out of world-wide pauses and lamp effects. Other systems call the
 * static checks with any component; the lookup searches that object and its ancestors, inactive
 * ones included, so the marker can sit on the root. A null target or no marker means not exempt,
 * and both flags default to true when the marker is added.
 */
using UnityEngine;

namespace GallaTix.GarsaTo.Gameplay
{
    /// <summary>
    /// Marks one enemy or hazard root as immune to selected world-wide policies.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class EnemyGlobalEffectExemption : MonoBehaviour
    {
        [SerializeField, Tooltip("Stay active while conversations, the minimap, teleports or puzzles pause the other enemies.")]
        private bool exemptFromGlobalPauses = true;

        [SerializeField, Tooltip("Ignore the Level 3 lamp: no repel push, no brain shutdown, no speed/vision/detection rescaling.")]
        private bool exemptFromLampThreat = true;

        public bool ExemptFromGlobalPauses => exemptFromGlobalPauses;
        public bool ExemptFromLampThreat => exemptFromLampThreat;

        public static bool IsExemptFromGlobalPauses(Component target)
        {
            EnemyGlobalEffectExemption exemption = Resolve(target);
            return exemption != null && exemption.exemptFromGlobalPauses;
        }

        public static bool IsExemptFromLampThreat(Component target)
        {
            EnemyGlobalEffectExemption exemption = Resolve(target);
            return exemption != null && exemption.exemptFromLampThreat;
        }

        private static EnemyGlobalEffectExemption Resolve(Component target)
        {
            return target == null ? null : target.GetComponentInParent<EnemyGlobalEffectExemption>(true);
        }
    }
}
