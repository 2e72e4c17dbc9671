/*
 * Lays out a row of answer buttons inside a container whose parent acts as a board, choosing
 * between a compact card style and the buttons' native sizing. The constructor records the
 * container and board geometry once, and every Apply call restores that baseline before measuring,
 * so repeated calls don't compound earlier shrinking. Apply measures each button's answer text at
 * a fixed trial font size. If every answer fits, the cards, container and board shrink to the
 * content. Otherwise the cards keep their height and are narrowed to an even slot, with a
 * HorizontalLayoutGroup (when present) spacing them.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace GallaTix.GarsaTo.Gameplay
{
    internal sealed class BuenOjoAnswerLayout
    {
        private const float CompactFontSize = 56f;
        private const float CompactCardHeight = 166f;
        private const float CardSpacing = 40f;

        /// <summary>
        /// Baseline geometry captured at construction; the board fields stay at their defaults when
        /// the container has no RectTransform parent.
        /// </summary>
        private readonly RectTransform _container;
        private readonly RectTransform _board;
        private readonly Vector2 _containerSize;
        private readonly Vector2 _boardSize;
        private readonly Vector2 _boardPosition;

        public BuenOjoAnswerLayout(RectTransform container)
        {
            _container = container;
            _board = container.parent as RectTransform;
            _containerSize = container.rect.size;
            if (_board != null)
            {
                _boardSize = _board.rect.size;
                _boardPosition = _board.anchoredPosition;
            }
        }

        /// <summary>
        /// Does nothing for an empty list or when the container had no RectTransform parent at
        /// construction.
        /// </summary>
        public void Apply(IReadOnlyList<Button> buttons)
        {
            if (buttons.Count == 0 || _board == null)
            {
                return;
            }

            // Resets to the captured baseline first so that the measurements and the board shift
            // below always start from the original sizes.
            SetSize(_container, _containerSize);
            SetSize(_board, _boardSize);
            _board.anchoredPosition = _boardPosition;

            // Equal share of the container width after fixed gaps, e.g. width 1000 with 3 buttons
            // gives (1000 - 2 * 40) / 3 ≈ 306.7; with one button the whole width is the slot.
            float slot = (_containerSize.x - CardSpacing * (buttons.Count - 1)) / buttons.Count;
            // Text is measured at size 56, so the room at size 42 (slot minus 64) is scaled by
            // 56/42 to compare like with like, capped at 320; for a slot of 306.7 this is min(320,
            // 323.6) = 320.
            float textAvailableWidth = Mathf.Min(320f, (slot - 64f) * CompactFontSize / 42f);
            float compactProposedWidth = 0f;
            bool isCompact = true;
            bool[] fits = new bool[buttons.Count];
            var texts = new TMP_Text[buttons.Count];

            for (int index = 0; index < buttons.Count; index++)
            {
                texts[index] = Find<TMP_Text>(buttons[index].transform, "Answer_TEXT");
                TMP_Text text = texts[index];
                if (text == null)
                {
                    isCompact = false;
                    continue;
                }

                // Auto-sizing and font size are restored right after measuring so that the trial
                // size doesn't leak into buttons that end up using the non-compact path.
                bool oldAutoSize = text.enableAutoSizing;
                float oldSize = text.fontSize;
                text.enableAutoSizing = false;
                text.fontSize = CompactFontSize;
                Vector2 psf = text.GetPreferredValues(text.text, Mathf.Infinity, Mathf.Infinity);
                // A button counts as fitting only if both its preferred width and height are
                // within limits; one missing text or one non-fitting answer turns compact mode off
                // for the whole row.
                fits[index] = psf.x <= textAvailableWidth && psf.y <= 89.6f;
                isCompact &= fits[index];
                compactProposedWidth = Mathf.Max(compactProposedWidth, psf.x);
                text.fontSize = oldSize;
                text.enableAutoSizing = oldAutoSize;
            }

            // Compact cards hug the widest answer plus 96 of padding, at least 240 and at most the
            // slot; e.g. widest 200 gives ceil(296) = 296. Otherwise the first button's current
            // width is used, capped by the slot.
            float cardWidth = isCompact ? Mathf.Min(slot, Mathf.Max(240f,
                Mathf.Ceil(compactProposedWidth + 96f))) : Mathf.Min(((RectTransform)buttons[0].transform).rect.width, slot);
            // Shrinks the font only if the widest text wouldn't fit in the card minus 64; with
            // card 296 and widest 200, (232 * 56 / 200) ≈ 65 so it stays at 56.
            float textSize = Mathf.Min(CompactFontSize, (cardWidth - 64f) * CompactFontSize / Mathf.Max(1f, compactProposedWidth));
            float cardHeight = isCompact ? CompactCardHeight : _containerSize.y;
            float contentWidth = isCompact ? cardWidth * buttons.Count + CardSpacing * (buttons.Count - 1) : _containerSize.x;
            SetSize(_container, new Vector2(contentWidth, cardHeight));

            if (isCompact)
            {
                // Keeps the board's original padding around the container by adding the baseline
                // size difference back on.
                Vector2 boardSize = new Vector2(contentWidth, cardHeight)
                    + (_boardSize - _containerSize);
                SetSize(_board, boardSize);
                // Moves the board up by the height it lost on the side above its pivot, scaled, so
                // its top edge stays where it was while it shrinks from below.
                _board.anchoredPosition = _boardPosition
                    + Vector2.up * ((_boardSize.y - boardSize.y) * (1f - _board.pivot.y) * _board.localScale.y);
            }

            HorizontalLayoutGroup group = _container.GetComponent<HorizontalLayoutGroup>();
            if (group != null)
            {
                group.childAlignment = TextAnchor.MiddleCenter;
                group.childControlWidth = false;
                group.childControlHeight = false;
                group.childForceExpandWidth = false;
                group.childForceExpandHeight = false;
                // Spreads any leftover width into the gaps; compact example 968 - 3 * 296 = 80
                // over 2 gaps gives 40, while in non-compact mode the narrowed cards are spread
                // across the full container width.
                group.spacing = buttons.Count > 1 ? (contentWidth - cardWidth * buttons.Count) / (buttons.Count - 1) : 0f;
            }

            for (int index = 0; index < buttons.Count; index++)
            {
                RectTransform cardRect = (RectTransform)buttons[index].transform;
                float nativeWidth = cardRect.rect.width;
                SetSize(cardRect, new Vector2(cardWidth, cardHeight));

                RectTransform numberBadge = Find<RectTransform>(cardRect, "AnswerNumberContainer");
                if (!isCompact && numberBadge != null)
                {
                    // In non-compact mode the card shrinks by (native - new) width, so the badge
                    // is moved right by half of that to keep its place relative to the card's
                    // edge.
                    numberBadge.anchoredPosition += Vector2.right * ((nativeWidth - cardWidth) * 0.5f);
                }

                TMP_Text text = texts[index];
                if (text == null)
                {
                    continue;
                }

                text.raycastTarget = false;
                // Answers that fit get fixed centred text inside the card with fixed margins: the
                // shared compact size, or 42 for a fitting answer in a non-compact row.
                if (isCompact || fits[index])
                {
                    text.enableAutoSizing = false;
                    text.fontSize = isCompact ? textSize : 42f;
                    text.alignment = TextAlignmentOptions.Center;
                    text.rectTransform.anchorMin = Vector2.zero;
                    text.rectTransform.anchorMax = Vector2.one;
                    text.rectTransform.offsetMin = new Vector2(24f, 22f);
                    text.rectTransform.offsetMax = new Vector2(-24f, -38f);
                }
                else if (cardWidth < nativeWidth)
                {
                    // Non-fitting text in a narrowed card keeps its own layout but is clipped to
                    // the card width minus 84.
                    text.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, cardWidth - 84f);
                }

                if (isCompact && numberBadge != null)
                {
                    numberBadge.anchorMin = numberBadge.anchorMax = new Vector2(0f, 1f);
                    numberBadge.anchoredPosition = new Vector2(32f, -16f);
                    numberBadge.localScale = Vector3.one * 0.58f;
                }
            }
        }

        /// <summary>
        /// Returns the first component of type T named exactly name under root, the root itself and
        /// inactive children included, or null if none matches.
        /// </summary>
        private static T Find<T>(Transform root, string name) where T : Component
        {
            foreach (T component in root.GetComponentsInChildren<T>(true))
            {
                if (component.name == name)
                {
                    return component;
                }
            }

            return null;
        }

        /// <summary>
        /// Sets width then height relative to the current anchors, so for stretched anchors the
        /// result is an offset from the parent, not an absolute size.
        /// </summary>
        private static void SetSize(RectTransform rect, Vector2 size)
        {
            rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, size.x);
            rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, size.y);
        }
    }
}
