/*
 * Tracks the pieces captured during a chess match and shows one side's captures at a time as icons
 * in a grid. Bind subscribes to the controller's MatchStarted and MoveMade events and stores a
 * board snapshot. Each MoveMade is checked against the snapshot taken before that move to find the
 * captured square and piece. The piece goes to the player's list or the opponent's list, depending
 * on which side moved. Two buttons switch which list is shown. Each switch or new capture destroys
 * the old icon clones and builds new ones from three hidden templates, and the selected button's
 * highlight is reapplied every LateUpdate.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace GallaTix.GarsaTo.Minigames.Chess
{
public sealed class ChessCapturedPiecesView : MonoBehaviour
{
    [SerializeField] private RectTransform capturedPiecesGrid;
    [SerializeField] private GameObject pawnTemplate;
    [SerializeField] private GameObject normalTemplate;
    [SerializeField] private GameObject majorTemplate;
    [SerializeField] private Button playerCapturedButton;
    [SerializeField] private Button opponentCapturedButton;
    [SerializeField] private TextMeshProUGUI opponentTruncatedNameText;

    /// <summary>
    /// The two lists are keyed by who made the capture, not by the colour of the captured piece.
    /// </summary>
    private readonly List<CapturedPiece> _playerCapturedPieces = new(16);
    private readonly List<CapturedPiece> _opponentCapturedPieces = new(16);
    /// <summary>
    /// Holds the clones currently in the grid; every RefreshVisiblePieces destroys them and empties
    /// this list.
    /// </summary>
    private readonly List<GameObject> _spawnedPieces = new(16);

    private ChessPieceSpriteSet _pieceSprites = new();
    private ChessMinigameController _minigameController;
    /// <summary>
    /// Holds the position from before the move being handled. Captures are read from it, so the
    /// captured piece and the side to move are those of that position.
    /// </summary>
    private Board _previousBoard;
    /// <summary>
    /// True shows the player's captures. ResetCapturedPieces sets it back to true.
    /// </summary>
    private bool _showPlayerCapturedPieces = true;
    private Image _playerCapturedButtonImage;
    private Image _opponentCapturedButtonImage;
    private Sprite _playerCapturedSelectedSprite;
    private Sprite _opponentCapturedSelectedSprite;

    /// <summary>
    /// Assigns references from code only. Button listeners and cached images are set up by Bind, so
    /// call this before Bind for the buttons to work.
    /// </summary>
    public void Configure(
        RectTransform grid,
        GameObject pawn,
        GameObject normal,
        GameObject major,
        Button playerButton,
        Button opponentButton,
        TextMeshProUGUI opponentNameText)
    {
        capturedPiecesGrid = grid;
        pawnTemplate = pawn;
        normalTemplate = normal;
        majorTemplate = major;
        playerCapturedButton = playerButton;
        opponentCapturedButton = opponentButton;
        opponentTruncatedNameText = opponentNameText;
    }

    public void ConfigureSprites(ChessPieceSpriteSet sprites)
    {
        // A null set is replaced by an empty one. Icons already shown are rebuilt at once with the
        // new sprites.
        _pieceSprites = sprites ?? new ChessPieceSpriteSet();
        RefreshVisiblePieces();
    }

    /// <summary>
    /// Unsubscribes from the previous controller before subscribing to the new one, so rebinding
    /// never handles a move twice. Each Bind clears both capture lists.
    /// </summary>
    public void Bind(ChessMinigameController controller, ChessChallengeSession session)
    {
        if (_minigameController != null)
        {
            _minigameController.MatchStarted -= HandleMatchStarted;
            _minigameController.MoveMade -= HandleMoveMade;
        }

        _minigameController = controller;
        if (_minigameController != null)
        {
            _minigameController.MatchStarted += HandleMatchStarted;
            _minigameController.MoveMade += HandleMoveMade;
        }

        CacheButtonVisuals();
        BindButtons();
        SetOpponentName(session?.Challenge != null ? session.Challenge.OpponentDisplayName : string.Empty);
        HideTemplates();
        ResetCapturedPieces();

        // Without a current match no snapshot is taken. The first MoveMade then only stores one,
        // and a capture on that move is not recorded.
        if (_minigameController != null && _minigameController.Match != null)
        {
            StoreBoardSnapshot();
        }
    }

    private void OnDestroy()
    {
        if (_minigameController != null)
        {
            _minigameController.MatchStarted -= HandleMatchStarted;
            _minigameController.MoveMade -= HandleMoveMade;
        }

        if (playerCapturedButton != null)
        {
            playerCapturedButton.onClick.RemoveListener(ShowPlayerCapturedPieces);
        }

        if (opponentCapturedButton != null)
        {
            opponentCapturedButton.onClick.RemoveListener(ShowOpponentCapturedPieces);
        }
    }

    /// <summary>
    /// Reapplies the tab highlight every frame, so it keeps following _showPlayerCapturedPieces
    /// even if the image's override sprite is changed elsewhere.
    /// </summary>
    private void LateUpdate()
    {
        RefreshButtonVisuals();
    }

    private void BindButtons()
    {
        if (playerCapturedButton != null)
        {
            // Removing before adding leaves exactly one listener, however many times Bind runs.
            playerCapturedButton.onClick.RemoveListener(ShowPlayerCapturedPieces);
            playerCapturedButton.onClick.AddListener(ShowPlayerCapturedPieces);
        }

        if (opponentCapturedButton != null)
        {
            opponentCapturedButton.onClick.RemoveListener(ShowOpponentCapturedPieces);
            opponentCapturedButton.onClick.AddListener(ShowOpponentCapturedPieces);
        }
    }

    private void CacheButtonVisuals()
    {
        // Uses the button's targetGraphic when it is an Image, and otherwise an Image component on
        // the button itself.
        _playerCapturedButtonImage = playerCapturedButton != null
            ? playerCapturedButton.targetGraphic as Image ?? playerCapturedButton.GetComponent<Image>()
            : null;
        _opponentCapturedButtonImage = opponentCapturedButton != null
            ? opponentCapturedButton.targetGraphic as Image ?? opponentCapturedButton.GetComponent<Image>()
            : null;
        // The button's SpriteState selected sprite is reused as a lasting highlight through
        // overrideSprite. If it is null, that button gets no highlight.
        _playerCapturedSelectedSprite = playerCapturedButton != null ? playerCapturedButton.spriteState.selectedSprite : null;
        _opponentCapturedSelectedSprite = opponentCapturedButton != null ? opponentCapturedButton.spriteState.selectedSprite : null;
    }

    private void ShowPlayerCapturedPieces()
    {
        // Clicking the tab that is already active does nothing, so the icons are not rebuilt.
        if (_showPlayerCapturedPieces)
        {
            return;
        }

        _showPlayerCapturedPieces = true;
        RefreshVisiblePieces();
        RefreshButtonVisuals();
    }

    private void ShowOpponentCapturedPieces()
    {
        if (!_showPlayerCapturedPieces)
        {
            return;
        }

        _showPlayerCapturedPieces = false;
        RefreshVisiblePieces();
        RefreshButtonVisuals();
    }

    private void HandleMatchStarted()
    {
        ResetCapturedPieces();
        StoreBoardSnapshot();
    }

    private void HandleMoveMade(Move move)
    {
        // With no earlier position there is nothing to compare against. The snapshot is only
        // primed, and any capture on this move is lost.
        if (_previousBoard == null || _minigameController == null)
        {
            StoreBoardSnapshot();
            return;
        }

        int capturedSquare = GetCaptureSquare(move, _previousBoard);
        if (capturedSquare >= 0)
        {
            PieceColor capturedColor = _previousBoard.ColorAt(capturedSquare);
            PieceType capturedType = _previousBoard.TypeAt(capturedSquare);

            if (capturedColor != PieceColor.None && capturedType != PieceType.None)
            {
                // The side to move in the pre-move position is the side that captured. For
                // example, with the player as White, a White pawn taking a Black knight puts the
                // knight in _playerCapturedPieces.
                bool capturedByPlayer = _previousBoard.SideToMove == _minigameController.PlayerColor;
                List<CapturedPiece> target = capturedByPlayer ? _playerCapturedPieces : _opponentCapturedPieces;
                target.Add(new CapturedPiece(capturedColor, capturedType));
                RefreshVisiblePieces();
            }
        }

        // The snapshot is refreshed after every move, capture or not, so the next move is compared
        // with this position.
        StoreBoardSnapshot();
    }

    private void ResetCapturedPieces()
    {
        _playerCapturedPieces.Clear();
        _opponentCapturedPieces.Clear();
        _showPlayerCapturedPieces = true;
        RefreshVisiblePieces();
        RefreshButtonVisuals();
    }

    private void RefreshVisiblePieces()
    {
        ClearSpawnedPieces();
        // Templates stay inactive so that only the activated clones appear.
        HideTemplates();

        if (capturedPiecesGrid == null)
        {
            return;
        }

        List<CapturedPiece> visiblePieces = _showPlayerCapturedPieces ? _playerCapturedPieces : _opponentCapturedPieces;
        for (int i = 0; i < visiblePieces.Count; i++)
        {
            CreateCapturedPieceView(visiblePieces[i]);
        }
    }

    private void CreateCapturedPieceView(CapturedPiece capturedPiece)
    {
        GameObject template = GetTemplate(capturedPiece.Type);
        if (template == null || capturedPiecesGrid == null)
        {
            return;
        }

        GameObject spawned = Instantiate(template, capturedPiecesGrid);
        // Clones are named after their template with a two-digit index suffix; the fourth clone
        // gets "_03".
        spawned.name = $"{template.name}_{_spawnedPieces.Count:00}";
        spawned.SetActive(true);

        Image image = spawned.GetComponent<Image>();
        if (image != null)
        {
            Sprite sprite = _pieceSprites != null ? _pieceSprites.Get(capturedPiece.Color, capturedPiece.Type) : null;
            image.sprite = sprite;
            // The image is turned off when the sprite set has no sprite for this colour and type.
            image.enabled = image.sprite != null;
            image.preserveAspect = true;
            // Icons are made non-raycast so they don't take clicks.
            image.raycastTarget = false;
        }

        _spawnedPieces.Add(spawned);
    }

    private GameObject GetTemplate(PieceType type)
    {
        switch (type)
        {
            case PieceType.Pawn:
                return pawnTemplate;
            case PieceType.Queen:
            case PieceType.King:
                // Queen and King use the major template and fall back to the normal one when it is
                // unset. Any other type, such as None, returns null, and no icon is made.
                return majorTemplate != null ? majorTemplate : normalTemplate;
            case PieceType.Knight:
            case PieceType.Bishop:
            case PieceType.Rook:
                return normalTemplate;
            default:
                return null;
        }
    }

    private void ClearSpawnedPieces()
    {
        for (int i = 0; i < _spawnedPieces.Count; i++)
        {
            // The null check skips clones that were already destroyed, which Unity's equality
            // reports as null.
            if (_spawnedPieces[i] != null)
            {
                Destroy(_spawnedPieces[i]);
            }
        }

        _spawnedPieces.Clear();
    }

    private void HideTemplates()
    {
        SetTemplateVisible(pawnTemplate, false);
        SetTemplateVisible(normalTemplate, false);
        SetTemplateVisible(majorTemplate, false);
    }

    private static void SetTemplateVisible(GameObject template, bool visible)
    {
        if (template != null)
        {
            template.SetActive(visible);
        }
    }

    private void RefreshButtonVisuals()
    {
        if (_playerCapturedButtonImage != null)
        {
            // Only the active tab gets the override. Clearing it to null on the other button
            // brings back that button's normal sprite.
            _playerCapturedButtonImage.overrideSprite = _showPlayerCapturedPieces && _playerCapturedSelectedSprite != null
                ? _playerCapturedSelectedSprite
                : null;
        }

        if (_opponentCapturedButtonImage != null)
        {
            _opponentCapturedButtonImage.overrideSprite = !_showPlayerCapturedPieces && _opponentCapturedSelectedSprite != null
                ? _opponentCapturedSelectedSprite
                : null;
        }
    }

    private void SetOpponentName(string opponentName)
    {
        if (opponentTruncatedNameText == null)
        {
            return;
        }

        opponentTruncatedNameText.text = GetFirstWord(opponentName);
    }

    /// <summary>
    /// Trims the string and cuts it at the first whitespace character, so "  Don Pablo " becomes
    /// "Don". After trimming, the first character is never whitespace, so spaceIndex &gt; 0 only
    /// rules out the case where no space was found (-1).
    /// </summary>
    private static string GetFirstWord(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        string trimmed = value.Trim();
        int spaceIndex = -1;
        for (int i = 0; i < trimmed.Length; i++)
        {
            if (char.IsWhiteSpace(trimmed[i]))
            {
                spaceIndex = i;
                break;
            }
        }

        return spaceIndex > 0 ? trimmed.Substring(0, spaceIndex) : trimmed;
    }

    private void StoreBoardSnapshot()
    {
        // Null when there is no controller or no match. HandleMoveMade treats null as having no
        // earlier position.
        _previousBoard = _minigameController != null && _minigameController.Match != null
            ? _minigameController.Match.Board.Clone()
            : null;
    }

    private static int GetCaptureSquare(Move move, Board previousBoard)
    {
        if (previousBoard == null)
        {
            return -1;
        }

        if (move.Flag == MoveFlag.EnPassant)
        {
            // In en passant the captured pawn is not on the destination square. With White to move
            // and To = 43, the code checks square 35; with Black to move it checks 51.
            return previousBoard.SideToMove == PieceColor.White ? move.To - 8 : move.To + 8;
        }

        PieceColor destinationColor = previousBoard.ColorAt(move.To);
        // Any other move counts as a capture only when the destination holds a piece of the side
        // not moving. An empty square or an own piece gives -1.
        return destinationColor != PieceColor.None && destinationColor != previousBoard.SideToMove ? move.To : -1;
    }

    /// <summary>
    /// Stores only colour and type; which side captured the piece is shown by the list that holds
    /// it.
    /// </summary>
    private readonly struct CapturedPiece
    {
        public CapturedPiece(PieceColor color, PieceType type)
        {
            Color = color;
            Type = type;
        }

        public readonly PieceColor Color;
        public readonly PieceType Type;
    }
}
}
