/*
 * Holds shared minimap marker settings; MinimapInterestLocation.Initialize reads the two sprites
 * as each marker's point and name-label images.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "MinimapInterestSettings", menuName = "ScriptableObjects/Minimap/InterestSettings")]
public class MinimapInterestSettingsSO : ScriptableObject
{
    public int raycastLength;
    public LayerMask minimapLayerMask;
    public Vector2 offset;
    public Vector2 offsetMobile;
    public Vector2 offsetWebGL;
    public Vector2 offsetLocationParent;
    public Sprite locationPointSprite;
    public Sprite locationNameSprite;
}
