/*
 * Asset used as a direction key, carrying a surface name.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "SurfaceDirection", menuName = "ScriptableObjects/Surface/Direction")]
public class SurfaceDirectionSO : ScriptableObject
{
    public string surfaceName;
}
