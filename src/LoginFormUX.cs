/*
 * Adds focus, validation and busy-state handling around the login, password-reset and
 * delete-account input fields of a ManagerLogin screen. Initialize must run first: it registers
 * each present input with an added error text and outline, moves the show/hide buttons inside
 * their inputs and snapshots the quality dropdown's CanvasGroup. Enter or keyboard Done goes
 * through Submit, which validates and then either runs the field's action or refocuses it one
 * frame later through a coroutine. LateUpdate repaints borders, caret width, toggle layout and the
 * busy label every frame, and dismisses focus on Cancel or on a press outside any control. SetBusy
 * disables the screen's controls and restores their recorded state when cleared, as OnDisable also
 * does.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using GallaTix.GarsaTo.Controls;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;

/// <summary>Runtime-only login/register field state. The TMP inputs remain the
/// native server-auth workflow; this component only supplies focused UX.</summary>
public sealed class LoginFormUX : MonoBehaviour
{
    /// <summary>
    /// Outline color for a focused field; ErrorColor colors both the error text and the outline
    /// while a message is shown, and takes priority over focus.
    /// </summary>
    private static readonly Color FocusColor = new Color(1f, .79f, .30f);
    private static readonly Color ErrorColor = new Color(1f, .68f, .60f);
    /// <summary>
    /// One entry per non-null input passed to AddField, in Initialize order; Find and Exists over
    /// it return the first match.
    /// </summary>
    private readonly List<FieldState> fields = new List<FieldState>();
    /// <summary>
    /// Reused raycast buffer for DismissIfBackground, cleared before each raycast so a press
    /// allocates no new list.
    /// </summary>
    private readonly List<RaycastResult> hits = new List<RaycastResult>();
    private readonly List<ToggleState> toggles = new List<ToggleState>();
    /// <summary>
    /// Maps each control disabled by SetBusy to its interactable value from before, so clearing
    /// busy can put each one back exactly.
    /// </summary>
    private readonly Dictionary<Selectable, bool> busyControls = new Dictionary<Selectable, bool>();
    /// <summary>
    /// Frame of the last accepted submit; -1 matches no frame, so the first submit is never
    /// blocked.
    /// </summary>
    private int lastSubmitFrame = -1;
    /// <summary>
    /// True while a focus move is pending, a registered field is focused, or the EventSystem's
    /// current selection carries any Selectable, so a selected button counts as well.
    /// </summary>
    public bool OwnsKeyboardSubmit
    {
        get
        {
            return pendingFocus != null
                || fields.Exists(f => f.Input.isFocused)
                || (EventSystem.current != null && EventSystem.current.currentSelectedGameObject != null
                    && EventSystem.current.currentSelectedGameObject.GetComponent<Selectable>() != null);
        }
    }
    private ManagerLogin owner;
    /// <summary>
    /// CanvasGroup of a sibling named QualitySettingsDropdown; the three fields below hold its
    /// values at Initialize so LateUpdate can fade back to them and OnDisable can restore them.
    /// </summary>
    private CanvasGroup quality;
    private float qualityAlpha;
    private bool qualityInteractable;
    private bool qualityRaycasts;
    /// <summary>
    /// Non-null means busy: Submit refuses while it is set and LateUpdate animates busyLabel with
    /// progressLabel.
    /// </summary>
    private Button busyButton;
    private TMP_Text busyLabel;
    private string idleLabel;
    private string progressLabel;
    /// <summary>
    /// The running FocusAfterSubmit coroutine, or null; Focus stops any earlier one, so at most one
    /// runs.
    /// </summary>
    private Coroutine pendingFocus;

    /// <summary>
    /// Wires each field's submit action: email moves focus to password, password runs login, reset
    /// email runs recover, delete email moves to the delete password, and the delete password only
    /// dismisses the keyboard. The int passed with each field picks which message text an edit
    /// clears.
    /// </summary>
    public void Initialize(ManagerLogin manager, Action login, Action recover)
    {
        owner = manager;
        AddField(manager.emailInputField, true, 0, () => Focus(manager.passwordInputField));
        AddField(manager.passwordInputField, false, 1, login);
        AddField(manager.emailInputResetField, true, 2, recover);
        AddField(manager.emailInputDeleteField, true, 3, () => Focus(manager.passwordInputDeleteField));
        AddField(manager.passwordInputDeleteField, false, 4, Dismiss);
        ConfigureToggle(manager.showHidePasswordButton, manager.passwordInputField);
        ConfigureToggle(manager.showHideDeletePasswordButton, manager.passwordInputDeleteField);
        SetLabel(manager.loginButton, "Entrar");
        SetLabel(manager.registerButton, "Crear cuenta");
        SetLabel(manager.resetScreenButton, "¿Olvidaste tu contraseña?");
        // Disabled color equals normal so the login button looks unchanged while SetBusy disables
        // it and its label animates.
        ColorBlock loginColors = manager.loginButton.colors;
        loginColors.disabledColor = loginColors.normalColor;
        manager.loginButton.colors = loginColors;
        // If no such child exists, quality stays null and both the fade in LateUpdate and the
        // restore in OnDisable are skipped.
        Transform qualityTransform = manager.loginButton.transform.parent.Find("QualitySettingsDropdown");
        if (qualityTransform != null)
        {
            quality = qualityTransform.GetComponent<CanvasGroup>();
            if (quality == null) quality = qualityTransform.gameObject.AddComponent<CanvasGroup>();
            qualityAlpha = quality.alpha; qualityInteractable = quality.interactable; qualityRaycasts = quality.blocksRaycasts;
        }
    }

    /// <summary>
    /// A null input is skipped, so fields may hold fewer than five entries and later lookups for it
    /// simply find nothing.
    /// </summary>
    private void AddField(TMP_InputField input, bool email, int nativeRole, Action submit)
    {
        if (input == null) return;
        input.richText = false;
        input.shouldHideMobileInput = true;
        input.onFocusSelectAll = false;
        input.resetOnDeActivation = false;
        input.restoreOriginalTextOnEscape = false;
        input.customCaretColor = true;
        input.caretColor = new Color(1f, .96f, .78f);
        input.caretBlinkRate = 1.4f;
        input.selectionColor = new Color(.25f, .65f, .85f, .55f);
        input.lineType = TMP_InputField.LineType.SingleLine;
        // Only email fields change content and keyboard type; password fields keep their
        // inputType, which TogglePassword switches later.
        if (email)
        {
            input.contentType = TMP_InputField.ContentType.Standard;
            input.keyboardType = TouchScreenKeyboardType.EmailAddress;
            input.inputType = TMP_InputField.InputType.Standard;
        }
        input.characterValidation = TMP_InputField.CharacterValidation.None;
        // Error text on the input's layer, anchored along its bottom edge with a top pivot, so it
        // sits 4 units below the input, inset 8 units on each side (width is parent width minus
        // 16) and 32 units tall.
        GameObject errorObject = new GameObject("InputError", typeof(RectTransform), typeof(CanvasRenderer));
        errorObject.layer = input.gameObject.layer;
        errorObject.transform.SetParent(input.transform, false);
        TextMeshProUGUI error = errorObject.AddComponent<TextMeshProUGUI>();
        error.font = input.textComponent.font;
        error.fontSize = 22; error.color = ErrorColor; error.raycastTarget = false;
        error.richText = false; error.text = string.Empty;
        error.textWrappingMode = TextWrappingModes.NoWrap;
        error.alignment = TextAlignmentOptions.BottomLeft;
        RectTransform r = error.rectTransform;
        r.anchorMin = new Vector2(0f, 0f); r.anchorMax = new Vector2(1f, 0f); r.pivot = new Vector2(0f, 1f);
        r.anchoredPosition = new Vector2(8f, -4f); r.sizeDelta = new Vector2(-16f, 32f);
        // Outline on the input's target graphic, offset 2 right and 2 down, left disabled until
        // LateUpdate enables it for focus or an error.
        Outline border = input.targetGraphic.gameObject.AddComponent<Outline>();
        border.effectDistance = new Vector2(2f, -2f); border.useGraphicAlpha = true; border.enabled = false;
        FieldState state = new FieldState { Input = input, Email = email, NativeRole = nativeRole, Submit = submit, Error = error, Border = border };
        // Collects text under the input's parent that is neither inside the input nor under a
        // button; LateUpdate forces these to full alpha every frame.
        foreach (TMP_Text label in input.transform.parent.GetComponentsInChildren<TMP_Text>(true))
            if (!label.transform.IsChildOf(input.transform) && label.GetComponentInParent<Button>() == null) state.Labels.Add(label);
        fields.Add(state);
        input.onDeselect.AddListener(_ => Validate(state));
        // Any edit clears this field's error and the screen's shared message: values 0 and 1 clear
        // messageText, 2 clears messageResetText, anything else clears messageDeleteText.
        input.onValueChanged.AddListener(_ => {
            error.text = string.Empty;
            if (nativeRole <= 1) owner.messageText.text = string.Empty;
            else if (nativeRole == 2) owner.messageResetText.text = string.Empty;
            else owner.messageDeleteText.text = string.Empty;
        });
        // Both this and the keyboard's Done status route into Submit, whose frame check lets only
        // one of them run.
        input.onSubmit.AddListener(_ => Submit(state));
        input.onTouchScreenKeyboardStatusChanged.AddListener(status => {
            if (status == TouchScreenKeyboard.Status.Done)
                Submit(state);
        });
    }

    /// <summary>
    /// Also refuses while busy or when the field is not interactable. A failed validation refocuses
    /// the same field next frame so the user can correct it.
    /// </summary>
    private void Submit(FieldState state)
    {
        // onSubmit and the keyboard's Done status can both fire for one
        // Enter/DONE; never let one physical submit run twice.
        if (lastSubmitFrame == Time.frameCount || busyButton != null || !state.Input.IsInteractable()) return;
        lastSubmitFrame = Time.frameCount;
        if (Validate(state)) state.Submit?.Invoke(); else Focus(state.Input);
    }

    private bool Validate(FieldState state)
    {
        // Email fields use EmailError; other fields only reject empty text. The result is written
        // to the error text either way, so a passing check also clears a stale message, and
        // Validate runs on deselect as well.
        string error = state.Email ? EmailError(state.Input.text) : string.IsNullOrEmpty(state.Input.text) ? "Introduce tu contraseña." : string.Empty;
        state.Error.text = error;
        return error.Length == 0;
    }

    /// <summary>
    /// Validates every listed input without stopping early so all errors show at once, then focuses
    /// the first invalid one in argument order. Unregistered inputs are ignored and count as valid;
    /// an empty list returns true.
    /// </summary>
    public bool ValidateFields(params TMP_InputField[] inputs)
    {
        TMP_InputField invalid = null;
        foreach (TMP_InputField input in inputs)
        {
            FieldState state = fields.Find(f => f.Input == input);
            if (state != null && !Validate(state) && invalid == null) invalid = input;
        }
        if (invalid != null) Focus(invalid);
        return invalid == null;
    }

    internal static string EmailError(string value)
    {
        string email = (value ?? string.Empty).Trim();
        if (email.Length == 0) return "Introduce tu correo electrónico.";
        int at = email.IndexOf('@');
        if (at <= 0 || at != email.LastIndexOf('@') || at >= email.Length - 1) return "Revisa el formato del correo.";
        foreach (char item in email) if (char.IsWhiteSpace(item) || char.IsControl(item)) return "Revisa el formato del correo.";
        return string.Empty;
    }

    /// <summary>
    /// Restarting the coroutine means only the latest requested target receives focus.
    /// </summary>
    private void Focus(TMP_InputField input)
    {
        if (pendingFocus != null) StopCoroutine(pendingFocus);
        pendingFocus = StartCoroutine(FocusAfterSubmit(input));
    }

    private IEnumerator FocusAfterSubmit(TMP_InputField input)
    {
        // Wait one frame before moving focus to the next field.
        yield return null;
        // Cleared before the checks so OwnsKeyboardSubmit and the dropdown fade stop counting it
        // even when the target is skipped as destroyed, inactive or not interactable.
        pendingFocus = null;
        if (input == null || !input.isActiveAndEnabled || !input.IsInteractable()) yield break;
        input.Select();
        input.ActivateInputField();
    }

    /// <summary>
    /// Cancels any pending focus, deactivates every focused field and clears the EventSystem
    /// selection, which closes the keyboard and makes the field no longer focused in LateUpdate.
    /// </summary>
    public void Dismiss()
    {
        if (pendingFocus != null) StopCoroutine(pendingFocus);
        pendingFocus = null;
        foreach (FieldState field in fields) if (field.Input.isFocused) field.Input.DeactivateInputField();
        if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(null);
    }

    /// <summary>
    /// Navigation off keeps keyboard or gamepad navigation from landing on the toggle. The button
    /// is moved inside its input, anchored right-center 8 units in, its label stretched to fill and
    /// auto-sized 20 to 26; LateUpdate sizes it each frame.
    /// </summary>
    private void ConfigureToggle(Button button, TMP_InputField input)
    {
        Navigation navigation = button.navigation;
        navigation.mode = Navigation.Mode.None;
        button.navigation = navigation;
        RectTransform r = (RectTransform)button.transform;
        r.SetParent(input.transform, false); r.localScale = Vector3.one;
        r.anchorMin = r.anchorMax = new Vector2(1f, .5f);
        r.pivot = new Vector2(1f, .5f); r.anchoredPosition = new Vector2(-8f, 0f);
        TMP_Text text = button.GetComponentInChildren<TMP_Text>(true);
        if (text != null)
        {
            text.rectTransform.anchorMin = Vector2.zero; text.rectTransform.anchorMax = Vector2.one;
            text.rectTransform.offsetMin = text.rectTransform.offsetMax = Vector2.zero;
            text.rectTransform.localScale = Vector3.one;
            text.margin = Vector4.zero; text.alignment = TextAlignmentOptions.Center;
            text.textWrappingMode = TextWrappingModes.NoWrap; text.fontSize = 26;
            text.enableAutoSizing = true; text.fontSizeMin = 20; text.fontSizeMax = 26;
            text.raycastTarget = false;
        }
        toggles.Add(new ToggleState { Button = button, Input = input });
    }

    public void TogglePassword(TMP_InputField input, Button button, bool visible)
    {
        // Selection is saved before the type switch and label refresh and written back afterwards,
        // so caret and selection stay where they were.
        int anchor = input.selectionStringAnchorPosition, focus = input.selectionStringFocusPosition;
        input.inputType = visible ? TMP_InputField.InputType.Standard : TMP_InputField.InputType.Password;
        input.ForceLabelUpdate();
        input.selectionStringAnchorPosition = anchor;
        input.selectionStringFocusPosition = focus;
        TMP_Text label = button.GetComponentInChildren<TMP_Text>(true);
        if (label != null) label.text = visible ? "Ocultar" : "Mostrar";
    }

    /// <summary>
    /// Clearing restores each recorded interactable value (skipping destroyed controls) and the
    /// button's saved label, then ends busy. Setting dismisses focus, saves the button's current
    /// label, and disables each listed control not already recorded.
    /// </summary>
    public void SetBusy(Button button, bool busy, string label = "Entrando")
    {
        if (!busy)
        {
            foreach (KeyValuePair<Selectable, bool> entry in busyControls)
                if (entry.Key != null) entry.Key.interactable = entry.Value;
            busyControls.Clear();
            if (busyLabel != null) busyLabel.text = idleLabel;
            busyButton = null; busyLabel = null;
            return;
        }
        Dismiss();
        busyButton = button;
        busyLabel = button.GetComponentInChildren<TMP_Text>(true);
        idleLabel = busyLabel != null ? busyLabel.text : string.Empty;
        progressLabel = label;
        foreach (Selectable selectable in new Selectable[] {
            owner.emailInputField, owner.passwordInputField, owner.emailInputResetField,
            owner.emailInputDeleteField, owner.passwordInputDeleteField,
            owner.loginButton, owner.registerButton, owner.resetScreenButton,
            owner.loginScreenButton, owner.resetButton, owner.deleteAccountButton,
            owner.comfirmDeleteAccountButton, owner.deleteAccountCancelButton,
            owner.showHidePasswordButton, owner.showHideDeletePasswordButton
        })
        {
            // Capture the original state once; repeated Busy=true calls should
            // not accidentally disable the same control again.
            if (selectable != null && !busyControls.ContainsKey(selectable))
            {
                busyControls.Add(selectable, selectable.interactable);
                selectable.interactable = false;
            }
        }
    }

    private void LateUpdate()
    {
        FieldState focused = fields.Find(f => f.Input.isFocused);
        float pixelsPerPoint = PixelsPerPoint();
        foreach (FieldState state in fields)
        {
            Canvas canvas = state.Input.GetComponentInParent<Canvas>();
            // Canvas scale is clamped to at least .01 so the divisions below never divide by zero.
            float uiScale = canvas != null ? Mathf.Max(.01f, canvas.scaleFactor) : 1f;
            // Caret width in canvas units: desktop gives ceil(2/1) = 2; a 320 dpi phone (2 pixels
            // per point) on a 1.5 scale canvas gives ceil(4/1.5) = 3; the result is kept within
            // 2..16.
            state.Input.caretWidth = Mathf.Clamp(Mathf.CeilToInt(2f * pixelsPerPoint / uiScale), 2, 16);
            // Hides errors on inactive or non-interactable fields, such as while SetBusy has
            // disabled them.
            if (!state.Input.isActiveAndEnabled || !state.Input.IsInteractable()) state.Error.text = string.Empty;
            state.Border.enabled = state.Input.isFocused || state.Error.text.Length > 0;
            state.Border.effectColor = state.Error.text.Length > 0 ? ErrorColor : FocusColor;
            foreach (TMP_Text label in state.Labels) label.alpha = 1f;
        }
        // Cycles one to three dots, one step per third of a second: at 0.4 s, int(1.2) % 3 + 1 = 2
        // dots; at 1.0 s, 3 % 3 + 1 = 1 dot.
        if (busyLabel != null) busyLabel.text = progressLabel + new string('.', (int)(Time.unscaledTime * 3f) % 3 + 1);
        if (quality != null)
        {
            // Hidden while a field is focused, a focus move is pending or busy is set; alpha moves
            // at 7 per unscaled second, so a fade from 1 takes about 0.14 s, while interactivity
            // switches at once.
            bool hide = focused != null || pendingFocus != null || busyButton != null;
            quality.alpha = Mathf.MoveTowards(quality.alpha, hide ? 0f : qualityAlpha, Time.unscaledDeltaTime * 7f);
            quality.interactable = !hide && qualityInteractable;
            quality.blocksRaycasts = !hide && qualityRaycasts;
        }
        foreach (ToggleState toggle in toggles) LayoutToggle(toggle, pixelsPerPoint);
        // Keyboard and dismiss handling below run only while some field is focused.
        if (focused == null) return;
        ConfigureNativeKeyboard(focused);
        // Cancel dismisses and returns so no touch or pointer check runs in the same frame.
        if (FuryInput.WasPressed(FuryInputAction.Cancel)) { Dismiss(); return; }
        // Touches take precedence over the pointer, and only touches that began this frame are
        // checked.
        if (FuryInput.TouchCount > 0)
        {
            for (int index = 0; index < FuryInput.TouchCount; index++)
            {
                if (FuryInput.TryGetTouch(index, out FuryTouch touch) && touch.Began) DismissIfBackground(touch.Position);
            }
        }
        else if (FuryInput.WasPointerPressed())
            DismissIfBackground(FuryInput.PointerPosition);
    }

    /// <summary>
    /// A hit on anything under a Selectable, such as another field or a button, keeps focus; a
    /// press on empty space dismisses. Without an EventSystem nothing happens.
    /// </summary>
    private void DismissIfBackground(Vector2 position)
    {
        if (EventSystem.current == null) return;
        hits.Clear(); EventSystem.current.RaycastAll(new PointerEventData(EventSystem.current) { position = position }, hits);
        foreach (RaycastResult result in hits) if (result.gameObject.GetComponentInParent<Selectable>() != null) return;
        Dismiss();
    }

    /// <summary>
    /// Uses 160 dpi as one point, so 480 dpi gives 3; mobile with unknown dpi (0) assumes 2 and
    /// desktop is always 1.
    /// </summary>
    private static float PixelsPerPoint()
    {
        if (!Application.isMobilePlatform) return 1f;
        return Screen.dpi > 0 ? Screen.dpi / 160f : 2f;
    }

    /// <summary>
    /// Target hit size is 44 points converted to canvas units on mobile and 48 on desktop. Width is
    /// min(45% of the input width, max(124, size)): a 400-wide desktop input gives min(180, 124) =
    /// 124, and the text viewport's right edge moves to -(124 + 24) = -148 so text never runs under
    /// the button.
    /// </summary>
    private static void LayoutToggle(ToggleState toggle, float pixelsPerPoint)
    {
        Button button = toggle.Button;
        if (button.targetGraphic == null) return;
        Canvas canvas = button.GetComponentInParent<Canvas>();
        float uiScale = canvas != null ? Mathf.Max(.01f, canvas.scaleFactor) : 1f;
        float physicalSize = Application.isMobilePlatform
            ? 44f * pixelsPerPoint / uiScale
            : 48f;
        Rect inputRect = ((RectTransform)toggle.Input.transform).rect;
        RectTransform buttonTransform = (RectTransform)button.transform;
        buttonTransform.sizeDelta = new Vector2(Mathf.Min(inputRect.width * .45f, Mathf.Max(124f, physicalSize)), inputRect.height);
        Vector2 textPadding = toggle.Input.textViewport.offsetMax;
        textPadding.x = -buttonTransform.sizeDelta.x - 24f;
        toggle.Input.textViewport.offsetMax = textPadding;
        Rect graphic = button.targetGraphic.rectTransform.rect;
        // Negative raycast padding grows the hit area to the target size: a 30x30 graphic with
        // size 48 gets 9 units added on every side.
        float horizontal = Mathf.Max(0f, (physicalSize - graphic.width) * .5f);
        float vertical = Mathf.Max(0f, (physicalSize - graphic.height) * .5f);
        button.targetGraphic.raycastPadding = new Vector4(-horizontal, -vertical, -horizontal, -vertical);
    }

    private void ConfigureNativeKeyboard(FieldState state)
    {
    }

    private static void SetLabel(Button button, string label)
    {
        TMP_Text text = button.GetComponentInChildren<TMP_Text>(true);
        if (text != null)
        {
            // Auto-sizing between min(current size, 20) and the current size lets longer text
            // shrink instead of overflowing; a font already under 20 keeps that size as both
            // bounds.
            text.text = label; text.enableAutoSizing = true; text.fontSizeMin = Mathf.Min(text.fontSize, 20);
            text.fontSizeMax = text.fontSize;
        }
    }

    /// <summary>
    /// Stops pending focus, ends busy so recorded controls regain their interactable state, and
    /// restores the dropdown's saved alpha and input flags.
    /// </summary>
    private void OnDisable()
    {
        if (pendingFocus != null) StopCoroutine(pendingFocus);
        pendingFocus = null;
        SetBusy(null, false);
        if (quality != null) { quality.alpha = qualityAlpha; quality.interactable = qualityInteractable; quality.blocksRaycasts = qualityRaycasts; }
    }

    /// <summary>
    /// Per-field record built in AddField; Labels holds the nearby texts found there.
    /// </summary>
    private sealed class FieldState
    {
        public TMP_InputField Input;
        public TMP_Text Error;
        public Outline Border;
        public bool Email;
        public int NativeRole;
        public Action Submit;
        public readonly List<TMP_Text> Labels = new List<TMP_Text>();
    }

    private sealed class ToggleState { public Button Button; public TMP_InputField Input; }
}
