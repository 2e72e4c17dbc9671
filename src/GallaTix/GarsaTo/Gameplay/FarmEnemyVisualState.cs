/*
 * Visual states for farm enemies, covering burrowing, charging, stun, hurt and death; Idle is the
 * default.
 */
using UnityEngine;

namespace GallaTix.GarsaTo.Gameplay
{
    public enum FarmEnemyVisualState
    {
        Idle,
        Moving,
        BurrowStart,
        Buried,
        Erupt,
        ChargeWindup,
        Charging,
        Stunned,
        Hurt,
        Dead
    }
}
