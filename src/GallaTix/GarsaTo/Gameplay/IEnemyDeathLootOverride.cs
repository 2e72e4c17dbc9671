/*
 * Contract for custom death loot: TryDropLoot takes the drop origin and returns a bool.
 */
using UnityEngine;

namespace GallaTix.GarsaTo.Gameplay
{
    public interface IEnemyDeathLootOverride
    {
        bool TryDropLoot(Vector3 origin);
    }
}
