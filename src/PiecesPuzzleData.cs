/*
 * Pieces puzzle result, kept as two separate flags: success and defeated.
 */
using UnityEngine;

public struct PiecesPuzzleData
{
    public bool isSuccess;
    public bool isDefeated;
}
