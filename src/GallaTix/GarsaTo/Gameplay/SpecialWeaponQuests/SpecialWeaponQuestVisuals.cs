/*
 * Builds uGUI and TextMeshPro elements in code for the special-weapon quest screens. Rect creates
 * a child RectTransform positioned by Place, and Image, Panel, Text and ValueBadge add components
 * on top of it. They copy the look from a template Image or TMP_Text so that new elements match
 * existing styling.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace GallaTix.GarsaTo.Gameplay.SpecialWeaponQuests
{
    internal static class SpecialWeaponQuestVisuals
    {
        /// <summary>
        /// The default dark brown text colour that Text applies.
        /// </summary>
        internal static readonly Color Ink = new Color(0.16f, 0.11f, 0.07f);

        internal static RectTransform Rect(Transform parent, string name, float x, float y, float width, float height)
        {
            RectTransform rect = new GameObject(name, typeof(RectTransform)).transform as RectTransform;
            // Passing worldPositionStays as false keeps the local layout instead of preserving the
            // world position.
            rect.SetParent(parent, false);
            Place(rect, x, y, width, height);
            return rect;
        }

        internal static void Place(RectTransform rect, float x, float y, float width, float height)
        {
            // All anchors and the pivot sit at the parent's centre, so x and y are offsets from
            // the centre and width and height are absolute sizes.
            rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0.5f, 0.5f);
            rect.localScale = Vector3.one;
            rect.anchoredPosition = new Vector2(x, y);
            rect.sizeDelta = new Vector2(width, height);
        }

        internal static Image Image(Transform parent, string name, Sprite sprite, float x, float y, float width, float height)
        {
            Image image = Rect(parent, name, x, y, width, height).gameObject.AddComponent<Image>();
            image.sprite = sprite;
            image.preserveAspect = true;
            // Images never block clicks, and a null sprite leaves the image disabled rather than
            // drawing a plain white box.
            image.raycastTarget = false;
            image.enabled = sprite != null;
            return image;
        }

        internal static Image Panel(Transform parent, string name, Image style, float x, float y, float width, float height)
        {
            // Panel copies the template's sprite, image type and pixels-per-unit multiplier, and
            // stretches instead of keeping aspect so that sliced frames fill the rect.
            Image image = Image(parent, name, style.sprite, x, y, width, height);
            image.type = style.type;
            image.preserveAspect = false;
            image.pixelsPerUnitMultiplier = style.pixelsPerUnitMultiplier;
            return image;
        }

        internal static TMP_Text ValueBadge(Transform parent, string name, TMP_Text style, Sprite skin,
            string value, float x, float y, float width, float height, float size)
        {
            Image container = Image(parent, name + "Container", skin, x, y, width, height);
            container.type = UnityEngine.UI.Image.Type.Sliced;
            container.preserveAspect = false;
            // The text is inset 10 units on each side and 8 at top and bottom, raised by 2, and
            // auto-sizes on one line between 22 and the requested size.
            TMP_Text text = Text(container.transform, name, style, value, 0f, 2f, width - 20f, height - 16f, size,
                TextAlignmentOptions.Center);
            text.color = Color.white;
            text.textWrappingMode = TextWrappingModes.NoWrap;
            text.enableAutoSizing = true;
            text.fontSizeMin = 22f;
            text.fontSizeMax = size;
            return text;
        }

        internal static TMP_Text Text(Transform parent, string name, TMP_Text style, string value, float x,
            float y, float width, float height, float size, TextAlignmentOptions alignment = TextAlignmentOptions.TopLeft)
        {
            TextMeshProUGUI text = Rect(parent, name, x, y, width, height).gameObject.AddComponent<TextMeshProUGUI>();
            // Only the font and shared material come from style; size, colour, wrapping and
            // alignment are set here.
            text.font = style.font;
            text.fontSharedMaterial = style.fontSharedMaterial;
            text.fontSize = size;
            text.color = Ink;
            text.text = value;
            text.textWrappingMode = TextWrappingModes.Normal;
            text.alignment = alignment;
            text.raycastTarget = false;
            return text;
        }
    }
}
