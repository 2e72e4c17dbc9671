/*
 * Rebuilds a shared feedback popup into a vertical stack of an optional logo, the title, a
 * scrollable message box and a footer holding the close button, then sizes it to fit its text
 * inside the safe area. Initialize must run first, and only once; the other public methods do
 * nothing until it has. Refresh measures title and message, sets the panel size and each section's
 * preferred height, and turns scrolling on only when the message overflows. LateUpdate calls
 * Refresh again whenever the usable area changes.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Adatta il prefab Feedback condiviso al popup farm senza moltiplicare template UI.
/// </summary>
public sealed class FarmAlertLayout : MonoBehaviour
{
    const float OuterPadding = 28f;
    /// <summary>
    /// Inset of the message viewport from each edge of the description box; Refresh subtracts it
    /// twice from widths and heights.
    /// </summary>
    const float BodyPadding = 18f;
    const float Spacing = 12f;

    RectTransform _panel;
    RectTransform _stack;
    RectTransform _viewport;
    TextMeshProUGUI _title;
    TextMeshProUGUI _message;
    LayoutElement _titleLayout;
    LayoutElement _descriptionLayout;
    CanvasGroup _messageVisibility;
    ScrollRect _scroll;
    Scrollbar _scrollbar;
    Image _authorityLogo;
    LayoutElement _authorityLayout;
    /// <summary>
    /// Taken from the panel's authored rect at Initialize: the width caps later sizing and the
    /// height is the floor Refresh applies before the area limit.
    /// </summary>
    float _preferredWidth;
    float _minimumHeight;
    /// <summary>
    /// Height reserved for the close button's footer row, fixed at Initialize.
    /// </summary>
    float _footerHeight;
    /// <summary>
    /// Last area Refresh laid out for; LateUpdate compares against it to detect resizes.
    /// </summary>
    Rect _lastAvailableRect;

    /// <summary>Trasforma il titolo e la descrizione in area testuale scorrevole.</summary>
    public void Initialize(TextMeshProUGUI title, TextMeshProUGUI message, RectTransform description, Button closeButton)
    {
        // A second call or any missing argument returns at once, because _panel is assigned only
        // past this check.
        if (_panel != null || title == null || message == null || description == null || closeButton == null)
        {
            return;
        }

        _panel = (RectTransform)transform;
        // Read before anything is reparented, so the prefab's original size is captured.
        _preferredWidth = _panel.rect.width;
        _minimumHeight = _panel.rect.height;
        _title = title;
        _message = message;

        // Nel prefab il titolo viene trasformato, senza cambiare immagini nè texture.
        var decorations = title.rectTransform.parent as RectTransform;
        if (decorations != null && decorations != _panel)
        {
            // Stretching the title's old parent makes its frame cover the whole resized panel.
            Stretch(decorations, Vector2.zero, Vector2.zero);
            SetSliced(decorations);
        }

        _stack = CreateRect("AlertContent", _panel);
        Stretch(_stack, Vector2.zero, Vector2.zero);
        VerticalLayoutGroup layout = _stack.gameObject.AddComponent<VerticalLayoutGroup>();
        // 28 on each side; Refresh subtracts 56 for this padding from both width and height.
        layout.padding = new RectOffset(28, 28, 28, 28);
        layout.spacing = Spacing;
        // The stack sizes its children from their LayoutElements; only width is forced to fill.
        layout.childControlWidth = layout.childControlHeight = true;
        layout.childForceExpandWidth = true;
        layout.childForceExpandHeight = false;

        title.transform.SetParent(_stack, false);
        title.enableAutoSizing = false;
        title.fontSize = 36f;
        title.textWrappingMode = TextWrappingModes.Normal;
        title.margin = Vector4.zero;
        _titleLayout = GetLayout(title.gameObject);

        description.SetParent(_stack, false);
        SetSliced(description);
        _descriptionLayout = GetLayout(description.gameObject);

        // Il viewport definisce quanto testo è visibile; Graphic serve a raycast e mask.
        _viewport = CreateRect("MessageViewport", description);
        Stretch(_viewport, Vector2.one * BodyPadding, Vector2.one * -BodyPadding);
        _viewport.gameObject.AddComponent<RectMask2D>();
        _viewport.gameObject.AddComponent<Image>().color = Color.clear;

        message.transform.SetParent(_viewport, false);
        // Folds the scale into the font size so the text looks the same at scale one. Example:
        // size 30 at a y scale of 0.8 becomes 24.
        message.fontSize *= message.rectTransform.localScale.y;
        message.rectTransform.localScale = Vector3.one;
        // Top-stretched with a top pivot, the message takes its width from the viewport and grows
        // downward by the height Refresh sets, which the ScrollRect then moves as content.
        message.rectTransform.anchorMin = new Vector2(0f, 1f);
        message.rectTransform.anchorMax = Vector2.one;
        message.rectTransform.pivot = new Vector2(.5f, 1f);
        message.rectTransform.anchoredPosition = Vector2.zero;
        message.enableAutoSizing = false;
        message.textWrappingMode = TextWrappingModes.Normal;
        // Overflow lets the text run past its rect instead of being cut; the viewport mask does
        // the clipping.
        message.overflowMode = TextOverflowModes.Overflow;
        message.alignment = TextAlignmentOptions.Top;
        message.margin = Vector4.zero;
        // The CanvasGroup lets SetMessageVisible hide the message without deactivating it.
        _messageVisibility = message.GetComponent<CanvasGroup>();
        if (_messageVisibility == null)
        {
            _messageVisibility = message.gameObject.AddComponent<CanvasGroup>();
        }

        _scroll = description.gameObject.AddComponent<ScrollRect>();
        _scroll.viewport = _viewport;
        _scroll.content = message.rectTransform;
        _scroll.horizontal = false;
        // Clamped stops the content at its ends with no elastic overshoot.
        _scroll.movementType = ScrollRect.MovementType.Clamped;
        _scroll.scrollSensitivity = 32f;

        var scrollbarRect = CreateRect("MessageScrollbar", description);
        scrollbarRect.anchorMin = new Vector2(1f, 0f);
        scrollbarRect.anchorMax = Vector2.one;
        scrollbarRect.pivot = new Vector2(1f, .5f);
        // 4 wide and 36 shorter than the box, leaving 18 at top and bottom to match BodyPadding,
        // and set 10 in from the right edge.
        scrollbarRect.sizeDelta = new Vector2(4f, -36f);
        scrollbarRect.anchoredPosition = new Vector2(-10f, 0f);
        scrollbarRect.gameObject.AddComponent<Image>().color = new Color(1f, .8f, .35f, .25f);
        var handle = CreateRect("Handle", scrollbarRect);
        Stretch(handle, Vector2.zero, Vector2.zero);
        Image handleImage = handle.gameObject.AddComponent<Image>();
        handleImage.color = new Color(1f, .8f, .35f, 1f);
        _scrollbar = scrollbarRect.gameObject.AddComponent<Scrollbar>();
        _scrollbar.handleRect = handle;
        _scrollbar.targetGraphic = handleImage;
        // BottomToTop agrees with ScrollRect, where a normalized position of 1 is the top.
        _scrollbar.direction = Scrollbar.Direction.BottomToTop;
        // No navigation, so keyboard or gamepad focus never lands on the scrollbar.
        _scrollbar.navigation = new Navigation { mode = Navigation.Mode.None };
        _scroll.verticalScrollbar = _scrollbar;

        // Il pulsante fornito dal prefab conserva tutto lo stile condiviso del gioco.
        var footer = CreateRect("AlertFooter", _stack);
        var button = (RectTransform)closeButton.transform;
        // The footer is at least 50 high even if the button is shorter.
        _footerHeight = Mathf.Max(50f, button.rect.height);
        GetLayout(footer.gameObject).preferredHeight = _footerHeight;
        button.SetParent(footer, false);
        button.anchorMin = button.anchorMax = new Vector2(1f, .5f);
        button.pivot = new Vector2(1f, .5f);
        button.anchoredPosition = Vector2.zero;
    }

    /// <summary>Inserisce il logo dell'autorità senza alterare la gerarchia del prefab.</summary>
    public void SetAuthorityLogo(Sprite sprite)
    {
        // Does nothing before Initialize has built the stack.
        if (_stack == null)
        {
            return;
        }

        // The logo object is created on the first non-null sprite and placed first in the stack,
        // above the title. A null sprite before that creates nothing; after it, a null sprite only
        // hides the logo. Refresh counts the logo only while it is active, so changes show on the
        // next Refresh.
        if (_authorityLogo == null && sprite != null)
        {
            RectTransform logo = CreateRect("FinancingAuthorityLogo", _stack);
            logo.SetAsFirstSibling();
            _authorityLogo = logo.gameObject.AddComponent<Image>();
            _authorityLogo.preserveAspect = true;
            _authorityLogo.raycastTarget = false;
            _authorityLayout = GetLayout(logo.gameObject);
        }
        if (_authorityLogo == null)
        {
            return;
        }

        _authorityLogo.sprite = sprite;
        _authorityLogo.gameObject.SetActive(sprite != null);
    }

    /// <summary>Ricalcola la finestra dopo cambi di testo e, opzionalmente, torna in cima.</summary>
    public void Refresh(bool resetScroll)
    {
        if (_panel == null)
        {
            return;
        }

        // When the area is empty, the last rect is left unchanged, so LateUpdate retries every
        // frame until the area becomes valid.
        Rect available = GetAvailableRect();
        if (available.width <= 0f || available.height <= 0f)
        {
            return;
        }
        _lastAvailableRect = available;

        // Example: a preferred width of 600 in an area 500 wide gives an outer width of 468,
        // content 412 after the 56 of padding, and text 376 after the viewport inset.
        float outerWidth = Mathf.Max(1f, Mathf.Min(_preferredWidth, available.width - 32f));
        float contentWidth = Mathf.Max(1f, outerWidth - 56f);
        float textWidth = Mathf.Max(1f, contentWidth - BodyPadding * 2f);

        // Il titolo scala con la larghezza; il corpo usa tutto il resto in verticale.
        _title.fontSize = Mathf.Clamp(contentWidth * 36f / 400f, 24f, 36f);
        // Heights are measured at unbounded height after the font size is set above; a content
        // width of 300 gives a title size of 27, while 412 gives 37.08, which is clamped to 36.
        float titleHeight = Mathf.Ceil(_title.GetPreferredValues(_title.text, contentWidth, float.PositiveInfinity).y);
        float messageHeight = Mathf.Ceil(_message.GetPreferredValues(_message.text, textWidth, float.PositiveInfinity).y) + 2f;
        float logoHeight = 0f;
        if (_authorityLogo != null && _authorityLogo.gameObject.activeSelf)
        {
            _authorityLayout.preferredHeight = Mathf.Clamp(contentWidth / 3f, 48f, 96f);
            // Adds one more spacing for the gap between the logo and the title.
            logoHeight = _authorityLayout.preferredHeight + Spacing;
        }

        // Chrome is everything except the description box: the logo, the 56 of padding, the two
        // gaps around the description, and the title and footer heights.
        float chrome = logoHeight + 56f + Spacing * 2f + titleHeight + _footerHeight;
        // The message box gets at least 83 plus its 36 of inset. Example: no logo, title 40,
        // footer 50 and message 300 give a chrome of 170 and an ideal height of 506.
        float idealHeight = chrome + Mathf.Max(83f, messageHeight) + BodyPadding * 2f;
        // The authored height is a floor, but the 85% cap wins over it; in an area 400 high the
        // example above is capped at 340, leaving 170 for the description and 134 for the
        // viewport.
        float outerHeight = Mathf.Min(Mathf.Max(_minimumHeight, idealHeight), available.height * .85f);
        // The floor of 37 keeps at least 1 unit of viewport after the 36 of inset.
        float scrollingHeight = Mathf.Max(37f, outerHeight - chrome);

        _panel.anchorMin = _panel.anchorMax = _panel.pivot = new Vector2(.5f, .5f);
        _panel.sizeDelta = new Vector2(outerWidth, outerHeight);
        var parent = (RectTransform)_panel.parent;
        // With centered anchors, anchoredPosition is an offset from the parent's center, so this
        // centers the panel on the safe area even when that area is off-center.
        _panel.anchoredPosition = available.center - parent.rect.center;
        _titleLayout.preferredHeight = titleHeight;
        _descriptionLayout.preferredHeight = scrollingHeight;
        _message.rectTransform.sizeDelta = new Vector2(0f, messageHeight);
        // Rebuilt now so that the viewport rect is current for the overflow check below.
        LayoutRebuilder.ForceRebuildLayoutImmediate(_stack);

        // Lo scorrimento si attiva solo se il testo supera il viewport.
        _scroll.vertical = messageHeight > _viewport.rect.height + .5f;
        // In the example, a 300 message against a 134 viewport turns scrolling on; the 0.5 margin
        // ignores rounding. The bar shows only while the message is visible.
        _scrollbar.gameObject.SetActive(_scroll.vertical && _messageVisibility.alpha > 0f);
        _scroll.StopMovement();
        // A message that fits is pinned to the top so it is not left offset from a previous,
        // longer text.
        if (resetScroll || !_scroll.vertical)
        {
            _scroll.verticalNormalizedPosition = 1f;
        }
        // Brings the ScrollRect bounds and the scrollbar handle up to date with the new sizes in
        // this frame.
        _scroll.Rebuild(CanvasUpdate.PostLayout);
    }

    /// <summary>Nasconde l'intero corpo senza influenzare i pulsanti viewport o close.</summary>
    public void SetMessageVisible(bool visible)
    {
        if (_messageVisibility == null)
        {
            return;
        }

        // Refresh and Scroll read this alpha to know whether the message is hidden.
        _messageVisibility.alpha = visible ? 1f : 0f;
        _messageVisibility.blocksRaycasts = visible;
        _scrollbar.gameObject.SetActive(visible && _scroll.vertical);
    }

    /// <summary>Scorre il messaggio a scatti di 60 unità.</summary>
    public void Scroll(int direction)
    {
        if (direction == 0 || _scroll == null || !_scroll.vertical || _messageVisibility.alpha == 0f)
        {
            return;
        }

        // Converts 60 units into a normalized step by dividing by the overflow height. Example: a
        // 300 message in a 134 viewport leaves 166, so each step moves about 0.36; positive
        // directions scroll toward the top, and a larger magnitude moves several steps at once.
        float extra = _message.rectTransform.rect.height - _viewport.rect.height;
        _scroll.StopMovement();
        _scroll.verticalNormalizedPosition = Mathf.Clamp01(_scroll.verticalNormalizedPosition + direction * 60f / extra);
    }

    /// <summary>
    /// Compares rects exactly on every frame after Initialize, so any change lays the popup out
    /// again without resetting the scroll position.
    /// </summary>
    void LateUpdate()
    {
        // Ricalcola quando Canvas o Screen.safeArea cambiano dimensione.
        if (_panel != null && GetAvailableRect() != _lastAvailableRect)
        {
            Refresh(false);
        }
    }

    Rect GetAvailableRect()
    {
        // Un Canvas WorldSpace non dipende da Screen.safeArea.
        var surface = (RectTransform)_panel.parent;
        // The result is in the parent's local space, the same space Refresh positions the panel
        // in.
        Rect bounds = surface.rect;
        Canvas canvas = GetComponentInParent<Canvas>();
        if (canvas != null && canvas.rootCanvas.renderMode == RenderMode.WorldSpace)
        {
            return bounds;
        }

        // Overlay canvases convert screen points with no camera; camera-space canvases use the
        // root canvas's camera.
        Camera camera = canvas != null && canvas.rootCanvas.renderMode != RenderMode.ScreenSpaceOverlay
            ? canvas.rootCanvas.worldCamera : null;
        Rect safe = Screen.safeArea;
        if (RectTransformUtility.ScreenPointToLocalPointInRectangle(surface, safe.min, camera, out Vector2 min)
            && RectTransformUtility.ScreenPointToLocalPointInRectangle(surface, safe.max, camera, out Vector2 max))
        {
            // Usa come area quella intersezione e non assume l'origine in basso a sinistra.
            float left = Mathf.Max(bounds.xMin, min.x);
            float bottom = Mathf.Max(bounds.yMin, min.y);
            float right = Mathf.Min(bounds.xMax, max.x);
            float top = Mathf.Min(bounds.yMax, max.y);
            // If either conversion fails or the safe area misses the parent, the whole parent rect
            // is used.
            if (right > left && top > bottom)
            {
                bounds = Rect.MinMaxRect(left, bottom, right, top);
            }
        }
        return bounds;
    }

    static RectTransform CreateRect(string name, RectTransform parent)
    {
        var rect = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
        // Same layer as the parent, so new objects render and cull with the rest of the popup.
        rect.gameObject.layer = parent.gameObject.layer;
        rect.SetParent(parent, false);
        return rect;
    }

    static void Stretch(RectTransform rect, Vector2 min, Vector2 max)
    {
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        // Offsets are measured from full stretch: a positive min and a negative max inset the
        // rect, as the viewport does by 18.
        rect.offsetMin = min;
        rect.offsetMax = max;
    }

    static LayoutElement GetLayout(GameObject target)
    {
        // flexibleHeight=0 impedisce al prefab di riempire lo schermo in verticale.
        var layout = target.GetComponent<LayoutElement>();
        if (layout == null)
        {
            layout = target.AddComponent<LayoutElement>();
        }
        // Applied to components already on the prefab as well as to new ones.
        layout.flexibleHeight = 0f;
        return layout;
    }

    static void SetSliced(RectTransform rect)
    {
        var image = rect.GetComponent<Image>();
        // Sliced only when the sprite has borders, so the frame's corners keep their size when the
        // rect is stretched.
        if (image != null && image.sprite != null && image.sprite.border != Vector4.zero)
        {
            image.type = Image.Type.Sliced;
        }
    }
}
