/*
 * Lays out the quest window at runtime. It re-anchors the existing main panel, objectives board,
 * hint panel, title and close button, wraps the objective rows and the hint text in generated
 * scroll views, and adds a quest-giver portrait, a guide heading that doubles as a back link, and
 * a journal back button. RefreshObjectives sizes the main panel from the rows' preferred height.
 * RefreshHint or ShowGuide sizes the hint panel from the text or guide height, and both paths end
 * in AlignHint, which pins the hint panel, heading and icons to the top edges. RefreshViewport and
 * FitJournal scale and centre whole panels into the screen's safe area through Fit, which measures
 * the parts listed in the bounds arrays. The two hint modes share one ScrollRect: they swap its
 * content and record the mode in _showingGuide.
 */
using System;
using MoreMountains.Tools;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace GallaTix.GarsaTo.Gameplay.SpecialWeaponQuests
{
    sealed class SpecialWeaponQuestLayout
    {
        /// <summary>
        /// Main panel; RefreshObjectives sets its height, and the title, close button, portrait
        /// frame and hint panel are placed from its top edge.
        /// </summary>
        readonly RectTransform _main;
        /// <summary>
        /// Original parent of the objectives content, read before CreateScroll moves that content
        /// into a generated viewport.
        /// </summary>
        readonly RectTransform _stepsBoard;
        readonly RectTransform _content;
        /// <summary>
        /// Parent of the hint text, read before the text moves into its viewport; this is the panel
        /// that SetHintHeight resizes.
        /// </summary>
        readonly RectTransform _hint;
        readonly RectTransform _finish;
        readonly RectTransform _title;
        readonly RectTransform _close;
        /// <summary>
        /// Null when no "ParrotGraphic" exists under the hint panel; each use checks for that.
        /// </summary>
        readonly RectTransform _parrot;
        readonly TMP_Text _hintText;
        readonly ScrollRect _objectivesScroll;
        readonly ScrollRect _hintScroll;
        /// <summary>
        /// Parts whose combined extent Fit measures for the main panel; null or inactive entries
        /// are skipped at fit time.
        /// </summary>
        readonly RectTransform[] _mainBounds;
        readonly RectTransform[] _finishBounds;
        readonly Canvas _canvas;
        /// <summary>
        /// Four-corner buffer reused by GetWorldCorners in Fit and RevealObjective; Unity fills it
        /// bottom-left, top-left, top-right, bottom-right.
        /// </summary>
        readonly Vector3[] _corners = new Vector3[4];
        readonly SpecialWeaponQuestGuideView _guide;
        readonly RectTransform _portraitFrame;
        readonly RectTransform _nameplate;
        readonly RectTransform _guideHeadingPlate;
        readonly Image _portrait;
        readonly TMP_Text _giverName;
        readonly TMP_Text _guideHeading;
        readonly Button _guideBack;
        /// <summary>
        /// True from ShowGuide until the next RefreshHint; AlignHint reads it to choose the
        /// heading's x offset and the plate's width.
        /// </summary>
        bool _showingGuide;
        readonly Button _journalBack;

        /// <summary>
        /// Sizes and offsets below are in parent-local units with centre anchors. The constructor
        /// ends by calling RefreshObjectives and RefreshHint, so the window starts in hint mode,
        /// sized to the current rows and text.
        /// </summary>
        public SpecialWeaponQuestLayout(RectTransform main, RectTransform content, GameObject template, TMP_Text hintText, Image hintGraphic,
            RectTransform close, RectTransform finish, RectTransform finishClose, Sprite valueSkin, Sprite nameplateSkin)
        {
            _main = main;
            _content = content;
            _hintText = hintText;
            _close = close;
            _finish = finish;
            _canvas = main.GetComponentInParent<Canvas>();
            // Both parents are read here, before CreateScroll reparents content and the hint text;
            // read later, they would be the new viewports.
            _stepsBoard = (RectTransform)content.parent;
            _hint = (RectTransform)hintText.transform.parent;
            _title = Find(main, "QuestNameContainer_Button");
            _parrot = Find(_hint, "ParrotGraphic");

            // Under main, the close button's anchoredPosition becomes relative to main, which
            // RefreshObjectives relies on to keep it at main's top edge.
            close.SetParent(main, false);

            Place(main, 0f, 0f, 840f, 740f);
            Place(_stepsBoard, 0f, -20f, 780f, 660f);
            Place(Find(_stepsBoard, "ObjectivesTitleContainer"), 0f, 260f, 450f, 66f);
            Place(_title, -30f, 380f, 680f, 120f);
            TMP_Text heading = _title.GetComponentInChildren<TMP_Text>(true);
            Stretch(heading.rectTransform, 20f, 10f);
            // Auto-sizing between 32 and 46 lets long quest names shrink to fit the stretched
            // heading instead of overflowing.
            heading.enableAutoSizing = true;
            heading.fontSizeMin = 32f;
            heading.fontSizeMax = 46f;
            PlaceClose(close, 370f, 385f);
            // Main's right edge is at 420 and this panel's left edge is at 818 − 380 = 438, which
            // leaves an 18-unit gap between the two panels.
            Place(_hint, 818f, 0f, 760f, 740f);
            if (hintGraphic != null)
            {
                Place(hintGraphic.rectTransform, -280f, 295f, 72f, 72f);
            }

            if (_parrot != null)
            {
                Place(_parrot, 320f, 380f, 64f, 128f);
            }

            _objectivesScroll = CreateScroll(_stepsBoard, "ObjectivesViewport", content, 700f, 560f);
            _hintScroll = CreateScroll(_hint, "HintViewport", hintText.rectTransform, 650f, 580f);
            hintText.enableAutoSizing = false;
            hintText.fontSize = 32f;
            hintText.textWrappingMode = TextWrappingModes.Normal;
            hintText.raycastTarget = true;
            hintText.alignment = TextAlignmentOptions.TopLeft;

            // The template row is made 700 wide to match the objectives viewport, so it spans −350
            // to 350; the icon at −330 sits near its left edge and the status text is moved 36
            // units right of centre.
            RectTransform item = (RectTransform)template.transform;
            item.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, 700f);
            TMP_Text status = template.GetComponentInChildren<TMP_Text>(true);
            status.fontSize = 40f;
            status.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, 640f);
            status.rectTransform.anchoredPosition = new Vector2(36f, 0f);
            RectTransform icon = Find(item, "QuestStep_STATUS_ICON");
            if (icon != null)
            {
                icon.anchoredPosition = new Vector2(-330f, 0f);
            }

            // With childControlHeight on, row heights come from their preferred sizes, which
            // RefreshObjectives sums through GetPreferredHeight; rows are stretched to the content
            // width with 10 units between them.
            VerticalLayoutGroup layout = content.GetComponent<VerticalLayoutGroup>();
            if (layout != null)
            {
                layout.childControlHeight = true;
                layout.childForceExpandHeight = false;
                layout.childControlWidth = true;
                layout.childForceExpandWidth = true;
                layout.spacing = 10f;
            }

            // The guide view is built inside the hint viewport so that ShowGuide can swap its
            // content in as the hint ScrollRect's content.
            _guide = new SpecialWeaponQuestGuideView(_hintScroll.viewport, hintText, valueSkin);

            // A distinct component heading separates the stable mission guide from context hints.
            _guideHeadingPlate = SpecialWeaponQuestVisuals.Panel(_hint, "GuideHeadingPlate", Find(_stepsBoard, "ObjectivesTitleContainer").GetComponent<Image>(),
                0f, 300f, 660f, 76f).rectTransform;
            _guideHeading = SpecialWeaponQuestVisuals.Text(_hint, "GuideHeading", hintText, "Guía de la misión", 0f, 300f, 620f, 60f, 38f,
                TextAlignmentOptions.Center);
            _guideHeading.color = Color.white;
            _guideHeading.raycastTarget = true;
            // ShowGuide and RefreshHint set what this button does and whether it is interactable;
            // Transition.None leaves the heading's look unchanged on press.
            _guideBack = _guideHeading.gameObject.AddComponent<Button>();
            _guideBack.targetGraphic = _guideHeading;
            _guideBack.transition = Selectable.Transition.None;

            // The frame's right edge is at −570 + 130 = −440, which is 20 units left of main's
            // left edge at −420; it stays hidden until SetGiver has a name or portrait.
            _portraitFrame = SpecialWeaponQuestVisuals.Panel(main, "QuestGiverFrame", _hint.GetComponent<Image>(), -570f, 230f, 260f, 280f).rectTransform;
            _portrait = SpecialWeaponQuestVisuals.Image(_portraitFrame, "QuestGiverPortrait", null, 0f, 24f, 216f, 216f);
            _giverName = SpecialWeaponQuestVisuals.Text(_portraitFrame, "QuestGiverName", hintText, "", 0f, -134f, 260f, 100f, 27f,
                TextAlignmentOptions.Center);
            _giverName.color = Color.white;
            Image nameplateImage = SpecialWeaponQuestVisuals.Panel(_portraitFrame, "Nameplate", _title.GetComponent<Image>(), 0f, -134f, 270f, 108f);
            nameplateImage.sprite = nameplateSkin;
            nameplateImage.type = Image.Type.Sliced;
            _nameplate = nameplateImage.rectTransform;
            // Sibling index 0 draws the nameplate behind the portrait and name text created before
            // it.
            nameplateImage.transform.SetSiblingIndex(0);
            _portraitFrame.gameObject.SetActive(false);

            // Hidden until SetJournalNavigation receives a callback.
            Image backGraphic = SpecialWeaponQuestVisuals.Panel(main, "JournalBack", nameplateImage, -570f, -260f, 270f, 90f);
            backGraphic.raycastTarget = true;
            _journalBack = backGraphic.gameObject.AddComponent<Button>();
            _journalBack.targetGraphic = backGraphic;
            TMP_Text backText = SpecialWeaponQuestVisuals.Text(backGraphic.transform, "Label", hintText, "‹ Misiones", 0f, 0f, 240f, 66f, 30f,
                TextAlignmentOptions.Center);
            backText.color = Color.white;
            _journalBack.gameObject.SetActive(false);

            // Because Fit ignores null and inactive parts, the parrot, the portrait frame and the
            // back button count toward the fit only while they exist and are shown.
            _mainBounds = new[] { main, _title, _hint, close, Find(close, "Border"), _parrot, Find(_hint, "QuestionImage"),
                _portraitFrame, nameplateImage.rectTransform, backGraphic.rectTransform };
            // _finishBounds stays null without a finish panel; RefreshViewport returns before
            // reaching it in that case.
            if (finish != null)
            {
                // Place tolerates a null label, so only the text lookup below needs the check.
                RectTransform label = Find(finish, "SpeacialWeaponNameContainer");
                Place(label, 0f, 305f, 680f, 120f);
                if (label != null)
                {
                    TMP_Text finishedTitle = label.GetComponentInChildren<TMP_Text>(true);
                    if (finishedTitle != null)
                    {
                        Stretch(finishedTitle.rectTransform, 20f, 10f);
                    }
                }
                PlaceClose(finishClose, 460f, 305f);
                _finishBounds = new[] { finish, label, finishClose, finishClose != null ? Find(finishClose, "Border") : null };
            }

            RefreshObjectives();
            RefreshHint();
        }

        public void SetJournalNavigation(Action back)
        {
            // The button is shown only for a non-null callback; clearing the listeners first keeps
            // repeated calls from stacking handlers.
            _journalBack.gameObject.SetActive(back != null);
            _journalBack.onClick.RemoveAllListeners();
            if (back != null)
            {
                _journalBack.onClick.AddListener(() => back());
            }
        }

        // Fits the panel into the screen's safe area.
        public void FitJournal(RectTransform panel)
        {
            // The safe-area corners are converted into the panel parent's local space, with a null
            // camera for overlay canvases as RectTransformUtility expects; the panel is its own
            // only bound, and a failed conversion leaves it untouched.
            if (_canvas == null || panel == null)
            {
                return;
            }
            Camera cam = _canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : _canvas.worldCamera;
            RectTransform canvas = (RectTransform)panel.parent;
            Vector2 safeMin,safeMax;
            if(!RectTransformUtility.ScreenPointToLocalPointInRectangle(canvas,Screen.safeArea.min,cam,out safeMin))
                return;
            if(!RectTransformUtility.ScreenPointToLocalPointInRectangle(canvas,Screen.safeArea.max,cam,out safeMax))
                return;
            Fit(panel,new[]{panel},Rect.MinMaxRect(safeMin.x,safeMin.y,safeMax.x,safeMax.y));
        }

        public void SetGiver(string name, Sprite portrait)
        {
            _giverName.text = name ?? string.Empty;
            _portrait.sprite = portrait;
            _portrait.enabled = portrait != null;
            // The frame shows when there is a portrait or a non-blank name, so a name alone still
            // gets a plate.
            _portraitFrame.gameObject.SetActive(portrait != null || !string.IsNullOrWhiteSpace(name));
            // ForceMeshUpdate refreshes the text mesh before GetPreferredValues measures the new
            // name.
            _giverName.ForceMeshUpdate();
            // For example, a preferred height of 70.3 at width 238 gives 71 + 12 = 83, so the
            // plate is max(96, 107) = 107 tall and centred at −80 − 53.5. The plate's top edge
            // stays at −80 and it grows downward only.
            float textHeight = Mathf.Ceil(_giverName.GetPreferredValues(_giverName.text, 238f, float.PositiveInfinity).y) + 12f;
            float plateHeight = Mathf.Max(96f, textHeight + 24f);
            Place(_nameplate, 0f, -80f - plateHeight * .5f, 270f, plateHeight);
            Place(_giverName.rectTransform, 0f, -80f - plateHeight * .5f, 238f, textHeight);
        }

        public void ShowGuide(SpecialWeaponQuestSettingsSO settings, SpecialWeaponQuestProgressSave progress,
            Action<SpecialWeaponQuestObjectiveSO> select, Action overview)
        {
            // Binds the guide, sends the heading button to the overview callback, and makes the
            // guide the hint scroll's content. The heading is disabled here because in guide mode
            // it is only a title.
            _guide.Content.gameObject.SetActive(true);
            _guide.Bind(settings, progress, select);
            _guideBack.onClick.RemoveAllListeners();
            _guideBack.onClick.AddListener(() => overview());
            _showingGuide = true;
            _hintText.gameObject.SetActive(false);
            _guide.Content.gameObject.SetActive(true);
            _hintScroll.content = _guide.Content;
            _guideHeading.text = "Guía de la misión";
            _guideBack.interactable = false;
            // Place fixes the width at 650, centred. The y set here is provisional, because
            // SetHintHeight calls AlignHint, which moves the heading to the panel's top.
            Place(_guideHeading.rectTransform, 0f, 0f, 650f, 64f);
            SetHintHeight(_guide.Height);
        }

        public void RefreshObjectives()
        {
            // The layout is rebuilt first so GetPreferredHeight reads the current rows.
            LayoutRebuilder.ForceRebuildLayoutImmediate(_content);
            float rowsHeight = LayoutUtility.GetPreferredHeight(_content);
            _content.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, rowsHeight);
            // For example, rows of 900 give a 680 viewport, a 820 board and a 900 main with
            // scrolling on; rows of 300 give a 440 viewport and a 660 main with no scrolling.
            float viewportHeight = Mathf.Clamp(rowsHeight, 440f, 680f);
            SetViewport(_objectivesScroll, 0f, -30f, 700f, viewportHeight);
            _stepsBoard.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, viewportHeight + 140f);
            _main.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, viewportHeight + 220f);
            // The viewport is centred at −30, so its top is at viewportHeight/2 − 30, and this
            // title sits 50 units above that.
            Place(Find(_stepsBoard, "ObjectivesTitleContainer"), 0f, viewportHeight * .5f + 20f, 450f, 66f);
            // The title, close button and portrait frame are placed from main's new half height,
            // so they follow its top edge as it grows or shrinks.
            _title.anchoredPosition = new Vector2(-30f, _main.rect.height * .5f + 30f);
            _close.anchoredPosition = new Vector2(370f, _main.rect.height * .5f + 35f);
            _portraitFrame.anchoredPosition = new Vector2(-570f, _main.rect.height * .5f - 140f);
            // Main's height has changed, so the hint panel is realigned to its top.
            AlignHint();
            _objectivesScroll.vertical = rowsHeight > viewportHeight;
            _objectivesScroll.verticalScrollbar.gameObject.SetActive(_objectivesScroll.vertical);
            LayoutRebuilder.ForceRebuildLayoutImmediate(_content);
        }

        public void RefreshHint()
        {
            // This reverts to hint mode: the heading becomes an active back link to the guide and
            // the hint text becomes the scroll content.
            _showingGuide = false;
            _guide.Content.gameObject.SetActive(false);
            _hintText.gameObject.SetActive(true);
            _hintScroll.content = _hintText.rectTransform;
            _guideHeading.text = "‹ Volver a la guía";
            _guideBack.interactable = true;
            // In hint mode the heading is shifted 45 right and narrowed to 540, so it spans −225
            // to 315 and stays clear of x = −280, where AlignHint puts the Hint_GRAPHIC icon.
            Place(_guideHeading.rectTransform, 45f, 0f, 540f, 64f);
            // Measured at 650, the viewport width, so the wrapped height matches what the scroll
            // view shows; the text must be assigned before this call.
            float height = Mathf.Ceil(_hintText.GetPreferredValues(_hintText.text, 650f, float.PositiveInfinity).y);
            _hintText.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height);
            SetHintHeight(height);
        }

        void SetHintHeight(float height)
        {
            // For example, a 1000-tall text gives a 740 viewport, a 900 panel and scrolling on; a
            // 120-tall text gives a 300 viewport, a 460 panel and scrolling off.
            float viewport = Mathf.Clamp(height, 300f, 740f);
            _hint.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, viewport + 160f);
            SetViewport(_hintScroll, 0f, -45f, 650f, viewport);
            AlignHint();
            _hintScroll.vertical = height > viewport;
            _hintScroll.verticalScrollbar.gameObject.SetActive(_hintScroll.vertical);
            // Scroll motion is stopped and the scroll is reset to the top, so newly swapped
            // content does not open mid-scroll or drift from earlier momentum.
            _hintScroll.StopMovement();
            _hintScroll.content.anchoredPosition = Vector2.zero;
            _hintScroll.verticalNormalizedPosition = 1f;
        }

        void AlignHint()
        {
            // With centred pivots, y = (mainH − hintH)/2 puts the hint panel's top at mainH/2. For
            // example, mainH 880 and hintH 460 give y = 210 and a top at 440, level with main's
            // top when both share an origin.
            _hint.anchoredPosition = new Vector2(818f, (_main.rect.height - _hint.rect.height) * .5f);
            if (_guideHeading != null)
            {
                // The heading and plate sit 62 units below the hint panel's top, and the parrot
                // sits 10 units above it.
                _guideHeading.rectTransform.anchoredPosition = new Vector2(_showingGuide ? 0f : 45f, _hint.rect.height * .5f - 62f);
            }

            if (_guideHeadingPlate != null)
            {
                Place(_guideHeadingPlate, _showingGuide ? 0f : 45f, _hint.rect.height * .5f - 62f, _showingGuide ? 660f : 560f, 76f);
            }
            RectTransform icon = Find(_hint, "Hint_GRAPHIC");
            if (icon != null)
            {
                icon.anchoredPosition = new Vector2(-280f, _hint.rect.height * .5f - 62f);
            }
            if (_parrot != null)
            {
                _parrot.anchoredPosition = new Vector2(320f, _hint.rect.height * .5f + 10f);
            }
        }

        public void RefreshViewport()
        {
            // A canvas and a non-zero screen size are needed to map Screen.safeArea into panel
            // space.
            if (_canvas == null || Screen.width <= 0 || Screen.height <= 0)
            {
                return;
            }

            Camera cam = _canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : _canvas.worldCamera;
            Rect safe = Screen.safeArea;
            RectTransform parent = (RectTransform)_main.parent;
            Vector2 min,max;
            // Main is fitted within its parent's safe-area rectangle; if either corner fails to
            // convert, it is left as it was.
            if(RectTransformUtility.ScreenPointToLocalPointInRectangle(parent,safe.min,cam,out min)&&RectTransformUtility.ScreenPointToLocalPointInRectangle(parent,safe.max,cam,out max)) Fit(_main,_mainBounds,Rect.MinMaxRect(min.x,min.y,max.x,max.y));
            if(_finish==null) return;
            parent = (RectTransform)_finish.parent;
            if(RectTransformUtility.ScreenPointToLocalPointInRectangle(parent,safe.min,cam,out min)&&RectTransformUtility.ScreenPointToLocalPointInRectangle(parent,safe.max,cam,out max)) Fit(_finish,_finishBounds,Rect.MinMaxRect(min.x,min.y,max.x,max.y));
        }

        internal void Fit(RectTransform panel, RectTransform[] parts, Rect available)
        {
            // Invalid input, or 48 units or less of room on either axis, leaves the panel
            // unchanged.
            if (panel == null || parts == null || available.width <= 48f || available.height <= 48f)
            {
                return;
            }
            Vector2 min = new Vector2(float.PositiveInfinity, float.PositiveInfinity);
            Vector2 max = new Vector2(float.NegativeInfinity, float.NegativeInfinity);
            foreach(RectTransform part in parts)
            {
                if(part == null || !part.gameObject.activeInHierarchy)
                {
                    continue;
                }
                part.GetWorldCorners(_corners);
                foreach(Vector3 corner in _corners)
                {
                    // Corners are taken into the panel's own local space, so the measured box does
                    // not depend on the panel's current scale or position.
                    Vector2 local = panel.InverseTransformPoint(corner);
                    min = Vector2.Min(min, local);
                    max = Vector2.Max(max, local);
                }
            }

            Vector2 size = max - min;
            // A margin of 24 is kept on each side and the scale is capped at 1.25. For example, a
            // 1920×1080 area with a 2400×900 box gives min(1.25, 1872/2400, 1032/900) = 0.78.
            float scale = Mathf.Min(1.25f, (available.width - 48f) / size.x, (available.height - 48f) / size.y);
            panel.localScale = Vector3.one * scale;
            // The centre of the scaled box is placed on the centre of the available area.
            Vector2 offset = available.center - (min + max) * .5f * scale;
            panel.localPosition = new Vector3(offset.x, offset.y, panel.localPosition.z);
        }

        public void RevealObjective(RectTransform row)
        {
            // Nothing moves unless the list actually scrolls.
            if (!_objectivesScroll.vertical || row == null)
            {
                return;
            }
            RectTransform viewport = _objectivesScroll.viewport;
            // Corner 0 is the row's bottom-left and corner 1 its top-left, both converted into
            // viewport space.
            row.GetWorldCorners(_corners);
            float top = viewport.InverseTransformPoint(_corners[0]).y;
            float bottom = viewport.InverseTransformPoint(_corners[1]).y;
            // If the row's upper edge is above the viewport top, the content moves down by the
            // overshoot; if its lower edge is below the bottom, it moves up. For example, a
            // viewport yMax of 340 and an upper edge at 400 give a shift of −60.
            float shift = bottom > viewport.rect.yMax ? viewport.rect.yMax - bottom : top < viewport.rect.yMin ? viewport.rect.yMin - top : 0f;
            _content.anchoredPosition += new Vector2(0f, shift);
        }

        #region RuntimeLayout
        static ScrollRect CreateScroll(RectTransform parent, string name, RectTransform content, float width, float height)
        {
            GameObject viewportObject = new GameObject(name, typeof(RectTransform), typeof(Image), typeof(RectMask2D), typeof(ScrollRect));
            RectTransform viewport = (RectTransform)viewportObject.transform;
            viewport.SetParent(parent, false);
            Place(viewport, 0f, 0f, width, height);
            // The clear Image still acts as a raycast target, so drags over empty viewport space
            // reach the ScrollRect; RectMask2D clips the content to the viewport.
            viewportObject.GetComponent<Image>().color = Color.clear;

            content.SetParent(viewport, false);
            // Top-centre anchors and pivot make a zero anchoredPosition mean "scrolled to top",
            // with the content growing downward.
            content.anchorMin = content.anchorMax = new Vector2(.5f, 1f);
            content.pivot = new Vector2(.5f, 1f);
            content.anchoredPosition = Vector2.zero;
            content.localScale = Vector3.one;
            content.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, width);

            ScrollRect scroll = viewportObject.GetComponent<ScrollRect>();
            scroll.viewport = viewport;
            scroll.content = content;
            scroll.horizontal = false;
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.scrollSensitivity = 40f;

            GameObject scrollbarObject = new GameObject(name + "Scrollbar", typeof(RectTransform), typeof(Image), typeof(Scrollbar));
            // The scrollbar is a sibling of the viewport, not its child, so the mask does not clip
            // it; SetViewport positions it later.
            scrollbarObject.transform.SetParent(parent, false);
            scrollbarObject.GetComponent<Image>().color = new Color(.23f, .16f, .08f, .8f);
            GameObject handle = new GameObject("Handle", typeof(RectTransform), typeof(Image));
            handle.transform.SetParent(scrollbarObject.transform, false);
            Stretch((RectTransform)handle.transform, 0f, 0f);
            handle.GetComponent<Image>().color = new Color(.86f, .66f, .26f);
            Scrollbar scrollbar = scrollbarObject.GetComponent<Scrollbar>();
            scrollbar.handleRect = (RectTransform)handle.transform;
            scrollbar.targetGraphic = handle.GetComponent<Image>();
            // BottomToTop matches the ScrollRect's vertical normalized position, where 1 is the
            // top.
            scrollbar.direction = Scrollbar.Direction.BottomToTop;
            scroll.verticalScrollbar = scrollbar;
            return scroll;
        }

        static void SetViewport(ScrollRect scroll, float x, float y, float width, float height)
        {
            Place(scroll.viewport, x, y, width, height);
            RectTransform scrollbar = (RectTransform)scroll.verticalScrollbar.transform;
            // The bar is 12 wide and sits 18 units right of the viewport's edge; for a 700-wide
            // viewport at x 0, its centre is at 368.
            Place(scrollbar, x + width * .5f + 18f, y, 12f, height);
        }

        static void PlaceClose(RectTransform rect, float x, float y)
        {
            if (rect == null)
            {
                return;
            }
            Place(rect, x, y, 45.3099f, 49.9937f);
            // The scale is applied after Place, because Place resets it to 1.
            rect.localScale = Vector3.one * 2.24f;
            // The lookup prevents a duplicate touch area on repeated calls. The 64×64 clear area
            // is larger than the 45×50 graphic, and as the first sibling it is drawn behind.
            if (Find(rect, "CloseTouchArea") == null)
            {
                Image touchArea = SpecialWeaponQuestVisuals.Rect(rect, "CloseTouchArea", 0f, 0f, 64f, 64f).gameObject.AddComponent<Image>();
                touchArea.color = Color.clear;
                touchArea.transform.SetAsFirstSibling();
            }
        }

        static void Stretch(RectTransform rect, float x, float y)
        {
            // The rect fills its parent, inset by x on the left and right and by y on the top and
            // bottom.
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = new Vector2(x, y);
            rect.offsetMax = new Vector2(-x, -y);
        }

        static void Place(RectTransform rect, float x, float y, float width, float height)
        {
            if (rect == null)
            {
                return;
            }
            // Anchors and pivot are set to the centre so the position is measured from the
            // parent's centre. Scale is reset to 1, so callers that need another scale set it
            // afterwards.
            rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(.5f, .5f);
            rect.localScale = Vector3.one;
            rect.anchoredPosition = new Vector2(x, y);
            rect.sizeDelta = new Vector2(width, height);
        }

        static RectTransform Find(Transform parent, string name)
        {
            // The search includes inactive objects and the parent itself and returns the first
            // name match in hierarchy order, or null.
            foreach (RectTransform child in parent.GetComponentsInChildren<RectTransform>(true))
            {
                if (child.name == name)
                {
                    return child;
                }
            }
            return null;
        }
        #endregion
    }
}
