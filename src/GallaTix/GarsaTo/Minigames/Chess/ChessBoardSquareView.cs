/*
 * A single square of an 8×8 chess board UI: it colors its background by the parity of its index,
 * shows a piece, toggles child "shadow" objects while a piece is present, and reports clicks with
 * its index. A piece is drawn either through one shared image or through three size-grouped images
 * (pawn, minor/rook, queen/king), and a text label stands in when no sprite is given. The
 * Configure overloads wire references at runtime and reset the square, while Awake does the same
 * for squares placed in a scene. The shadow lookup runs once per instance, guarded by a flag.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace GallaTix.GarsaTo.Minigames.Chess
{
    public sealed class ChessBoardSquareView : MonoBehaviour, IPointerClickHandler
    {
        [SerializeField] [Range(0, 63)] private int squareIndex;
        /// <summary>
        /// Overwritten by the first AutoResolvePieceShadows call, so whatever the inspector
        /// assigned is replaced by the scanned children.
        /// </summary>
        [SerializeField] private GameObject[] pieceShadows = Array.Empty<GameObject>();
        [SerializeField] private Image backgroundImage;
        [SerializeField] private Image highlightImage;
        [SerializeField] private Image pieceImage;
        [SerializeField] private Image piecePawnImage;
        [SerializeField] private Image pieceNormalImage;
        [SerializeField] private Image pieceMajorImage;
        [SerializeField] private TextMeshProUGUI pieceLabel;
        [SerializeField] private Color lightColor = new Color(0.82f, 0.75f, 0.62f);
        [SerializeField] private Color darkColor = new Color(0.43f, 0.33f, 0.24f);
        [SerializeField] private Color selectedColor = new Color(1f, 0.85f, 0.25f, 0.65f);
        [SerializeField] private Color availableMoveColor = new Color(0f, 0.75f, 0.9f, 0.65f);
        /// <summary>
        /// Set on the first scan, so later calls skip rescanning and children named "shadow" that
        /// are added afterwards are not picked up.
        /// </summary>
        private bool _pieceShadowsResolved;

        /// <summary>
        /// Raised from OnPointerClick with this square's index.
        /// </summary>
        public event Action<int> Clicked;

        public int SquareIndex => squareIndex;
        public RectTransform RectTransform => transform as RectTransform;

        /// <summary>
        /// Takes the first enabled image in the order shared, pawn, normal, major, and is null when
        /// the piece is shown only by its label or not at all.
        /// </summary>
        public Sprite CurrentPieceSprite
        {
            get
            {
                var activeImage = GetActivePieceImage();
                return activeImage != null ? activeImage.sprite : null;
            }
        }

        /// <summary>
        /// Single-image layout: clearing the three variant images makes GetPieceImage fall back to
        /// the shared image for every type. It hides shadows but does not call SetPiece, so the
        /// shared image keeps its current sprite and enabled state.
        /// </summary>
        public void Configure(int index, Image background, Image highlight, Image piece, TextMeshProUGUI label)
        {
            backgroundImage = background;
            highlightImage = highlight;
            pieceImage = piece;
            piecePawnImage = null;
            pieceNormalImage = null;
            pieceMajorImage = null;
            pieceLabel = label;
            SetSquareIndex(index);
            SetHighlight(false, false);
            AutoResolvePieceShadows();
            SetPieceShadowVisible(false);
        }

        /// <summary>
        /// Three-image layout: it ends with SetPiece(None, None), which disables every image,
        /// clears the label and hides the shadows.
        /// </summary>
        public void Configure(int index, Image background, Image highlight, Image pawnPiece, Image normalPiece, Image majorPiece, TextMeshProUGUI label)
        {
            backgroundImage = background;
            highlightImage = highlight;
            pieceImage = null;
            piecePawnImage = pawnPiece;
            pieceNormalImage = normalPiece;
            pieceMajorImage = majorPiece;
            pieceLabel = label;
            SetSquareIndex(index);
            SetHighlight(false, false);
            AutoResolvePieceShadows();
            SetPiece(PieceColor.None, PieceType.None);
        }

        public void SetSquareIndex(int value)
        {
            // Out-of-range values clamp, so 70 becomes 63 and -1 becomes 0. The background is
            // recolored because its shade depends on the index.
            squareIndex = Mathf.Clamp(value, 0, 63);
            ApplyBaseColor();
        }

        public void SetPiece(PieceColor color, PieceType type, Sprite sprite = null)
        {
            // Shadows follow this flag whether or not a sprite is supplied.
            var hasPiece = color != PieceColor.None && type != PieceType.None;
            var selectedImage = GetPieceImage(type);
            SetPieceImage(pieceImage, pieceImage != null && selectedImage == pieceImage, sprite);
            // With type None, selectedImage is null, so every assigned image is cleared. For a
            // pawn with a pawn image and a sprite, only the pawn image is enabled.
            SetPieceImage(piecePawnImage, selectedImage == piecePawnImage, sprite);
            SetPieceImage(pieceNormalImage, selectedImage == pieceNormalImage, sprite);
            SetPieceImage(pieceMajorImage, selectedImage == pieceMajorImage, sprite);
            SetPieceShadowVisible(hasPiece);
            if (pieceLabel == null) return;

            // The label is used only without a sprite; for example, a white knight with no sprite
            // shows "WN".
            pieceLabel.text = sprite == null ? GetPieceLabel(color, type) : string.Empty;
            pieceLabel.enabled = sprite == null && color != PieceColor.None && type != PieceType.None;
        }

        /// <summary>
        /// Falls back to whichever image is currently enabled when the type maps to no image, then
        /// to the square's own rect.
        /// </summary>
        public RectTransform GetPieceRect(PieceType type)
        {
            var activeImage = GetPieceImage(type);
            if (activeImage == null) activeImage = GetActivePieceImage();
            return activeImage != null ? activeImage.rectTransform : RectTransform;
        }

        public void SetHighlight(bool selected, bool availableMove)
        {
            if (highlightImage == null) return;

            highlightImage.enabled = selected || availableMove;
            // Selected takes precedence over available-move for the tint.
            highlightImage.color = selected ? selectedColor : availableMoveColor;
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            Clicked?.Invoke(squareIndex);
        }

        /// <summary>
        /// Serves squares whose references are serialized. Shadows start visible if an image is
        /// enabled or the label holds non-blank text.
        /// </summary>
        private void Awake()
        {
            ApplyBaseColor();
            SetHighlight(false, false);
            AutoResolvePieceShadows();
            SetPieceShadowVisible(HasVisiblePiece());
        }

        /// <summary>
        /// Recolors in the editor when the index or colors change in the inspector.
        /// </summary>
        private void OnValidate()
        {
            ApplyBaseColor();
        }

        private void ApplyBaseColor()
        {
            if (backgroundImage == null) return;

            // Index 0..63 reads as file = low three bits and rank = the rest; e.g. index 10 gives
            // file 2, rank 1, an odd sum, so the square (c2) is light, and a1 (index 0) is dark.
            var file = squareIndex & 7;
            var rank = squareIndex >> 3;
            backgroundImage.color = (file + rank) % 2 == 0 ? darkColor : lightColor;
        }

        /// <summary>
        /// A variant that is not assigned falls back to the shared image, so the single-image
        /// layout serves every type. None and unlisted types give null.
        /// </summary>
        private Image GetPieceImage(PieceType type)
        {
            switch (type)
            {
                case PieceType.Pawn:
                    return piecePawnImage != null ? piecePawnImage : pieceImage;
                case PieceType.Queen:
                case PieceType.King:
                    return pieceMajorImage != null ? pieceMajorImage : pieceImage;
                case PieceType.Knight:
                case PieceType.Bishop:
                case PieceType.Rook:
                    return pieceNormalImage != null ? pieceNormalImage : pieceImage;
                default:
                    return null;
            }
        }

        private Image GetActivePieceImage()
        {
            if (pieceImage != null && pieceImage.enabled) return pieceImage;
            if (piecePawnImage != null && piecePawnImage.enabled) return piecePawnImage;
            if (pieceNormalImage != null && pieceNormalImage.enabled) return pieceNormalImage;
            if (pieceMajorImage != null && pieceMajorImage.enabled) return pieceMajorImage;
            return null;
        }

        private bool HasVisiblePiece()
        {
            return GetActivePieceImage() != null || (pieceLabel != null && pieceLabel.enabled && !string.IsNullOrWhiteSpace(pieceLabel.text));
        }

        /// <summary>
        /// Uses two passes, counting and then filling, so the array has exactly as many entries as
        /// there are matches. Inactive descendants at any depth are included, the name match
        /// ignores case, and the square's own transform is skipped.
        /// </summary>
        private void AutoResolvePieceShadows()
        {
            if (_pieceShadowsResolved) return;
            _pieceShadowsResolved = true;
            var transforms = GetComponentsInChildren<Transform>(true);
            var count = 0;
            for (var i = 0; i < transforms.Length; i++)
            {
                var child = transforms[i];
                if (child == null || child == transform || !string.Equals(child.name, "shadow", StringComparison.OrdinalIgnoreCase)) continue;
                count++;
            }
            if (count == 0)
            {
                pieceShadows = Array.Empty<GameObject>();
                return;
            }

            pieceShadows = new GameObject[count];
            var index = 0;
            for (var i = 0; i < transforms.Length; i++)
            {
                var child = transforms[i];
                if (child == null || child == transform || !string.Equals(child.name, "shadow", StringComparison.OrdinalIgnoreCase)) continue;
                pieceShadows[index++] = child.gameObject;
            }
        }

        private void SetPieceShadowVisible(bool visible)
        {
            // Resolving here lets this work even when it is called before Awake or Configure.
            AutoResolvePieceShadows();
            if (pieceShadows == null) return;
            for (var i = 0; i < pieceShadows.Length; i++)
            {
                if (pieceShadows[i] != null) pieceShadows[i].SetActive(visible);
            }
        }

        /// <summary>
        /// A selected image with a null sprite stays disabled, leaving the label to show the piece.
        /// With raycastTarget off, the piece graphic does not take pointer hits.
        /// </summary>
        private static void SetPieceImage(Image image, bool selected, Sprite sprite)
        {
            if (image == null) return;

            image.sprite = selected ? sprite : null;
            image.enabled = selected && sprite != null;
            image.preserveAspect = true;
            image.raycastTarget = false;
        }

        private static string GetPieceLabel(PieceColor color, PieceType type)
        {
            if (color == PieceColor.None || type == PieceType.None) return string.Empty;

            // Any color other than White reads as "B", so a black bishop is "BB" and a black queen
            // is "BQ".
            var colorInitial = color == PieceColor.White ? "W" : "B";
            switch (type)
            {
                case PieceType.Pawn: return colorInitial + "P";
                case PieceType.Knight: return colorInitial + "N";
                case PieceType.Bishop: return colorInitial + "B";
                case PieceType.Rook: return colorInitial + "R";
                case PieceType.Queen: return colorInitial + "Q";
                case PieceType.King: return colorInitial + "K";
                default: return string.Empty;
            }
        }
    }
}
