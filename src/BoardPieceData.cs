using System;
using UnityEngine;

/// <summary>
/// What one puzzle cell needs to set itself up: its sprites, its kind, its starting turns
/// (initialAngle counts rotation steps) and the rotation tuning.
/// </summary>
[Serializable]
public class BoardPieceData
{
    public Sprite overlaySprite;
    public Sprite connectedSprite;
    public Sprite selectedSprite;
    public Sprite connectionSprite;
    public float initialAngle;
    public float rotationAngle;
    public float rotationSpeed;
    public float rotationLimit;
    public PiecesPuzzleKind piecePieceKind;
}
