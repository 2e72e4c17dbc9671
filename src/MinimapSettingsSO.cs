/*
 * A single asset holds minimap tuning values as plain fields. Its only logic is GetKingdomName,
 * which scans kingdomNames in order and returns the first usable display name. If there is none,
 * it returns the kingdom's enum name.
 */
using System;
using UnityEngine;

/// <summary>
/// Shared minimap tuning: toggle cooldown, player detection layers, gender icons, camera pan and
/// zoom, and the display names of the kingdoms.
/// </summary>
[CreateAssetMenu(fileName = "MinimapSettings", menuName = "ScriptableObjects/Minimap/Settings")]
public class MinimapSettingsSO : ScriptableObject
{
    [Serializable]
    public class KingdomDisplayName
    {
        public KingdomName kingdom;
        public string displayName;
    }

    [Header("Toggle")]
    public float coolDownToggle = 0.5f;
    public LayerMask characterLayerMask;

    [Header("Character Icon")]
    public Sprite maleIcon;
    public Sprite femaleIcon;

    [Header("Camera")]
    public float movementSpeed = 10f;
    public float cameraStepZoom = 4f;
    public float maxCameraZoom = 32f;
    public float minCameraZoom = 8f;
    public KeyCode minimapZoomIn = KeyCode.E;
    public KeyCode minimapZoomOut = KeyCode.Q;
    public float limitX = 20f;
    public float limitY = 15f;

    [Header("Kingdoms")]
    public KingdomDisplayName[] kingdomNames =
    {
        new KingdomDisplayName { kingdom = KingdomName.SunKingdom, displayName = "Imperio del Sol" },
        new KingdomDisplayName { kingdom = KingdomName.WaterKingdom, displayName = "Imperio del Agua" },
        new KingdomDisplayName { kingdom = KingdomName.EarthKingdom, displayName = "Imperio de la Tierra" },
        new KingdomDisplayName { kingdom = KingdomName.FireKingdom, displayName = "Imperio del Fuego" }
    };

    /// <summary>
    /// A kingdom without an entry shows its enum name.
    /// </summary>
    public string GetKingdomName(KingdomName kingdom)
    {
        if (kingdomNames != null)
        {
            foreach (KingdomDisplayName entry in kingdomNames)
            {
                // Null entries, other kingdoms and empty names are skipped. Among duplicates the
                // earliest usable entry wins, so a blank first FireKingdom entry falls through to
                // a later FireKingdom entry that has text.
                if (entry != null && entry.kingdom == kingdom && !string.IsNullOrEmpty(entry.displayName))
                {
                    return entry.displayName;
                }
            }
        }

        // This is reached for a null array or when nothing matches, so the method never returns
        // null.
        return kingdom.ToString();
    }
}
