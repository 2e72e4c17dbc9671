/*
 * Runs early in scene startup to wire the authored chess scene: it finds scene objects by name,
 * attaches or reuses view components on them, and hands each view the widgets, sprites and audio
 * it needs. UI input is set up first, with an event system driven by the Input System UI module
 * using a freshly created action set, and an enabled graphic raycaster on every canvas. The audio
 * view is then built and shared with the board, HUD and result views, while the board and
 * captured-pieces views are bound to the first chess minigame controller found. Name lookups scan
 * every transform, inactive ones included, and take the first exact match, so duplicate names
 * resolve to whichever object the search returns first. The input action set and its references
 * are released in OnDestroy.
 */
using System;
using System.Collections.Generic;
using GallaTix.GarsaTo.Controls;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;

namespace GallaTix.GarsaTo.Minigames.Chess
{
    /// <summary>
    /// The negative execution order makes this Awake run ahead of components left at the default
    /// order of zero.
    /// </summary>
    [DefaultExecutionOrder(-200)]
    public sealed class ChessAuthoredSceneBinder : MonoBehaviour
    {
        [Header("Scene Object Names")]
        [SerializeField] private string boardGridName = "ChessCellGridLayout";
        /// <summary>
        /// Parent under which the piece animation layer is placed; when no object has this name,
        /// the grid's own parent is used instead.
        /// </summary>
        [SerializeField] private string boardRootName = "ChessBoard";
        /// <summary>
        /// Matched case-insensitively against the grid's direct children only.
        /// </summary>
        [SerializeField] private string cellPrefix = "ChessCell_";

        [Header("Piece Sprites")]
        [SerializeField] private ChessPieceSpriteSet classicPieceSprites = new();
        [SerializeField] private ChessPieceSpriteSet orcPieceSprites = new();
        [SerializeField] private ChessPieceSpriteSet pieceSprites = new();

        [Header("Player Portrait Gender")]
        [SerializeField] private CharacterGenderSelectedSO playerGenderSettings;
        [SerializeField] private Sprite malePlayerPortrait;
        [SerializeField] private Sprite femalePlayerPortrait;

        /// <summary>
        /// Created in EnsureEventSystem and disposed in OnDestroy; OnDestroy compares its asset
        /// with the module's to decide whether to disable the module.
        /// </summary>
        private GarsaToInputActions _uiActions;
        private InputSystemUIInputModule _ownedInputModule;
        /// <summary>
        /// Every reference created for the input module is kept here so OnDestroy can destroy them.
        /// </summary>
        private readonly List<InputActionReference> _uiReferences = new();

        private void Awake()
        {
            // Input infrastructure comes first, and the audio view is bound before the board, HUD
            // and result views because each of them receives it.
            EnsureUiInputInfrastructure();

            var minigameController = FindFirstComponent<ChessMinigameController>();
            var sceneController = FindFirstComponent<ChessSceneController>();
            var audioView = BindAudioView();
            var boardView = BindBoard(minigameController, audioView);
            var hudView = BindHud(audioView);
            var resultView = BindResultView(audioView);
            BindCapturedPiecesView(minigameController);
        }

        /// <summary>
        /// Adds the audio view to the AudioSources object, or to this object when that is absent,
        /// preferring the AuSo_ source names and falling back to the plain ones.
        /// </summary>
        private ChessAudioView BindAudioView()
        {
            var audioSourcesRoot = FindTransform("AudioSources");
            var target = audioSourcesRoot != null ? audioSourcesRoot.gameObject : gameObject;
            var audioView = GetOrAdd<ChessAudioView>(target);
            audioView.Configure(
                FindAudioSource("AuSo_UI") ?? FindAudioSource("UI"),
                FindAudioSource("AuSo_SFX") ?? FindAudioSource("SoundEffects"));
            return audioView;
        }

        /// <summary>
        /// When the grid is missing this returns null before any square, sprite, promotion or
        /// controller setup happens.
        /// </summary>
        private ChessBoardView BindBoard(ChessMinigameController minigameController, ChessAudioView audioView)
        {
            var grid = FindTransform(boardGridName);
            if (grid == null)
            {
                Debug.LogWarning($"{name}: Could not find {boardGridName} for chess board binding.", this);
                return null;
            }

            var boardView = GetOrAdd<ChessBoardView>(grid.gameObject);
            var squares = ResolveSquares(grid);
            boardView.ConfigureSquares(squares);
            boardView.ConfigureSprites(ResolvePieceSprites());
            boardView.SetAnimationLayer(ResolveAnimationLayer(grid));
            boardView.SetAudioView(audioView);

            // Any promotion part that is not found is passed as null.
            var promotionRoot = FindTransform("Promotion");
            var promotionGroup = FindTransform("PromotionHorizontalGroup") as RectTransform;
            var normalButton = FindComponentByName<Button>("Promotion_Normal");
            var queenButton = FindComponentByName<Button>("Promotion_Queen");
            boardView.ConfigurePromotion(
                promotionRoot != null ? promotionRoot.gameObject : null,
                promotionGroup,
                normalButton,
                queenButton);

            // Without a controller in the scene the board is configured but left unbound.
            if (minigameController != null)
            {
                boardView.Bind(minigameController);
            }

            return boardView;
        }

        /// <summary>
        /// With no running challenge the classic set is assumed. For example, an Orc challenge
        /// whose orc sprite set is entirely empty falls through to pieceSprites.
        /// </summary>
        private ChessPieceSpriteSet ResolvePieceSprites()
        {
            var pieceSet = ChessChallengeRuntime.Current != null
                ? ChessChallengeRuntime.Current.PieceSet
                : ChessPieceSet.Classic;

            var selectedSprites = pieceSet == ChessPieceSet.Orc ? orcPieceSprites : classicPieceSprites;
            return HasAnySprite(selectedSprites) ? selectedSprites : pieceSprites;
        }

        /// <summary>
        /// True when the set exists and at least one of its twelve sprites is assigned, so a partly
        /// filled set still counts as usable.
        /// </summary>
        private static bool HasAnySprite(ChessPieceSpriteSet sprites)
        {
            return sprites != null
                   && (sprites.WhitePawn != null
                       || sprites.WhiteRook != null
                       || sprites.WhiteKnight != null
                       || sprites.WhiteBishop != null
                       || sprites.WhiteQueen != null
                       || sprites.WhiteKing != null
                       || sprites.BlackPawn != null
                       || sprites.BlackRook != null
                       || sprites.BlackKnight != null
                       || sprites.BlackBishop != null
                       || sprites.BlackQueen != null
                       || sprites.BlackKing != null);
        }

        /// <summary>
        /// Collects the grid's direct children whose names start with the cell prefix and sorts
        /// them by trailing number, so the square index follows the number in the name rather than
        /// hierarchy order. The returned array always has 64 slots: with fewer cells the trailing
        /// slots stay null, and cells past the 64th are ignored.
        /// </summary>
        private ChessBoardSquareView[] ResolveSquares(Transform grid)
        {
            var cells = new List<Transform>(64);
            for (int childIndex = 0; childIndex < grid.childCount; childIndex++)
            {
                var child = grid.GetChild(childIndex);
                if (child.name.StartsWith(cellPrefix, StringComparison.OrdinalIgnoreCase))
                {
                    cells.Add(child);
                }
            }

            // Numeric sorting puts ChessCell_10 after ChessCell_9, where an ordinal string sort
            // would place it after ChessCell_1. Names sharing the same number, or with no digits
            // (read as 0), may end up in any order among themselves.
            cells.Sort(CompareCellNames);

            var squares = new ChessBoardSquareView[64];
            for (int cellIndex = 0; cellIndex < cells.Count && cellIndex < squares.Length; cellIndex++)
            {
                var cell = cells[cellIndex];
                EnsureSquareRaycastTarget(cell);
                var square = GetOrAdd<ChessBoardSquareView>(cell.gameObject);
                // Each sub-image is looked up by exact name among the cell's direct children and
                // is null when absent; the text is the first TextMeshPro component anywhere
                // beneath the cell, inactive ones included.
                square.Configure(
                    cellIndex,
                    null,
                    FindDirectChildComponent<Image>(cell, "highlighted"),
                    FindDirectChildComponent<Image>(cell, "piece_Pawn"),
                    FindDirectChildComponent<Image>(cell, "piece_Normal"),
                    FindDirectChildComponent<Image>(cell, "piece_King/Queen"),
                    cell.GetComponentInChildren<TextMeshProUGUI>(true));
                squares[cellIndex] = square;
            }

            if (cells.Count != 64)
            {
                Debug.LogWarning($"{name}: Expected 64 chess cells under {boardGridName}, found {cells.Count}.", this);
            }

            return squares;
        }

        /// <summary>
        /// Gives each cell a fully transparent image that accepts raycasts, so clicks anywhere on
        /// the cell register even where nothing visible is drawn. Any existing background image has
        /// its color overwritten to transparent white.
        /// </summary>
        private static void EnsureSquareRaycastTarget(Transform cell)
        {
            if (cell == null)
            {
                return;
            }

            var background = cell.GetComponent<Image>();
            if (background == null)
            {
                background = cell.gameObject.AddComponent<Image>();
            }

            background.color = new Color(1f, 1f, 1f, 0f);
            background.raycastTarget = true;
        }

        /// <summary>
        /// Chooses the board root by name, then the grid's parent, then the grid itself. An
        /// existing direct child named PieceAnimationLayer is reused; otherwise a stretched,
        /// full-size layer is created.
        /// </summary>
        private RectTransform ResolveAnimationLayer(Transform grid)
        {
            var boardRoot = FindTransform(boardRootName) as RectTransform;
            if (boardRoot == null)
            {
                boardRoot = grid.parent as RectTransform;
            }

            if (boardRoot == null)
            {
                return grid as RectTransform;
            }

            var existingLayer = boardRoot.Find("PieceAnimationLayer") as RectTransform;
            if (existingLayer == null)
            {
                var layerObject = new GameObject("PieceAnimationLayer", typeof(RectTransform), typeof(CanvasGroup));
                existingLayer = layerObject.GetComponent<RectTransform>();
                existingLayer.SetParent(boardRoot, false);
                existingLayer.anchorMin = Vector2.zero;
                existingLayer.anchorMax = Vector2.one;
                existingLayer.offsetMin = Vector2.zero;
                existingLayer.offsetMax = Vector2.zero;
                existingLayer.pivot = new Vector2(0.5f, 0.5f);
                var canvasGroup = layerObject.GetComponent<CanvasGroup>();
                // Keeps pieces animating on the layer from catching clicks meant for the squares
                // beneath it.
                canvasGroup.blocksRaycasts = false;
            }

            // Moved to the last sibling on every call so it draws over the board, including when
            // the layer was found rather than created.
            existingLayer.SetAsLastSibling();
            return existingLayer;
        }

        /// <summary>
        /// Both the opponent portrait and the turn and status texts fall back to alternative object
        /// names. The confirm-exit panel is resolved once and reused to scope the lookups for its
        /// buttons.
        /// </summary>
        private ChessHudView BindHud(ChessAudioView audioView)
        {
            var boardCanvas = FindTransform("BoardCanvas");
            var hudTarget = boardCanvas != null ? boardCanvas.gameObject : gameObject;
            var hudView = GetOrAdd<ChessHudView>(hudTarget);
            var confirmExitPanel = ResolveConfirmExitPanel();
            hudView.Configure(
                FindComponentByName<Image>("YouLost_OpponentPortrait") ?? FindComponentByName<Image>("YouWon_OpponentPortrait"),
                FindComponentByName<Image>("CharacterPortrait"),
                FindComponentByName<TextMeshProUGUI>("OpponentName_Text"),
                FindComponentByName<TextMeshProUGUI>("CurrentCharacterTurn_Text") ?? FindComponentByName<TextMeshProUGUI>("CashLabel"),
                FindComponentByName<TextMeshProUGUI>("CurrentStatus_Text") ?? FindComponentByName<TextMeshProUGUI>("TurnLabelText"),
                FindTransform("SubtitlePanel")?.gameObject,
                FindComponentByName<TextMeshProUGUI>("SubtitleText"),
                ResolveAvailableMovesToggle(),
                ResolveAvailableMovesButton(),
                ResolveQuitButton(),
                confirmExitPanel,
                ResolveConfirmExitButton(confirmExitPanel),
                ResolveCancelExitButton(confirmExitPanel),
                ResolveCloseConfirmExitButton(confirmExitPanel));
            hudView.ConfigurePlayerPortraitResolver(playerGenderSettings, malePlayerPortrait, femalePlayerPortrait);
            hudView.SetAudioView(audioView);
            return hudView;
        }

        /// <summary>
        /// The won panel also scopes the Exit_Button lookup, so a missing won panel leaves that
        /// button null. Hide is called last so both result panels start hidden.
        /// </summary>
        private ChessResultView BindResultView(ChessAudioView audioView)
        {
            var boardCanvas = FindTransform("BoardCanvas");
            var resultTarget = boardCanvas != null ? boardCanvas.gameObject : gameObject;
            var resultView = GetOrAdd<ChessResultView>(resultTarget);
            var resultWonPanel = FindTransform("YouWon")?.gameObject ?? FindTransform("YouWonPanel")?.gameObject;
            resultView.Configure(
                resultWonPanel,
                FindTransform("YouLost")?.gameObject ?? FindTransform("YouLostPanel")?.gameObject,
                FindComponentByName<Image>("YouWon_OpponentPortrait"),
                FindComponentByName<TextMeshProUGUI>("YouWon_OpponentMessage_Text"),
                FindComponentByName<TextMeshProUGUI>("YouWon_Reward_Value"),
                FindButtonInChildren(resultWonPanel, "Exit_Button"),
                FindComponentByName<Image>("YouLost_OpponentPortrait"),
                FindComponentByName<TextMeshProUGUI>("YouLost_OpponentMessage_Text"));
            resultView.SetAudioView(audioView);
            resultView.Hide();
            return resultView;
        }

        /// <summary>
        /// Returns null when the scene has no captured-pieces panel. A missing grid yields null
        /// templates because FindDirectChild returns null for a null parent, and the controller and
        /// current challenge may both be null when passed to Bind.
        /// </summary>
        private ChessCapturedPiecesView BindCapturedPiecesView(ChessMinigameController minigameController)
        {
            var panel = FindTransform("CapturedPiecesPanel");
            if (panel == null)
            {
                return null;
            }

            var capturedView = GetOrAdd<ChessCapturedPiecesView>(panel.gameObject);
            var grid = FindTransform("CapturedPiecesGridLayout") as RectTransform;
            var pawnTemplate = FindDirectChild(grid, "CapturedPiece_Pawn");
            var normalTemplate = FindDirectChild(grid, "CapturedPiece_Normal");
            var kingQueenTemplate = FindDirectChild(grid, "CapturedPiece_King/Queen");
            capturedView.Configure(
                grid,
                pawnTemplate != null ? pawnTemplate.gameObject : null,
                normalTemplate != null ? normalTemplate.gameObject : null,
                kingQueenTemplate != null ? kingQueenTemplate.gameObject : null,
                FindComponentByName<Button>("CapturePieces_Cash_Button"),
                FindComponentByName<Button>("CapturePieces_Opponent_Button"),
                FindComponentByName<TextMeshProUGUI>("OpponentName_TruncatedText"));
            capturedView.ConfigureSprites(ResolvePieceSprites());
            capturedView.Bind(minigameController, ChessChallengeRuntime.Current);
            return capturedView;
        }

        private void EnsureUiInputInfrastructure()
        {
            EnsureEventSystem();
            EnsureGraphicRaycasters();
        }

        /// <summary>
        /// Reuses any event system, inactive ones included, or creates one, then forces it active
        /// and enabled.
        /// </summary>
        private void EnsureEventSystem()
        {
            var eventSystem = FindObjectOfType<EventSystem>(true);
            if (eventSystem == null)
            {
                var eventSystemObject = new GameObject("EventSystem", typeof(EventSystem));
                eventSystem = eventSystemObject.GetComponent<EventSystem>();
            }

            eventSystem.gameObject.SetActive(true);
            eventSystem.enabled = true;

            // Legacy input modules are disabled at once because Destroy removes them only at the
            // end of the frame, and until then they would keep processing input alongside the
            // Input System module.
            foreach (var module in eventSystem.GetComponents<BaseInputModule>())
            {
                if (module is StandaloneInputModule || module is TouchInputModule)
                {
                    module.enabled = false;
                    Destroy(module);
                }
            }

            var inputModule = eventSystem.GetComponent<InputSystemUIInputModule>();
            if (inputModule == null)
            {
                inputModule = eventSystem.gameObject.AddComponent<InputSystemUIInputModule>();
            }

            inputModule.enabled = true;
            _ownedInputModule = inputModule;
            // A new action set is created every time this runs, and all of the module's actions
            // are overwritten with references to it, replacing any actions configured on the
            // module beforehand.
            _uiActions = new GarsaToInputActions();
            inputModule.point = UiReference(_uiActions.UI.Point);
            inputModule.leftClick = UiReference(_uiActions.UI.Click);
            inputModule.rightClick = UiReference(_uiActions.UI.RightClick);
            inputModule.middleClick = UiReference(_uiActions.UI.MiddleClick);
            inputModule.scrollWheel = UiReference(_uiActions.UI.ScrollWheel);
            inputModule.move = UiReference(_uiActions.UI.Navigate);
            inputModule.submit = UiReference(_uiActions.UI.Submit);
            inputModule.cancel = UiReference(_uiActions.UI.Cancel);
            inputModule.trackedDevicePosition = UiReference(_uiActions.UI.TrackedDevicePosition);
            inputModule.trackedDeviceOrientation = UiReference(_uiActions.UI.TrackedDeviceOrientation);
            inputModule.actionsAsset = _uiActions.asset;
        }

        /// <summary>
        /// Wraps the action in a reference object and records it so OnDestroy can destroy it.
        /// </summary>
        private InputActionReference UiReference(InputAction action)
        {
            var reference = InputActionReference.Create(action);
            _uiReferences.Add(reference);
            return reference;
        }

        /// <summary>
        /// The module is disabled only while it still uses this binder's action asset, so a module
        /// that has been rewired to other actions is left running.
        /// </summary>
        private void OnDestroy()
        {
            if (_ownedInputModule != null && _uiActions != null && _ownedInputModule.actionsAsset == _uiActions.asset)
            {
                _ownedInputModule.enabled = false;
            }

            foreach (var reference in _uiReferences)
            {
                Destroy(reference);
            }

            _uiReferences.Clear();
            _uiActions?.Dispose();
            _uiActions = null;
        }

        /// <summary>
        /// Every canvas, inactive ones included, ends up with an enabled graphic raycaster; without
        /// one, its buttons and cells would not receive pointer events.
        /// </summary>
        private static void EnsureGraphicRaycasters()
        {
            var canvases = FindObjectsOfType<Canvas>(true);
            for (var index = 0; index < canvases.Length; index++)
            {
                var canvas = canvases[index];
                if (canvas == null)
                {
                    continue;
                }

                var raycaster = canvas.GetComponent<GraphicRaycaster>();
                if (raycaster == null)
                {
                    raycaster = canvas.gameObject.AddComponent<GraphicRaycaster>();
                }

                raycaster.enabled = true;
            }
        }

        /// <summary>
        /// Returns the first toggle whose name contains "move" or "available" in any letter case,
        /// such as ShowAvailableMoves, or null when none matches.
        /// </summary>
        private Toggle ResolveAvailableMovesToggle()
        {
            var toggles = FindObjectsOfType<Toggle>(true);
            for (var index = 0; index < toggles.Length; index++)
            {
                var toggleName = toggles[index].name;
                if (toggleName.IndexOf("move", StringComparison.OrdinalIgnoreCase) >= 0
                    || toggleName.IndexOf("available", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return toggles[index];
                }
            }

            return null;
        }

        /// <summary>
        /// Uses the same case-insensitive substring test as the toggle lookup, applied to buttons.
        /// </summary>
        private Button ResolveAvailableMovesButton()
        {
            var buttons = FindObjectsOfType<Button>(true);
            for (var index = 0; index < buttons.Length; index++)
            {
                var buttonName = buttons[index].name;
                if (buttonName.IndexOf("move", StringComparison.OrdinalIgnoreCase) >= 0
                    || buttonName.IndexOf("available", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return buttons[index];
                }
            }

            return null;
        }

        /// <summary>
        /// Considers buttons whose names start with Exit_Button, skips those inside the confirm and
        /// result panels, and prefers one whose path contains BoardCanvas/Exit_Button. For example,
        /// Canvas/BoardCanvas/Exit_Button_02 is returned at once, while a path such as
        /// Canvas/Top/Exit_Button is kept only as the fallback when no preferred match exists.
        /// </summary>
        private Button ResolveQuitButton()
        {
            var buttons = FindObjectsOfType<Button>(true);
            Button fallbackQuitButton = null;

            for (var index = 0; index < buttons.Length; index++)
            {
                var button = buttons[index];
                if (!button.name.StartsWith("Exit_Button", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                var hierarchyPath = GetHierarchyPath(button.transform);
                if (IsExitButtonReservedForPanel(hierarchyPath))
                {
                    continue;
                }

                fallbackQuitButton ??= button;

                if (hierarchyPath.IndexOf("BoardCanvas/Exit_Button", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return button;
                }
            }

            return fallbackQuitButton;
        }

        /// <summary>
        /// Among objects named exactly ConfirmExitPanel, one whose own active flag is off is
        /// preferred; otherwise the first found is returned.
        /// </summary>
        private GameObject ResolveConfirmExitPanel()
        {
            var transforms = FindObjectsOfType<Transform>(true);
            Transform fallbackPanel = null;

            for (var index = 0; index < transforms.Length; index++)
            {
                var candidate = transforms[index];
                if (candidate.name != "ConfirmExitPanel")
                {
                    continue;
                }

                fallbackPanel ??= candidate;
                if (!candidate.gameObject.activeSelf)
                {
                    return candidate.gameObject;
                }
            }

            return fallbackPanel != null ? fallbackPanel.gameObject : null;
        }

        private Button ResolveConfirmExitButton(GameObject confirmExitPanel)
        {
            return FindButtonInChildren(confirmExitPanel, "ConfirmExit_Button");
        }

        /// <summary>
        /// Falls back to Exit_Button_01 when the panel has no Cancel_Button.
        /// </summary>
        private Button ResolveCancelExitButton(GameObject confirmExitPanel)
        {
            return FindButtonInChildren(confirmExitPanel, "Cancel_Button")
                ?? FindButtonInChildren(confirmExitPanel, "Exit_Button_01");
        }

        /// <summary>
        /// Returns the panel's Exit_Button_01, or null when the two lookups resolve to the same
        /// object.
        /// </summary>
        private Button ResolveCloseConfirmExitButton(GameObject confirmExitPanel)
        {
            var closeButton = FindButtonInChildren(confirmExitPanel, "Exit_Button_01");
            var cancelButton = FindButtonInChildren(confirmExitPanel, "Cancel_Button");
            return closeButton != cancelButton ? closeButton : null;
        }

        /// <summary>
        /// Searches the root and all its descendants, inactive ones included, for an exact,
        /// case-sensitive name and returns the first match.
        /// </summary>
        private static Button FindButtonInChildren(GameObject root, string buttonName)
        {
            if (root == null || string.IsNullOrWhiteSpace(buttonName))
            {
                return null;
            }

            var buttons = root.GetComponentsInChildren<Button>(true);
            for (var index = 0; index < buttons.Length; index++)
            {
                if (buttons[index].name == buttonName)
                {
                    return buttons[index];
                }
            }

            return null;
        }

        /// <summary>
        /// Because each pattern ends with a slash, a path matches only when the button lies beneath
        /// an object with that name.
        /// </summary>
        private static bool IsExitButtonReservedForPanel(string hierarchyPath)
        {
            return hierarchyPath.IndexOf("ConfirmExitPanel/", StringComparison.OrdinalIgnoreCase) >= 0
                || hierarchyPath.IndexOf("YouWon/", StringComparison.OrdinalIgnoreCase) >= 0
                || hierarchyPath.IndexOf("YouLost/", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static int CompareCellNames(Transform left, Transform right)
        {
            return ExtractTrailingNumber(left.name).CompareTo(ExtractTrailingNumber(right.name));
        }

        /// <summary>
        /// Reads digits backwards from the end of the name and weights each by a growing power of
        /// ten. For ChessCell_12, '2' adds 2 and '1' adds 10, giving 12. The loop stops at the
        /// first non-digit, and a name without trailing digits yields 0.
        /// </summary>
        private static int ExtractTrailingNumber(string value)
        {
            int result = 0;
            int multiplier = 1;
            for (int index = value.Length - 1; index >= 0; index--)
            {
                if (!char.IsDigit(value[index]))
                {
                    break;
                }

                result += (value[index] - '0') * multiplier;
                multiplier *= 10;
            }

            return result;
        }

        /// <summary>
        /// Returns the first instance the search finds, inactive ones included, or null when there
        /// is none.
        /// </summary>
        private static T FindFirstComponent<T>() where T : Component
        {
            var components = FindObjectsOfType<T>(true);
            return components.Length > 0 ? components[0] : null;
        }

        /// <summary>
        /// Each call scans every transform in the loaded scenes, inactive ones included, and
        /// returns the first with an exact, case-sensitive name; a blank name returns null without
        /// searching.
        /// </summary>
        private static Transform FindTransform(string objectName)
        {
            if (string.IsNullOrWhiteSpace(objectName))
            {
                return null;
            }

            var transforms = FindObjectsOfType<Transform>(true);
            for (var index = 0; index < transforms.Length; index++)
            {
                if (transforms[index].name == objectName)
                {
                    return transforms[index];
                }
            }

            return null;
        }

        private static T FindComponentByName<T>(string objectName) where T : Component
        {
            var transform = FindTransform(objectName);
            return transform != null ? transform.GetComponent<T>() : null;
        }

        private static AudioSource FindAudioSource(string objectName)
        {
            return FindComponentByName<AudioSource>(objectName);
        }

        private static T FindDirectChildComponent<T>(Transform parent, string childName) where T : Component
        {
            var child = FindDirectChild(parent, childName);
            return child != null ? child.GetComponent<T>() : null;
        }

        /// <summary>
        /// Names are compared literally, so names containing a slash, such as piece_King/Queen,
        /// still match; Transform.Find would read the slash as a path separator.
        /// </summary>
        private static Transform FindDirectChild(Transform parent, string childName)
        {
            if (parent == null)
            {
                return null;
            }

            for (int index = 0; index < parent.childCount; index++)
            {
                var child = parent.GetChild(index);
                if (child.name == childName)
                {
                    return child;
                }
            }

            return null;
        }

        /// <summary>
        /// Reusing an existing component means that binding again does not stack duplicate views on
        /// the same object.
        /// </summary>
        private static T GetOrAdd<T>(GameObject target) where T : Component
        {
            return target.TryGetComponent(out T component) ? component : target.AddComponent<T>();
        }

        /// <summary>
        /// Builds the path from the scene root down to the transform, for example
        /// Canvas/BoardCanvas/Exit_Button.
        /// </summary>
        private static string GetHierarchyPath(Transform transform)
        {
            string path = transform.name;
            for (var parent = transform.parent; parent != null; parent = parent.parent)
            {
                path = parent.name + "/" + path;
            }

            return path;
        }
    }
}
