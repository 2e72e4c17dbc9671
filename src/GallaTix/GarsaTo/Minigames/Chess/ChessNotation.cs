using System;

namespace GallaTix.GarsaTo.Minigames.Chess
{
    /// <summary>Helpers for converting board squares to and from strings.</summary>
    public static class ChessNotation
    {
        // >> by 3 converts a square to its rank index (0-7): 0-7 -> 0, 8-15 -> 1, etc.
        public static int FileOf(int square) => square & 7;
        public static int RankOf(int square) => square >> 3;
        /// <summary>
        /// Rank-major index: file 4 on rank 3 (e4) is 3 * 8 + 4 = 28.
        /// </summary>
        public static int SquareOf(int file, int rank) => (rank * 8) + file;
        public static bool InBounds(int file, int rank) => file >= 0 && file < 8 && rank >= 0 && rank < 8;

        /// <summary>Algebraic square name, e.g. square 0 -> "a1", 63 -> "h8".</summary>
        public static string SquareToString(int square) =>
            $"{(char)('a' + FileOf(square))}{(char)('1' + RankOf(square))}";

        /// <summary>Parse an algebraic square name; returns -1 if invalid.</summary>
        public static int StringToSquare(string text)
        {
            // Only the first two characters are read; extra characters are ignored.
            if (string.IsNullOrEmpty(text) || text.Length < 2) return -1;
            // The file letter is read case-insensitively; the rank digit must be 1 to 8 or -1 is
            // returned.
            int file = char.ToLowerInvariant(text[0]) - 'a';
            int rank = text[1] - '1';
            return InBounds(file, rank) ? SquareOf(file, rank) : -1;
        }

        /// <summary>Lower-case promotion suffix for UCI, e.g. "e7e8q".</summary>
        public static char PromotionChar(PieceType type) => type switch
        {
            PieceType.Queen => 'q',
            PieceType.Rook => 'r',
            PieceType.Bishop => 'b',
            PieceType.Knight => 'n',
            _ => '?'
        };

        /// <summary>FEN character for a piece (white upper-case, black lower-case).</summary>
        public static char PieceChar(PieceColor color, PieceType type)
        {
            char c = type switch
            {
                PieceType.Pawn => 'p',
                PieceType.Knight => 'n',
                PieceType.Bishop => 'b',
                PieceType.Rook => 'r',
                PieceType.Queen => 'q',
                PieceType.King => 'k',
                _ => '.'
            };
            // '.' is returned for None and any unknown type, in either colour.
            if (c == '.') return c;
            return color == PieceColor.White ? char.ToUpperInvariant(c) : c;
        }

        /// <summary>Piece type from a FEN character; <see cref="PieceType.None"/> for anything else.</summary>
        public static PieceType PieceTypeFromChar(char c) => char.ToLowerInvariant(c) switch
        {
            'p' => PieceType.Pawn,
            'n' => PieceType.Knight,
            'b' => PieceType.Bishop,
            'r' => PieceType.Rook,
            'q' => PieceType.Queen,
            'k' => PieceType.King,
            _ => PieceType.None
        };
    }
}
