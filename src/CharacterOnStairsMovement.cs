/*
 * Detects stairs by testing the character's position against a layer mask every frame. On
 * entering, it divides movement speed by the configured speed. While on stairs, it turns
 * horizontal input into vertical movement so walking sideways also climbs. On leaving, it restores
 * speed and re-permits movement. _isOnStairs makes the entry and exit steps run once per
 * transition rather than every frame.
 */
using MoreMountains.Tools;
using MoreMountains.TopDownEngine;
using UnityEngine;

public class CharacterOnStairsMovement : CharacterAbility
{
    [Tooltip("the feedback to play when is on staris")]
    public MoreMountains.Feedbacks.MMFeedbacks OnStairsFeedbacks;
    [MMReadOnly]
    [Tooltip("whether or not the character is in a sliding surface")]
    public bool OnStairsSurface = false;
    [Tooltip("the layer mask to consider as stairs surface")]
    public LayerMask StairsSurfaceLayerMask = LayerManager.GroundLayerMask;
    [Tooltip("settings for on stairs behaviour")]
    public StairsSurfaceSettingsSO onStairsSurfaceSettings;
    
    protected Collider2D _stairsSurfaceTest;
    protected Vector2 _characterDirection;
    protected float _speedMovement;
    protected bool _isOnStairs;
    
    [Header("Debug")]
    [SerializeField]
    protected SpecialSurfaces slideState;
    
    protected override void Initialization()
    {
        base.Initialization();
        // Used as a divisor on entry: speed 2 gives a speed multiplier of 0.5.
        _speedMovement = onStairsSurfaceSettings.speed;
        UpdateSurfaceState(SpecialSurfaces.OutOfSurface);
        _isOnStairs = false;
    }

    public override void ProcessAbility()
    {
        base.ProcessAbility();

        if (!AbilityAuthorized)
        {
            return;
        }

        // Dead characters keep whatever stairs state they had when they died.
        if (_character.ConditionState.CurrentState == CharacterStates.CharacterConditions.Dead)
        {
            return;
        }
        
        CheckForStairsSurface();
    }

    /// <summary>
    /// Checks for stairs surface and updates the character movement accordingly.
    /// </summary>
    protected virtual void CheckForStairsSurface()
    {
        // Only the single point at the transform's position is tested, so touching stairs with the
        // collider edge does not count.
        _stairsSurfaceTest = Physics2D.OverlapPoint(transform.position, StairsSurfaceLayerMask);
        OnStairsSurface = (_stairsSurfaceTest != null);
        
        if (OnStairsSurface)
        {
            if(!_isOnStairs)
            {
                _isOnStairs = true;
                _characterMovement.SetContextSpeedMultiplier(1f / _speedMovement);
                UpdateSurfaceState(SpecialSurfaces.MovingOnSurface);
            }
            // Runs every frame while on stairs, not only on entry, so the climb follows the
            // current input.
            UpdateVerticalPosition();
        }
        else
        {
            if(_isOnStairs)
            {
                OutOfStairs();
            }
        }
    }
    
    /// <summary>
    /// Updates the current state of the special surface.
    /// </summary>
    /// <param name="state">The new state to set.</param>
    protected void UpdateSurfaceState(SpecialSurfaces state)
    {
        slideState = state;
    }
    
    protected virtual void UpdateVerticalPosition()
    {
        // Input x 1 with offset 0.5 gives vertical movement 0.5; input -1 gives -0.5; no
        // horizontal input gives 0.
        float verticalOffset = _inputManager.PrimaryMovement.x * onStairsSurfaceSettings.verticalOffset;
        
        _characterMovement.SetVerticalMovement(verticalOffset);
    }

    protected virtual void OutOfStairs()
    {
        // Guarded so a call made when not on stairs does nothing.
        if(_isOnStairs)
        {
            _isOnStairs = false;
            _characterMovement.ResetContextSpeedMultiplier();
            // Re-permits the movement ability on the way out.
            _characterMovement.PermitAbility(true);
            UpdateSurfaceState(SpecialSurfaces.OutOfSurface);
        }
    }
}
