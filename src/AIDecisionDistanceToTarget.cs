/*
 * Decides true when the brain's target is within range, measured along the axis that matches the
 * chosen movement mode.
 */
using MoreMountains.TopDownEngine;
using UnityEngine;

public class AIDecisionDistanceToTarget : MoreMountains.Tools.AIDecision
{
    [Header("Settings")]
    [SerializeField] protected CharacterMovement.Movements characterMovementDirection;
    [SerializeField] protected float distanceToTargetX;
    [SerializeField] protected float distanceToTargetY;
    
    public override bool Decide()
    {
        return DistanceToPlayer();
    }

    protected virtual bool DistanceToPlayer()
    {
        // Horizontal mode compares only the x gap with distanceToTargetX, and vertical mode
        // compares only the y gap with distanceToTargetY.
        bool canAttack = false;
        switch (characterMovementDirection)
        {
            case CharacterMovement.Movements.Strict2DirectionsHorizontal:
                // For example, with self at x 2, target at x 5 and distanceToTargetX 3, the gap is
                // 3 and the result is true.
                if ( Mathf.Abs(transform.position.x - _brain.Target.position.x) <= distanceToTargetX)
                {
                    canAttack = true;
                }
                break;
            case CharacterMovement.Movements.Strict2DirectionsVertical:
                if ( Mathf.Abs(transform.position.y - _brain.Target.position.y) <= distanceToTargetY)
                {
                    canAttack = true;
                }
                break;
            default:
                
                // Any other mode compares the 2D straight-line distance, ignoring z, against
                // distanceToTargetY as the radius.
                if (Vector2.Distance(transform.position, _brain.Target.position) <= distanceToTargetY)
                {
                    canAttack = true;
                }
                break;
        }

        return canAttack;
    }
}
