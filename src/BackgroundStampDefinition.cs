/*
 * Describes reusable rectangular tile blocks for the background and groups them by size.
 * BackgroundStampDefinition keeps its serialized fields raw but exposes them through clamped
 * properties. It keeps its tile array sized to width times height, filled row by row from the
 * bottom-left. BackgroundStampFootprintGroup collects the definitions that share one exact width
 * and height.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Tilemaps;

/// <summary>
/// Un bloque rectangular reutilizable que puede colocarse en el fondo.
/// </summary>
[Serializable]
public class BackgroundStampDefinition
{
    [SerializeField]
    private string stampName = "New Stamp";

    [Min(1), SerializeField]
    private int width = 1;

    [Min(1), SerializeField]
    private int height = 1;

    [Tooltip("Extra cells this stamp must stay away from any boundary or collision edge.")]
    [Min(0), SerializeField]
    private int minimumDistanceFromBoundary = 0;

    [Tooltip("Maximum distance this stamp can be from a boundary. Use -1 for no limit.")]
    [SerializeField]
    private int maximumDistanceFromBoundary = -1;

    [Tooltip("Relative chance of choosing this stamp among others with the same footprint.")]
    [Min(0), SerializeField]
    private float placementWeight = 1f;

    [Tooltip("If enabled, this stamp only fits when the footprint touches the map boundary/collision edge.")]
    [SerializeField]
    private bool requireBoundaryContact = false;

    [Tooltip("If boundary contact is required, the touched sides must stay within this mask.")]
    [SerializeField]
    private BackgroundBoundarySide allowedBoundaryContactSides = BackgroundBoundarySide.Left | BackgroundBoundarySide.Right | BackgroundBoundarySide.Bottom | BackgroundBoundarySide.Top;

    [Tooltip("Assign tiles row by row, from bottom-left to top-right.")]
    [SerializeField]
    private TileBase[] tiles = new TileBase[1];

    public string StampName => string.IsNullOrWhiteSpace(stampName) ? "Unnamed Stamp" : stampName;
    public int Width => Mathf.Max(1, width);
    public int Height => Mathf.Max(1, height);
    public int Area => Width * Height;
    public int MinimumDistanceFromBoundary => Mathf.Max(0, minimumDistanceFromBoundary);
    public int MaximumDistanceFromBoundary => maximumDistanceFromBoundary;
    /// <summary>
    /// Clamped to a tiny positive floor, so a stamp with weight 0 still has a very small chance of
    /// being chosen rather than none.
    /// </summary>
    public float PlacementWeight => Mathf.Max(0.0001f, placementWeight);
    public bool RequireBoundaryContact => requireBoundaryContact;
    public BackgroundBoundarySide AllowedBoundaryContactSides => allowedBoundaryContactSides;
    public TileBase[] Tiles => tiles;

    /// <summary>
    /// A stamp counts as usable only when its tile array length matches Area exactly and at least
    /// one tile is assigned. A 2x2 stamp with four empty slots is not usable.
    /// </summary>
    public bool IsUsable
    {
        get
        {
            if (tiles == null || tiles.Length != Area)
            {
                return false;
            }

            for (int i = 0; i < tiles.Length; i++)
            {
                if (tiles[i] != null)
                {
                    return true;
                }
            }

            return false;
        }
    }

    /// <summary>
    /// Resizes by index, not by row. Growing a 2x2 stamp to 3x2 copies the four old tiles into
    /// slots 0 to 3 of a six-slot array, so the first tile of the old second row becomes the third
    /// tile of the first row. Shrinking cuts off the tail of the array.
    /// </summary>
    public void EnsureTileArraySize()
    {
        int requiredLength = Area;
        if (tiles != null && tiles.Length == requiredLength)
        {
            return;
        }

        TileBase[] resizedTiles = new TileBase[requiredLength];
        if (tiles != null)
        {
            Array.Copy(tiles, resizedTiles, Mathf.Min(tiles.Length, resizedTiles.Length));
        }

        tiles = resizedTiles;
    }

    public void SetData(string newName, int newWidth, int newHeight, TileBase[] newTiles)
    {
        stampName = string.IsNullOrWhiteSpace(newName) ? "Unnamed Stamp" : newName;
        width = Mathf.Max(1, newWidth);
        height = Mathf.Max(1, newHeight);
        // Width and height are set first, so the empty fallback array already has the new Area.
        // The input array is cloned so later edits by the caller do not change the stamp, and it
        // is then padded or cut to fit.
        tiles = newTiles != null ? (TileBase[])newTiles.Clone() : new TileBase[Area];
        EnsureTileArraySize();
    }
}

/// <summary>
/// Grupo interno de Stamps que comparten exactamente el mismo ancho y alto.
/// </summary>
[Serializable]
public class BackgroundStampFootprintGroup
{
    public int Width { get; }
    public int Height { get; }
    public int Area => Width * Height;
    public List<BackgroundStampDefinition> Stamps { get; }

    public BackgroundStampFootprintGroup(int width, int height)
    {
        Width = width;
        Height = height;
        Stamps = new List<BackgroundStampDefinition>();
    }
}
