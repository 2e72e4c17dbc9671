/*
 * Enemy behaviour states; Idle is value 0 and the default.
 */
using UnityEngine;

namespace GallaTix.GarsaTo.Gameplay
{
    public enum EnemyState
    {
        Idle,
        Moving,        
        Attacking,        
        Laughting,
        Damaged
    }
}
