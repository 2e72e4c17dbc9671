/*
 * Unity UI view for a chess minigame. It maps 64 square views to board indices, turns square
 * clicks into selections and player moves sent through the controller, and shows a promotion
 * picker when a pawn reaches the last rank. It animates moves and spawns capture particles. It
 * keeps the selected square and its cached legal moves, any pending promotion, the running move
 * animation, and a cloned board snapshot. Bind subscribes to the controller's events and takes the
 * first snapshot. Each MoveMade compares the move against that snapshot to find captures, then the
 * snapshot is refreshed once the board is redrawn.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace GallaTix.GarsaTo.Minigames.Chess
{
    public sealed class ChessBoardView : MonoBehaviour
    {
        [Header("References")]
        [SerializeField] private ChessMinigameController minigameController;
        /// <summary>
        /// Array slot i is a visual position: row i / 8 from the top, column i % 8. The board
        /// square each view shows is its SquareIndex, set by AssignSquareIndexes, so drawing code
        /// reads SquareIndex rather than the slot.
        /// </summary>
        [SerializeField] private ChessBoardSquareView[] squares = new ChessBoardSquareView[64];
        [SerializeField] private ChessPieceSpriteSet pieceSprites = new ChessPieceSpriteSet();
        [SerializeField] private RectTransform animationLayer;
        [SerializeField] private ChessAudioView audioView;

        [Header("Promotion")]
        [SerializeField] private GameObject promotionRoot;
        [SerializeField] private RectTransform promotionOptionsContainer;
        [SerializeField] private Button promotionNormalTemplate;
        [SerializeField] private Button promotionQueenButton;

        [Header("Behavior")]
        [SerializeField] private bool whiteAtBottom = true;
        [SerializeField] private bool showAvailableMoves = true;
        [SerializeField] private bool animateMoves = true;
        /// <summary>
        /// Min keeps the inspector value above zero, which the elapsed / moveAnimationSeconds
        /// division in AnimateMoveRoutine relies on.
        /// </summary>
        [SerializeField, Min(0.01f)] private float moveAnimationSeconds = 0.22f;
        [SerializeField] private ParticleSystem captureParticlePrefab;
        [SerializeField, Min(0.05f)] private float captureParticleLifetime = 1.5f;

        /// <summary>
        /// Legal moves from the selected square, filled by SelectSquare. Both highlighting and
        /// click resolution read this list, so it must be cleared whenever the selection changes.
        /// </summary>
        private readonly List<Move> _selectedLegalMoves = new List<Move>(16);
        private readonly Dictionary<PieceType, Button> _promotionButtons = new Dictionary<PieceType, Button>(4);
        /// <summary>
        /// Stores the exact delegate added to each button so UnbindPromotionButtons can remove only
        /// that delegate.
        /// </summary>
        private readonly Dictionary<Button, UnityAction> _promotionButtonListeners = new Dictionary<Button, UnityAction>(4);
        /// <summary>
        /// -1 means nothing is selected.
        /// </summary>
        private int _selectedSquare = -1;
        /// <summary>
        /// A promotion is pending only while both from and to are 0 or more; HandleSquareClicked
        /// ignores clicks during that time.
        /// </summary>
        private int _pendingPromotionFrom = -1;
        private int _pendingPromotionTo = -1;

        private Coroutine _moveAnimation;
        private Image _moveAnimationImage;
        /// <summary>
        /// The capture square of the running animation, kept so an interrupted animation can still
        /// play its capture effect.
        /// </summary>
        private int _moveAnimationCaptureSquare = -1;
        /// <summary>
        /// A clone of the match board taken before the latest move. It is null until a match is
        /// bound.
        /// </summary>
        private Board _previousBoard;

        public bool ShowAvailableMoves
        {
            get => showAvailableMoves;
            set
            {
                showAvailableMoves = value;
                RefreshHighlights();
            }
        }

        public void ConfigureSprites(ChessPieceSpriteSet sprites)
        {
            // A null set is replaced with an empty one; the promotion buttons and board are then
            // redrawn with the new sprites.
            pieceSprites = sprites ?? new ChessPieceSpriteSet();
            UpdatePromotionButtonSprites();
            RefreshBoard();
        }

        public void ConfigureSquares(ChessBoardSquareView[] squareViews)
        {
            // Old views are unsubscribed before the array is replaced so discarded squares stop
            // driving this board.
            if (squares != null)
            {
                for (int i = 0; i < squares.Length; i++)
                {
                    if (squares[i] != null)
                    {
                        squares[i].Clicked -= HandleSquareClicked;
                    }
                }
            }

            // A null argument becomes 64 empty slots, which every later loop skips.
            squares = squareViews ?? new ChessBoardSquareView[64];
            AssignSquareIndexes();
            SubscribeSquares();
            RefreshBoard();
        }

        public void SetAnimationLayer(RectTransform layer)
        {
            animationLayer = layer;
        }

        public void SetAudioView(ChessAudioView view)
        {
            audioView = view;
        }

        public void ConfigurePromotion(
            GameObject root,
            RectTransform optionsContainer,
            Button normalTemplate,
            Button queenButton)
        {
            // Old listeners are removed while the button references are still known, because
            // EnsurePromotionButtons clears the button map and builds it again.
            UnbindPromotionButtons();
            promotionRoot = root;
            promotionOptionsContainer = optionsContainer;
            promotionNormalTemplate = normalTemplate;
            promotionQueenButton = queenButton;
            EnsurePromotionButtons();
            // Hides the panel and drops any half-finished promotion that belonged to the old
            // buttons.
            CancelPendingPromotion();
        }

        public void Bind(ChessMinigameController controller)
        {
            // Unsubscribing first means rebinding the same controller, as Awake does, leaves
            // exactly one subscription per event.
            if (minigameController != null)
            {
                minigameController.MatchStarted -= HandleMatchChanged;
                minigameController.MoveMade -= HandleMoveMade;
                minigameController.GameEnded -= HandleGameEnded;
            }

            minigameController = controller;

            if (minigameController != null)
            {
                minigameController.MatchStarted += HandleMatchChanged;
                minigameController.MoveMade += HandleMoveMade;
                minigameController.GameEnded += HandleGameEnded;
            }

            CancelPendingPromotion();
            ClearSelection();
            RefreshBoard();
            // The snapshot gives the first move a baseline for capture detection.
            StoreBoardSnapshot();
        }

        /// <summary>
        /// Only the index mapping changes; the selection and cached moves hold board indices, so
        /// highlights follow the flipped layout.
        /// </summary>
        public void SetWhiteAtBottom(bool value)
        {
            whiteAtBottom = value;
            AssignSquareIndexes();
            RefreshBoard();
        }

        private void Awake()
        {
            // The order matters: squares must be resolved and numbered before they are subscribed
            // and drawn, and promotion buttons must exist before Bind redraws.
            AutoResolveSquares();
            AssignSquareIndexes();
            SubscribeSquares();
            EnsurePromotionButtons();
            if (minigameController != null)
            {
                Bind(minigameController);
            }
        }

        private void OnDestroy()
        {
            UnbindPromotionButtons();
            if (minigameController != null)
            {
                minigameController.MatchStarted -= HandleMatchChanged;
                minigameController.MoveMade -= HandleMoveMade;
                minigameController.GameEnded -= HandleGameEnded;
            }

            // Detaches click handlers so destroyed board logic is not called by squares that
            // outlive it.
            for (int i = 0; i < squares.Length; i++)
            {
                if (squares[i] != null)
                {
                    squares[i].Clicked -= HandleSquareClicked;
                }
            }
        }

        private void AutoResolveSquares()
        {
            // An inspector array of 64 slots with at least one entry is kept as is. Anything else,
            // including the default 64 nulls, is replaced by every child square in hierarchy
            // order, inactive ones included.
            if (squares != null && squares.Length == 64)
            {
                bool hasAny = false;
                for (int i = 0; i < squares.Length; i++)
                {
                    hasAny |= squares[i] != null;
                }
                if (hasAny) return;
            }

            squares = GetComponentsInChildren<ChessBoardSquareView>(true);
        }

        private void AssignSquareIndexes()
        {
            if (squares == null) return;

            // Only the first 64 slots get indices; extra views keep whatever index they already
            // had.
            for (int i = 0; i < squares.Length && i < 64; i++)
            {
                if (squares[i] == null) continue;

                // Example with whiteAtBottom: slot 0 (top-left) gives boardRow 7 and column 0, so
                // index 56. Slot 63 gives row 0 and column 7, so index 7. With whiteAtBottom
                // false, slot 0 maps to row 0 and column 7, so index 7.
                int visualRow = i / 8;
                int visualColumn = i % 8;
                int boardRow = whiteAtBottom ? 7 - visualRow : visualRow;
                int boardColumn = whiteAtBottom ? visualColumn : 7 - visualColumn;
                squares[i].SetSquareIndex(boardRow * 8 + boardColumn);
            }
        }

        private void SubscribeSquares()
        {
            if (squares == null) return;

            for (int i = 0; i < squares.Length; i++)
            {
                if (squares[i] == null) continue;
                // Removing before adding keeps repeated calls from stacking duplicate handlers.
                squares[i].Clicked -= HandleSquareClicked;
                squares[i].Clicked += HandleSquareClicked;
            }
        }

        private void HandleSquareClicked(int square)
        {
            // Clicks are ignored while the promotion picker is open, with no match, or on the
            // opponent's turn.
            if (HasPendingPromotion() || minigameController == null || minigameController.Match == null || !minigameController.IsPlayerTurn)
            {
                return;
            }

            if (_selectedSquare >= 0)
            {
                // Promotion is checked first. Otherwise the first legal move to that square would
                // be played with its own promotion piece and the player would get no choice. When
                // no picker exists, this returns false and that fallback happens.
                if (TryBeginPromotion(square))
                {
                    return;
                }

                for (int i = 0; i < _selectedLegalMoves.Count; i++)
                {
                    Move move = _selectedLegalMoves[i];
                    if (move.To != square) continue;

                    // If the controller rejects the move, the loop tries any other cached move to
                    // the same square, then falls through to the selection logic below.
                    if (minigameController.TryPlayerMove(move.From, move.To, move.Promotion))
                    {
                        audioView?.PlayPieceMove();
                        ClearSelection();
                        RefreshBoard();
                        return;
                    }
                }
            }

            // A click on one of the player's own pieces always (re)selects it. Any other square
            // clears the selection, with the invalid sound only when something had been selected.
            PieceColor clickedColor = minigameController.Match.Board.ColorAt(square);
            if (clickedColor == minigameController.PlayerColor)
            {
                audioView?.PlayPieceSelect();
                SelectSquare(square);
            }
            else
            {
                if (_selectedSquare >= 0)
                {
                    audioView?.PlayInvalidMove();
                }
                ClearSelection();
            }
        }

        private bool TryBeginPromotion(int destinationSquare)
        {
            for (int i = 0; i < _selectedLegalMoves.Count; i++)
            {
                Move move = _selectedLegalMoves[i];
                // Only promotion moves to the clicked square open the picker; one match is enough,
                // since the piece choice comes from the buttons.
                if (move.To != destinationSquare || move.Flag != MoveFlag.Promotion)
                {
                    continue;
                }

                // Without a panel or buttons the picker cannot be shown, so the caller plays the
                // move directly.
                if (promotionRoot == null || _promotionButtons.Count == 0)
                {
                    return false;
                }

                _pendingPromotionFrom = move.From;
                _pendingPromotionTo = move.To;
                UpdatePromotionButtonSprites();
                promotionRoot.SetActive(true);
                audioView?.PlayPanelShow();

                // Giving the queen button EventSystem focus lets keyboard or gamepad navigation
                // start on it.
                if (EventSystem.current != null && _promotionButtons.TryGetValue(PieceType.Queen, out Button queenButton) && queenButton != null)
                {
                    EventSystem.current.SetSelectedGameObject(queenButton.gameObject);
                }

                return true;
            }

            return false;
        }

        private void HandlePromotionChosen(PieceType promotion)
        {
            if (!HasPendingPromotion() || minigameController == null)
            {
                CancelPendingPromotion();
                return;
            }

            // The pending squares are copied first because CancelPendingPromotion resets them to
            // -1.
            int from = _pendingPromotionFrom;
            int to = _pendingPromotionTo;
            CancelPendingPromotion();

            // Success and failure both end with the selection cleared and the board redrawn from
            // the match; they differ only in the sound played.
            if (minigameController.TryPlayerMove(from, to, promotion))
            {
                audioView?.PlayPieceMove();
                ClearSelection();
                RefreshBoard();
            }
            else
            {
                audioView?.PlayInvalidMove();
                ClearSelection();
                RefreshBoard();
            }
        }

        private bool HasPendingPromotion()
        {
            return _pendingPromotionFrom >= 0 && _pendingPromotionTo >= 0;
        }

        private void CancelPendingPromotion()
        {
            _pendingPromotionFrom = -1;
            _pendingPromotionTo = -1;
            if (promotionRoot != null)
            {
                promotionRoot.SetActive(false);
            }
        }

        private void EnsurePromotionButtons()
        {
            // The map is rebuilt from scratch each call. It is left empty when no panel exists,
            // which TryBeginPromotion treats as "no picker".
            _promotionButtons.Clear();
            if (promotionRoot == null || promotionOptionsContainer == null)
            {
                return;
            }

            // When there is no separate template, the queen button is cloned for the missing
            // options.
            Button cloneTemplate = promotionNormalTemplate != null ? promotionNormalTemplate : promotionQueenButton;
            AddPromotionButton(PieceType.Queen, "Promotion_Queen", promotionQueenButton, cloneTemplate, 0);
            // The rook takes the template button itself, so the template becomes a live option
            // rather than staying hidden.
            AddPromotionButton(PieceType.Rook, "Promotion_Rook", promotionNormalTemplate, cloneTemplate, 1);
            AddPromotionButton(PieceType.Bishop, "Promotion_Bishop", null, cloneTemplate, 2);
            AddPromotionButton(PieceType.Knight, "Promotion_Knight", null, cloneTemplate, 3);
            UpdatePromotionButtonSprites();
        }

        private void AddPromotionButton(PieceType promotion, string buttonName, Button preferredButton, Button cloneTemplate, int siblingIndex)
        {
            // A button is found in this order: the given button, a child of the container with the
            // given name, then a fresh clone of the template.
            Button button = preferredButton != null ? preferredButton : FindPromotionButton(buttonName);
            if (button == null && cloneTemplate != null)
            {
                GameObject clone = Instantiate(cloneTemplate.gameObject, promotionOptionsContainer);
                button = clone.GetComponent<Button>();
            }

            if (button == null)
            {
                Debug.LogWarning($"{name}: Could not create the {promotion} promotion button.", this);
                return;
            }

            button.gameObject.name = buttonName;
            button.gameObject.SetActive(true);
            // The sibling index fixes the on-screen order as queen, rook, bishop, knight.
            button.transform.SetSiblingIndex(siblingIndex);
            button.interactable = true;
            // Clearing all listeners also drops handlers set in the inspector, so a click only
            // reports the chosen piece.
            button.onClick.RemoveAllListeners();

            UnityAction listener = () => HandlePromotionChosen(promotion);
            button.onClick.AddListener(listener);
            _promotionButtons[promotion] = button;
            _promotionButtonListeners[button] = listener;
        }

        private Button FindPromotionButton(string buttonName)
        {
            // The search includes inactive children and returns the first exact name match, or
            // null.
            Button[] buttons = promotionOptionsContainer.GetComponentsInChildren<Button>(true);
            for (int i = 0; i < buttons.Length; i++)
            {
                if (buttons[i].name == buttonName)
                {
                    return buttons[i];
                }
            }

            return null;
        }

        private void UpdatePromotionButtonSprites()
        {
            // Buttons show pieces in the player's colour, or white when no controller is bound.
            PieceColor playerColor = minigameController != null ? minigameController.PlayerColor : PieceColor.White;
            foreach (KeyValuePair<PieceType, Button> pair in _promotionButtons)
            {
                Button button = pair.Value;
                if (button == null)
                {
                    continue;
                }

                // Uses the button's target graphic when it is an Image, otherwise any Image on the
                // same object.
                Image image = button.targetGraphic as Image ?? button.GetComponent<Image>();
                if (image == null)
                {
                    continue;
                }

                image.sprite = pieceSprites != null ? pieceSprites.Get(playerColor, pair.Key) : null;
                // Clearing overrideSprite keeps a leftover override from hiding the new sprite.
                image.overrideSprite = null;
                image.preserveAspect = true;
            }
        }

        private void UnbindPromotionButtons()
        {
            // Buttons destroyed in the meantime are skipped; both maps are then emptied.
            foreach (KeyValuePair<Button, UnityAction> pair in _promotionButtonListeners)
            {
                if (pair.Key != null)
                {
                    pair.Key.onClick.RemoveListener(pair.Value);
                }
            }

            _promotionButtonListeners.Clear();
            _promotionButtons.Clear();
        }

        private void SelectSquare(int square)
        {
            _selectedSquare = square;
            _selectedLegalMoves.Clear();

            // The legal moves are copied so highlights and clicks use one fixed list until the
            // selection changes.
            foreach (Move legalMove in minigameController.Match.LegalMovesFrom(square))
            {
                _selectedLegalMoves.Add(legalMove);
            }

            RefreshHighlights();
        }

        private void ClearSelection()
        {
            _selectedSquare = -1;
            _selectedLegalMoves.Clear();
            RefreshHighlights();
        }

        private void RefreshBoard()
        {
            // Nothing is drawn without a match, so squares keep their previous contents.
            if (minigameController == null || minigameController.Match == null || squares == null)
            {
                return;
            }

            Board board = minigameController.Match.Board;
            for (int i = 0; i < squares.Length; i++)
            {
                ChessBoardSquareView view = squares[i];
                if (view == null) continue;

                // Pieces are looked up by each view's board index, so this works for either
                // orientation and any array order.
                int square = view.SquareIndex;
                PieceColor color = board.ColorAt(square);
                PieceType type = board.TypeAt(square);
                view.SetPiece(color, type, pieceSprites != null ? pieceSprites.Get(color, type) : null);
            }

            RefreshHighlights();
        }

        private void RefreshHighlights()
        {
            if (squares == null)
            {
                return;
            }

            for (int i = 0; i < squares.Length; i++)
            {
                ChessBoardSquareView view = squares[i];
                if (view == null) continue;

                // Highlights are derived only from _selectedSquare and the cached move list, so
                // any change to either must be followed by this call.
                bool selected = view.SquareIndex == _selectedSquare;
                bool available = showAvailableMoves && IsAvailableMove(view.SquareIndex);
                view.SetHighlight(selected, available);
            }
        }

        /// <summary>
        /// Linear scan: a square is available if it is the destination of any cached legal move.
        /// </summary>
        private bool IsAvailableMove(int square)
        {
            for (int i = 0; i < _selectedLegalMoves.Count; i++)
            {
                if (_selectedLegalMoves[i].To == square)
                {
                    return true;
                }
            }
            return false;
        }

        private void HandleMatchChanged()
        {
            // A new or restarted match drops any pending choice and selection, redraws, and takes
            // a fresh baseline snapshot.
            CancelPendingPromotion();
            ClearSelection();
            RefreshBoard();
            StoreBoardSnapshot();
        }

        private void HandleMoveMade(Move move)
        {
            // The capture square is computed against the snapshot before any redraw replaces it.
            int captureSquare = GetCaptureSquare(move, _previousBoard);
            ClearSelection();

            if (animateMoves && animationLayer != null && minigameController != null && minigameController.Match != null)
            {
                // A new move stops the running animation. Its floating image is removed and its
                // capture effect plays, while the new routine redraws from the current board.
                if (_moveAnimation != null)
                {
                    // A new move stops the running animation. Its floating image is removed and
                    // its capture effect plays, while the new routine redraws from the current
                    // board.
                    StopCoroutine(_moveAnimation);
                    if (_moveAnimationImage != null)
                    {
                        Destroy(_moveAnimationImage.gameObject);
                        _moveAnimationImage = null;
                        PlayCaptureParticles(_moveAnimationCaptureSquare);
                    }
                }

                // The routine redraws and refreshes the snapshot itself when it finishes.
                _moveAnimation = StartCoroutine(AnimateMoveRoutine(move, captureSquare));
            }
            else
            {
                // Without animation the board jumps straight to the new position and the snapshot
                // is refreshed at once.
                PlayCaptureParticles(captureSquare);
                RefreshBoard();
                StoreBoardSnapshot();
            }
        }

        private void HandleGameEnded(GameResult result)
        {
            // No snapshot is taken here; the next MatchStarted takes one.
            CancelPendingPromotion();
            ClearSelection();
            RefreshBoard();
        }

        private IEnumerator AnimateMoveRoutine(Move move, int captureSquare)
        {
            // The match board already holds the move, so the mover is the side that is no longer
            // to move. A promotion animates the promoted piece, not the pawn.
            Board board = minigameController.Match.Board;
            PieceColor mover = board.SideToMove.Opposite();
            PieceType movedType = move.Flag == MoveFlag.Promotion ? move.Promotion : board.TypeAt(move.To);
            Sprite movedSprite = pieceSprites != null ? pieceSprites.Get(mover, movedType) : null;

            ChessBoardSquareView from = FindSquare(move.From);
            ChessBoardSquareView to = FindSquare(move.To);

            // Missing sprite or square views fall back to an instant redraw with the same end
            // steps as a finished animation.
            if (movedSprite == null || from == null || to == null)
            {
                _moveAnimation = null;
                PlayCaptureParticles(captureSquare);
                RefreshBoard();
                StoreBoardSnapshot();
                yield break;
            }

            // Both end squares are drawn empty so the piece is not shown twice and a captured
            // piece disappears when the slide begins.
            RefreshBoardWithoutSquares(move.From, move.To);

            // The floating image is sized from the piece rect on the source square, so it matches
            // the drawn piece.
            Image moverImage = CreateAnimationImage(movedSprite, from.GetPieceRect(movedType));
            _moveAnimationImage = moverImage;
            _moveAnimationCaptureSquare = captureSquare;
            RectTransform moverRect = moverImage.rectTransform;
            Vector2 start = ToAnimationLayerPosition(from.RectTransform);
            Vector2 end = ToAnimationLayerPosition(to.RectTransform);
            moverRect.anchoredPosition = start;

            float elapsed = 0f;
            while (elapsed < moveAnimationSeconds)
            {
                // Unscaled time lets the slide run even when the game's time scale is zero.
                elapsed += Time.unscaledDeltaTime;
                float t = Mathf.Clamp01(elapsed / moveAnimationSeconds);
                // Smoothstep easing: t = 0.25 becomes 0.0625 × 2.5 = 0.15625, and t = 0.5 stays
                // 0.5, so motion starts and ends slowly.
                t = t * t * (3f - 2f * t);
                moverRect.anchoredPosition = Vector2.LerpUnclamped(start, end, t);
                yield return null;
            }

            // Ends like the instant path: remove the image, clear the animation state, play
            // particles, redraw, and snapshot.
            Destroy(moverImage.gameObject);
            _moveAnimationImage = null;
            _moveAnimation = null;
            PlayCaptureParticles(captureSquare);
            RefreshBoard();
            StoreBoardSnapshot();
        }

        /// <summary>
        /// Same as RefreshBoard except the two given board squares are drawn empty.
        /// </summary>
        private void RefreshBoardWithoutSquares(int from, int to)
        {
            if (minigameController == null || minigameController.Match == null || squares == null)
            {
                return;
            }

            Board board = minigameController.Match.Board;
            for (int i = 0; i < squares.Length; i++)
            {
                ChessBoardSquareView view = squares[i];
                if (view == null) continue;

                int square = view.SquareIndex;
                if (square == from || square == to)
                {
                    view.SetPiece(PieceColor.None, PieceType.None, null);
                    continue;
                }

                PieceColor color = board.ColorAt(square);
                PieceType type = board.TypeAt(square);
                view.SetPiece(color, type, pieceSprites != null ? pieceSprites.Get(color, type) : null);
            }

            RefreshHighlights();
        }

        private Image CreateAnimationImage(Sprite sprite, RectTransform sourceRect)
        {
            GameObject imageObject = new GameObject("MovingPiece", typeof(RectTransform), typeof(CanvasGroup), typeof(Image));
            RectTransform rect = imageObject.GetComponent<RectTransform>();
            // The image is centred on its anchor, so the layer-local centre points computed below
            // can be used directly as anchoredPosition.
            rect.SetParent(animationLayer, false);
            rect.anchorMin = new Vector2(0.5f, 0.5f);
            rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.sizeDelta = GetAnimationPieceSize(sourceRect);

            Image image = imageObject.GetComponent<Image>();
            image.sprite = sprite;
            image.preserveAspect = true;
            // The image does not take raycasts, so it never blocks clicks on the squares under it.
            image.raycastTarget = false;
            return image;
        }

        private Vector2 GetAnimationPieceSize(RectTransform sourceRect)
        {
            // A rect with area over 1 unit (squared length over 1) is used as is. Otherwise the
            // first square's size is used, then 84 by 84 as a last resort.
            if (sourceRect != null && sourceRect.rect.size.sqrMagnitude > 1f)
            {
                return sourceRect.rect.size;
            }

            ChessBoardSquareView first = squares != null && squares.Length > 0 ? squares[0] : null;
            RectTransform squareRect = first != null ? first.RectTransform : null;
            return squareRect != null ? squareRect.rect.size : new Vector2(84f, 84f);
        }

        private Vector2 ToAnimationLayerPosition(RectTransform square)
        {
            if (square == null || animationLayer == null)
            {
                // Returns zero when either rect is missing, which places the image at the layer's
                // centre.
                return Vector2.zero;
            }

            // The square's centre goes from world space to screen space and into the layer's local
            // space. Passing a null camera fits a Screen Space Overlay canvas.
            Vector3 world = square.TransformPoint(square.rect.center);
            Vector2 screenPoint = RectTransformUtility.WorldToScreenPoint(null, world);
            RectTransformUtility.ScreenPointToLocalPointInRectangle(animationLayer, screenPoint, null, out Vector2 localPoint);
            return localPoint;
        }

        /// <summary>
        /// Linear search by board index; returns null when no view shows that square.
        /// </summary>
        private ChessBoardSquareView FindSquare(int index)
        {
            if (squares == null)
            {
                return null;
            }

            for (int i = 0; i < squares.Length; i++)
            {
                if (squares[i] != null && squares[i].SquareIndex == index)
                {
                    return squares[i];
                }
            }

            return null;
        }

        private int GetCaptureSquare(Move move, Board previousBoard)
        {
            // With no snapshot no capture can be known, so -1 is returned and no particles play.
            if (previousBoard == null)
            {
                return -1;
            }

            if (move.Flag == MoveFlag.EnPassant)
            {
                // An en passant capture removes the pawn one rank behind the destination. If white
                // moved to 43, the captured pawn is on 35; if black moved to 19, it is on 27.
                return previousBoard.SideToMove == PieceColor.White ? move.To - 8 : move.To + 8;
            }

            PieceColor targetColor = previousBoard.ColorAt(move.To);
            // An ordinary capture is a piece on the destination, in the previous board, whose
            // colour is not the side that was moving.
            return targetColor != PieceColor.None && targetColor != previousBoard.SideToMove ? move.To : -1;
        }

        private void PlayCaptureParticles(int squareIndex)
        {
            if (captureParticlePrefab == null || squareIndex < 0)
            {
                return;
            }

            ChessBoardSquareView square = FindSquare(squareIndex);
            if (square == null)
            {
                return;
            }

            // Particles go on the animation layer when there is one so they draw above the board.
            Transform parent = animationLayer != null ? animationLayer : transform;
            ParticleSystem particleInstance = Instantiate(captureParticlePrefab, parent);
            // A particle prefab with a RectTransform is placed in layer-local coordinates; any
            // other is placed at the square's world-space centre.
            RectTransform particleRect = particleInstance.transform as RectTransform;
            if (particleRect != null)
            {
                particleRect.anchoredPosition = ToAnimationLayerPosition(square.RectTransform);
            }
            else
            {
                particleInstance.transform.position = square.RectTransform != null
                    ? square.RectTransform.TransformPoint(square.RectTransform.rect.center)
                    : square.transform.position;
            }
            particleInstance.Play(true);
            // Each instance is destroyed after the configured lifetime, whether or not it has
            // finished playing.
            Destroy(particleInstance.gameObject, captureParticleLifetime);
        }

        private void StoreBoardSnapshot()
        {
            // A clone is stored so later moves on the live board cannot change the baseline used
            // by GetCaptureSquare.
            _previousBoard = minigameController != null && minigameController.Match != null ? minigameController.Match.Board.Clone() : null;
        }
    }
}
