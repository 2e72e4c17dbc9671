/*
 * Marker attribute for fields; it holds no data of its own.
 */
using UnityEngine;

namespace GallaTix.GarsaTo
{
    public class WeaponLevelAttribute : PropertyAttribute
    {
    }
}
