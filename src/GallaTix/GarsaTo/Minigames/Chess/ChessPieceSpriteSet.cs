using System;
using UnityEngine;

namespace GallaTix.GarsaTo.Minigames.Chess
{
    /// <summary>
    /// One sprite per colour and piece; Get returns null for an unassigned sprite or PieceType.None.
    /// </summary>
    [Serializable]
    public class ChessPieceSpriteSet
    {
        public Sprite WhitePawn;
        public Sprite WhiteKnight;
        public Sprite WhiteBishop;
        public Sprite WhiteRook;
        public Sprite WhiteQueen;
        public Sprite WhiteKing;
        public Sprite BlackPawn;
        public Sprite BlackKnight;
        public Sprite BlackBishop;
        public Sprite BlackRook;
        public Sprite BlackQueen;
        public Sprite BlackKing;

        public Sprite Get(PieceColor color, PieceType type)
        {
            bool white = color == PieceColor.White;
            // Any colour other than White or Black returns null. Without this check it would fall
            // through to the black sprites.
            if (!white && color != PieceColor.Black)
                return null;

            switch (type)
            {
                case PieceType.Pawn: return white ? WhitePawn : BlackPawn;
                case PieceType.Knight: return white ? WhiteKnight : BlackKnight;
                case PieceType.Bishop: return white ? WhiteBishop : BlackBishop;
                case PieceType.Rook: return white ? WhiteRook : BlackRook;
                case PieceType.Queen: return white ? WhiteQueen : BlackQueen;
                case PieceType.King: return white ? WhiteKing : BlackKing;
                // PieceType.None and any other unlisted type return null, so callers must handle a
                // missing sprite.
                default: return null;
            }
        }
    }
}
