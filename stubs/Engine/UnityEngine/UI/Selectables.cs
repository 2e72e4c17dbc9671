// Stand-in for Unity's UI: selectables (Button, Toggle, Slider, Scrollbar, Dropdown, ScrollRect) that keep their values and raise their events.
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public struct ColorBlock
    {
        public Color normalColor, highlightedColor, pressedColor, selectedColor, disabledColor;
        public static ColorBlock defaultColorBlock => new ColorBlock
        {
            normalColor = Color.white, highlightedColor = new Color(.96f, .96f, .96f), pressedColor = new Color(.78f, .78f, .78f),
            selectedColor = new Color(.96f, .96f, .96f), disabledColor = new Color(.78f, .78f, .78f, .5f)
        };
    }

    public struct SpriteState
    {
        public Sprite selectedSprite;
    }

    public struct Navigation
    {
        public enum Mode { None = 0, Horizontal = 1, Vertical = 2, Automatic = 3, Explicit = 4 }
        public Mode mode { get; set; }
        public Selectable selectOnUp { get; set; }
        public Selectable selectOnDown { get; set; }
        public Selectable selectOnLeft { get; set; }
        public Selectable selectOnRight { get; set; }
    }

    public class Selectable : UIBehaviour
    {
        public enum Transition { None, ColorTint, SpriteSwap, Animation }
        public bool interactable { get; set; } = true;
        /// <summary>
        /// Transition and colors are only stored; no tint, sprite swap or animation is applied on
        /// hover or press, whereas Unity's Selectable applies them on each state change.
        /// </summary>
        public Transition transition { get; set; } = Transition.ColorTint;
        public ColorBlock colors { get; set; } = ColorBlock.defaultColorBlock;
        public SpriteState spriteState { get; set; }
        public Navigation navigation { get; set; } = new Navigation { mode = Navigation.Mode.Automatic };
        public Graphic targetGraphic { get; set; }
        public Image image { get => targetGraphic as Image; set => targetGraphic = value; }

        public virtual bool IsInteractable()
        {
            if (!interactable) return false;
            for (var t = transform; t != null; t = t.parent)
                foreach (var g in t.GetComponents<CanvasGroup>())
                {
                    if (g.enabled && !g.interactable) return false;
                    if (g.enabled && g.ignoreParentGroups) return true;
                }
            return true;
        }

        public virtual void Select()
        {
            if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(gameObject);
        }
    }

    public class Button : Selectable, IPointerClickHandler, ISubmitHandler
    {
        [Serializable] public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
        void Press() { if (IsActive() && IsInteractable()) onClick.Invoke(); }
        public virtual void OnPointerClick(PointerEventData eventData) { if (eventData.button == PointerEventData.InputButton.Left) Press(); }
        public virtual void OnSubmit(BaseEventData eventData) => Press();
    }

    public class Toggle : Selectable, IPointerClickHandler, ISubmitHandler
    {
        [Serializable] public class ToggleEvent : UnityEvent<bool> { }
        public ToggleEvent onValueChanged = new ToggleEvent();
        /// <summary>
        /// The graphic is never shown or hidden when isOn changes, unlike Unity's Toggle, which
        /// fades it; no toggle group is consulted either.
        /// </summary>
        public Graphic graphic;
        bool on;
        public bool isOn { get => on; set => Set(value, true); }
        public void SetIsOnWithoutNotify(bool value) => Set(value, false);
        void Set(bool value, bool notify)
        {
            if (on == value) return;
            on = value;
            if (notify) onValueChanged.Invoke(value);
        }
        void Flip() { if (IsActive() && IsInteractable()) isOn = !isOn; }
        public virtual void OnPointerClick(PointerEventData eventData) { if (eventData.button == PointerEventData.InputButton.Left) Flip(); }
        public virtual void OnSubmit(BaseEventData eventData) => Flip();
    }

    public class Slider : Selectable
    {
        [Serializable] public class SliderEvent : UnityEvent<float> { }
        public SliderEvent onValueChanged { get; set; } = new SliderEvent();
        float min, max = 1f, val;
        public float minValue { get => min; set { min = value; Set(val, true); } }
        public float maxValue { get => max; set { max = value; Set(val, true); } }
        public float value { get => val; set => Set(value, true); }
        public void SetValueWithoutNotify(float input) => Set(input, false);
        void Set(float input, bool notify)
        {
            float v = Mathf.Clamp(input, Mathf.Min(min, max), Mathf.Max(min, max));
            if (val == v) return;
            val = v;
            if (notify) onValueChanged.Invoke(v);
        }
    }

    public class Scrollbar : Selectable
    {
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }
        public Direction direction { get; set; }
        public RectTransform handleRect { get; set; }
    }

    public enum CanvasUpdate { Prelayout, Layout, PostLayout, PreRender, LatePreRender, MaxUpdateValue }

    [RequireComponent(typeof(RectTransform))]
    public class ScrollRect : UIBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler, IScrollHandler
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }
        public enum ScrollbarVisibility { Permanent, AutoHide, AutoHideAndExpandViewport }
        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        public MovementType movementType { get; set; } = MovementType.Elastic;
        public bool inertia { get; set; } = true;
        public float scrollSensitivity { get; set; } = 1f;
        public Scrollbar verticalScrollbar { get; set; }
        public ScrollbarVisibility verticalScrollbarVisibility { get; set; }
        public void StopMovement() { }
        public virtual void Rebuild(CanvasUpdate executing) { }

        RectTransform View => viewport != null ? viewport : transform as RectTransform;
        /// <summary>
        /// Content bounds here span the content and every descendant rect, while Unity's ScrollRect
        /// measures only the content's own rect.
        /// </summary>
        Bounds ContentBounds => RectTransformUtility.CalculateRelativeRectTransformBounds(View, content);
        public float verticalNormalizedPosition
        {
            get
            {
                if (content == null) return 0f;
                Rect v = View.rect; Bounds c = ContentBounds;
                if (c.size.y <= v.height) return v.yMin > c.min.y ? 1f : 0f;
                return (v.yMin - c.min.y) / (c.size.y - v.height);
            }
            set
            {
                if (content == null) return;
                Rect v = View.rect; Bounds c = ContentBounds;
                float target = v.yMin - value * (c.size.y - v.height);
                var ap = content.anchoredPosition; ap.y += target - c.min.y; content.anchoredPosition = ap;
            }
        }

        /// <summary>
        /// Drag and scroll input moves nothing in this stub, while Unity's ScrollRect drags,
        /// scrolls and applies inertia to the content.
        /// </summary>
        public virtual void OnBeginDrag(PointerEventData eventData) { }
        public virtual void OnDrag(PointerEventData eventData) { }
        public virtual void OnEndDrag(PointerEventData eventData) { }
        public virtual void OnScroll(PointerEventData eventData) { }
    }

    public class Dropdown : Selectable
    {
        [Serializable] public class OptionData { public string text; public OptionData(string text) { this.text = text; } }
        [Serializable] public class DropdownEvent : UnityEvent<int> { }
        public List<OptionData> options { get; set; } = new List<OptionData>();
        public DropdownEvent onValueChanged { get; set; } = new DropdownEvent();
        public RectTransform template { get; set; }
        public Text captionText { get; set; }
        int val;
        public int value { get => val; set => Set(value, true); }
        public void SetValueWithoutNotify(int input) => Set(input, false);
        void Set(int input, bool notify)
        {
            // Clamping comes before the equality check, so a value that clamps to the current one
            // raises no event, and with no options the value becomes 0; Unity compares before
            // clamping and ignores the set while the option list is empty.
            int v = Mathf.Clamp(input, 0, Mathf.Max(0, options.Count - 1));
            if (v == val) return;
            val = v;
            RefreshShownValue();
            if (notify) onValueChanged.Invoke(v);
        }
        public void AddOptions(List<string> labels) { foreach (var l in labels) options.Add(new OptionData(l)); RefreshShownValue(); }
        public void ClearOptions() { options.Clear(); val = 0; RefreshShownValue(); }
        public void RefreshShownValue() { if (captionText != null) captionText.text = val < options.Count ? options[val].text : ""; }
    }

    public class InputField : Selectable { }

    public static class DefaultControls
    {
        public struct Resources { public Sprite standard, background, inputField, knob, checkmark, dropdown, mask; }

        static GameObject Make(string name, Transform parent, params Type[] comps)
        {
            var go = new GameObject(name, typeof(RectTransform));
            if (parent != null) go.transform.SetParent(parent, false);
            foreach (var c in comps) go.AddComponent(c);
            return go;
        }

        public static GameObject CreateScrollbar(Resources resources)
        {
            var root = Make("Scrollbar", null, typeof(Image), typeof(Scrollbar));
            var area = Make("Sliding Area", root.transform);
            var handle = Make("Handle", area.transform, typeof(Image));
            var bar = root.GetComponent<Scrollbar>();
            root.GetComponent<Image>().sprite = resources.background;
            handle.GetComponent<Image>().sprite = resources.standard;
            bar.handleRect = (RectTransform)handle.transform;
            bar.targetGraphic = handle.GetComponent<Image>();
            return root;
        }

        /// <summary>
        /// Only the object tree and the links between its parts are built here; Unity's
        /// DefaultControls also sets sizes, anchors, colors and text and adds a scrollbar inside
        /// the template.
        /// </summary>
        public static GameObject CreateDropdown(Resources resources)
        {
            var root = Make("Dropdown", null, typeof(Image), typeof(Dropdown));
            var label = Make("Label", root.transform, typeof(Text));
            Make("Arrow", root.transform, typeof(Image)).GetComponent<Image>().sprite = resources.dropdown;
            var template = Make("Template", root.transform, typeof(Image), typeof(ScrollRect));
            var viewport = Make("Viewport", template.transform, typeof(Image), typeof(Mask));
            var content = Make("Content", viewport.transform);
            var item = Make("Item", content.transform, typeof(Toggle));
            var bg = Make("Item Background", item.transform, typeof(Image));
            var check = Make("Item Checkmark", item.transform, typeof(Image));
            Make("Item Label", item.transform, typeof(Text));
            template.SetActive(false);
            var toggle = item.GetComponent<Toggle>();
            toggle.targetGraphic = bg.GetComponent<Image>();
            toggle.graphic = check.GetComponent<Image>();
            var scroll = template.GetComponent<ScrollRect>();
            scroll.content = (RectTransform)content.transform; scroll.viewport = (RectTransform)viewport.transform;
            var dd = root.GetComponent<Dropdown>();
            root.GetComponent<Image>().sprite = resources.standard;
            dd.targetGraphic = root.GetComponent<Image>();
            dd.template = (RectTransform)template.transform;
            dd.captionText = label.GetComponent<Text>();
            return root;
        }
    }
}
