/*
 * Shows the result of a financial lesson, plus a paged index of lessons grouped by level and
 * concept, inside a section hosted by a tutorial panel. ShowLessonResult is the entry point. It
 * records this session's progress for the lesson and merges it over stored progress. It then fills
 * the explanation view and asks the panel to show this object. From the explanation the player can
 * step through attempted lessons in level, concept and id order, or open the index. The index
 * starts at a level overview, then lists one level's lessons in pages that fit the layout height,
 * using rows cloned from hidden templates on every redraw.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using GallaTix.GarsaTo.Gameplay.FinancialLessons;

public sealed class BuenOjoSectionController : MonoBehaviour
{
    /// <summary>
    /// Identifier passed to the tutorial panel when this object is shown through it.
    /// </summary>
    private const string SharedSectionId = "BUEN_OJO_SECTION";
    /// <summary>
    /// Placeholder title for lessons that have no attempted progress yet.
    /// </summary>
    private const string UnknownLessonName = "????";

    private TutorialPanelController _tutorialPanel;
    private FinancialLessonCatalog _catalog;
    private GameObject _indexRoot;
    private GameObject _explanationRoot;
    private RectTransform _indexLayout;
    private GameObject _conceptTemplate;
    private GameObject _lessonTemplate;
    private TextMeshProUGUI _pageNumberText;
    private TextMeshProUGUI _lessonNameText;
    private TextMeshProUGUI _explanationText;
    private Button _indexBackButton;
    private Button _indexNextButton;
    private Button _explanationBackButton;
    private Button _explanationNextButton;
    private Button _backToIndexButton;
    private Button _closeButton;
    private Button _levelsButton;
    private TextMeshProUGUI _indexHeading;
    /// <summary>
    /// Scale factor for every index size and font size. It stays 1 unless ConfigureIndexLayout
    /// measures the board; for example, a board 1310 wide gives 2.
    /// </summary>
    private float _indexUnit = 1f;
    /// <summary>
    /// Gap between index rows, set to 8 index units. Both the layout group and the page-height
    /// arithmetic in BuildIndexPages use it, so their results agree.
    /// </summary>
    private float _indexSpacing;
    /// <summary>
    /// Rows cloned for the current index view; ClearGeneratedIndexRows destroys them before each
    /// redraw.
    /// </summary>
    private readonly List<GameObject> _generatedIndexRows = new List<GameObject>();

    /// <summary>
    /// Pages of the selected level. Each inner list holds concept headers and lesson rows in
    /// display order, as built by BuildIndexPages.
    /// </summary>
    private readonly List<List<IndexRow>> _indexPages = new List<List<IndexRow>>();
    /// <summary>
    /// Attempted lessons in level, concept and id order; the explanation view's back and next
    /// arrows walk this list.
    /// </summary>
    private readonly List<FinancialLessonDefinition> _attemptedLessons = new List<FinancialLessonDefinition>();
    /// <summary>
    /// Progress reported through ShowLessonResult during this session, keyed by lesson id and
    /// compared ordinally. It is laid over stored progress on every refresh.
    /// </summary>
    private readonly Dictionary<string, FinancialLessonProgress> _sessionProgress = new Dictionary<string, FinancialLessonProgress>(StringComparer.Ordinal);
    /// <summary>
    /// Effective progress per lesson id, replaced as a whole by RefreshProgress.
    /// </summary>
    private Dictionary<string, FinancialLessonProgress> _progressByLessonId = new Dictionary<string, FinancialLessonProgress>(StringComparer.Ordinal);

    private FinancialLessonDefinition _currentLesson;
    private int _currentIndexPage;
    /// <summary>
    /// Zero means the level overview is showing; a positive value is the level whose pages are
    /// listed.
    /// </summary>
    private int _selectedIndexLevel;
    /// <summary>
    /// Whether the explanation view may lead to the index. ShowLessonResult sets it from its
    /// argument, and ShowCatalogLesson forces it true.
    /// </summary>
    private bool _canOpenIndex;
    /// <summary>
    /// Guards ResolveReferences so the name lookups and the index layout setup, which clones
    /// objects, run once.
    /// </summary>
    private bool _referencesResolved;

    private void Awake()
    {
        // Resolves scene objects, then hides both views and the object itself, so the section
        // stays hidden until a lesson result shows it.
        ResolveReferences();
        SetSectionContentVisible(false, false);

        gameObject.SetActive(false);
    }

    private void OnEnable()
    {
        // Runs on each enable. ResolveReferences returns at once after its first pass, while
        // listeners are rewired to pair with the removal in OnDisable.
        ResolveReferences();
        WireButtons();
    }

    private void OnDisable()
    {
        // Listeners are removed here and re-added in OnEnable, so each enabled period has one set
        // of handlers.
        RemoveButtonListeners();
    }

    /// <summary>
    /// Shows the outcome of a lesson just played; a null lesson is ignored. The attempts,
    /// completion and reward flags become session progress that overrides stored values. The index
    /// is then reset to the level overview at page zero. allowIndex decides whether the
    /// back-to-index button and the collection arrows may appear.
    /// </summary>
    public void ShowLessonResult(FinancialLessonDefinition lesson, string displayTitle, string explanation,
        string ruleOfThumb, string rewardLine, int attemptsUsed, bool completed, bool rewardGranted,
        bool allowIndex)
    {
        if (lesson == null)
        {
            return;
        }

        ResolveReferences();

        // Stored before RefreshProgress so the merged map, the attempted list and the index labels
        // already reflect this result.
        _sessionProgress[lesson.LessonId] = new FinancialLessonProgress(attemptsUsed, completed, rewardGranted);
        RefreshProgress();
        _currentLesson = lesson;
        _selectedIndexLevel = 0;
        _currentIndexPage = 0;
        _canOpenIndex = allowIndex;
        // Must follow RefreshProgress, because the attempted list is filtered by merged progress.
        // The current lesson is in that list only if its progress counts as attempted.
        RebuildAttemptedLessons();

        // A blank display title falls back to the lesson's catalog title.
        PopulateExplanation(string.IsNullOrWhiteSpace(displayTitle) ? lesson.Title : displayTitle, explanation, ruleOfThumb, rewardLine);
        SetSectionContentVisible(false, true);
        RefreshExplanationNavigation();
        // Showing the host comes last, so the explanation is filled before it becomes visible.
        ShowSharedSection();
    }

    private void ShowSharedSection()
    {
        // Without a host panel the object logs a warning and activates itself, so the result still
        // appears.
        if (_tutorialPanel == null)
        {
            Debug.LogWarning("BuenOjoSectionController could not find TutorialPanelController.", this);
            gameObject.SetActive(true);
            return;
        }

        _tutorialPanel.ShowExternalSection(gameObject, SharedSectionId);
    }

    /// <summary>
    /// Opens the index from the explanation view, or does nothing when _canOpenIndex is false.
    /// Progress is reloaded first so labels and row clickability match the latest state.
    /// </summary>
    private void ShowIndex()
    {
        if (!_canOpenIndex)
        {
            return;
        }

        RefreshProgress();

        SetSectionContentVisible(true, false);

        // A level chosen earlier is shown again with freshly built pages; otherwise the level
        // overview appears.
        if (_selectedIndexLevel > 0)
        {
            BuildIndexPages(_selectedIndexLevel);
            // The page count can shrink when labels change height, so the remembered page is
            // clamped. If the index was on page index 2 of 3 and there are now 2 pages, it becomes
            // 1; with no pages it becomes 0.
            _currentIndexPage = Mathf.Clamp(_currentIndexPage, 0, Mathf.Max(0, _indexPages.Count - 1));
            PopulateIndexPage();
        }
        else
        {
            PopulateLevelOverview();
        }
    }

    /// <summary>
    /// Opens a lesson from an index row or an explanation arrow. Lessons without attempted progress
    /// are ignored, so their text cannot be shown this way.
    /// </summary>
    private void ShowCatalogLesson(FinancialLessonDefinition lesson)
    {
        if (lesson == null || !_progressByLessonId.TryGetValue(lesson.LessonId, out FinancialLessonProgress progress)
            || !progress.HasBeenAttempted)
        {
            return;
        }

        string explanation;
        string ruleOfThumb;
        string rewardLine;

        // Three outcomes: an unfinished lesson shows the retry hint and the next attempt's reward.
        // A completed lesson with a reward shows the correct explanation. A completed lesson
        // without a reward shows the exhausted explanation.
        if (!progress.Completed)
        {
            explanation = lesson.RetryHint;
            ruleOfThumb = string.Empty;
            // The next attempt number is attempts used plus one, so after 2 attempts the reward
            // for attempt 3 is shown after a literal dollar sign.
            rewardLine = $"Próxima recompensa disponible: ${lesson.GetRewardForAttempt(progress.AttemptsUsed + 1)}";
        }
        else if (progress.RewardGranted)
        {
            explanation = lesson.CorrectExplanation;
            ruleOfThumb = lesson.RuleOfThumb;
            rewardLine = "Recompensa ya cobrada.";
        }
        else
        {
            explanation = lesson.ExhaustedExplanation;
            ruleOfThumb = lesson.RuleOfThumb;
            rewardLine = "Sin recompensa disponible.";
        }

        _currentLesson = lesson;
        // Opening a lesson through this path enables the return to the index, whatever the last
        // ShowLessonResult allowed.
        _canOpenIndex = true;
        RebuildAttemptedLessons();
        PopulateExplanation(lesson.Title, explanation, ruleOfThumb, rewardLine);
        SetSectionContentVisible(false, true);
        RefreshExplanationNavigation();
    }

    /// <summary>
    /// Sets the title (empty when null) and builds the body from the non-blank parts in a fixed
    /// order, separated by blank lines. The order is the trimmed explanation, the rule of thumb
    /// under a bold heading, then the bold reward line. With all three blank, the body is empty.
    /// </summary>
    private void PopulateExplanation(string title, string explanation, string ruleOfThumb, string rewardLine)
    {
        if (_lessonNameText != null)
        {
            _lessonNameText.text = title ?? string.Empty;
        }

        if (_explanationText == null)
        {
            return;
        }

        List<string> sections = new List<string>();

        if (!string.IsNullOrWhiteSpace(explanation))
        {
            sections.Add(explanation.Trim());
        }

        if (!string.IsNullOrWhiteSpace(ruleOfThumb))
        {
            sections.Add("<b>Regla práctica</b>\n" + ruleOfThumb.Trim());
        }

        if (!string.IsNullOrWhiteSpace(rewardLine))
        {
            sections.Add("<b>" + rewardLine.Trim() + "</b>");
        }

        _explanationText.text = string.Join("\n\n", sections);
    }

    /// <summary>
    /// Splits one level's lessons into pages that fit the index layout height. Lessons that are
    /// null, belong to another level or have a blank id are skipped. A missing catalog or layout
    /// leaves the page list empty.
    /// </summary>
    private void BuildIndexPages(int level)
    {
        _indexPages.Clear();

        if (_catalog == null || _catalog.Lessons == null || _indexLayout == null)
        {
            return;
        }

        // Sorted by concept, so headers follow the enum's value order, which
        // RebuildAttemptedLessons also uses.
        SortedDictionary<FinancialLessonConcept, List<FinancialLessonDefinition>> byConcept =
            new SortedDictionary<FinancialLessonConcept, List<FinancialLessonDefinition>>();

        foreach (FinancialLessonDefinition lesson in _catalog.Lessons)
        {
            if (lesson == null || lesson.Level != level || string.IsNullOrWhiteSpace(lesson.LessonId))
            {
                continue;
            }

            if (!byConcept.TryGetValue(lesson.Concept, out List<FinancialLessonDefinition> lessons))
            {
                lessons = new List<FinancialLessonDefinition>();
                byConcept.Add(lesson.Concept, lessons);
            }

            lessons.Add(lesson);
        }

        List<IndexRow> rows = new List<IndexRow>();
        float usedHeight = 0f;
        foreach (KeyValuePair<FinancialLessonConcept, List<FinancialLessonDefinition>> entry in byConcept)
        {
            // Lessons within a concept are ordered by ordinal id, matching the order the
            // explanation arrows use.
            entry.Value.Sort((left, right) => string.Compare(left.LessonId, right.LessonId, StringComparison.Ordinal));

            string conceptLabel = GetConceptDisplayName(entry.Key);
            // A header precedes the first lesson of each concept. It is repeated at the top of a
            // new page when a concept continues past a break.
            bool includeConceptHeader = true;

            foreach (FinancialLessonDefinition lesson in entry.Value)
            {
                float lessonHeight = MeasureRow(GetLessonLabel(lesson), false);
                float conceptHeight = MeasureRow(conceptLabel, true);

                // Height needed to place this lesson, plus its header and the gap after the header
                // when a header is due.
                float rowHeight = lessonHeight + (includeConceptHeader ? conceptHeight + _indexSpacing : 0f);
                // A break happens only when the page already holds rows, so one row taller than
                // the layout still gets a page of its own. Trace with height 500, spacing 8,
                // header 40 and lesson 70: the first lesson brings the used height to 40 + 8 + 70
                // = 118, and the second to 196. A lesson moves to a new page once used + 8 + its
                // height exceeds 500.
                if (rows.Count > 0 && usedHeight + _indexSpacing + rowHeight > _indexLayout.rect.height)
                {
                    _indexPages.Add(rows);
                    rows = new List<IndexRow>();
                    usedHeight = 0f;
                    includeConceptHeader = true;
                }

                if (includeConceptHeader)
                {
                    // There is no gap before the first row of a page. After that, one gap is
                    // counted before each header and before each lesson, matching how the layout
                    // group spaces children.
                    if (rows.Count > 0)
                        usedHeight += _indexSpacing;
                    rows.Add(new IndexRow { Kind = IndexRowKind.Concept, Label = conceptLabel });
                    usedHeight += conceptHeight;
                    includeConceptHeader = false;
                }

                rows.Add(new IndexRow { Kind = IndexRowKind.Lesson, Lesson = lesson });
                usedHeight += _indexSpacing + lessonHeight;
            }
        }

        // The last, partly filled page is kept; with no matching lessons, no page is added.
        if (rows.Count > 0)
        {
            _indexPages.Add(rows);
        }
    }

    /// <summary>
    /// Handler of the levels button: it forgets the selected level and page, then redraws the
    /// overview.
    /// </summary>
    private void ShowLevelOverview()
    {
        _selectedIndexLevel = 0;
        _currentIndexPage = 0;
        PopulateLevelOverview();
    }

    /// <summary>
    /// Draws one button per distinct level found in the catalog, in ascending order; null lessons
    /// are ignored. The page arrows and the levels button are hidden in this view.
    /// </summary>
    private void PopulateLevelOverview()
    {
        ClearGeneratedIndexRows();

        if (_catalog != null && _catalog.Lessons != null)
        {
            SortedSet<int> levels = new SortedSet<int>();
            foreach (FinancialLessonDefinition lesson in _catalog.Lessons)
            {
                if (lesson != null)
                {
                    levels.Add(lesson.Level);
                }
            }

            foreach (int level in levels)
            {
                AddLevelIndexButton(level);
            }

            if (_indexLayout != null)
            {
                // The layout is rebuilt at once so row sizes are final before focus is set in the
                // same frame.
                LayoutRebuilder.ForceRebuildLayoutImmediate(_indexLayout);
            }
        }

        if (_pageNumberText != null)
        {
            _pageNumberText.text = "Elige un nivel para ver sus lecciones";
        }
        SetIndexHeading("Tus lecciones", false);
        SetButtonVisible(_levelsButton, false);
        SetButtonVisible(_indexBackButton, false);
        SetButtonVisible(_indexNextButton, false);
        SelectFirstGeneratedLesson();
    }

    /// <summary>
    /// Clones the lesson template as a level button showing rewarded and total counts. The lambda
    /// captures this call's level, so each button opens its own level.
    /// </summary>
    private void AddLevelIndexButton(int level)
    {
        GameObject row = InstantiateIndexRow(_lessonTemplate, $"Level_{level}");
        if (row == null)
        {
            return;
        }

        TextMeshProUGUI label = row.GetComponentInChildren<TextMeshProUGUI>(true);
        if (label != null)
        {
            label.text = GetLevelProgressLabel(level) + "\n<size=80%>Ver lecciones</size>";
            // Level buttons get at least 84 index units of height, even when the label measures
            // shorter.
            ConfigureRow(row, false, 84f * _indexUnit);
        }

        Button button = row.GetComponent<Button>();
        if (button == null)
        {
            button = row.AddComponent<Button>();
        }

        // ConfigureRowButton clears runtime listeners, so the click handler must be added after
        // it.
        ConfigureRowButton(button, true);
        button.onClick.AddListener(() => ShowLevel(level));
    }

    private void ShowLevel(int level)
    {
        _selectedIndexLevel = level;
        _currentIndexPage = 0;
        BuildIndexPages(level);
        PopulateIndexPage();
    }

    /// <summary>
    /// Counts the catalog lessons of a level and those whose progress has the reward granted. For
    /// example, 3 rewarded out of 5 in level 2 gives "NIVEL 2 · 3/5 dominadas". SetIndexHeading
    /// splits the label at its separator.
    /// </summary>
    private string GetLevelProgressLabel(int level)
    {
        int totalLessons = 0;
        int rewardedLessons = 0;
        if (_catalog != null && _catalog.Lessons != null)
        {
            foreach (FinancialLessonDefinition lesson in _catalog.Lessons)
            {
                if (lesson == null || lesson.Level != level)
                {
                    continue;
                }

                totalLessons++;
                if (_progressByLessonId.TryGetValue(lesson.LessonId, out FinancialLessonProgress progress)
                    && progress.RewardGranted)
                {
                    rewardedLessons++;
                }
            }
        }

        return $"<b>NIVEL {level}</b>  ·  {rewardedLessons}/{totalLessons} dominadas";
    }

    /// <summary>
    /// Redraws the rows of _currentIndexPage, which callers keep within the page list. With no
    /// pages, nothing is cloned and the counter reads "Sin lecciones".
    /// </summary>
    private void PopulateIndexPage()
    {
        ClearGeneratedIndexRows();

        int pageCount = _indexPages.Count;

        if (pageCount > 0 && _indexLayout != null)
        {
            foreach (IndexRow row in _indexPages[_currentIndexPage])
            {
                if (row.Kind == IndexRowKind.Lesson && row.Lesson != null)
                {
                    AddLessonIndexRow(row.Lesson);
                }
                else
                {
                    AddConceptIndexRow(row.Label);
                }
            }

            LayoutRebuilder.ForceRebuildLayoutImmediate(_indexLayout);
        }

        if (_pageNumberText != null)
        {
            _pageNumberText.text = pageCount > 0
                ? $"Página {_currentIndexPage + 1} de {pageCount}"
                : "Sin lecciones";
        }
        SetIndexHeading(GetLevelProgressLabel(_selectedIndexLevel), true);
        SetButtonVisible(_levelsButton, true);

        // The arrows stay visible but are disabled at the ends. With 3 pages on page 0, back is
        // disabled and next is enabled; with no pages, both are disabled.
        SetPageButton(_indexBackButton, _currentIndexPage > 0);
        SetPageButton(_indexNextButton, _currentIndexPage < pageCount - 1);
        SelectFirstGeneratedLesson();
    }

    private void AddConceptIndexRow(string conceptLabel)
    {
        // Concept headers are cloned from their own template and are never given a click handler.
        GameObject row = InstantiateIndexRow(_conceptTemplate, "Concept");
        if (row == null)
        {
            return;
        }

        TextMeshProUGUI label = row.GetComponentInChildren<TextMeshProUGUI>(true);
        if (label != null)
        {
            label.text = conceptLabel ?? string.Empty;
            ConfigureRow(row, true);
        }
    }

    /// <summary>
    /// Every lesson of the page is drawn, but only lessons with attempted progress are clickable.
    /// The others are disabled and carry the placeholder label.
    /// </summary>
    private void AddLessonIndexRow(FinancialLessonDefinition lesson)
    {
        GameObject row = InstantiateIndexRow(_lessonTemplate, lesson.LessonId);
        if (row == null)
        {
            return;
        }

        bool hasAttempted =
            _progressByLessonId.TryGetValue(lesson.LessonId, out FinancialLessonProgress progress)
            && progress.HasBeenAttempted;

        TextMeshProUGUI label = row.GetComponentInChildren<TextMeshProUGUI>(true);
        if (label != null)
        {
            label.text = GetLessonLabel(lesson);
            ConfigureRow(row, false);
        }

        Button button = row.GetComponent<Button>();
        if (button == null)
            button = row.AddComponent<Button>();
        ConfigureRowButton(button, hasAttempted);
        if (hasAttempted)
        {
            button.onClick.AddListener(() => ShowCatalogLesson(lesson));
        }
    }

    /// <summary>
    /// Unattempted lessons hide their title behind the placeholder. Attempted ones show the title
    /// and a coloured status, checked in this order: reward granted, completed without reward,
    /// still in progress.
    /// </summary>
    private string GetLessonLabel(FinancialLessonDefinition lesson)
    {
        if (!_progressByLessonId.TryGetValue(lesson.LessonId, out FinancialLessonProgress progress)
            || !progress.HasBeenAttempted)
        {
            return UnknownLessonName + "\n<size=75%>Por descubrir</size>";
        }

        string status = progress.RewardGranted
            ? "<color=#A9F0B5>DOMINADA</color>"
            : progress.Completed
                ? "<color=#E0D7C8>SIN RECOMPENSA</color>"
                : "<color=#FFE091>EN CURSO</color>";

        return lesson.Title + "\n<size=75%>" + status + "</size>";
    }

    /// <summary>
    /// Templates are kept inactive by ResolveReferences, so each clone must be activated. The name
    /// ends with an underscore and the suffix, which SelectFirstGeneratedLesson matches against
    /// lesson ids. Returns null without a template or a layout.
    /// </summary>
    private GameObject InstantiateIndexRow(GameObject template, string suffix)
    {
        if (template == null || _indexLayout == null)
        {
            return null;
        }

        GameObject row = Instantiate(template, _indexLayout, false);
        row.name = template.name + "_" + suffix;
        row.SetActive(true);
        _generatedIndexRows.Add(row);
        return row;
    }

    /// <summary>
    /// Rows are deactivated before Destroy because Destroy completes at the end of the frame. The
    /// layout group ignores inactive children, so the immediate rebuild that follows does not count
    /// the old rows.
    /// </summary>
    private void ClearGeneratedIndexRows()
    {
        foreach (GameObject row in _generatedIndexRows)
        {
            if (row == null)
            {
                continue;
            }

            row.SetActive(false);
            Destroy(row);
        }

        _generatedIndexRows.Clear();
    }

    /// <summary>
    /// Sets keyboard or controller focus after a redraw. In a level's pages, the current lesson's
    /// row is preferred, then any interactable row. After those come the next-page arrow if it is
    /// active, then the levels button.
    /// </summary>
    private void SelectFirstGeneratedLesson()
    {
        if (EventSystem.current == null)
        {
            return;
        }

        if (_selectedIndexLevel > 0 && _currentLesson != null)
        {
            foreach (GameObject row in _generatedIndexRows)
            {
                Button currentButton = row != null ? row.GetComponent<Button>() : null;
                if (currentButton != null && currentButton.interactable
                    && row.name.EndsWith("_" + _currentLesson.LessonId, StringComparison.Ordinal))
                {
                    EventSystem.current.SetSelectedGameObject(row);
                    return;
                }
            }
        }

        foreach (GameObject row in _generatedIndexRows)
        {
            Button button = row != null ? row.GetComponent<Button>() : null;
            if (button != null && button.interactable)
            {
                EventSystem.current.SetSelectedGameObject(button.gameObject);
                return;
            }
        }

        if (_indexNextButton != null && _indexNextButton.IsInteractable() && _indexNextButton.gameObject.activeInHierarchy)
        {
            EventSystem.current.SetSelectedGameObject(_indexNextButton.gameObject);
        }
        else if (_levelsButton != null && _levelsButton.gameObject.activeInHierarchy)
        {
            EventSystem.current.SetSelectedGameObject(_levelsButton.gameObject);
        }
    }

    /// <summary>
    /// Scales and places the index pieces relative to the board, which is the layout's parent, and
    /// clones the heading and the levels button. It runs only inside the one-time ResolveReferences
    /// pass, so these clones are made once. A missing layout, lesson template or page text leaves
    /// _indexUnit at 1 and no heading.
    /// </summary>
    private void ConfigureIndexLayout()
    {
        if (_indexLayout == null || _lessonTemplate == null || _pageNumberText == null)
        {
            return;
        }

        RectTransform board = _indexLayout.parent as RectTransform;
        if (board == null)
        {
            return;
        }

        // Every size below is expressed in these units; a board 1310 wide gives a unit of 2 and a
        // spacing of 16.
        _indexUnit = board.rect.width / 655f;
        _indexSpacing = 8f * _indexUnit;

        SetRect(_indexLayout, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
        // Stretches the layout over the board, inset 34 units at each side, 93 at the bottom and
        // 90 at the top.
        _indexLayout.offsetMin = new Vector2(34f, 93f) * _indexUnit;
        _indexLayout.offsetMax = new Vector2(-34f, -90f) * _indexUnit;

        VerticalLayoutGroup layoutGroup = _indexLayout.GetComponent<VerticalLayoutGroup>();
        if (layoutGroup != null)
        {
            layoutGroup.padding = new RectOffset();
            layoutGroup.spacing = _indexSpacing;
            layoutGroup.childControlWidth = true;
            layoutGroup.childControlHeight = true;
            layoutGroup.childForceExpandWidth = true;
            layoutGroup.childForceExpandHeight = false;
        }

        // The heading starts as a copy of the page number text and is restyled right after.
        _indexHeading = Instantiate(_pageNumberText, board);
        _indexHeading.name = "IndexHeading_TEXT";
        StyleIndexText(_indexHeading, 26f, TextAlignmentOptions.MidlineLeft);
        StyleIndexText(_pageNumberText, 23f, TextAlignmentOptions.Center);
        TextMeshProUGUI fontSource = _conceptTemplate != null
            ? _conceptTemplate.GetComponentInChildren<TextMeshProUGUI>(true)
            : null;
        foreach (TextMeshProUGUI label in new[] { _indexHeading, _pageNumberText })
        {
            if (fontSource != null)
            {
                label.font = fontSource.font;
                label.fontSharedMaterial = fontSource.fontSharedMaterial;
            }

            label.color = new Color32(64, 43, 24, 255);
        }
        // Keeps the page counter on one line, overriding the wrapping that StyleIndexText just
        // turned on.
        _pageNumberText.textWrappingMode = TextWrappingModes.NoWrap;

        GameObject levelsButton = Instantiate(_lessonTemplate, board, false);
        levelsButton.name = "Levels_Button";
        levelsButton.SetActive(true);
        // The levels button spans 5 to 31 percent of the board's width, 60 units high, centred 52
        // units below the top edge.
        SetRect((RectTransform)levelsButton.transform, new Vector2(0.05f, 1f), new Vector2(0.31f, 1f), new Vector2(0f, -52f * _indexUnit), new Vector2(0f, 60f * _indexUnit));
        TextMeshProUGUI levelsLabel = levelsButton.GetComponentInChildren<TextMeshProUGUI>(true);
        if (levelsLabel != null)
        {
            levelsLabel.text = "Niveles";
            StyleIndexText(levelsLabel, 25f, TextAlignmentOptions.Center);
            StretchRowText(levelsLabel.rectTransform, 8f * _indexUnit);
        }
        _levelsButton = levelsButton.GetComponent<Button>();
        if (_levelsButton == null)
            _levelsButton = levelsButton.AddComponent<Button>();
        ConfigureRowButton(_levelsButton, true);
        PositionPageButton(_indexBackButton, board, 0.1f);
        PositionPageButton(_indexNextButton, board, 0.9f);
    }

    /// <summary>
    /// In a level's view, the title's separator becomes a line break with a smaller second line.
    /// The heading and the page counter then narrow to leave room for the levels button and the
    /// arrows. The heading exists only when the page text was found, so _pageNumberText is set
    /// whenever this passes the null check.
    /// </summary>
    private void SetIndexHeading(string title, bool showLevels)
    {
        if (_indexHeading == null)
        {
            return;
        }

        _indexHeading.text = showLevels ? title.Replace("  ·  ", "\n<size=75%>") + "</size>" : title;
        SetRect(_indexHeading.rectTransform, new Vector2(showLevels ? 0.35f : 0.06f, 1f), new Vector2(0.94f, 1f), new Vector2(0f, -52f * _indexUnit), new Vector2(0f, 64f * _indexUnit));
        SetRect(_pageNumberText.rectTransform, new Vector2(showLevels ? 0.23f : 0.06f, 0.085f), new Vector2(showLevels ? 0.77f : 0.94f, 0.085f), Vector2.zero, new Vector2(0f, 50f * _indexUnit));
    }

    /// <summary>
    /// Moves an arrow onto the board at horizontal anchor x, near the bottom, as a square of 76
    /// units.
    /// </summary>
    private void PositionPageButton(Button button, RectTransform board, float x)
    {
        if (button == null)
        {
            return;
        }

        button.transform.SetParent(board, false);
        SetRect((RectTransform)button.transform, new Vector2(x, 0.085f), new Vector2(x, 0.085f), Vector2.zero, Vector2.one * (76f * _indexUnit));
    }

    /// <summary>
    /// Unlike SetButtonVisible, this keeps the arrow shown and only changes whether it reacts.
    /// </summary>
    private static void SetPageButton(Button button, bool interactable)
    {
        if (button == null)
        {
            return;
        }

        button.gameObject.SetActive(true);
        button.interactable = interactable;
    }

    /// <summary>
    /// Font size is scaled by the index unit, so 26 at a unit of 2 becomes 52. Auto-sizing and
    /// margins are switched off, so measured and drawn text use the same settings.
    /// </summary>
    private void StyleIndexText(TextMeshProUGUI label, float fontSize, TextAlignmentOptions alignment)
    {
        label.enableAutoSizing = false;
        label.fontSize = fontSize * _indexUnit;
        label.textWrappingMode = TextWrappingModes.Normal;
        label.alignment = alignment;
        label.raycastTarget = false;
        label.margin = Vector4.zero;
    }

    /// <summary>
    /// Estimates a row's height from the template label's preferred height for the text, at the
    /// layout width minus 40 units. The result is at least 30 units for a header and 66 for a
    /// lesson. For example, at unit 1 a lesson text 40 high gives ceil(40 + 16) = 56, which is
    /// raised to 66.
    /// </summary>
    private float MeasureRow(string text, bool concept)
    {
        GameObject template = concept ? _conceptTemplate : _lessonTemplate;
        TextMeshProUGUI label = template != null
            ? template.GetComponentInChildren<TextMeshProUGUI>(true)
            : null;
        float verticalInset = (concept ? 30f : 66f) * _indexUnit;

        if (label == null)
        {
            return verticalInset;
        }

        // This restyles the template's own label, so later clones start with the style that was
        // used to measure.
        StyleIndexText(label, concept ? 21f : 26f, TextAlignmentOptions.MidlineLeft);
        label.fontStyle = concept ? FontStyles.Bold : FontStyles.Normal;
        Vector2 preferred = label.GetPreferredValues(text,
            _indexLayout.rect.width - 40f * _indexUnit, Mathf.Infinity);
        return Mathf.Max(verticalInset, Mathf.Ceil(preferred.y + (concept ? 4f : 16f) * _indexUnit));
    }

    /// <summary>
    /// Fixes a cloned row's height to the measured value, or to minimumHeight if larger, through a
    /// LayoutElement with no flexible height. Header rows also lose their background image and take
    /// the dark text colour.
    /// </summary>
    private void ConfigureRow(GameObject row, bool concept, float minimumHeight = 0f)
    {
        TextMeshProUGUI label = row.GetComponentInChildren<TextMeshProUGUI>(true);
        if (label == null)
        {
            return;
        }

        float preferredHeight = Mathf.Max(minimumHeight, MeasureRow(label.text, concept));
        StyleIndexText(label, concept ? 21f : 26f, TextAlignmentOptions.MidlineLeft);
        label.fontStyle = concept ? FontStyles.Bold : FontStyles.Normal;
        StretchRowText(label.rectTransform, 20f * _indexUnit);

        LayoutElement element = row.GetComponent<LayoutElement>();
        if (element == null)
            element = row.AddComponent<LayoutElement>();
        element.minHeight = preferredHeight;
        element.preferredHeight = preferredHeight;
        element.flexibleHeight = 0f;
        if (concept)
        {
            Image background = row.GetComponent<Image>();
            if (background != null)
            {
                background.enabled = false;
            }

            label.color = new Color32(64, 43, 24, 255);
        }
    }

    /// <summary>
    /// Points the button at its own Image, clears runtime listeners and applies the shared
    /// highlight, selected and disabled colours.
    /// </summary>
    private static void ConfigureRowButton(Button button, bool interactable)
    {
        button.targetGraphic = button.GetComponent<Image>();
        button.onClick.RemoveAllListeners();
        button.interactable = interactable;

        ColorBlock colors = button.colors;
        colors.highlightedColor = new Color(1f, 0.92f, 0.70f);
        colors.selectedColor = colors.highlightedColor;
        colors.disabledColor = new Color(1f, 1f, 1f, 0.6f);
        button.colors = colors;
    }

    /// <summary>
    /// Makes the text fill its parent, inset horizontally by the given amount on both sides.
    /// </summary>
    private static void StretchRowText(RectTransform rect, float inset)
    {
        SetRect(rect, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
        rect.offsetMin = new Vector2(inset, 0f);
        rect.offsetMax = new Vector2(-inset, 0f);
    }

    /// <summary>
    /// Uses a centre pivot, and sizeDelta adds to the span between the anchors. So anchors 0.05 to
    /// 0.31 with a size x of 0 give a width of 26 percent of the parent.
    /// </summary>
    private static void SetRect(RectTransform rect, Vector2 min, Vector2 max, Vector2 position, Vector2 size)
    {
        rect.localScale = Vector3.one;
        rect.anchorMin = min;
        rect.anchorMax = max;
        rect.pivot = new Vector2(0.5f, 0.5f);
        rect.sizeDelta = size;
        rect.anchoredPosition = position;
    }

    /// <summary>
    /// Collects catalog lessons with attempted progress and sorts them by level, concept value and
    /// ordinal id. That matches the index order, so the explanation arrows walk lessons in index
    /// order, crossing from one level to the next.
    /// </summary>
    private void RebuildAttemptedLessons()
    {
        _attemptedLessons.Clear();

        if (_catalog == null || _catalog.Lessons == null)
        {
            return;
        }

        foreach (FinancialLessonDefinition lesson in _catalog.Lessons)
        {
            if (lesson != null
                && _progressByLessonId.TryGetValue(lesson.LessonId, out FinancialLessonProgress progress)
                && progress.HasBeenAttempted)
            {
                _attemptedLessons.Add(lesson);
            }
        }

        _attemptedLessons.Sort((left, right) =>
        {
            int levelComparison = left.Level.CompareTo(right.Level);
            if (levelComparison != 0)
            {
                return levelComparison;
            }

            int conceptComparison = left.Concept.CompareTo(right.Concept);
            return conceptComparison != 0
                ? conceptComparison
                : string.Compare(left.LessonId, right.LessonId, StringComparison.Ordinal);
        });
    }

    /// <summary>
    /// Reads stored progress afresh, then lays the session results over it, so session entries win
    /// for the same id.
    /// </summary>
    private void RefreshProgress()
    {
        _progressByLessonId = FinancialLessonProgressReader.ReadAll();
        foreach (KeyValuePair<string, FinancialLessonProgress> sessionProgress in _sessionProgress)
        {
            _progressByLessonId[sessionProgress.Key] = sessionProgress.Value;
        }
    }

    /// <summary>
    /// The back-to-index button follows _canOpenIndex, and the arrows also need the current lesson
    /// in the attempted list. With 3 attempted lessons and the current one first, back is hidden
    /// and next is shown. A lesson missing from the list hides both arrows.
    /// </summary>
    private void RefreshExplanationNavigation()
    {
        int currentIndex = _currentLesson != null ? _attemptedLessons.IndexOf(_currentLesson) : -1;
        bool canNavigateCollection = _canOpenIndex && currentIndex >= 0;

        SetButtonVisible(_backToIndexButton, _canOpenIndex);
        SetButtonVisible(_explanationBackButton, canNavigateCollection && currentIndex > 0);
        SetButtonVisible(_explanationNextButton, canNavigateCollection && currentIndex < _attemptedLessons.Count - 1);

        if (EventSystem.current != null && _backToIndexButton != null
            && _backToIndexButton.gameObject.activeInHierarchy)
        {
            EventSystem.current.SetSelectedGameObject(_backToIndexButton.gameObject);
        }
    }

    private void ShowPreviousExplanation()
    {
        // The neighbour opens through ShowCatalogLesson, which redraws the text and this
        // navigation together.
        int currentIndex = _currentLesson != null ? _attemptedLessons.IndexOf(_currentLesson) : -1;
        if (currentIndex > 0)
        {
            ShowCatalogLesson(_attemptedLessons[currentIndex - 1]);
        }
    }

    private void ShowNextExplanation()
    {
        int currentIndex = _currentLesson != null ? _attemptedLessons.IndexOf(_currentLesson) : -1;
        if (currentIndex >= 0 && currentIndex < _attemptedLessons.Count - 1)
        {
            ShowCatalogLesson(_attemptedLessons[currentIndex + 1]);
        }
    }

    private void ShowPreviousIndexPage()
    {
        // Page back only applies while a level's pages are showing, and not on the first page.
        if (_selectedIndexLevel <= 0)
        {
            return;
        }

        if (_currentIndexPage <= 0)
        {
            return;
        }

        _currentIndexPage--;
        PopulateIndexPage();
    }

    private void ShowNextIndexPage()
    {
        // With no pages, the limit is -1, so page 0 returns at once.
        if (_currentIndexPage >= _indexPages.Count - 1)
        {
            return;
        }

        _currentIndexPage++;
        PopulateIndexPage();
    }

    private void Close()
    {
        // The host panel hides the section when present; otherwise the object deactivates itself.
        if (_tutorialPanel != null)
        {
            _tutorialPanel.Hide();
            return;
        }

        gameObject.SetActive(false);
    }

    /// <summary>
    /// Toggles the index and explanation roots together, so callers pick one view, or none as Awake
    /// does.
    /// </summary>
    private void SetSectionContentVisible(bool showIndex, bool showExplanation)
    {
        if (_indexRoot != null)
        {
            _indexRoot.SetActive(showIndex);
        }

        if (_explanationRoot != null)
        {
            _explanationRoot.SetActive(showExplanation);
        }
    }

    /// <summary>
    /// Disables and hides the button in one step.
    /// </summary>
    private static void SetButtonVisible(Button button, bool visible)
    {
        if (button == null)
        {
            return;
        }

        button.interactable = visible;
        button.gameObject.SetActive(visible);
    }

    /// <summary>
    /// Finds the host panel, loads the catalog from Resources and locates each needed child by
    /// exact name. A lookup under a missing parent returns null, and the features that depend on it
    /// are skipped. The explanation arrows share names with the index arrows but are searched under
    /// the explanation root, so they are separate objects.
    /// </summary>
    private void ResolveReferences()
    {
        if (_referencesResolved)
        {
            return;
        }

        _tutorialPanel = GetComponentInParent<TutorialPanelController>(true);
        _catalog = Resources.Load<FinancialLessonCatalog>("FinancialLessons/FinancialLessonCatalog");

        Transform indexObject = FindChildRecursive(transform, "BuenOjo_Index");
        Transform explanationObject = FindChildRecursive(transform, "BuenOjo_Explanations");

        _indexRoot = indexObject != null ? indexObject.gameObject : null;
        _explanationRoot = explanationObject != null ? explanationObject.gameObject : null;

        Transform layoutObject = FindChildRecursive(indexObject, "LessonIndex_VerticalLayoutGroup");
        _indexLayout = layoutObject as RectTransform;
        _conceptTemplate = FindChildRecursive(layoutObject, "LessonIndex_ConceptContainer")?.gameObject;
        _lessonTemplate = FindChildRecursive(layoutObject, "LessonIndex_LessonNameContainer")?.gameObject;

        _pageNumberText = FindText(indexObject, "PageNumber_TEXT");
        _lessonNameText = FindText(explanationObject, "LessonName_TEXT");
        _explanationText = FindText(explanationObject, "Explanation_TEXT");

        _indexBackButton = FindButton(indexObject, "Index_BackButton");
        _indexNextButton = FindButton(indexObject, "Index_NextButton");
        _explanationBackButton = FindButton(explanationObject, "Index_BackButton");
        _explanationNextButton = FindButton(explanationObject, "Index_NextButton");
        _backToIndexButton = FindButton(explanationObject, "BackToIndex_Button");
        _closeButton = FindButton(transform, "BuenOjoSection_CloseButton");

        // Templates are hidden so that only their clones take part in the layout.
        if (_conceptTemplate != null)
        {
            _conceptTemplate.SetActive(false);
        }

        if (_lessonTemplate != null)
        {
            _lessonTemplate.SetActive(false);
        }

        if (_catalog == null)
        {
            Debug.LogWarning("BuenOjoSectionController could not load the financial lesson catalog.", this);
        }

        // Depends on the layout, templates and page text found above, so it must run after them.
        ConfigureIndexLayout();

        _referencesResolved = true;
    }

    private void WireButtons()
    {
        // Removing first keeps a repeated enable from adding the same handlers twice.
        RemoveButtonListeners();

        _levelsButton?.onClick.AddListener(ShowLevelOverview);
        _indexBackButton?.onClick.AddListener(ShowPreviousIndexPage);
        _indexNextButton?.onClick.AddListener(ShowNextIndexPage);
        _explanationBackButton?.onClick.AddListener(ShowPreviousExplanation);
        _explanationNextButton?.onClick.AddListener(ShowNextExplanation);
        _backToIndexButton?.onClick.AddListener(ShowIndex);
        _closeButton?.onClick.AddListener(Close);
    }

    private void RemoveButtonListeners()
    {
        _levelsButton?.onClick.RemoveListener(ShowLevelOverview);
        _indexBackButton?.onClick.RemoveListener(ShowPreviousIndexPage);
        _indexNextButton?.onClick.RemoveListener(ShowNextIndexPage);
        _explanationBackButton?.onClick.RemoveListener(ShowPreviousExplanation);
        _explanationNextButton?.onClick.RemoveListener(ShowNextExplanation);
        _backToIndexButton?.onClick.RemoveListener(ShowIndex);
        _closeButton?.onClick.RemoveListener(Close);
    }

    private static Button FindButton(Transform root, string objectName)
    {
        Transform buttonObject = FindChildRecursive(root, objectName);
        return buttonObject != null ? buttonObject.GetComponent<Button>() : null;
    }

    private static TextMeshProUGUI FindText(Transform root, string objectName)
    {
        Transform textObject = FindChildRecursive(root, objectName);
        return textObject != null ? textObject.GetComponent<TextMeshProUGUI>() : null;
    }

    /// <summary>
    /// Depth-first search: each child is checked, then its descendants, before the next sibling,
    /// and the first match wins.
    /// </summary>
    private static Transform FindChildRecursive(Transform root, string objectName)
    {
        if (root == null)
        {
            return null;
        }

        foreach (Transform child in root)
        {
            if (child.name == objectName)
            {
                return child;
            }

            Transform nested = FindChildRecursive(child, objectName);
            if (nested != null)
            {
                return nested;
            }
        }

        return null;
    }

    /// <summary>
    /// Spanish labels for the concept headers; any value not listed falls back to the enum member's
    /// name.
    /// </summary>
    private static string GetConceptDisplayName(FinancialLessonConcept concept)
    {
        switch (concept)
        {
            case FinancialLessonConcept.RevenueAndProfit:
                return "Ingresos y ganancias";
            case FinancialLessonConcept.StoreOfValue:
                return "Reserva de valor";
            case FinancialLessonConcept.MediumOfExchange:
                return "Medio de intercambio";
            case FinancialLessonConcept.UnitOfAccount:
                return "Unidad de cuenta";
            case FinancialLessonConcept.InterestRates:
                return "Tasas de interés";
            case FinancialLessonConcept.Loans:
                return "Préstamos";
            case FinancialLessonConcept.RiskAndReturn:
                return "Riesgo y rentabilidad";
            case FinancialLessonConcept.Inflation:
                return "Inflación";
            case FinancialLessonConcept.Budgeting:
                return "Presupuesto y ahorro";
            case FinancialLessonConcept.OpportunityCost:
                return "Costo de oportunidad";
            case FinancialLessonConcept.Liquidity:
                return "Liquidez";
            case FinancialLessonConcept.SunkCosts:
                return "Costos hundidos";
            case FinancialLessonConcept.PriceFormation:
                return "Formación de precios";
            case FinancialLessonConcept.PurchasingPower:
                return "Poder adquisitivo";
            case FinancialLessonConcept.ExchangeRates:
                return "Tipos de cambio";
            case FinancialLessonConcept.ExpectedValue:
                return "Valor esperado";
            case FinancialLessonConcept.BusinessMargins:
                return "Márgenes empresariales";
            case FinancialLessonConcept.EthicalInvesting:
                return "Inversión ética";
            case FinancialLessonConcept.AssetsAndLiabilities:
                return "Activos y pasivos";
            case FinancialLessonConcept.CashFlow:
                return "Flujo de caja";
            case FinancialLessonConcept.Insurance:
                return "Seguros y protección";
            case FinancialLessonConcept.FinancialSafety:
                return "Seguridad financiera";
            default:
                return concept.ToString();
        }
    }

    private enum IndexRowKind
    {
        Concept,
        Lesson
    }

    /// <summary>
    /// One index entry: concept rows use Label and lesson rows use Lesson.
    /// </summary>
    private sealed class IndexRow
    {
        public IndexRowKind Kind;
        public string Label;
        public FinancialLessonDefinition Lesson;
    }
}
