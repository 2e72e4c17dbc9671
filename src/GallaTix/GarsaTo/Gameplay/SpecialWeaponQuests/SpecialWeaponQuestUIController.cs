/*
 * Drives a single modal overlay that shows one special-weapon quest's objectives, hints and reward
 * board, and reuses the same board for a journal menu, side-quest dialogs and a repair workshop.
 * Every open path fills the view-specific state, makes the canvas visible, activates the object,
 * sets _isOpen and takes the modal gameplay lock. Close reverses this through ReleaseOverlayState
 * and hides the CanvasGroup. While open, Update polls cancel and submit input, inventory events
 * and quest progress events trigger Refresh, and a canvas pre-render hook keeps the active view
 * fitted. UI references come from serialized fields or, when those are empty, from a search of
 * child objects by exact name.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using GallaTix.GarsaTo.Controls;
using GallaTix.GarsaTo.Gameplay.SideQuests;
using MoreMountains.Tools;
using MoreMountains.InventoryEngine;
using MoreMountains.TopDownEngine;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace GallaTix.GarsaTo.Gameplay.SpecialWeaponQuests
{
    /// <summary>
    /// Runtime binding layer for the decorated QuestUI canvas. It expects one root
    /// named SpecialWeaponQuest_UI and resolves the artwork hierarchy by child name.
    /// </summary>
    public class SpecialWeaponQuestUIController : MonoBehaviour,
        MMEventListener<MMInventoryEvent>
    {
        /// <summary>
        /// FindOrInstall searches every loaded scene for a Transform with exactly this name and
        /// attaches the controller to the first match.
        /// </summary>
        public const string ExpectedRootName = "SpecialWeaponQuest_UI";

        /// <summary>
        /// Each serialized reference left empty is filled by ResolveReferences from the child
        /// object of the matching name, so a value set in the inspector takes precedence over the
        /// name search.
        /// </summary>
        [SerializeField] private GameObject questMainBoard;
        [SerializeField] private GameObject questFinishRoot;
        [SerializeField] private GameObject questFinishBoard;
        [SerializeField] private CanvasGroup rootCanvasGroup;
        [SerializeField] private Transform questStepsContainer;
        /// <summary>
        /// Inactive row prototype that PopulateObjectives clones once per visible objective.
        /// </summary>
        [SerializeField] private GameObject questStepTemplate;
        [SerializeField] private TMP_Text questNameText;
        [SerializeField] private Button questNameButton;
        [SerializeField] private TMP_Text weaponNameText;
        [SerializeField] private TMP_Text hintText;
        [SerializeField] private Image hintGraphic;
        [SerializeField] private TMP_Text finishMessageText;
        [SerializeField] private Image weaponGraphic;
        /// <summary>
        /// The close button and the finish close button both route to HandleCloseClicked, so both
        /// play the close clip before closing.
        /// </summary>
        [SerializeField] private BaseElementInteractable closeButton;
        [SerializeField] private BaseElementInteractable finishCloseButton;

        /// <summary>
        /// These sprites are passed to the layout, the journal, the workshop and every objective
        /// row, so one skin change applies to all of them.
        /// </summary>
        [Header("Shared UI Skins")]
        [SerializeField] private Sprite valueContainerSprite;
        [SerializeField] private Sprite nameplateSprite;

        [Header("Audio")]
        [SerializeField] private AudioSource audioSource;
        [SerializeField] private AudioClip showClip;
        [SerializeField] private AudioClip navigationClip;
        [SerializeField] private AudioClip closeClip;

        /// <summary>
        /// Cancel is also read through the Cancel input action, so this key is one of the ways to
        /// close the overlay.
        /// </summary>
        [SerializeField] private KeyCode closeKey = KeyCode.Escape;
        /// <summary>
        /// Submit is read through the Interact input action together with this key; it claims the
        /// reward only on the quest board.
        /// </summary>
        [SerializeField] private KeyCode submitKey = KeyCode.X;

        [Header("Reward Celebration")]
        [SerializeField] private AudioClip rewardFanfareClip;
        [SerializeField] private AudioClip rewardFireworksClip;
        [SerializeField] private AudioClip rewardCheeringClip;
        /// <summary>
        /// The pop tween clamps this to at least 0.05 seconds, so 0 or a negative value still gives
        /// a short visible pop.
        /// </summary>
        [SerializeField] private float rewardPopDuration = 0.25f;
        /// <summary>
        /// The AlertPanel is snapped to this uniform scale and then eased back to 1.
        /// </summary>
        [SerializeField] private float rewardPopStartScale = 0.6f;

        /// <summary>
        /// The quest being shown; null while a journal, side-quest or workshop view owns the board,
        /// and Refresh, TryOpenReward and HandleProgressChanged do nothing while it is null.
        /// </summary>
        private SpecialWeaponQuestSettingsSO _settings;
        /// <summary>
        /// Claim target for the reward. Journal openings pass null and ReleaseOverlayState clears
        /// it, so the reward can only be claimed from a direct Open.
        /// </summary>
        private ISpecialWeaponQuestRewardHost _rewardHost;
        /// <summary>
        /// Button found on or added to the finish board at setup; its interactable state follows
        /// RefreshFinishBoard.
        /// </summary>
        private Button _finishButton;
        /// <summary>
        /// Rows cloned for the current refresh, destroyed and rebuilt on every PopulateObjectives
        /// call.
        /// </summary>
        private readonly List<GameObject> _spawnedRows = new List<GameObject>();
        /// <summary>
        /// True between any open call and ReleaseOverlayState; it gates Update, RefreshViewport,
        /// inventory events and Close.
        /// </summary>
        private bool _isOpen;
        /// <summary>
        /// Set on every open so the press that opened the overlay cannot also submit; Update clears
        /// it only after the submit input is no longer held.
        /// </summary>
        private bool _waitingForSubmitRelease;
        /// <summary>
        /// Remembers the inspected objective so a refresh can restore its hint; null means the
        /// whole-quest guide is shown.
        /// </summary>
        private string _selectedObjectiveId;
        /// <summary>
        /// Handle of the running celebration so a new request can stop it first.
        /// </summary>
        private Coroutine _rewardCelebrationRoutine;
        /// <summary>
        /// Layout helper built once by ConfigureContentLayout; it stays null until all of its
        /// required references exist, and every use is null-conditional.
        /// </summary>
        private SpecialWeaponQuestLayout _layout;
        /// <summary>
        /// Progress from the last PopulateObjectives, reused by ShowMainQuestHint when it is called
        /// from the layout or the quest name button.
        /// </summary>
        private SpecialWeaponQuestProgressSave _displayProgress;
        /// <summary>
        /// Created lazily on the first journal or side-quest view and then kept for reuse.
        /// </summary>
        private SpecialWeaponQuestJournalView _journal;
        /// <summary>
        /// Created lazily on the first workshop opening; Update ticks it only while _workshopOpen
        /// is true.
        /// </summary>
        private RepairWorkshopView _workshop;
        /// <summary>
        /// Selects workshop handling in Update and RefreshViewport and disables submit-to-claim.
        /// </summary>
        private bool _workshopOpen;
        /// <summary>
        /// True when a quest is viewed from the journal; this suppresses the finish board and the
        /// ready and acquired hints and enables the back navigation.
        /// </summary>
        private bool _journalMode;
        /// <summary>
        /// True while a journal, side-quest or workshop view replaces the quest board. It skips
        /// inventory-driven refreshes, picks the journal fitting in RefreshViewport, and stops
        /// Awake from deactivating an object that an open call is activating.
        /// </summary>
        private bool _showingJournalMenu;
        /// <summary>
        /// Set by inventory events and consumed by Update, so a burst of events in one frame causes
        /// a single Refresh.
        /// </summary>
        private bool _inventoryDirty;
        /// <summary>
        /// Stored by TryOpenJournalMenu and run by the journal's main-quests entry after the
        /// overlay has closed.
        /// </summary>
        private Action _mainQuestsCallback;
        /// <summary>
        /// One-shot close notification for side-quest interactions and the workshop, run and
        /// cleared by ReleaseOverlayState.
        /// </summary>
        private Action _sideQuestClosed;

        /// <summary>
        /// Set by the first controller to run Awake and cleared in OnDestroy only if it still
        /// points at that controller.
        /// </summary>
        public static SpecialWeaponQuestUIController Instance { get; private set; }
        /// <summary>
        /// Lets other systems test whether this overlay currently owns input without a reference to
        /// the scene object.
        /// </summary>
        public static bool IsAnyOpen => Instance != null && Instance._isOpen;

        /// <summary>
        /// Enforces one controller, wires references, layout and buttons, and starts with the
        /// finish section hidden until Refresh picks a section.
        /// </summary>
        private void Awake()
        {
            // A second controller deactivates its whole object and removes only this component,
            // leaving the first Instance in charge.
            if (Instance != null && Instance != this)
            {
                gameObject.SetActive(false);
                Destroy(this);
                return;
            }

            Instance = this;
            ResolveReferences();
            ConfigureContentLayout();
            ConfigureButtons();

            // Hidden here so that the quest board, and not the finish board, is what shows until a
            // refresh decides between the two.
            if (questFinishRoot != null)
            {
                questFinishRoot.SetActive(false);
            }

            // The root is switched off once wiring is done, unless an open call is what activated
            // it, and is only switched on again by an open call, so event subscriptions exist only
            // while the overlay is shown.
            if (gameObject.activeSelf && _settings == null && !_showingJournalMenu)
            {
                gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// These subscriptions exist only while the object is enabled; RefreshViewport is called
        /// before each canvas render.
        /// </summary>
        private void OnEnable()
        {
            SpecialWeaponQuestRuntime.ProgressChanged += HandleProgressChanged;
            EventRegister.MMEventStartListening(this);
            Canvas.preWillRenderCanvases += RefreshViewport;
        }

        /// <summary>
        /// Disabling the object while the overlay is open still releases the modal lock and runs
        /// any pending close callback.
        /// </summary>
        private void OnDisable()
        {
            SpecialWeaponQuestRuntime.ProgressChanged -= HandleProgressChanged;
            EventRegister.MMEventStopListening(this);
            Canvas.preWillRenderCanvases -= RefreshViewport;
            // Skipped when already closed, so the modal lock is not released twice and the close
            // callback does not run again.
            if (_isOpen)
            {
                ReleaseOverlayState();
            }
            // Never leave the presentation root active unless the owned open flow is rendering it.
            SetCanvasVisible(false);
        }

        /// <summary>
        /// Button listeners are removed here and not in OnDisable, because Close leaves the object
        /// active and the buttons stay wired across open and close cycles.
        /// </summary>
        private void OnDestroy()
        {
            if (Instance == this)
            {
                Instance = null;
            }

            UnsubscribeButtons();
        }

        /// <summary>
        /// The checks run in this order: workshop tick, deferred inventory refresh, cancel,
        /// submit-release gate, then submit. Cancel comes before the gate, so it closes the overlay
        /// even while the opening press is still held.
        /// </summary>
        private void Update()
        {
            if (!_isOpen)
            {
                return;
            }
            // The workshop has its own input handling in Tick, and the player lock is asserted
            // again on each frame it is open.
            if (_workshopOpen)
            {
                _workshop.Tick();
                ModalGameplayUI.MaintainPlayerLock();
            }

            // Journal-style views have no objective rows, so inventory changes during them stay
            // pending until a quest view refreshes.
            if (_inventoryDirty && !_showingJournalMenu)
            {
                _inventoryDirty = false;
                Refresh();
            }

            // Returns right after closing so the same frame cannot also submit.
            if (FuryInput.WasPressed(FuryInputAction.Cancel, closeKey))
            {
                CloseWithSound();
                return;
            }

            // Swallows every frame until the submit input is released; the first later press is
            // then treated as a fresh submit.
            if (_waitingForSubmitRelease)
            {
                if (!IsSubmitHeld())
                {
                    _waitingForSubmitRelease = false;
                }
                return;
            }

            // Submit only claims the reward; TryOpenReward does nothing unless the phase is
            // RewardAvailable and a reward host is set.
            if (!_workshopOpen && WasSubmitPressed())
            {
                TryOpenReward();
            }
        }

        /// <summary>
        /// Opens without giver name or portrait; the layout receives nulls for both.
        /// </summary>
        public void Open(SpecialWeaponQuestSettingsSO settings,
            ISpecialWeaponQuestRewardHost rewardHost)
        {
            Open(settings, rewardHost, null, null);
        }

        /// <summary>
        /// Opens the quest as a direct interaction, where the reward can be claimed if the host is
        /// not null.
        /// </summary>
        public void Open(SpecialWeaponQuestSettingsSO settings,
            ISpecialWeaponQuestRewardHost rewardHost, string giverName, Sprite giverPortrait)
        {
            // A single exclusive overlay owns input, presentation, and completion.
            OpenQuest(settings, rewardHost, giverName, giverPortrait, false);
        }

        /// <summary>
        /// Shared entry for direct and journal opens. A null settings value returns before any
        /// state is touched, so nothing opens and the lock is not taken.
        /// </summary>
        private void OpenQuest(SpecialWeaponQuestSettingsSO settings,
            ISpecialWeaponQuestRewardHost rewardHost, string giverName, Sprite giverPortrait, bool journal)
        {
            // Checked first so that an invalid call leaves an already open overlay unchanged.
            if (settings == null)
            {
                return;
            }

            _journalMode = journal;
            _showingJournalMenu = false;
            _journal?.Root.gameObject.SetActive(false);
            // The back action to the journal menu is set only in journal mode; direct opens clear
            // any action left from an earlier journal visit.
            _layout?.SetJournalNavigation(journal ? new Action(OpenJournalMenu) : null);
            _settings = settings;
            _layout?.SetGiver(giverName, giverPortrait);
            _rewardHost = rewardHost;
            _selectedObjectiveId = null;
            // Automatic objectives are evaluated before Refresh so the rows and finish state
            // reflect current progress on first display.
            SpecialWeaponQuestRuntime.EvaluateAutomaticObjectives(settings);
            // _settings is already set at this point, so if activation runs Awake for the first
            // time, Awake does not switch the object back off.
            SetCanvasVisible(true);
            gameObject.SetActive(true);
            _isOpen = true;
            // _waitingForSubmitRelease must be set before the next Update; otherwise the submit
            // press that opened the overlay could claim the reward in the same gesture.
            _waitingForSubmitRelease = true;
            FreezeCharacterAndHideHud();
            Refresh();
            PlayClip(showClip);
        }

        /// <summary>
        /// Returns false without opening when there are no weapon journal quests and no side-quest
        /// journal, or when no overlay root exists in a loaded scene.
        /// </summary>
        public static bool TryOpenJournalMenu(Action mainQuests)
        {
            if (SpecialWeaponQuestRuntime.GetJournalQuests().Count == 0 && !HasSideQuestJournal())
            {
                return false;
            }

            SpecialWeaponQuestUIController controller = FindOrInstall();
            if (controller == null)
            {
                return false;
            }

            controller._mainQuestsCallback = mainQuests;
            controller.OpenJournalMenu();
            return true;
        }

        /// <summary>
        /// Shows the journal home page. It resolves references and the layout itself, because a
        /// controller just added by FindOrInstall to an inactive root has not run Awake yet.
        /// </summary>
        private void OpenJournalMenu()
        {
            ResolveReferences();
            ConfigureContentLayout();
            // The journal view is built under the quest board's parent and is given the board's
            // Image, the name button's Image, the name text and the value container sprite.
            if (_journal == null)
            {
                _journal = new SpecialWeaponQuestJournalView(questMainBoard.transform.parent,
                    questMainBoard.GetComponent<Image>(), questNameButton.GetComponent<Image>(),
                    questNameText, valueContainerSprite);
            }
            // Clearing the quest and host makes any pending progress or inventory refresh do
            // nothing while the menu replaces the board.
            _settings = null;
            _rewardHost = null;
            _showingJournalMenu = true;
            _journalMode = true;
            questMainBoard.SetActive(false);
            questFinishRoot.SetActive(false);
            // Side-quest entries are passed only when a side-quest journal exists; otherwise null
            // is passed. The weapon entry receives the count of journal quests.
            _journal.BindHome(HasSideQuestJournal() ? Level1SideQuestService.GetJournalEntries() : null,
                SpecialWeaponQuestRuntime.GetJournalQuests().Count, () =>
                {
                    // The callback is read first and the overlay closed before invoking it, so the
                    // modal lock is released and any close callback has run before the main-quest
                    // view opens.
                    Action main = _mainQuestsCallback;
                    Close();
                    main?.Invoke();
                },
                OpenSideQuestJournal, OpenWeaponJournal, CloseWithSound);
            SetCanvasVisible(true);
            gameObject.SetActive(true);
            _isOpen = true;
            _waitingForSubmitRelease = true;
            FreezeCharacterAndHideHud();
            RefreshViewport();
            PlayClip(showClip);
        }

        /// <summary>
        /// Returns true when the scene with this exact name is loaded, or otherwise when at least
        /// one side-quest entry has left NotStarted; an empty entry list then gives false.
        /// </summary>
        private static bool HasSideQuestJournal()
        {
            Scene scene = SceneManager.GetSceneByName("GarsaTo_Dev_Level1");
            if (scene.IsValid() && scene.isLoaded)
            {
                return true;
            }
            foreach (Level1SideQuestJournalEntry entry in Level1SideQuestService.GetJournalEntries())
            {
                if (entry.State != SideQuestState.NotStarted)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Lists journal quests with their current phase; back returns to the home page and close
        /// closes the overlay.
        /// </summary>
        private void OpenWeaponJournal()
        {
            _journal.Bind(SpecialWeaponQuestRuntime.GetJournalQuests(),
                quest => SpecialWeaponQuestRuntime.GetProgress(quest).phase, quest =>
                {
                    // A null reward host means the finish button stays non-interactable and submit
                    // cannot claim from the journal.
                    OpenQuest(quest, null, quest.giverName, quest.giverPortrait, true);
                }, OpenJournalMenu, CloseWithSound);
            RefreshViewport();
            PlayNavigationClip();
        }

        /// <summary>
        /// Entries are fetched again on each visit, so returning from a detail page shows current
        /// states.
        /// </summary>
        private void OpenSideQuestJournal()
        {
            _journal.BindSideQuests(Level1SideQuestService.GetJournalEntries(), OpenSideQuestDetail, OpenJournalMenu, CloseWithSound);
            RefreshViewport();
            PlayNavigationClip();
        }

        /// <summary>
        /// The detail page's back action reopens the side-quest list instead of the home page.
        /// </summary>
        private void OpenSideQuestDetail(Level1SideQuestJournalEntry entry)
        {
            _journal.BindSideQuestDetail(entry, OpenSideQuestJournal, CloseWithSound);
            RefreshViewport();
            PlayNavigationClip();
        }

        /// <summary>
        /// Shows either a single side-quest interaction or a list of choices. labels is read for
        /// its length, so it must not be null, and with a non-null quest only labels[0] is offered
        /// and always maps to index 0.
        /// </summary>
        public void OpenSideQuestInteraction(Level1SideQuestJournalEntry quest, string title, string instructions,
            string[] labels, Action<int> select, Action closed)
        {
            ResolveReferences();
            ConfigureContentLayout();
            if (_journal == null)
            {
                _journal = new SpecialWeaponQuestJournalView(questMainBoard.transform.parent,
                    questMainBoard.GetComponent<Image>(), questNameButton.GetComponent<Image>(),
                    questNameText, valueContainerSprite);
            }
            _settings = null;
            _rewardHost = null;
            _showingJournalMenu = true;
            _journalMode = true;
            _sideQuestClosed = closed;
            questMainBoard.SetActive(false);
            questFinishRoot.SetActive(false);
            // Captured by the choose callback so a second click or a late callback after closing
            // cannot select twice.
            bool selected = false;
            Action<int> choose = index =>
            {
                if (!selected && _isOpen)
                {
                    selected = true;
                    Close();
                    select?.Invoke(index);
                }
            };
            // Closing runs ReleaseOverlayState, which invokes closed before select receives the
            // index; handlers that depend on order see the close notification first.
            if (quest != null)
            {
                _journal.BindSideQuestInteraction(quest, labels.Length > 0 ? labels[0] : null,
                    () => choose(0),
                    CloseWithSound);
            }
            else
            {
                _journal.BindSideQuestChoices(title, instructions, labels, choose, CloseWithSound);
            }
            SetCanvasVisible(true);
            gameObject.SetActive(true);
            _isOpen = true;
            _waitingForSubmitRelease = true;
            FreezeCharacterAndHideHud();
            RefreshViewport();
            PlayClip(showClip);
        }

        /// <summary>
        /// Inventory events only mark the view dirty; Update performs the refresh, which avoids
        /// rebuilding rows once per event.
        /// </summary>
        public void OnMMEvent(MMInventoryEvent inventoryEvent)
        {
            if (_isOpen)
            {
                _inventoryDirty = true;
            }
        }

        /// <summary>
        /// Unlike the other open paths, this one ignores the call while any overlay view is open
        /// instead of replacing it.
        /// </summary>
        public void OpenRepairWorkshop(RepairWorkshopMode? tutorial, Sprite portrait, Action closed)
        {
            if (_isOpen)
            {
                return;
            }
            ResolveReferences();
            ConfigureContentLayout();
            // The workshop view is created once and receives callbacks for the close action and
            // the navigation sound.
            if (_workshop == null)
            {
                _workshop = new RepairWorkshopView(questMainBoard.transform.parent,
                    questMainBoard.GetComponent<Image>(), questNameButton.GetComponent<Image>(),
                    questNameText, valueContainerSprite, CloseWithSound, PlayNavigationClip);
            }
            _settings = null;
            _rewardHost = null;
            // _showingJournalMenu is set so that Awake keeps the object active and inventory
            // refreshes are skipped; _workshopOpen then takes priority in Update and
            // RefreshViewport.
            _showingJournalMenu = true;
            _journalMode = true;
            _sideQuestClosed = closed;
            _workshopOpen = true;
            questMainBoard.SetActive(false);
            questFinishRoot.SetActive(false);
            if (_journal != null)
            {
                _journal.Root.gameObject.SetActive(false);
            }
            _workshop.Open(tutorial, portrait);
            SetCanvasVisible(true);
            gameObject.SetActive(true);
            _isOpen = true;
            _waitingForSubmitRelease = true;
            FreezeCharacterAndHideHud();
            RefreshViewport();
            PlayClip(showClip);
        }

        /// <summary>
        /// Hides the canvas through the CanvasGroup but leaves the GameObject active, so OnDisable
        /// does not run on a normal close.
        /// </summary>
        public void Close()
        {
            if (!_isOpen)
            {
                return;
            }

            ReleaseOverlayState();
            SetCanvasVisible(false);
        }

        /// <summary>
        /// Can run while the overlay is closed; it activates the object so the coroutine can start,
        /// and restarts the celebration if one is already playing.
        /// </summary>
        public void PlayRewardAcquiredCelebration(NPCOfferDecisionPanel decisionPanel)
        {
            if (!gameObject.activeSelf)
            {
                gameObject.SetActive(true);
            }

            if (_rewardCelebrationRoutine != null)
            {
                StopCoroutine(_rewardCelebrationRoutine);
            }

            _rewardCelebrationRoutine = StartCoroutine(
                PlayRewardAcquiredCelebrationRoutine(decisionPanel));
        }

        /// <summary>
        /// Pops the decision panel's AlertPanel, plays fanfare and fireworks together, and plays
        /// the cheering clip after the fanfare's length.
        /// </summary>
        private IEnumerator PlayRewardAcquiredCelebrationRoutine(NPCOfferDecisionPanel decisionPanel)
        {
            // Waits one frame before looking for the panel, so the lookup sees the hierarchy as it
            // stands on the next frame.
            yield return null;

            GameObject alertPanel = FindChildObject(
                decisionPanel != null ? decisionPanel.transform : null, "AlertPanel");
            if (alertPanel != null && alertPanel.activeInHierarchy)
            {
                LeanTween.cancel(alertPanel);
                alertPanel.transform.localScale = Vector3.one * rewardPopStartScale;
                // The tween ignores time scale, so it still animates when gameplay is paused; for
                // example, a duration of 0.02 becomes 0.05 seconds.
                LeanTween.scale(alertPanel, Vector3.one, Mathf.Max(0.05f, rewardPopDuration))
                    .setEaseOutBack()
                    .setIgnoreTimeScale(true);
            }

            if (audioSource != null)
            {
                audioSource.Stop();
                if (rewardFanfareClip != null)
                {
                    audioSource.PlayOneShot(rewardFanfareClip);
                }

                if (rewardFireworksClip != null)
                {
                    // Play alongside the fanfare so the burst appears without delay.
                    audioSource.PlayOneShot(rewardFireworksClip);
                }
            }

            // Without a fanfare clip there is no wait, and cheering starts in the same frame as
            // the pop.
            if (rewardFanfareClip != null)
            {
                yield return new WaitForSeconds(rewardFanfareClip.length);
            }

            // PlayClip skips a null clip, so a missing cheering clip just ends the routine.
            PlayClip(rewardCheeringClip);
            _rewardCelebrationRoutine = null;
        }

        /// <summary>
        /// Returns the existing Instance, or finds the named root in a loaded scene and returns or
        /// attaches its controller. Adding the component to an inactive root defers Awake until an
        /// open call activates it.
        /// </summary>
        public static SpecialWeaponQuestUIController FindOrInstall()
        {
            if (Instance != null)
            {
                return Instance;
            }

            // FindObjectsOfTypeAll also returns inactive objects and asset Transforms; the scene
            // validity check below drops assets that are not in a scene.
            Transform[] transforms = Resources.FindObjectsOfTypeAll<Transform>();
            for (int i = 0; i < transforms.Length; i++)
            {
                Transform candidate = transforms[i];
                if (candidate == null || candidate.name != ExpectedRootName)
                {
                    continue;
                }

                if (!candidate.gameObject.scene.IsValid())
                {
                    continue;
                }

                // The first scene match wins, even if a second root with the same name exists.
                return candidate.TryGetComponent(out SpecialWeaponQuestUIController existing) ? existing
                    : candidate.gameObject.AddComponent<SpecialWeaponQuestUIController>();
            }

            return null;
        }

        /// <summary>
        /// Rebuilds the quest view from current progress. Rows are populated before the hint is
        /// chosen, because RefreshSelectedHint may fall back to ShowMainQuestHint, which reads the
        /// _displayProgress stored by PopulateObjectives.
        /// </summary>
        private void Refresh()
        {
            if (_settings == null)
            {
                return;
            }
            ResolveReferences();
            ConfigureContentLayout();

            SpecialWeaponQuestProgressSave progress =
                SpecialWeaponQuestRuntime.GetProgress(_settings);

            if (questNameText != null)
            {
                questNameText.text = _settings.questName;
            }

            if (weaponNameText != null)
            {
                weaponNameText.text = _settings.ResolvedWeaponName;
            }

            if (weaponGraphic != null)
            {
                weaponGraphic.sprite = _settings.ResolvedWeaponGraphic;
                weaponGraphic.preserveAspect = true;
            }

            // The finish board replaces the objective board only outside the journal and only once
            // the reward is available or acquired; for example, a RewardAvailable quest opened
            // from the journal still shows its objectives.
            bool finishMode = !_journalMode
                && (progress.phase == SpecialWeaponQuestPhase.RewardAvailable
                    || progress.phase == SpecialWeaponQuestPhase.Acquired);
            if (questMainBoard != null)
            {
                questMainBoard.SetActive(!finishMode);
            }

            if (questFinishRoot != null)
            {
                questFinishRoot.SetActive(finishMode);
            }

            PopulateObjectives(progress);
            RefreshSelectedHint(progress);
            RefreshFinishBoard(progress);
        }

        /// <summary>
        /// Destroys the previous rows and clones one row per non-null objective, skipping
        /// objectives hidden until their prerequisites are complete. Each row is named "QuestStep_"
        /// plus the objective id so that selection can find it later.
        /// </summary>
        private void PopulateObjectives(SpecialWeaponQuestProgressSave progress)
        {
            _displayProgress = progress;
            ClearSpawnedRows();

            if (questStepTemplate != null)
            {
                // The placeholder remains editable in Unity but is never exposed beside real objectives.
                questStepTemplate.SetActive(false);
            }

            if (questStepTemplate == null || questStepsContainer == null || _settings.objectives == null)
            {
                return;
            }

            for (int i = 0; i < _settings.objectives.Count; i++)
            {
                SpecialWeaponQuestObjectiveSO objective = _settings.objectives[i];
                if (objective == null)
                {
                    continue;
                }

                // Locked objectives that are not marked hidden still get a row; the view receives
                // the unlocked flag and can show them as locked.
                bool unlocked = SpecialWeaponQuestRuntime.ArePrerequisitesComplete(progress, objective);
                if (objective.hiddenUntilPrerequisitesComplete && !unlocked)
                {
                    continue;
                }

                GameObject row = Instantiate(questStepTemplate, questStepsContainer);
                // Objectives with the same id produce rows with the same name, and
                // HandleObjectiveSelected reveals each of them.
                row.name = "QuestStep_" + objective.objectiveId;
                row.SetActive(true);

                // A row view on the template is cloned with it and reused; otherwise one is added
                // to the new row.
                SpecialWeaponQuestObjectiveRowView view =
                    row.TryGetComponent(out SpecialWeaponQuestObjectiveRowView existingView) ? existingView
                    : row.AddComponent<SpecialWeaponQuestObjectiveRowView>();
                view.Bind(
                    objective,
                    SpecialWeaponQuestRuntime.IsObjectiveSatisfied(progress, objective),
                    unlocked,
                    SpecialWeaponQuestRuntime.GetCollectedCount(progress, objective),
                    HandleObjectiveSelected,
                    valueContainerSprite
                );

                Button rowButton = row.GetComponent<Button>();
                if (rowButton != null)
                {
                    // Removing the listener before adding it keeps exactly one navigation sound
                    // per click.
                    rowButton.onClick.RemoveListener(PlayNavigationClip);
                    rowButton.onClick.AddListener(PlayNavigationClip);
                }

                _spawnedRows.Add(row);
            }
            // Lets the layout resize after rows are added; rows destroyed this frame are already
            // inactive and do not take up space.
            _layout?.RefreshObjectives();
        }

        /// <summary>
        /// Builds the layout only once and only when the board, a RectTransform steps container,
        /// the template, the hint text and the close button all exist; the finish board and finish
        /// close button are optional and are passed as null when missing.
        /// </summary>
        private void ConfigureContentLayout()
        {
            if (_layout != null || questMainBoard == null
                || !(questStepsContainer is RectTransform stepsRect) || questStepTemplate == null
                || hintText == null || closeButton == null)
            {
                return;
            }
            // The finish board and close buttons are cast to RectTransform, which assumes they are
            // UI objects under the canvas.
            _layout = new SpecialWeaponQuestLayout(
                (RectTransform)questMainBoard.transform, stepsRect, questStepTemplate,
                hintText, hintGraphic, (RectTransform)closeButton.transform,
                questFinishBoard != null ? (RectTransform)questFinishBoard.transform : null,
                finishCloseButton != null ? (RectTransform)finishCloseButton.transform : null,
                valueContainerSprite, nameplateSprite);
        }

        /// <summary>
        /// Views are checked in priority order. The workshop branch comes first because the
        /// workshop also sets _showingJournalMenu while _journal may still be null.
        /// </summary>
        private void RefreshViewport()
        {
            // Visual-only canvas callback: no sign, raycast, or input ownership is changed.
            if (!_isOpen)
            {
                return;
            }
            // Workshop sizing bypasses the shared layout entirely.
            if (_workshopOpen)
            {
                _workshop.FitViewport();
                return;
            }
            // The journal branch uses _journal.Root, which every path that sets
            // _showingJournalMenu without opening the workshop has already created.
            if (_showingJournalMenu)
            {
                _layout?.FitJournal(_journal.Root);
                return;
            }
            _layout?.RefreshViewport();
        }

        /// <summary>
        /// Called by the quest name button, by the layout's guide links and as the fallback hint.
        /// The saved rows' progress is used, or an empty progress when no rows have been built yet.
        /// </summary>
        public void ShowMainQuestHint()
        {
            // Restores the whole-quest guidance after inspecting a specific objective.
            _selectedObjectiveId = null;
            if (_settings == null)
            {
                return;
            }
            if (hintGraphic != null)
            {
                hintGraphic.gameObject.SetActive(false);
            }
            // The guide gets this method back as its return action and HandleObjectiveSelected for
            // objective links, so the guide can lead to objectives and back.
            _layout?.ShowGuide(_settings, _displayProgress ?? new SpecialWeaponQuestProgressSave(),
                HandleObjectiveSelected, ShowMainQuestHint);
        }

        /// <summary>
        /// A null objective means deselect and return to the whole-quest guide.
        /// </summary>
        private void HandleObjectiveSelected(SpecialWeaponQuestObjectiveSO objective)
        {
            if (objective == null)
            {
                ShowMainQuestHint();
                return;
            }

            _selectedObjectiveId = objective.objectiveId;
            // Rows are matched by the name given in PopulateObjectives, so an objective whose row
            // was skipped as hidden still shows its hint without any row being revealed.
            foreach (GameObject row in _spawnedRows)
            {
                if (row != null && row.name == "QuestStep_" + objective.objectiveId)
                {
                    _layout?.RevealObjective(row.transform as RectTransform);
                }
            }
            SetHint(objective.ResolvedHintText, objective.ResolvedHintGraphic);
        }

        /// <summary>
        /// Outside the journal, the ready and acquired hints override any selection. Otherwise the
        /// selected objective keeps its hint while it is still visible, and the view falls back to
        /// the quest guide.
        /// </summary>
        private void RefreshSelectedHint(SpecialWeaponQuestProgressSave progress)
        {
            if (!_journalMode && progress.phase == SpecialWeaponQuestPhase.RewardAvailable)
            {
                SetHint(_settings.readyHint, _settings.mainHintGraphic);
                return;
            }

            if (!_journalMode && progress.phase == SpecialWeaponQuestPhase.Acquired)
            {
                SetHint(_settings.acquiredHint, _settings.mainHintGraphic);
                return;
            }

            // An objective that is missing or has become hidden yields null here, which clears the
            // selection through ShowMainQuestHint.
            SpecialWeaponQuestObjectiveSO objective =
                FindVisibleObjective(_selectedObjectiveId, progress);
            if (objective != null)
            {
                SetHint(objective.ResolvedHintText, objective.ResolvedHintGraphic);
                return;
            }

            ShowMainQuestHint();
        }

        /// <summary>
        /// Returns the first objective whose id matches ordinally, or null when the id is blank, no
        /// objectives exist, or the match is hidden and still locked.
        /// </summary>
        private SpecialWeaponQuestObjectiveSO FindVisibleObjective(string objectiveId,
            SpecialWeaponQuestProgressSave progress)
        {
            if (string.IsNullOrWhiteSpace(objectiveId) || _settings?.objectives == null)
            {
                return null;
            }

            for (int i = 0; i < _settings.objectives.Count; i++)
            {
                SpecialWeaponQuestObjectiveSO objective = _settings.objectives[i];
                if (objective == null
                    || !string.Equals(objective.objectiveId, objectiveId, StringComparison.Ordinal))
                {
                    continue;
                }

                bool unlocked = SpecialWeaponQuestRuntime.ArePrerequisitesComplete(progress, objective);
                // A matching objective that is hidden and locked gives null; the loop does not go
                // on to search for a later duplicate id.
                return !objective.hiddenUntilPrerequisitesComplete || unlocked ? objective : null;
            }

            return null;
        }

        /// <summary>
        /// A null text is shown as an empty string, and a null sprite hides the graphic object
        /// instead of showing a blank image.
        /// </summary>
        private void SetHint(string text, Sprite graphic)
        {
            if (hintText != null)
            {
                // The layout resizes after the text changes, so longer hints are measured with
                // their new content.
                hintText.text = text ?? string.Empty;
                _layout?.RefreshHint();
            }

            if (hintGraphic == null)
            {
                return;
            }

            hintGraphic.sprite = graphic;
            hintGraphic.preserveAspect = true;
            hintGraphic.gameObject.SetActive(graphic != null);
        }

        /// <summary>
        /// The finish button is interactable only in RewardAvailable with a reward host. Acquired
        /// quests show the acquired hint; otherwise a prompt is built that fits touch or keyboard
        /// input and the reward mode.
        /// </summary>
        private void RefreshFinishBoard(SpecialWeaponQuestProgressSave progress)
        {
            bool canOpen = progress.phase == SpecialWeaponQuestPhase.RewardAvailable;
            if (_finishButton != null)
            {
                // Journal opens pass a null host, so this stays false there even for a ready
                // reward.
                _finishButton.interactable = canOpen && _rewardHost != null;
            }

            if (finishMessageText == null)
            {
                return;
            }

            // Returning here leaves the acquired hint as the final message, without a prompt.
            if (progress.phase == SpecialWeaponQuestPhase.Acquired)
            {
                finishMessageText.text = _settings.acquiredHint;
                return;
            }

            // "Completed" is user-facing quest state; submit prompt copy remains platform-aware.
            string prompt = (Application.isMobilePlatform
                || (InputManager.HasInstance
                    && InputManager.Instance.InputForcedMode == InputManager.InputForcedModes.Mobile))
                ? "Toca el panel" : "Presiona X";
            // The wording differs only by reward mode: paid NPC offers ask the player to view the
            // offer, and other modes ask to receive the weapon.
            finishMessageText.text = _settings.rewardMode == SpecialWeaponQuestRewardMode.PaidNpcOffer
                ? $"Objetivos completados\n{prompt} para ver la oferta"
                : $"Objetivos completados\n{prompt} para recibir el arma";
        }

        /// <summary>
        /// Rechecks progress instead of trusting the displayed board, so a stale view cannot open
        /// the offer.
        /// </summary>
        private void TryOpenReward()
        {
            if (_settings == null || _rewardHost == null)
            {
                return;
            }

            SpecialWeaponQuestProgressSave progress =
                SpecialWeaponQuestRuntime.GetProgress(_settings);
            if (progress.phase != SpecialWeaponQuestPhase.RewardAvailable)
            {
                return;
            }

            PlayNavigationClip();
            // The host is captured before Close, because ReleaseOverlayState clears _rewardHost;
            // the offer then opens with the modal lock already released.
            ISpecialWeaponQuestRewardHost host = _rewardHost;
            Close();
            host.OpenSpecialWeaponRewardOffer();
        }

        /// <summary>
        /// Fills only null references by exact child name, including inactive children. Every null
        /// field triggers a full scan of the hierarchy on each call, and the first match in
        /// hierarchy order wins.
        /// </summary>
        private void ResolveReferences()
        {
            if (questMainBoard == null)
            {
                questMainBoard = FindChildObject("QuestMainBoard");
            }

            if (questFinishRoot == null)
            {
                questFinishRoot = FindChildObject("QuestFinish");
            }

            if (questFinishBoard == null)
            {
                questFinishBoard = FindChildObject("QuestFinishBoard");
            }

            if (rootCanvasGroup == null)
            {
                rootCanvasGroup = GetComponent<CanvasGroup>();
            }

            if (questStepsContainer == null)
            {
                questStepsContainer = FindChildTransform("QuestStepsContainer");
            }

            if (questStepTemplate == null)
            {
                questStepTemplate = FindChildObject("QuestStep_TEMPLATE");
            }

            if (questNameText == null)
            {
                questNameText = FindChildComponent<TMP_Text>("QuestName_TEXT");
            }

            if (questNameButton == null)
            {
                questNameButton = FindChildComponent<Button>("QuestNameContainer_Button");
            }

            if (weaponNameText == null)
            {
                weaponNameText = FindChildComponent<TMP_Text>("SpeacialWeaponName_TEXT");
            }

            if (hintText == null)
            {
                hintText = FindChildComponent<TMP_Text>("Hint_TEXT");
            }

            if (hintGraphic == null)
            {
                hintGraphic = FindChildComponent<Image>("Hint_GRAPHIC");
            }

            if (finishMessageText == null)
            {
                finishMessageText = FindChildComponent<TMP_Text>("SpecialWeapon_TEXT");
            }

            if (weaponGraphic == null)
            {
                weaponGraphic = FindChildComponent<Image>("SpecialWeapon_GRAPHIC");
            }

            if (closeButton == null)
            {
                closeButton = FindChildComponent<BaseElementInteractable>(
                    "SpecialWeaponQuestUI_CloseButton");
            }

            if (finishCloseButton == null)
            {
                finishCloseButton = FindChildComponent<BaseElementInteractable>(
                    "QuestFinish_CloseButton");
            }

            if (audioSource == null)
            {
                audioSource = FindChildComponent<AudioSource>("SpecialWeaponUI_SoundSource");
            }
        }

        /// <summary>
        /// Remove-then-add makes repeated calls leave exactly one subscription on each button.
        /// </summary>
        private void ConfigureButtons()
        {
            if (questNameButton != null)
            {
                questNameButton.onClick.RemoveListener(HandleQuestNameClicked);
                questNameButton.onClick.AddListener(HandleQuestNameClicked);
            }

            if (closeButton != null)
            {
                closeButton.SetActive(true);
                closeButton.OnButtonClicked -= HandleCloseClicked;
                closeButton.OnButtonClicked += HandleCloseClicked;
            }

            if (questFinishBoard != null)
            {
                // The finish board becomes clickable by reusing or adding a Button whose target
                // graphic is the board's own Graphic.
                _finishButton = questFinishBoard.TryGetComponent(out Button existingButton) ? existingButton
                    : questFinishBoard.AddComponent<Button>();
                _finishButton.targetGraphic = questFinishBoard.GetComponent<Graphic>();
                _finishButton.onClick.RemoveListener(TryOpenReward);
                _finishButton.onClick.AddListener(TryOpenReward);
            }

            if (finishCloseButton != null)
            {
                finishCloseButton.SetActive(true);
                finishCloseButton.OnButtonClicked -= HandleCloseClicked;
                finishCloseButton.OnButtonClicked += HandleCloseClicked;
            }
        }

        /// <summary>
        /// Mirrors ConfigureButtons so destroyed buttons do not keep delegates to this controller.
        /// </summary>
        private void UnsubscribeButtons()
        {
            if (questNameButton != null)
            {
                questNameButton.onClick.RemoveListener(HandleQuestNameClicked);
            }

            if (closeButton != null)
            {
                closeButton.OnButtonClicked -= HandleCloseClicked;
            }

            if (finishCloseButton != null)
            {
                finishCloseButton.OnButtonClicked -= HandleCloseClicked;
            }

            if (_finishButton != null)
            {
                _finishButton.onClick.RemoveListener(TryOpenReward);
            }
        }

        /// <summary>
        /// Adapter from the interactable's event signature to the shared close path.
        /// </summary>
        private void HandleCloseClicked(BaseElementInteractable sender)
        {
            CloseWithSound();
        }

        private void HandleQuestNameClicked()
        {
            PlayNavigationClip();
            ShowMainQuestHint();
        }

        /// <summary>
        /// The clip is requested before closing; Close only hides the CanvasGroup and does not stop
        /// the AudioSource.
        /// </summary>
        private void CloseWithSound()
        {
            PlayClip(closeClip);
            Close();
        }

        private void PlayNavigationClip()
        {
            PlayClip(navigationClip);
        }

        /// <summary>
        /// Missing source or clip is silently skipped, so optional sounds can be left empty.
        /// </summary>
        private void PlayClip(AudioClip clip)
        {
            if (audioSource != null && clip != null)
            {
                audioSource.PlayOneShot(clip);
            }
        }

        /// <summary>
        /// Alpha, interactable and raycast blocking change together, so a hidden overlay neither
        /// shows nor takes clicks. Without a CanvasGroup this does nothing, and visibility then
        /// depends only on the object being active.
        /// </summary>
        private void SetCanvasVisible(bool visible)
        {
            if (rootCanvasGroup == null)
            {
                return;
            }

            rootCanvasGroup.alpha = visible ? 1f : 0f;
            rootCanvasGroup.interactable = visible;
            rootCanvasGroup.blocksRaycasts = visible;
        }

        /// <summary>
        /// Only the quest on display is refreshed, matched by an ordinal comparison of quest ids;
        /// journal views with null settings ignore every progress event.
        /// </summary>
        private void HandleProgressChanged(string questId)
        {
            if (_isOpen && _settings != null
                && string.Equals(_settings.questId, questId, StringComparison.Ordinal))
            {
                Refresh();
            }
        }

        /// <summary>
        /// The controller itself is the owner key for the modal lock; ReleaseOverlayState releases
        /// it with the same key.
        /// </summary>
        private void FreezeCharacterAndHideHud()
        {
            ModalGameplayUI.Acquire(this);
        }

        /// <summary>
        /// Common teardown for Close and OnDisable; it hides the workshop, clears the open and host
        /// state and releases the lock.
        /// </summary>
        private void ReleaseOverlayState()
        {
            _workshopOpen = false;
            if (_workshop != null) _workshop.Root.gameObject.SetActive(false);
            _isOpen = false;
            _waitingForSubmitRelease = false;
            _rewardHost = null;
            ModalGameplayUI.Release(this);
            // The callback is cleared before it is invoked, so it runs once even if it reopens the
            // overlay and sets a new one.
            Action closed = _sideQuestClosed; _sideQuestClosed = null;
            closed?.Invoke();
        }

        /// <summary>
        /// Rows are deactivated before Destroy, which takes effect only at the end of the frame, so
        /// they leave the container's layout right away.
        /// </summary>
        private void ClearSpawnedRows()
        {
            for (int i = 0; i < _spawnedRows.Count; i++)
            {
                if (_spawnedRows[i] != null)
                {
                    _spawnedRows[i].SetActive(false);
                    Destroy(_spawnedRows[i]);
                }
            }

            _spawnedRows.Clear();
        }

        /// <summary>
        /// Submit means a press of the Interact action or submitKey, as reported by FuryInput.
        /// </summary>
        private bool WasSubmitPressed()
        {
            return FuryInput.WasPressed(FuryInputAction.Interact, submitKey);
        }

        private bool IsSubmitHeld()
        {
            return FuryInput.IsHeld(FuryInputAction.Interact, submitKey);
        }

        /// <summary>
        /// Searches this object and its descendants, including inactive ones, and returns the first
        /// exact name match or null.
        /// </summary>
        private Transform FindChildTransform(string childName)
        {
            Transform[] transforms = GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < transforms.Length; i++)
            {
                if (transforms[i].name == childName)
                {
                    return transforms[i];
                }
            }

            return null;
        }

        private GameObject FindChildObject(string childName)
        {
            Transform child = FindChildTransform(childName);
            return child != null ? child.gameObject : null;
        }

        /// <summary>
        /// Static form used on transforms outside this hierarchy, such as the decision panel; a
        /// null root gives null.
        /// </summary>
        private static GameObject FindChildObject(Transform root, string childName)
        {
            if (root == null)
            {
                return null;
            }

            Transform[] transforms = root.GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < transforms.Length; i++)
            {
                if (transforms[i].name == childName)
                {
                    return transforms[i].gameObject;
                }
            }

            return null;
        }

        /// <summary>
        /// Returns null when the child is missing or has no component of type T, which leaves the
        /// field for a later ResolveReferences call.
        /// </summary>
        private T FindChildComponent<T>(string childName) where T : Component
        {
            Transform child = FindChildTransform(childName);
            return child != null ? child.GetComponent<T>() : null;
        }
    }
}
