/*
 * Component that stores the direction asset a sliding surface uses; the setter is virtual for
 * subclasses.
 */
using UnityEngine;

public class SlidingSurface : MonoBehaviour
{
    [Tooltip("settings for sliding surface")]
    public SurfaceDirectionSO SurfaceDirection;

    protected SurfaceDirectionSO _initialSurfaceDirection;

    public virtual void SetNewSurfaceDirection(SurfaceDirectionSO direction) => SurfaceDirection = direction;

}
