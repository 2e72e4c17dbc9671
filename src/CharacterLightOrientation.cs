/*
 * Turns a cone-of-vision transform to the angle configured for the character's current facing
 * direction, once per ability update after the base orientation has run. The direction-to-angle
 * lookup is built once from the serialized list at initialization.
 */
using System.Collections.Generic;
using MoreMountains.TopDownEngine;
using UnityEngine;

public class CharacterLightOrientation : CharacterOrientation2D
{
    [Header("Light")]
    [SerializeField]
    protected Transform coneOfVision;

    [Header("Settings")]
    [SerializeField] 
    private List<LightPositionerData> lightPositions;

    private Dictionary<Character.FacingDirections, LightPositionerData> _lightPositionMap;
    
    protected override void Initialization()
    {
        base.Initialization();

        // Built only once, so initializing again re-adds nothing; a direction listed twice makes
        // Add throw.
        if (_lightPositionMap == null)
        {
            _lightPositionMap = new Dictionary<Character.FacingDirections, LightPositionerData>();
            
            foreach (LightPositionerData data in lightPositions)
            {
                _lightPositionMap.Add(data.direction, data);
            }
        }
    }
    
    public override void ProcessAbility()
    {
        base.ProcessAbility();
        
        SetLightOrientation();
    }
    
    /// <summary>
    /// Set the light orientation based on the current facing direction.
    /// </summary>
    protected virtual void SetLightOrientation()
    {
        // A direction with no entry, or a missing cone, leaves the cone at its last angle.
        if (_lightPositionMap.ContainsKey(CurrentFacingDirection) && coneOfVision != null)
        {
            coneOfVision.eulerAngles = _lightPositionMap[CurrentFacingDirection].angle;
        }
    }
}
