/*
 * Keeps its own copy of a board piece's connector flags and shifts them one slot forward on each
 * turn. The last slot wraps around to the first.
 */
using UnityEngine;


[System.Serializable]
public class BoardPieceConnectorRotation
{
    bool[] _pieceConnectors;
    public bool[] PieceConnectors => _pieceConnectors;

    public BoardPieceConnectorRotation(bool[] connectors)
    {
        // Copying the array means later changes to the caller's array do not alter this piece's
        // connectors.
        _pieceConnectors = new bool[connectors.Length];
        for(int i=0; i<connectors.Length; i++)
        {
            _pieceConnectors[i] = connectors[i];
        }
    }

    public void RotateConnectors()
    {
        int intToRotate = 0;
        // A separate buffer is needed because shifting in place would overwrite a flag before it
        // is moved.
        bool[] tempConnectors = new bool[_pieceConnectors.Length];
        for (int i=0; i<_pieceConnectors.Length; i++)
        {
            tempConnectors[i] = false;
        }
        for (int i=0; i<_pieceConnectors.Length; i++)
        {
            // Example: [true,false,false,true] becomes [true,true,false,false]. Index 0 moves to
            // 1, and index 3 wraps to 0. An empty array is left unchanged.
            intToRotate = i + 1;
            
            if(intToRotate < _pieceConnectors.Length)
            {
                tempConnectors[intToRotate] = _pieceConnectors[i]; 
            }
            else
            {
                tempConnectors[0] = _pieceConnectors[i];
            }
        }
        for (int i=0; i< tempConnectors.Length; i++)
        {
            _pieceConnectors[i] = tempConnectors[i];
        }
    }
}
