using MoreMountains.TopDownEngine;
using UnityEngine;

/// <summary>
/// Caches the authored attack cadence before weapon inventory items scale it.
/// </summary>
public class WeaponAttackSpeedRuntimeStats : MonoBehaviour
{
    /// <summary>
    /// Captured once from TimeBetweenUses when first added; later scaling divides this value, never
    /// the already-scaled one.
    /// </summary>
    public float BaseTimeBetweenUses;
}
