/*
 * Holds a chess position as a 64-int board plus side to move, castling bits, en-passant square and
 * move counters, and converts it to and from FEN text. Both constructors fill every field through
 * SetFen, and GetFen writes the fields back in the same order. MakeMove changes the position in
 * place and returns an Undo snapshot. UnmakeMove needs that same move and snapshot, applied to the
 * position MakeMove left, so make and unmake calls must nest in last-in, first-out order.
 * IsSquareAttacked looks outward from the target square for each kind of piece instead of
 * generating moves.
 */
using System;
using System.Text;

namespace GallaTix.GarsaTo.Minigames.Chess
{
    /// <summary>
    /// Represents a chess board.
    /// </summary>
    public sealed class Board
    {
        /// <summary>
        /// The parameterless constructor and Clone both parse this standard opening position.
        /// </summary>
        public const string StartPositionFen = "rnbqkbnr/pppppppp/8/8/8/8/PPPPPPPP/RNBQKBNR w KQkq - 0 1";

        /// <summary>
        /// 64 squares laid out as <c>rank * 8 + file</c>.
        /// 0 = empty, 1..6 = white (pawn..king), -1..-6 = black.
        /// </summary>
        private readonly int[] _squares = new int[64];

        /// <summary>The colour whose turn it is.</summary>
        public PieceColor SideToMove { get; private set; }

        /// <summary>Bit mask of castling rights: <c>WK</c>, <c>WQ</c>, <c>BK</c>, <c>BQ</c> from least- to most-significant.</summary>
        public int CastlingRights { get; private set; }

        /// <summary>The square a pawn may capture to en-passant, or -1 if none.</summary>
        public int EnPassantSquare { get; private set; }

        /// <summary>Half-move clock (number of half-moves since the last capture or pawn move).</summary>
        public int HalfmoveClock { get; private set; }

        /// <summary>Full-move number, incremented after Black completes a move.</summary>
        public int FullmoveNumber { get; private set; }

        /// <summary>
        /// The four bits are independent, so any subset is a valid value from 0 to 15; for example
        /// KQ is 0b0011 = 3 and Kq alone is 0b0101 = 5.
        /// </summary>
        public const int CastleWhiteKing = 0b0001;
        public const int CastleWhiteQueen = 0b0010;
        public const int CastleBlackKing = 0b0100;
        public const int CastleBlackQueen = 0b1000;

        public Board()
        {
            SetFen(StartPositionFen);
        }

        /// <summary>
        /// SetFen throws only for null or blank text; other malformed text is parsed leniently.
        /// </summary>
        public Board(string fen)
        {
            SetFen(fen);
        }


        /// <summary>
        /// Encode a (colour, type) pair into the board's one-int piece representation.
        /// <see cref="PieceType.None"/> returns 0, <see cref="PieceColor.None"/> returns 0.
        /// </summary>
        public static int Encode(PieceColor color, PieceType type)
        {
            // A None on either side yields 0, the empty-square value, so a missing colour or type
            // never encodes as a piece.
            if (color == PieceColor.None || type == PieceType.None) return 0;
            // White keeps the positive enum value and black its negation, so the sign gives the
            // colour and the magnitude gives the type.
            return color == PieceColor.White ? (int)type : -(int)type;
        }

        /// <summary>Raw board int at <paramref name="square"/> (negative for black).</summary>
        public int Raw(int square) => _squares[square];

        public bool IsEmpty(int square) => _squares[square] == 0;

        public PieceColor ColorAt(int square)
        {
            int v = _squares[square];
            // Mirrors Encode: a positive value is white, a negative value is black and zero is
            // empty.
            return v == 0 ? PieceColor.None : (v > 0 ? PieceColor.White : PieceColor.Black);
        }

        public PieceType TypeAt(int square)
        {
            int v = _squares[square];
            // The absolute value is cast back to the enum, undoing the sign that Encode applied.
            return v == 0 ? PieceType.None : (PieceType)(v > 0 ? v : -v);
        }

        /// <summary>Index of the king of <paramref name="color"/> on this board, or -1 if missing.</summary>
        public int FindKing(PieceColor color)
        {
            // Scans for the exact encoded king and returns the first match; if no square holds it,
            // the loop ends and -1 is returned.
            int code = Encode(color, PieceType.King);
            for (int s = 0; s < 64; s++)
                if (_squares[s] == code) return s;
            return -1;
        }

        public Board Clone()
        {
            // The parameterless constructor first parses the start position, but every field is
            // then overwritten, so the result reflects only this board.
            var c = new Board();
            // Elements are copied into the clone's own array, so either board can change without
            // affecting the other.
            Array.Copy(_squares, c._squares, 64);
            c.SideToMove = SideToMove;
            c.CastlingRights = CastlingRights;
            c.EnPassantSquare = EnPassantSquare;
            c.HalfmoveClock = HalfmoveClock;
            c.FullmoveNumber = FullmoveNumber;
            return c;
        }

        /// <summary>
        /// Reports whether any piece of byColor could capture on square, whoever is to move and
        /// whether or not the square is occupied, by tracing pawn, knight, king and ray patterns
        /// back from the square.
        /// </summary>
        public bool IsSquareAttacked(int square, PieceColor byColor)
        {
            int file = ChessNotation.FileOf(square);
            int rank = ChessNotation.RankOf(square);

            // White attacks upward (+rank), black attacks downward (-rank).
            int pawnDir = byColor == PieceColor.White ? 1 : -1;
            // An attacking pawn stands one rank behind the target on its own side: for white
            // attacking e4 (file 4, rank 3), pawnRank is 2, so d3 and f3 are checked.
            int pawnRank = rank - pawnDir;
            for (int df = -1; df <= 1; df += 2)
            {
                int f = file + df;
                if (!ChessNotation.InBounds(f, pawnRank)) continue;
                int s = ChessNotation.SquareOf(f, pawnRank);
                if (ColorAt(s) == byColor && TypeAt(s) == PieceType.Pawn)
                    return true;
            }

            // Queens get no separate test because IsAttackedBySlider accepts a queen on both ray
            // sets; the || chain stops at the first attacker found.
            return IsAttackedByLeaper(file, rank, byColor, PieceType.Knight, KnightOffsets)
                || IsAttackedByLeaper(file, rank, byColor, PieceType.King, KingOffsets)
                || IsAttackedBySlider(file, rank, byColor, PieceType.Bishop, DiagonalOffsets)
                || IsAttackedBySlider(file, rank, byColor, PieceType.Rook, OrthogonalOffsets);
        }

        /// <summary>
        /// Leapers ignore blockers, so only the occupant of each landing square matters.
        /// </summary>
        private bool IsAttackedByLeaper(int file, int rank, PieceColor byColor, PieceType type, int[,] offsets)
        {
            int count = offsets.GetLength(0);
            for (int i = 0; i < count; i++)
            {
                int f = file + offsets[i, 0];
                int r = rank + offsets[i, 1];
                if (!ChessNotation.InBounds(f, r)) continue;
                int s = ChessNotation.SquareOf(f, r);
                if (ColorAt(s) == byColor && TypeAt(s) == type)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Walks each ray from the target to the edge or the first occupied square; only that first
        /// piece can attack along the ray, and it counts if it is byColor's primaryType or a queen.
        /// </summary>
        private bool IsAttackedBySlider(int file, int rank, PieceColor byColor, PieceType primaryType, int[,] dirs)
        {
            int count = dirs.GetLength(0);
            for (int i = 0; i < count; i++)
            {
                int f = file, r = rank;
                while (true)
                {
                    f += dirs[i, 0];
                    r += dirs[i, 1];
                    if (!ChessNotation.InBounds(f, r)) break;
                    int s = ChessNotation.SquareOf(f, r);
                    PieceColor pc = ColorAt(s);
                    if (pc == PieceColor.None) continue;          // keep looking past empties
                    if (pc == byColor)
                    {
                        PieceType t = TypeAt(s);
                        if (t == primaryType || t == PieceType.Queen) return true;
                    }
                    break; // we hit any piece — whether ours or theirs, the ray is blocked
                }
            }
            return false;
        }

        public bool IsInCheck(PieceColor color)
        {
            int king = FindKing(color);
            // With no king of that colour, king is -1 and the short-circuit avoids indexing the
            // board, so the result is false.
            return king >= 0 && IsSquareAttacked(king, color.Opposite());
        }

        /// <summary>
        /// Holds what MakeMove overwrites and the move alone cannot restore: the removed piece and
        /// its square, plus the castling, en-passant and counter values from before the move.
        /// </summary>
        public struct Undo
        {
            public int CapturedPiece;
            public int CapturedSquare;
            public int Castling;
            public int EnPassant;
            public int HalfmoveClock;
            public int FullmoveNumber;
        }

        /// <summary>
        /// Returns an AND mask that clears the right tied to a corner: 0 (a1) white queenside, 7
        /// (h1) white kingside, 56 (a8) black queenside, 63 (h8) black kingside; any other square
        /// gives all ones.
        /// </summary>
        private static int CastlingClearMask(int square)
        {
            // A rook leaving its home square or being captured there loses the matching right.
            if (square == 0) return ~CastleWhiteQueen;
            if (square == 7) return ~CastleWhiteKing;
            if (square == 56) return ~CastleBlackQueen;
            if (square == 63) return ~CastleBlackKing;
            return ~0;
        }

        public Undo MakeMove(Move move)
        {
            // Every scalar is saved before anything changes; CapturedPiece 0 with CapturedSquare
            // -1 marks a move that removed nothing.
            var undo = new Undo
            {
                CapturedPiece = 0,
                CapturedSquare = -1,
                Castling = CastlingRights,
                EnPassant = EnPassantSquare,
                HalfmoveClock = HalfmoveClock,
                FullmoveNumber = FullmoveNumber,
            };

            int from  = move.From;
            int to    = move.To;
            int piece = _squares[from];
            PieceColor mover = SideToMove;
            bool isPawn = Math.Abs(piece) == (int)PieceType.Pawn;

            // For en-passant the captured pawn sits one rank behind the target square.
            int captureSquare = to;
            // Example: white capturing en passant onto d6 (43) removes the pawn on d5 (35); black
            // capturing onto d3 (19) removes d4 (27).
            if (move.Flag == MoveFlag.EnPassant)
                captureSquare = mover == PieceColor.White ? to - 8 : to + 8;

            // Read after captureSquare is chosen, so en passant records the adjacent pawn rather
            // than the empty target square.
            int captured = _squares[captureSquare];
            if (captured != 0)
            {
                undo.CapturedPiece = captured;
                undo.CapturedSquare = captureSquare;
                _squares[captureSquare] = 0;
            }

            // From is cleared before To is written, and a promotion writes the chosen piece in the
            // mover's colour in place of the pawn.
            _squares[from] = 0;
            _squares[to]   = move.Flag == MoveFlag.Promotion ? Encode(mover, move.Promotion) : piece;

            // Castling: when the king jumps, also relocate the rook.
            if (move.Flag == MoveFlag.CastleKingSide)
            {
                // The king is already on To, so only the rook moves here: white h1 (7) to f1 (5),
                // black h8 (63) to f8 (61).
                int rookFrom = mover == PieceColor.White ? 7 : 63;
                int rookTo   = mover == PieceColor.White ? 5 : 61;
                _squares[rookTo]   = _squares[rookFrom];
                _squares[rookFrom] = 0;
            }
            else if (move.Flag == MoveFlag.CastleQueenSide)
            {
                // White a1 (0) goes to d1 (3) and black a8 (56) goes to d8 (59).
                int rookFrom = mover == PieceColor.White ? 0 : 56;
                int rookTo   = mover == PieceColor.White ? 3 : 59;
                _squares[rookTo]   = _squares[rookFrom];
                _squares[rookFrom] = 0;
            }

            // Castling rights: a king moving always loses both; a rook moving
            // from its starting square loses just the associated rights.
            CastlingRights &= CastlingClearMask(from);
            // Masking the destination also removes a right when a rook is captured on its corner:
            // a capture landing on 63 clears CastleBlackKing even though that rook never moved.
            CastlingRights &= CastlingClearMask(to);

            // A king move ends that side's ability to castle entirely.
            if (Math.Abs(piece) == (int)PieceType.King)
            {
                if (mover == PieceColor.White)
                    CastlingRights &= ~(CastleWhiteKing | CastleWhiteQueen);
                else
                    CastlingRights &= ~(CastleBlackKing | CastleBlackQueen);
            }

            // The target is the square passed over, so white e2 (12) to e4 gives e3 (20); any
            // other move resets it to -1, so the chance lasts one ply.
            EnPassantSquare = move.Flag == MoveFlag.DoublePawnPush
                ? (mover == PieceColor.White ? from + 8 : from - 8)
                : -1;

            // The 50-move rule counts half-moves since the last capture or pawn move.
            if (isPawn || captured != 0) HalfmoveClock = 0; else HalfmoveClock += 1;
            // SideToMove is flipped last because UnmakeMove works out the mover from it.
            if (mover == PieceColor.Black) FullmoveNumber += 1;
            SideToMove = mover.Opposite();

            return undo;
        }

        public void UnmakeMove(Move move, Undo undo)
        {
            // MakeMove flipped the side to move, so its opposite is the side that played move.
            PieceColor mover = SideToMove.Opposite();
            int from = move.From;
            int to   = move.To;

            // Restore a promoted pawn to its original pawn square, else put back the moved piece.
            _squares[from] = move.Flag == MoveFlag.Promotion
                ? Encode(mover, PieceType.Pawn)
                : _squares[to];
            // To is cleared before the captured piece is restored, because for an ordinary capture
            // CapturedSquare equals To and the reverse order would erase the restored piece.
            _squares[to]   = 0;

            // Mirror the rook shuffle in reverse for castling.
            if (move.Flag == MoveFlag.CastleKingSide)
            {
                int rookFrom = mover == PieceColor.White ? 7 : 63;
                int rookTo   = mover == PieceColor.White ? 5 : 61;
                _squares[rookFrom] = _squares[rookTo];
                _squares[rookTo]   = 0;
            }
            else if (move.Flag == MoveFlag.CastleQueenSide)
            {
                int rookFrom = mover == PieceColor.White ? 0 : 56;
                int rookTo   = mover == PieceColor.White ? 3 : 59;
                _squares[rookFrom] = _squares[rookTo];
                _squares[rookTo]   = 0;
            }

            if (undo.CapturedPiece != 0)
                _squares[undo.CapturedSquare] = undo.CapturedPiece;

            // Non-square fields come straight from the snapshot instead of being recomputed.
            CastlingRights   = undo.Castling;
            EnPassantSquare  = undo.EnPassant;
            HalfmoveClock    = undo.HalfmoveClock;
            FullmoveNumber   = undo.FullmoveNumber;
            SideToMove       = mover;
        }

        /// <summary>
        /// Reads placement, side, castling, en passant, halfmove clock and fullmove number from
        /// space-separated fields; only null or blank text throws, and each missing trailing field
        /// gets a default.
        /// </summary>
        public void SetFen(string fen)
        {
            if (string.IsNullOrWhiteSpace(fen))
                throw new ArgumentException("FEN string is null or empty.", nameof(fen));

            // The squares are wiped first, so a placement listing fewer pieces leaves nothing over
            // from the previous position.
            Array.Clear(_squares, 0, 64);

            string[] fields = fen.Trim().Split(' ');

            string placement = fields[0];
            // index holds the row, starting at 7 for the first FEN row, and rank counts the column
            // within that row, which is why SquareOf receives (rank, index).
            int index = 7, rank = 0;   // parse starting at rank 8 downwards
            foreach (char c in placement)
            {
                if (c == '/') { index -= 1; rank = 0; continue; }

                // A digit skips that many columns, so '8' passes over a whole empty row.
                if (char.IsDigit(c)) { rank += c - '0'; continue; }

                PieceType type = ChessNotation.PieceTypeFromChar(c);
                PieceColor color = char.IsUpper(c) ? PieceColor.White : PieceColor.Black;

                // An unrecognised letter still advances one column, and a piece past the board
                // edge is dropped instead of throwing.
                if (type != PieceType.None && ChessNotation.InBounds(rank, index))
                    _squares[ChessNotation.SquareOf(rank, index)] = Encode(color, type);

                rank += 1;
            }

            // Any value other than exactly "b", including a missing field, makes white the side to
            // move.
            SideToMove = fields.Length > 1 && fields[1] == "b" ? PieceColor.Black : PieceColor.White;

            CastlingRights = 0;
            // Letters are tested with Contains, so their order and any repeats do not matter.
            if (fields.Length > 2 && fields[2] != "-")
            {
                if (fields[2].Contains("K")) CastlingRights |= CastleWhiteKing;
                if (fields[2].Contains("Q")) CastlingRights |= CastleWhiteQueen;
                if (fields[2].Contains("k")) CastlingRights |= CastleBlackKing;
                if (fields[2].Contains("q")) CastlingRights |= CastleBlackQueen;
            }

            // StringToSquare returns -1 for "-" and for any text it cannot place on the board.
            EnPassantSquare = fields.Length > 3
                ? ChessNotation.StringToSquare(fields[3])
                : -1;

            // A missing or unparsable counter falls back to 0 for the halfmove clock and 1 for the
            // fullmove number.
            HalfmoveClock = fields.Length > 4 && int.TryParse(fields[4], out var hc) ? hc : 0;
            FullmoveNumber = fields.Length > 5 && int.TryParse(fields[5], out var fc) ? fc : 1;
        }

        public string GetFen()
        {
            var sb = new StringBuilder();

            // Rows are written from index 7 down to 0, with files a to h within each row, matching
            // the order SetFen reads them.
            for (int rank = 7; rank >= 0; rank--)
            {
                int empty = 0;
                for (int file = 0; file < 8; file++)
                {
                    int s = ChessNotation.SquareOf(file, rank);
                    if (_squares[s] == 0) { empty++; continue; }

                    // A pending run of empties is written before the next piece, so a row holding
                    // only a piece on file d becomes 3, the letter, then 4.
                    if (empty > 0) { sb.Append(empty); empty = 0; }
                    sb.Append(ChessNotation.PieceChar(ColorAt(s), TypeAt(s)));
                }

                if (empty > 0) sb.Append(empty);
                // A trailing empty run closes the row, and '/' separates rows but is not written
                // after the last one.
                if (rank > 0) sb.Append('/');
            }

            sb.Append(SideToMove == PieceColor.White ? " w " : " b ");

            // Letters come out in fixed KQkq order, whatever order they had in the parsed text.
            if (CastlingRights == 0) sb.Append('-');
            else
            {
                if ((CastlingRights & CastleWhiteKing) != 0)  sb.Append('K');
                if ((CastlingRights & CastleWhiteQueen) != 0) sb.Append('Q');
                if ((CastlingRights & CastleBlackKing) != 0)  sb.Append('k');
                if ((CastlingRights & CastleBlackQueen) != 0) sb.Append('q');
            }

            sb.Append(' ');
            sb.Append(EnPassantSquare >= 0 ? ChessNotation.SquareToString(EnPassantSquare) : "-");
            sb.Append(' ').Append(HalfmoveClock);
            sb.Append(' ').Append(FullmoveNumber);

            return sb.ToString();
        }

        // Knight offsets: eight L-shapes: 2-1, 2+1, 1-2, 1+2, etc.
        private static readonly int[,] KnightOffsets = { { 1, 2 }, { 2, 1 }, { 2, -1 }, { 1, -2 }, { -1, -2 }, { -2, -1 }, { -2, 1 }, { -1, 2 } };
        // 8 Cardinal + Diagonals: (1,0),(1,1),(0,1),(-1,1),(-1,0),(-1,-1),(0,-1),(1,-1)
        private static readonly int[,] KingOffsets = { { 1, 0 }, { 1, 1 }, { 0, 1 }, { -1, 1 }, { -1, 0 }, { -1, -1 }, { 0, -1 }, { 1, -1 } };
        /// <summary>
        /// IsAttackedBySlider uses these ray directions for bishops and rooks and accepts queens on
        /// both.
        /// </summary>
        private static readonly int[,] DiagonalOffsets = { { 1, 1 }, { 1, -1 }, { -1, 1 }, { -1, -1 } };
        private static readonly int[,] OrthogonalOffsets = { { 1, 0 }, { -1, 0 }, { 0, 1 }, { 0, -1 } };
    }

    public static class ChessColorExtensions
    {
        /// <summary>
        /// Only White maps to Black; every other value, None included, maps to White.
        /// </summary>
        public static PieceColor Opposite(this PieceColor color)
            => color == PieceColor.White ? PieceColor.Black : PieceColor.White;
    }
}
