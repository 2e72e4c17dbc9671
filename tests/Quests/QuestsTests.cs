/*
 * Tests the game's quest, dialogue, tutorial, cutscene and reward systems with xUnit. Each test
 * builds its scene objects in code through the GameTest helpers, then drives them by moving the
 * player, pressing keys, invoking button handlers and stepping frames. Shared builders in the
 * class create the player, inventories, wallets, popups, panels and quest assets, so each test
 * only states what differs. The player waits far away at (0, 50, 0) and the Visit and Approach
 * helpers first move it away from a point, so each interaction begins with a fresh enter. Several
 * tests read JSON save entries or the posts a local backend received to check persistence and
 * telemetry.
 */
using System.Collections.Generic;
using System.Linq;
using GallaTix.GarsaTo.Entities;
using GallaTix.GarsaTo.Gameplay;
using GallaTix.GarsaTo.Gameplay.FinancialLessons;
using GallaTix.GarsaTo.Gameplay.Level3;
using GallaTix.GarsaTo.Gameplay.Level4;
using GallaTix.GarsaTo.UI;
using GallaTix.GarsaTo.Gameplay.SideQuests;
using GallaTix.GarsaTo.Gameplay.SpecialWeaponQuests;
using GallaTix.GarsaTo.Handlers;
using MoreMountains.InventoryEngine;
using MoreMountains.Tools;
using MoreMountains.TopDownEngine;
using PixelCrushers.DialogueSystem;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Playables;
using UnityEngine.UI;
using Xunit;

/// <summary>
/// Holds every test plus its builders; the server field exists only so Dispose can stop the backend
/// that one test starts.
/// </summary>
public class QuestsTests : GameTest
{
    /// <summary>
    /// Set only by SignedInApi, so it stays null in every test that never signs in.
    /// </summary>
    Backend.BackendServer server;

    /// <summary>
    /// Stops the local backend before the base cleanup runs; the null-conditional call lets tests
    /// that never started a server share this teardown.
    /// </summary>
    public override void Dispose()
    {
        server?.Stop();
        base.Dispose();
    }

    /// <summary>
    /// Starts a local backend with one registered account, points the Local environment at it,
    /// signs in over HTTP and gives the returned id and refresh tokens to a new ApiManager, so
    /// later API calls carry a bearer token. Returns the account's localId.
    /// </summary>
    string SignedInApi()
    {
        server = new Backend.BackendServer();
        server.AddAccount("t4@test.io", "secret1");
        server.Start();
        // SetUrls runs before the ApiManager is built, so the manager receives an asset whose URLs
        // are already set.
        var env = Asset<EnviromentSO>(("CurrentEnviroment", EnvironmentType.Local));
        env.SetUrls();
        var api = MakeWith<ApiManager>("ApiManager", ("enviroment", env));
        using var http = new System.Net.Http.HttpClient();
        // The sign-in goes straight to the local server rather than through ApiManager, and it
        // blocks on Result until the answer arrives; only the token fields of the JSON reply are
        // used.
        var answer = http.PostAsync("http://127.0.0.1:3000/v1/accounts:signInWithPassword", new System.Net.Http.StringContent("{\"email\":\"t4@test.io\",\"password\":\"secret1\"}")).Result;
        var tokens = System.Text.Json.Nodes.JsonNode.Parse(answer.Content.ReadAsStringAsync().Result);
        api.SaveBearerToken((string)tokens["idToken"], (string)tokens["refreshToken"]);
        return (string)tokens["localId"];
    }

    /// <summary>
    /// Builds a dialogue database whose items each carry a Name field and a State field of
    /// unassigned, the shape the Dialogue System's quest log reads quests from; with no arguments
    /// no quests are added.
    /// </summary>
    static DialogueDatabase QuestDatabase(params string[] quests)
    {
        var db = Asset<DialogueDatabase>();
        foreach (var q in quests) db.items.Add(new Item { fields = new List<Field> { new Field { title = "Name", value = q }, new Field { title = "State", value = "unassigned" } } });
        return db;
    }

    /// <summary>
    /// Creates the Player-tagged Character with a 0.5 by 0.5 collider so trigger zones detect it,
    /// plus a LevelManager listing only this player. Each call makes a new LevelManager.
    /// </summary>
    internal static Character Player(Vector3 at)
    {
        var c = MakeWith<Character>("Player", ("CharacterType", Character.CharacterTypes.Player));
        c.gameObject.tag = "Player";
        c.transform.position = at;
        c.gameObject.AddComponent<BoxCollider2D>().size = new Vector2(0.5f, 0.5f);
        MakeWith<LevelManager>("LevelManager", ("SceneCharacters", new List<Character> { c }));
        return c;
    }

    /// <summary>
    /// Reads the side quest save entry stored under SideQuestStateStore's key back into its data
    /// class, so asserts see exactly what was written.
    /// </summary>
    static SideQuestsSaveData SavedSideQuests() => JsonUtility.FromJson<SideQuestsSaveData>(MMSaveLoadManagerMethodJson.GetGameSaveEntry(SideQuestStateStore.SaveKey));

    [Fact]
    public void J46_SideQuestFramework_NpcDialogueStartsQuestTriggerAdvancesBindingAndSaveRecordsIt()
    {
        // Three button presses play the two greeting lines and end the dialogue, whose finish
        // event starts the quest. Advancing to stage 1 then matches the door rule, and completing
        // leaves that rule again.
        var quest = Asset<SideQuestData>(("id", "sq_well"));
        var door = new GameObject("Door");
        door.SetActive(false);
        int entered = 0;
        // The rule matches only stage 1. The test expects it to enable the door on entry and hide
        // it again once the quest leaves that stage.
        var rule = new SideQuestStateBinding.Rule { when = new SideQuestStateMatch { requireSpecificStage = true, stage = 1 }, objectsToEnable = new List<GameObject> { door }, onEnter = new UnityEvent() };
        rule.onEnter.AddListener(() => entered++);
        MakeWith<SideQuestStateBinding>("Binding", ("quest", quest), ("rules", new List<SideQuestStateBinding.Rule> { rule }));
        var trigger = MakeWith<SideQuestActionTrigger>("Trigger", ("quest", quest));

        var zone = Make<DialogueZone>("Villager");
        // The greeting matches only a not-started quest. The second binding uses a default match,
        // which the test expects to apply once the quest is active.
        var greet = new SideQuestNPC.DialogueBinding { when = new SideQuestStateMatch { state = SideQuestState.NotStarted }, lines = new[] { "Hola", "¿Me ayudas?" }, onDialogueFinished = new UnityEvent() };
        var wait = new SideQuestNPC.DialogueBinding { when = new SideQuestStateMatch(), lines = new[] { "Vuelve pronto" } };
        var npc = MakeWith<SideQuestNPC>("VillagerQuest", ("quest", quest), ("dialogueZone", zone), ("bindings", new List<SideQuestNPC.DialogueBinding> { greet, wait }));
        // Hooked up after creation because the listener needs the npc instance.
        greet.onDialogueFinished.AddListener(npc.StartThisQuest);

        // Two presses show the two greeting lines and the third ends the dialogue, firing
        // onDialogueFinished and with it StartThisQuest.
        for (int i = 0; i < 3; i++) zone.TriggerButtonAction();
        Assert.Equal(SideQuestState.Active, SideQuestManager.Instance.GetState("sq_well"));
        // Once the quest is active the zone is expected to hold only the second binding's single
        // line.
        Assert.Equal("Vuelve pronto", zone.Dialogue.Single().DialogueLine);

        // The stage goes from 0 to 1, which matches the rule: the door is enabled, onEnter fires
        // once, and the save entry records Active at stage 1.
        trigger.AdvanceStage();
        Assert.True(door.activeSelf);
        Assert.Equal(1, entered);
        var saved = SavedSideQuests().quests.Single(q => q.questId == "sq_well");
        Assert.Equal((int)SideQuestState.Active, saved.state);
        Assert.Equal(1, saved.stage);

        // Completing moves the quest out of stage-1 Active, so the rule no longer matches and the
        // door is expected to be hidden again.
        trigger.CompleteQuest();
        Assert.False(door.activeSelf);
        Assert.Equal((int)SideQuestState.Completed, SavedSideQuests().quests.Single().state);
    }

    [Fact]
    public void J46_SideQuestFramework_FailedQuestRestartsAtStageZeroCompletedIsFinalAndLevel1IdsAreNotManaged()
    {
        var manager = SideQuestManager.Instance;
        manager.StartQuest("sq_a");
        // Negative stages are clamped, so setting -3 reads back as 0.
        manager.SetStage("sq_a", -3);
        Assert.Equal(0, manager.GetStage("sq_a"));
        manager.AdvanceStage("sq_a");
        manager.AdvanceStage("sq_a");
        // Failing keeps the stage reached, here 2 after two advances from 0.
        manager.FailQuest("sq_a");
        Assert.Equal(SideQuestState.Failed, manager.GetState("sq_a"));
        Assert.Equal(2, manager.GetStage("sq_a"));
        // Starting a failed quest again restarts it at stage 0.
        manager.StartQuest("sq_a");
        Assert.Equal(0, manager.GetStage("sq_a"));

        // Completed is final: a later start and fail still leave the quest completed.
        manager.CompleteQuest("sq_a");
        manager.StartQuest("sq_a");
        manager.FailQuest("sq_a");
        Assert.True(manager.IsCompleted("sq_a"));

        // The generic manager leaves the Level 1 meal id alone: it is neither saved nor reported
        // as started.
        manager.StartQuest(Level1SideQuestRules.MealId);
        Assert.DoesNotContain(SavedSideQuests().quests, q => q.questId == Level1SideQuestRules.MealId);
        Assert.Equal(SideQuestState.NotStarted, manager.GetState(Level1SideQuestRules.MealId));
    }

    [Fact]
    public void J46_SideQuestFramework_LoadedSaveReappliesBindingsWithoutReplayingEvents()
    {
        var quest = Asset<SideQuestData>(("id", "sq_bridge"));
        var bridge = new GameObject("Bridge");
        int fired = 0;
        // The rule disables the bridge on Completed and counts onEnter calls, which tells applied
        // state apart from replayed events.
        var rule = new SideQuestStateBinding.Rule { when = new SideQuestStateMatch { state = SideQuestState.Completed }, objectsToDisable = new List<GameObject> { bridge }, onEnter = new UnityEvent() };
        rule.onEnter.AddListener(() => fired++);
        MakeWith<SideQuestStateBinding>("Binding", ("quest", quest), ("rules", new List<SideQuestStateBinding.Rule> { rule }));
        Assert.True(bridge.activeSelf);

        // A hand-built save at stage 4. Applying it should set the bridge as the rule describes
        // and restore the stage, while onEnter stays uncalled.
        var data = new SideQuestsSaveData();
        data.quests.Add(new SideQuestSaveEntry { questId = "sq_bridge", state = (int)SideQuestState.Completed, stage = 4 });
        SideQuestManager.Instance.ApplySaveData(data);
        Assert.False(bridge.activeSelf);
        Assert.Equal(0, fired);
        Assert.Equal(4, SideQuestManager.Instance.GetStage("sq_bridge"));
    }

    /// <summary>
    /// Creates an inventory with Persistent off and the given name and number of empty slots; the
    /// item assets below name these inventories as their target.
    /// </summary>
    static Inventory Bag(string name, int slots) => MakeWith<Inventory>(name, ("Content", new InventoryItem[slots]), ("Persistent", false));

    static MusgoQuestNode Musgo(int i)
    {
        // The object stays inactive while its components and fields are added, because Unity
        // delays Awake on an inactive object until it is activated. Node i sits at x = 10 * i, so
        // node 1 is at 10 and node 8 at 80.
        var go = new GameObject("Musgo" + i);
        go.SetActive(false);
        go.transform.position = new Vector3(i * 10, 0, 0);
        go.AddComponent<BoxCollider2D>().isTrigger = true;
        Set(go.AddComponent<EnvironmentDetail>(), "message", "Recuerdo " + i);
        var node = go.AddComponent<MusgoQuestNode>();
        Set(node, "musgoId", "musgo_" + i);
        go.SetActive(true);
        return node;
    }

    /// <summary>
    /// Puts the player on the point for four frames, then back at the parking spot for two, so each
    /// call produces one enter and one exit.
    /// </summary>
    static void Visit(Character player, Vector3 at)
    {
        player.transform.position = at;
        Frames(4);
        player.transform.position = new Vector3(0, 50, 0);
        Frames(2);
    }

    /// <summary>
    /// Falls back to an empty string when nothing is saved yet, so the Contains and DoesNotContain
    /// checks never receive null.
    /// </summary>
    static string SavedUpgrades() => MMSaveLoadManagerMethodJson.GetGameSaveEntry("permanentStatUpgrades") ?? "";

    [Fact]
    public void J49_MusgoQuest_EighthGuardianHeardGrantsDamageReductionAndKeyItem()
    {
        // The upgrade state is static and outlives a single test, so it is reset first.
        PermanentStatUpgradeState.ResetForNewGame();
        var player = Player(new Vector3(0, 50, 0));
        var keys = Bag("KoalaKeyInventory", 4);
        var nodes = Enumerable.Range(1, 8).Select(Musgo).ToList();
        // Seven distinct nodes are heard, then the first again. The repeat must not count, so
        // HeardCount stays 7 and no reward is given.
        foreach (var node in nodes.Take(7)) Visit(player, node.transform.position);
        Visit(player, nodes[0].transform.position);
        Assert.Equal(7, MusgoQuestState.HeardCount);
        Assert.Equal(0, keys.GetQuantity("Cash_LV2_CortezaQueRecuerda"));
        Assert.DoesNotContain("MusgoQuest", SavedUpgrades());

        // The eighth distinct node completes the quest: one key item and a saved MusgoQuest
        // upgrade carrying 0.15.
        Visit(player, nodes[7].transform.position);
        Assert.True(MusgoQuestState.IsComplete);
        Assert.Equal(1, keys.GetQuantity("Cash_LV2_CortezaQueRecuerda"));
        Assert.Contains("\"upgradeId\":\"MusgoQuest_CortezaQueRecuerda\"", SavedUpgrades());
        Assert.Contains("0.15", SavedUpgrades());
    }

    [Fact]
    public void J49_MusgoQuest_FullKeyInventoryDefersTheItemUntilAGuardianIsHeardAgain()
    {
        PermanentStatUpgradeState.ResetForNewGame();
        var player = Player(new Vector3(0, 50, 0));
        // The only key slot is filled with OldKey, which leaves no room for the reward item.
        var keys = Bag("KoalaKeyInventory", 1);
        keys.AddItem(Asset<InventoryItem>(("ItemID", "OldKey"), ("TargetInventoryName", "KoalaKeyInventory"), ("MaximumStack", 1)), 1);
        var nodes = Enumerable.Range(1, 8).Select(Musgo).ToList();
        // All eight are heard, so the quest completes and the upgrade is collected, but the key
        // item cannot be placed.
        foreach (var node in nodes) Visit(player, node.transform.position);
        Assert.True(MusgoQuestState.IsComplete);
        Assert.True(PermanentStatUpgradeState.IsCollected("MusgoQuest_CortezaQueRecuerda"));
        Assert.Equal(0, keys.GetQuantity("Cash_LV2_CortezaQueRecuerda"));

        // Once a slot is free, hearing any guardian again delivers the pending item. The second
        // revisit adds no second copy, and the heard count stays 8.
        keys.RemoveItemByID("OldKey", 1);
        Visit(player, nodes[2].transform.position);
        Visit(player, nodes[5].transform.position);
        Assert.Equal(1, keys.GetQuantity("Cash_LV2_CortezaQueRecuerda"));
        Assert.Equal(8, MusgoQuestState.HeardCount);
    }

    /// <summary>
    /// Builds an inactive popup root under the parent with Title and Description texts and the
    /// given number of option texts, Option0 upward; the factory activates these roots itself.
    /// </summary>
    static PopupFactory.Popup Popup(PopupType type, Transform parent, int options = 0)
    {
        var root = new GameObject(type.ToString());
        root.transform.SetParent(parent, false);
        root.SetActive(false);
        TextMeshProUGUI Text(string n) { var t = new GameObject(n).AddComponent<TextMeshProUGUI>(); t.transform.SetParent(root.transform, false); return t; }
        return new PopupFactory.Popup { type = type, root = root, title = Text("Title"), description = Text("Description"), options = Enumerable.Range(0, options).Select(i => (TMP_Text)Text("Option" + i)).ToArray() };
    }

    [Fact]
    public void J50_Questionnaire_PlayerAtPointAnswersPopupsQuestionnaireMarkedAndConversationStarts()
    {
        // The player gets a controller, movement and pause ability, so the questionnaire can pause
        // it and the test can later walk it with the D key.
        Make<InputManager>();
        var player = Player(new Vector3(0, 50, 0));
        player.gameObject.AddComponent<TopDownController>();
        player.gameObject.AddComponent<CharacterMovement>();
        player.gameObject.AddComponent<CharacterPause>();
        MakeWith<DialogueSystemController>("DialogueManager", ("initialDatabase", Asset<DialogueDatabase>()));
        var canvas = new GameObject("Popups");
        // The order matters for the asserts: index 0 is the instructional intro, 1 the yes-or-no
        // question and 2 the four-option question.
        var popups = new[] { Popup(PopupType.Instructional, canvas.transform), Popup(PopupType.Question, canvas.transform), Popup(PopupType.MultipleChoiceQuestion, canvas.transform, 4) };
        var factory = MakeWith<PopupFactory>("PopupFactory", ("popups", popups));
        var quiz = Asset<QuestionnarieSetupSO>(("Title", "Encuesta"), ("Description", "Responde con sinceridad"),
            ("QuestionInformation", new List<QuestionInformation> { new QuestionInformation { Title = "¿Ahorras?" } }),
            ("MultipleChoiceQuestions", new List<MultipleChoiceQuestionInformation> { new MultipleChoiceQuestionInformation { Title = "¿Cuánto?", OptionA = "Nada", OptionB = "Poco", OptionC = "Algo", OptionD = "Mucho" } }));
        var pointGo = new GameObject("Point");
        pointGo.AddComponent<BoxCollider2D>().isTrigger = true;
        var dialogue = pointGo.AddComponent<DialogueSystemTrigger>();
        dialogue.conversation = "AfterQuiz";
        var point = pointGo.AddComponent<ActiveCuestionnaireComponent>();
        point.trigger = dialogue;
        // Links the questionnaire to the point, whose DialogueSystemTrigger is expected to start
        // AfterQuiz once every answer is in.
        MakeWith<QuestionnaireHandler>("Questionnaire", ("popupFactory", factory), ("enemiesManager", Make<EnemiesManager>()), ("points", new List<QuestionnairePoints> { new QuestionnairePoints { questionnarie = quiz, point = point } }));

        // Entering the point shows the intro with the questionnaire title within two frames, and
        // by 40 more frames the player is paused.
        player.transform.position = Vector3.zero;
        Frames(2);
        Assert.True(popups[0].root.activeSelf);
        Assert.Equal("Encuesta", popups[0].title.text);
        Frames(40);
        Assert.Equal(CharacterStates.CharacterConditions.Paused, player.ConditionState.CurrentState);
        // X moves from the intro to the yes-or-no question.
        Tap(KeyCode.X);
        Assert.True(popups[1].root.activeSelf);
        // Yes answers the single yes-or-no question. The four-option popup then lists A to D, and
        // option index 3 is D, here Mucho.
        factory.AnswerYes();
        Assert.Equal("Mucho", popups[2].options[3].text);
        factory.AnswerOption(3);

        // After the last answer the questionnaire is marked answered and every popup is hidden.
        // The conversation starts and the player is released, moving right past 0.5 within 10
        // frames.
        Assert.True(quiz.IsAnswered);
        Assert.Equal(AnswerType.Yes, quiz.QuestionInformation[0].CurrentChosenAnswer);
        Assert.Equal(MultipleChoiceAnswerType.D, quiz.MultipleChoiceQuestions[0].CurrentChosenAnswer);
        Assert.All(popups, p => Assert.False(p.root.activeSelf));
        Assert.Equal("AfterQuiz", DialogueManager.instance.lastConversationStarted);
        Assert.Equal(CharacterStates.CharacterConditions.Normal, player.ConditionState.CurrentState);
        Input.SetKey(KeyCode.D, true);
        Frames(10);
        Input.SetKey(KeyCode.D, false);
        Assert.True(player.transform.position.x > 0.5f);

        // Leaving and re-entering the point must not run the answered questionnaire again.
        player.transform.position = new Vector3(0, 50, 0);
        Frames(2);
        player.transform.position = Vector3.zero;
        Frames(2);
        Assert.False(factory.IsRunning);
    }

    /// <summary>
    /// Creates a child that has a RectTransform; a null parent leaves it at the scene root.
    /// </summary>
    static RectTransform Rect(string name, Transform parent) { var g = new GameObject(name, typeof(RectTransform)); g.transform.SetParent(parent, false); return (RectTransform)g.transform; }

    /// <summary>
    /// Builds an inactive tutorial panel with Tutorials/ExplanationContainer,
    /// TutorialTitleContainer and Next, Back and Close buttons. A tutorial with Explanation_n pages
    /// and a matching title is added only when an id is given. The controller is added while
    /// inactive, so its Awake sees the finished hierarchy.
    /// </summary>
    static TutorialPanelController TutorialPanel(string tutorialId = null, int pages = 0)
    {
        var go = new GameObject("TutorialPanel", typeof(RectTransform));
        go.SetActive(false);
        go.AddComponent<CanvasGroup>();
        var container = Rect("ExplanationContainer", Rect("Tutorials", go.transform));
        var titles = Rect("TutorialTitleContainer", go.transform);
        if (tutorialId != null)
        {
            var tutorial = Rect(tutorialId, container);
            for (int i = 0; i < pages; i++) Rect("Explanation_" + i, tutorial);
            Rect(tutorialId, titles);
        }
        foreach (var b in new[] { "NextButton", "BackButton", "CloseButton" }) Rect(b, go.transform).gameObject.AddComponent<Button>();
        var panel = go.AddComponent<TutorialPanelController>();
        go.SetActive(true);
        return panel;
    }

    /// <summary>
    /// Invokes onClick on the first button under root that has the given name, including buttons on
    /// inactive objects.
    /// </summary>
    static void Press(Component root, string button) => root.GetComponentsInChildren<Button>(true).First(b => b.name == button).onClick.Invoke();

    [Fact]
    public void J52_Tutorials_ShowEventOpensRequestedPageButtonsNavigateAndOtherPanelsCloseIt()
    {
        var panel = TutorialPanel("LVL1_Bank", 3);
        var pages = Enumerable.Range(0, 3).Select(i => panel.transform.Find("Tutorials/ExplanationContainer/LVL1_Bank/Explanation_" + i).gameObject).ToArray();
        var hidden = new List<string>();
        // Records the id each time the panel reports a tutorial hidden.
        panel.TutorialHidden.AddListener(hidden.Add);
        Assert.False(panel.IsShowing);

        // Asking for page 9 of a three-page tutorial is expected to clamp to the last page, index
        // 2, and show only that page.
        TutorialPanelEvent.Show("LVL1_Bank", 9);
        Assert.Equal("LVL1_Bank", panel.CurrentTutorialId);
        Assert.Equal(2, panel.CurrentExplanationIndex);
        Assert.True(pages[2].activeSelf && !pages[0].activeSelf);
        // Three back presses from index 2 stop at 0 rather than going below it.
        Press(panel, "BackButton");
        Press(panel, "BackButton");
        Press(panel, "BackButton");
        Assert.Equal(0, panel.CurrentExplanationIndex);
        Press(panel, "NextButton");
        // Showing the same tutorial with false as the third argument is expected to keep the
        // current page, 1, instead of jumping to the requested 0.
        TutorialPanelEvent.Show("LVL1_Bank", 0, false);
        Assert.Equal(1, panel.CurrentExplanationIndex);
        Assert.True(pages[1].activeSelf);

        // Opening the minimap is expected to close the panel within 30 frames and report the
        // hidden id exactly once.
        UIEvent.Trigger(UIEventTypes.OpenMinimap, null);
        Frames(30);
        Assert.False(panel.IsShowing);
        Assert.Equal(new[] { "LVL1_Bank" }, hidden);
        // An id with no matching page container does not open the panel.
        TutorialPanelEvent.Show("Missing");
        Assert.False(panel.IsShowing);
    }

    [Fact]
    public void J52_Tutorials_InstructionsPanelPausesAfterTwoSecondsAndCloseResumes()
    {
        var group = Make<CanvasGroup>("Instructions");
        var close = Make<Button>("Close");
        // The popup is expected to stay hidden for the first 60 frames. Within 120 more it shows
        // at full alpha and pauses the game by setting timeScale to 0.
        MakeWith<InstructionsPanel>("InstructionsPanel", ("closePopUp", close), ("instructionsPopUp", group));
        Frames(60);
        Assert.Equal(0f, group.alpha);
        Assert.True(Until(() => Time.timeScale == 0f, 120));
        Assert.Equal(1f, group.alpha);
        // Closing restores timeScale to 1 and stops the popup from blocking raycasts.
        close.onClick.Invoke();
        Assert.Equal(1f, Time.timeScale);
        Assert.False(group.blocksRaycasts);
    }

    /// <summary>
    /// Builds an item asset whose id and name are both id. By default it targets the main inventory
    /// with a stack limit of 10.
    /// </summary>
    internal static InventoryItem Item(string id, string inventory = "KoalaMainInventory", int stack = 10) =>
        Asset<InventoryItem>(("ItemID", id), ("ItemName", id), ("TargetInventoryName", inventory), ("MaximumStack", stack));

    [Fact]
    public void J54_LegacyMissions_NpcGivesItemsThenTakesRequiredOnesAndCompletesTheMission()
    {
        Player(new Vector3(0, 50, 0));
        var bag = Bag("KoalaMainInventory", 6);
        var seeds = Item("Seeds");
        var corn = Item("Corn");
        var coins = Item("CoinBag");
        var fence = new GameObject("Fence");
        var zone = Make<DialogueZone>("Oma");
        var npc = MakeWith<NPC>("OmaNpc", ("dialogueZone", zone));
        // Oma gives Seeds after her two main lines, then waits for 2 Corn. On completion she takes
        // them, gives a CoinBag and disables the fence.
        var data = new NPCData { id = "oma", npc = npc, mainDialogues = new List<string> { "Hola", "Siembra esto" }, permanentDialog = new List<string> { "¿Y el maíz?" },
            endDialog = new List<string> { "¡Gracias!" }, missionTitle = "Ayuda a Oma", givenItems = new List<InventoryItem> { seeds },
            itemsToComplete = new List<ItemToComplete> { new ItemToComplete { item = corn, quantity = 2 } }, givenItemsAfterCompleteMission = new List<InventoryItem> { coins },
            objectsToEnable = new List<GameObject>(), objectsToDisable = new List<GameObject> { fence }, idNextNPCs = new List<string>() };
        var mission = new Mission { missionId = "m1", npcs = new List<NPCData> { data }, onMissionCompleted = new UnityEvent() };
        int completed = 0;
        mission.onMissionCompleted.AddListener(() => completed++);
        var questText = Make<Text>("QuestText");
        var ui = MakeWith<UI_Quests>("UIQuests", ("questText", questText), ("questsPanel", Rect("QuestPanel", null)));
        var log = MakeWith<MissionLog>("Log", ("missionsLog", Make<TextMeshProUGUI>("LogText")));
        // The missions manager gets the mission list, a quests manager wired to the quest UI, the
        // bag as game inventory, the log and a status bar image.
        var missions = MakeWith<MissionsManager>("Missions", ("mainMissions", new List<Mission> { mission }), ("quests", MakeWith<QuestsManager>("Quests", ("quests", new List<QuestData>()), ("uiQuests", ui))),
            ("itemPicker", Make<ItemPicker>("Picker")), ("gameInventory", bag), ("missionLog", log), ("controlStatusMission", Make<Image>("Bar")));
        // Two frames after loading let the new objects start before the button presses.
        missions.LoadMission(null, npc.transform);
        Frames(2);

        // Two presses show the main lines and the third ends them. Seeds is given and listed in
        // the quest text, the zone switches to the permanent line, and the NPC waits for items.
        for (int i = 0; i < 3; i++) zone.TriggerButtonAction();
        Assert.Equal(1, bag.GetQuantity("Seeds"));
        Assert.Contains("Seeds", questText.text);
        Assert.Equal("¿Y el maíz?", zone.Dialogue.Single().DialogueLine);
        Assert.Equal(NPCState.WaitingForItemsToComplete, (NPCState)npc.GetNPCState().status);

        // One Corn of the two needed: talking again takes nothing and does not complete the
        // mission.
        bag.AddItem(corn, 1);
        for (int i = 0; i < 2; i++) zone.TriggerButtonAction();
        Assert.Equal(1, bag.GetQuantity("Corn"));
        Assert.Equal(0, completed);

        // With 3 Corn the next press shows the end line and the one after completes. 2 Corn are
        // taken, leaving 1, the CoinBag is given, the fence is hidden and onMissionCompleted fires
        // once.
        bag.AddItem(corn, 2);
        zone.TriggerButtonAction();
        Assert.Equal("¡Gracias!", zone.CurrentLine);
        zone.TriggerButtonAction();
        Assert.Equal(1, bag.GetQuantity("Corn"));
        Assert.Equal(1, bag.GetQuantity("CoinBag"));
        Assert.False(fence.activeSelf);
        Assert.Equal(1, completed);
        Assert.Equal((int)MissionStatus.Completed, missions.GetMissionsData().missions.Single().missionStatus);
    }

    [Fact]
    public void J53_Captions_DetailLinesAdvanceWithXUpToFourAndSubtitleIsNotStolen()
    {
        var player = Player(new Vector3(0, 50, 0));
        var guard = ConversationRuntimeGuard.Instance;
        // A second detail is placed 0.6 from the first, and the player at 0.3 stands between them.
        // The caption is expected to stay with the first detail and never become Otro.
        var detail = AtTrigger<EnvironmentDetail>(Vector3.zero, ("speakerName", "Cartel"), ("message", "Uno"), ("additionalMessages", new[] { "Dos", "Tres", "Cuatro", "Cinco" }));
        AtTrigger<EnvironmentDetail>(new Vector3(0.6f, 0, 0), ("message", "Otro"));
        int shown = 0;
        detail.Shown += () => shown++;
        player.transform.position = new Vector3(0.3f, 0, 0);
        Frames(2);
        Assert.Equal("Uno", guard.CurrentText);
        Assert.Equal("Cartel", guard.CurrentSpeaker);
        var seen = new List<string>();
        // Each X tap advances one line after Uno: Dos, Tres, Cuatro, and a fourth tap leaves
        // Cuatro. So at most four lines are shown, Cinco never, and Shown fires only once.
        for (int i = 0; i < 4; i++) { Tap(KeyCode.X); Frames(); seen.Add(guard.CurrentText); }
        Assert.Equal(new[] { "Dos", "Tres", "Cuatro", "Cuatro" }, seen);
        Assert.Equal(1, shown);

        // Leaving clears the caption, and the detail stops showing.
        player.transform.position = new Vector3(0, 50, 0);
        Frames(2);
        Assert.Null(guard.CurrentText);
        Assert.False(detail.IsShowingDetail);
    }

    [Fact]
    public void J53_Captions_PermitGateHintTellsWhetherThePermitIsHeld()
    {
        var player = Player(new Vector3(0, 50, 0));
        var guard = ConversationRuntimeGuard.Instance;
        var keys = Bag("KoalaKeyInventory", 2);
        var permit = Item("PermisoAgua", "KoalaKeyInventory", 1);
        // The permit is passed as the fallback item. Without it in the key inventory the hint
        // shows the closed message; after it is added, a fresh entry shows the open one.
        AtTrigger<PermitGateHintInteractable>(Vector3.zero, ("fallbackPermitItem", permit), ("closedMessage", "Cerrado"), ("openMessage", "Abierto"));
        player.transform.position = Vector3.zero;
        Frames(2);
        Assert.Equal("Cerrado", guard.CurrentText);
        player.transform.position = new Vector3(0, 50, 0);
        Frames(2);
        Assert.Null(guard.CurrentText);
        keys.AddItem(permit, 1);
        player.transform.position = Vector3.zero;
        Frames(2);
        Assert.Equal("Abierto", guard.CurrentText);
    }

    [Fact]
    public void J53_Companions_PomiZoneSpawnsOneBirdThatFlysInFollowsAndLeavesOnExit()
    {
        var player = Player(new Vector3(0, 50, 0));
        var prefab = Resources.Load<GameObject>("Prefabs/PomiBird");
        // The prefab loaded from Resources gets its animator, trigger collider, detail and follow
        // components here, before the zone spawns from it.
        prefab.AddComponent<Animator>();
        prefab.AddComponent<BoxCollider2D>().isTrigger = true;
        prefab.AddComponent<EnvironmentDetail>();
        prefab.AddComponent<PomiFollow>();
        AtTrigger<PomiZone>(Vector3.zero, ("_birdCompanionPrefab", prefab), ("_message", "¡Pío!"));
        // Entering and then moving inside the zone must still spawn exactly one bird, which
        // carries the zone's message.
        player.transform.position = Vector3.zero;
        Frames(2);
        player.transform.position = new Vector3(0.2f, 0, 0);
        Frames(2);
        var bird = Object.FindObjectsOfType<PomiFollow>().Single();
        Assert.Equal("¡Pío!", Get<string>(bird.GetComponent<EnvironmentDetail>(), "message"));
        // _state is read by reflection and compared by name. The bird is expected to reach
        // Following within 300 frames and stay within 3 units of the player.
        Assert.True(Until(() => Get<object>(bird, "_state").ToString() == "Following", 300));
        Assert.True(Vector2.Distance(bird.transform.position, player.transform.position) < 3f);

        player.transform.position = new Vector3(0, 50, 0);
        // Unity's overloaded null check turns true once the bird is destroyed, which is expected
        // within 300 frames of leaving.
        Assert.True(Until(() => bird == null, 300));
        Assert.Empty(Object.FindObjectsOfType<PomiFollow>());
    }

    /// <summary>
    /// Builds a director that does not play on awake and holds a 0.5 second playable, plus a
    /// timeline controller for the given gender index and video name.
    /// </summary>
    static TimelineController Timeline(int gender, string video, out PlayableDirector director)
    {
        director = MakeWith<PlayableDirector>("Director" + gender, ("playOnAwake", false), ("playableAsset", Asset<PlayableAsset>(("duration", 0.5))));
        return MakeWith<TimelineController>("Timeline" + gender, ("director", director), ("gender", gender), ("videoReferenceSO", Asset<VideoReferenceSO>(("videoName", video))));
    }

    [Fact]
    public void J51_Cutscenes_TimelineForSelectedGenderPlaysOnceAndIsMarkedWatched()
    {
        var male = Timeline(0, "Intro_M", out var maleDirector);
        var female = Timeline(1, "Intro_F", out var femaleDirector);
        // With genderSelection 1, only the controller whose gender is 1 is expected to play, and
        // finishing marks only Intro_F as watched.
        var manager = MakeWith<TimelineManager>("Timelines", ("mGenderSelectedSO", Asset<CharacterGenderSelectedSO>(("genderSelection", 1))), ("timelineControllers", new[] { male, female }));
        int finished = 0;
        manager.OnFinished += () => finished++;
        manager.PlayTimelineAccordingGenre();
        Assert.Equal(PlayState.Playing, femaleDirector.state);
        Assert.NotEqual(PlayState.Playing, maleDirector.state);
        Assert.True(Until(() => finished == 1, 120));
        Assert.True(CinematicWatchStateStore.IsWatched("Intro_F"));
        Assert.False(CinematicWatchStateStore.IsWatched("Intro_M"));

        // A second call on the watched cinematic is expected to raise OnFinished at once without
        // playing the director again.
        manager.PlayTimelineAccordingGenre();
        Assert.Equal(2, finished);
        Assert.NotEqual(PlayState.Playing, femaleDirector.state);
    }

    /// <summary>
    /// Places a narrative trigger at the origin that activates the given object afterwards, holding
    /// the black fade for 0.2 seconds.
    /// </summary>
    static NarrativeSequenceTrigger Narrative(GameObject after) => AtTrigger<NarrativeSequenceTrigger>(Vector3.zero, ("objectToActivateAfter", after), ("fadeBlackHoldTime", 0.2f));

    [Fact]
    public void J51_Cutscenes_NarrativeTriggerWoundsPlayerToTenPercentOnceAndSavesCompletion()
    {
        var player = Player(new Vector3(0, 50, 0));
        // Health of 80 out of 80, placed under the player's transform.
        var health = MakeWith<Health>("PlayerHealth", ("InitialHealth", 80f), ("MaximumHealth", 80f), ("DestroyOnDeath", false));
        health.transform.SetParent(player.transform, false);
        var after = new GameObject("AfterNarrative");
        var trigger = Narrative(after);
        Assert.False(after.activeSelf);

        // Entering starts the sequence within 10 frames and freezes the player. When it ends,
        // health is 8, ten percent of 80; the follow-up object is active, the player is Normal
        // again and the save marks completion.
        player.transform.position = Vector3.zero;
        Assert.True(Until(() => trigger.IsSequenceInProgress, 10));
        Assert.Equal(CharacterStates.CharacterConditions.Frozen, player.ConditionState.CurrentState);
        Assert.True(Until(() => !trigger.IsSequenceInProgress, 900));
        Assert.Equal(8f, health.CurrentHealth, 3);
        Assert.True(after.activeSelf);
        Assert.Equal(CharacterStates.CharacterConditions.Normal, player.ConditionState.CurrentState);
        Assert.Contains("\"hasCompleted\":true", trigger.OnSave());

        // Health is refilled and the player re-enters: a completed trigger must not run again or
        // wound the player.
        health.SetHealth(80f);
        player.transform.position = new Vector3(0, 50, 0);
        Frames(2);
        player.transform.position = Vector3.zero;
        Frames(10);
        Assert.False(trigger.IsSequenceInProgress);
        Assert.Equal(80f, health.CurrentHealth);
    }

    [Fact]
    public void J51_Cutscenes_NarrativeTriggerWithoutPlayersYetCanStillPlayLater()
    {
        // The LevelManager starts with no players. A Player-tagged walker without a Character sits
        // at the origin, on the trigger, for three frames and then leaves.
        var level = MakeWith<LevelManager>("LevelManager");
        var trigger = Narrative(new GameObject("AfterNarrative"));
        var walker = new GameObject("Walker");
        walker.tag = "Player";
        walker.AddComponent<BoxCollider2D>();
        Frames(3);
        walker.transform.position = new Vector3(0, 50, 0);
        Frames(2);
        // A real player added to the level's Players list afterwards must still start the sequence
        // on entry, so the walker's visit must not use it up.
        var player = Player(new Vector3(0, 50, 0));
        level.Players.Add(player);
        player.transform.position = Vector3.zero;
        Assert.True(Until(() => trigger.IsSequenceInProgress, 10));
    }

    [Fact]
    public void J51_Cutscenes_GeneratorCinematicSetsQuestStatesHoldsPlayerAndReleasesIntoTheEncounter()
    {
        MakeWith<DialogueSystemController>("DialogueManager", ("initialDatabase", Asset<DialogueDatabase>()));
        var player = Player(Vector3.zero);
        var enemies = new GameObject("Enemies");
        var orc = MakeWith<Health>("Orc", ("InitialHealth", 10f), ("MaximumHealth", 10f));
        orc.transform.SetParent(enemies.transform, false);
        enemies.SetActive(false);
        var director = MakeWith<PlayableDirector>("Director", ("playOnAwake", false), ("playableAsset", Asset<PlayableAsset>(("duration", 0.5))));
        var events = new List<string>();
        var listener = new GameEventRecorder(events);
        // The entry state is set before the handoff exists, so the cinematic has an active entry
        // to mark a success.
        QuestLog.SetQuestEntryState("FrontOrCGenerator", 1, QuestState.Active);
        MakeWith<Level3GeneratorEncounterHandoff>("Handoff", ("director", director), ("levelManager", LevelManager.Instance), ("enemiesRoot", enemies.transform), ("encounterEnemies", new[] { orc }));
        // One frame lets the handoff start before the director plays.
        Frames();

        // Playing fails InfiltrateORCGenerator and its entry 2 and freezes the player. When the
        // cinematic ends, the player is released, the enemies are activated and ShowCinematic then
        // CloseCinematic are sent.
        director.Play();
        Assert.Equal(QuestState.Failure, QuestLog.GetQuestState("InfiltrateORCGenerator"));
        Assert.Equal(QuestState.Failure, QuestLog.GetQuestEntryState("InfiltrateORCGenerator", 2));
        Assert.Equal(QuestState.Success, QuestLog.GetQuestEntryState("FrontOrCGenerator", 1));
        Assert.Equal(CharacterStates.CharacterConditions.Frozen, player.ConditionState.CurrentState);
        Assert.True(Until(() => player.ConditionState.CurrentState == CharacterStates.CharacterConditions.Normal, 120));
        Assert.True(enemies.activeSelf);
        Assert.Equal(new[] { "ShowCinematic", "CloseCinematic" }, events);
        listener.Stop();
    }

    /// <summary>
    /// Records, in order, the names of game events that contain Cinematic. It starts listening when
    /// built and keeps receiving events until Stop is called.
    /// </summary>
    sealed class GameEventRecorder : MMEventListener<MMGameEvent>
    {
        readonly List<string> _events;
        public GameEventRecorder(List<string> events) { _events = events; this.MMEventStartListening<MMGameEvent>(); }
        public void OnMMEvent(MMGameEvent e) { if (e.EventName.Contains("Cinematic")) _events.Add(e.EventName); }
        public void Stop() => this.MMEventStopListening<MMGameEvent>();
    }

    /// <summary>
    /// Creates one-slot money inventories for common and orc coins and a MoneyHandler with coin
    /// items loaded from Resources, then adds the starting common coins.
    /// </summary>
    static MoneyHandler Wallet(int coins)
    {
        Bag("KoalaMoneyInventory", 1);
        Bag("KoalaOrcMoneyInventory", 1);
        var money = MakeWith<MoneyHandler>("Money", ("coinReference", Resources.Load<InventoryItem>("Items/Coin")), ("orcCoinReference", Resources.Load<InventoryItem>("Items/Orc_Coin")));
        money.AddCommonMoney(coins);
        return money;
    }

    /// <summary>
    /// Builds an inactive decision panel with a BuenOjo content root, an Answers container holding
    /// a button template with an Answer_TEXT label, and a Confirm button. The private fields are
    /// set by reflection before activation, so the panel's Awake sees them.
    /// </summary>
    internal static NPCOfferDecisionPanel BuenOjoPanel()
    {
        var go = new GameObject("DecisionPanel-NPC", typeof(RectTransform));
        go.SetActive(false);
        var content = Rect("BuenOjo", go.transform).gameObject;
        var template = Rect("Template", Rect("Answers", content.transform)).gameObject;
        template.AddComponent<Image>();
        template.AddComponent<Button>();
        Rect("Answer_TEXT", template.transform).gameObject.AddComponent<TextMeshProUGUI>();
        var panel = go.AddComponent<NPCOfferDecisionPanel>();
        Set(panel, "buenOjoContentRoot", content);
        Set(panel, "buenOjoAnswerContainer", template.transform.parent);
        Set(panel, "buenOjoAnswerTemplate", template);
        Set(panel, "buenOjoConfirmButton", Rect("Confirm", content.transform).gameObject.AddComponent<Button>());
        go.SetActive(true);
        return panel;
    }

    internal static void Answer(NPCOfferDecisionPanel panel, string text)
    {
        // Clicks the first button whose label equals text; the null-conditional skips buttons
        // without a label. It then waits a frame and presses confirm.
        panel.GetComponentsInChildren<Button>().First(b => b.GetComponentInChildren<TextMeshProUGUI>()?.text == text).onClick.Invoke();
        Frames();
        Get<Button>(panel, "buenOjoConfirmButton").onClick.Invoke();
    }

    // The lesson shipped in Resources/FinancialLessons, which the scene's NPC refers to.
    static FinancialLessonDefinition Lesson() => Resources.Load<FinancialLessonDefinition>("FinancialLessons/FinancialLesson_LVL1_InterestRates");

    // The Buen Ojo section of the tutorial panel: the explanation with its index button, and the index with its row template.
    static BuenOjoSectionController BuenOjoSection()
    {
        var go = new GameObject("BuenOjoSection", typeof(RectTransform));
        // A fresh tutorial panel with no tutorial pages serves as the parent.
        go.transform.SetParent(TutorialPanel().transform, false);
        // The LessonIndex_LessonNameContainer row, with an image and a Label, is the row template;
        // the test later looks for buttons whose names end in _Level_ and a number.
        var row = Rect("LessonIndex_LessonNameContainer", Rect("LessonIndex_VerticalLayoutGroup", Rect("BuenOjo_Index", go.transform))).gameObject;
        row.AddComponent<Image>();
        Rect("Label", row.transform).gameObject.AddComponent<TextMeshProUGUI>();
        Rect("BackToIndex_Button", Rect("BuenOjo_Explanations", go.transform)).gameObject.AddComponent<Button>();
        return go.AddComponent<BuenOjoSectionController>();
    }

    /// <summary>
    /// Moves the player to the parking spot and waits, then onto the point and waits, then taps X,
    /// so every call interacts after a fresh enter.
    /// </summary>
    internal static void Approach(Character player, Vector3 at)
    {
        player.transform.position = new Vector3(0, 50, 0);
        Frames(2);
        player.transform.position = at;
        Frames(2);
        Tap(KeyCode.X);
    }

    [Fact]
    public void J48_FinancialQuiz_SecondAttemptRightAnswerPaysFortyOnceAndTheIndexListsItMastered()
    {
        var player = Player(new Vector3(0, 50, 0));
        var money = Wallet(0);
        var panel = BuenOjoPanel();
        // Answers keep their defined order so the texts below are stable. The short alert lets the
        // panel close within the 60-frame waits.
        var npc = AtTrigger<FinancialLessonInteractable>(Vector3.zero, ("lesson", Lesson()), ("randomizeAnswerOrder", false), ("resultAlertDuration", 0.1f));
        Approach(player, Vector3.zero);
        Assert.True(panel.IsOpen);
        // $120 is wrong, so one attempt is used and no coins are paid.
        Answer(panel, "$120");
        Assert.True(Until(() => !panel.IsOpen, 60));
        Assert.Equal(1, npc.AttemptsUsed);
        Assert.Equal(0, money.CoinsQuantity);

        Approach(player, Vector3.zero);
        // $110 on the second attempt is right: it pays 40 coins and marks both completion and
        // reward.
        Answer(panel, "$110");
        Assert.True(Until(() => !panel.IsOpen, 60));
        Assert.Equal(40, money.CoinsQuantity);
        Assert.True(npc.IsCompleted && npc.IsRewardGranted);

        // Once the lesson is completed, another approach does not open the panel and pays nothing
        // more.
        var section = BuenOjoSection();
        Approach(player, Vector3.zero);
        Assert.False(panel.IsOpen);
        Assert.Equal(40, money.CoinsQuantity);
        // The save keeps the two attempts.
        Assert.Contains("\"attemptsUsed\":2", npc.OnSave());
        // The back button opens the index, which lists level rows up to _Level_3. Opening level 1
        // shows this lesson's row marked DOMINADA.
        Press(section, "BackToIndex_Button");
        Assert.Contains(section.GetComponentsInChildren<Button>(), b => b.name.EndsWith("_Level_3"));
        Press(section, "LessonIndex_LessonNameContainer_Level_1");
        Assert.Contains("DOMINADA", section.GetComponentsInChildren<Button>().First(b => b.name.EndsWith("_" + npc.Lesson.LessonId)).GetComponentInChildren<TextMeshProUGUI>().text);
    }

    [Fact]
    public void J48_FinancialQuiz_ThreeWrongAnswersEndWithoutRewardAndProgressReloads()
    {
        var player = Player(new Vector3(0, 50, 0));
        var money = Wallet(0);
        var panel = BuenOjoPanel();
        var npc = AtTrigger<FinancialLessonInteractable>(Vector3.zero, ("lesson", Lesson()), ("randomizeAnswerOrder", false), ("resultAlertDuration", 0.1f));
        // Three wrong answers, one of them repeated, use every attempt. The lesson ends completed
        // without a reward and no coins.
        foreach (var wrong in new[] { "$100", "$120", "$100" })
        {
            Approach(player, Vector3.zero);
            Answer(panel, wrong);
            Assert.True(Until(() => !panel.IsOpen, 60));
        }
        Assert.True(npc.IsCompleted);
        Assert.False(npc.IsRewardGranted);
        Assert.Equal(0, money.CoinsQuantity);

        // A second interactable loads the first one's save and is expected to report the same 3
        // attempts, completion and no reward.
        var fresh = AtTrigger<FinancialLessonInteractable>(new Vector3(20, 0, 0), ("lesson", Lesson()));
        fresh.OnLoad(npc.OnSave());
        Assert.Equal(3, fresh.AttemptsUsed);
        Assert.True(fresh.IsCompleted);
        Assert.False(fresh.IsRewardGranted);
    }

    /// <summary>
    /// Builds the overlay SpecialWeaponQuestUIController expects by root name: a Canvas with a
    /// CanvasGroup, Boards holding QuestMainBoard and a quest name button with its text, and
    /// QuestFinish.
    /// </summary>
    internal static void QuestUI()
    {
        var root = new GameObject(SpecialWeaponQuestUIController.ExpectedRootName, typeof(RectTransform));
        root.AddComponent<Canvas>();
        root.AddComponent<CanvasGroup>();
        var boards = Rect("Boards", root.transform);
        Rect("QuestMainBoard", boards).gameObject.AddComponent<Image>();
        Rect("QuestFinish", root.transform);
        var name = Rect("QuestNameContainer_Button", boards).gameObject;
        name.AddComponent<Image>();
        name.AddComponent<Button>();
        Rect("QuestName_TEXT", name.transform).gameObject.AddComponent<TextMeshProUGUI>();
    }

    /// <summary>
    /// A quest with two objectives: find_forge, completed by an external signal and returned
    /// through signal, and bring_ore, a turn-in of 2 Ore. The reward is Hammer_Tier0 for the key
    /// inventory, sold as a paid NPC offer at 30.
    /// </summary>
    static SpecialWeaponQuestSettingsSO HammerQuest(out SpecialWeaponQuestObjectiveSO signal)
    {
        signal = Asset<SpecialWeaponQuestObjectiveSO>(("objectiveId", "find_forge"), ("objectiveType", SpecialWeaponQuestObjectiveType.ExternalSignal));
        var ore = Asset<SpecialWeaponQuestObjectiveSO>(("objectiveId", "bring_ore"), ("objectiveType", SpecialWeaponQuestObjectiveType.InventoryItem),
            ("requiredItem", Item("Ore")), ("requiredQuantity", 2), ("itemRequirementMode", SpecialWeaponQuestItemRequirementMode.TurnIn));
        return Asset<SpecialWeaponQuestSettingsSO>(("questId", "hammer"), ("invitationText", "¿Me ayudas?"), ("tier0RewardItem", Item("Hammer_Tier0", "KoalaKeyInventory", 1)),
            ("rewardMode", SpecialWeaponQuestRewardMode.PaidNpcOffer), ("rewardPrice", 30), ("objectives", new List<SpecialWeaponQuestObjectiveSO> { signal, ore }));
    }

    [Fact]
    public void J47_SpecialWeaponQuest_InvitationObjectivesAndPaidRewardGiveTheWeapon()
    {
        var player = Player(new Vector3(0, 50, 0));
        var money = Wallet(100);
        var bag = Bag("KoalaMainInventory", 4);
        var keys = Bag("KoalaKeyInventory", 2);
        QuestUI();
        // A bare decision panel; each offer is accepted by calling HandleConfirm by reflection
        // with null.
        var panel = MakeWith<NPCOfferDecisionPanel>("DecisionPanel-NPC");
        var quest = HammerQuest(out var signal);
        AtTrigger<SpecialWeaponQuestNpcInteractable>(Vector3.zero, ("quest", quest), ("promptMessage", "Busco ayuda"));

        // The first approach opens the invitation. Confirming makes the quest Active and opens the
        // overlay, which Escape closes.
        Approach(player, Vector3.zero);
        Assert.True(panel.IsOpen);
        Call(panel, "HandleConfirm", (object)null);
        Assert.Equal(SpecialWeaponQuestPhase.Active, SpecialWeaponQuestRuntime.GetProgress(quest).phase);
        Assert.True(SpecialWeaponQuestUIController.IsAnyOpen);
        Tap(KeyCode.Escape);
        Assert.False(SpecialWeaponQuestUIController.IsAnyOpen);

        // Completing the signal objective and holding 3 Ore is expected to make the reward
        // available, and the next approach shows it in the overlay.
        MakeWith<SpecialWeaponQuestObjectiveTrigger>("ForgeTrigger", ("quest", quest), ("objective", signal)).CompleteObjective();
        bag.AddItem(Item("Ore"), 3);
        Approach(player, Vector3.zero);
        Assert.True(SpecialWeaponQuestUIController.IsAnyOpen);
        Assert.Equal(SpecialWeaponQuestPhase.RewardAvailable, SpecialWeaponQuestRuntime.GetProgress(quest).phase);
        // After a frame, X opens the paid offer and confirming buys it.
        Frames();
        Tap(KeyCode.X);
        Assert.True(panel.IsOpen);
        Call(panel, "HandleConfirm", (object)null);

        // Worked numbers: 2 of the 3 Ore are turned in, leaving 1, and the price of 30 takes 100
        // coins down to 70.
        Assert.Equal(SpecialWeaponQuestPhase.Acquired, SpecialWeaponQuestRuntime.GetProgress(quest).phase);
        Assert.Equal(1, keys.GetQuantity("Hammer_Tier0"));
        Assert.Equal(1, bag.GetQuantity("Ore"));
        Assert.Equal(70, money.CoinsQuantity);
    }

    [Fact]
    public void J47_SpecialWeaponQuest_OverlayWhoseRootStartsInactiveShowsOnAcceptAndEscapeClosesIt()
    {
        var player = Player(new Vector3(0, 50, 0));
        Bag("KoalaMainInventory", 4);
        QuestUI();
        var root = GameObject.Find(SpecialWeaponQuestUIController.ExpectedRootName);
        // The overlay root is deactivated before the quest is accepted; accepting is expected to
        // activate it again.
        root.SetActive(false);
        var panel = MakeWith<NPCOfferDecisionPanel>("DecisionPanel-NPC");
        AtTrigger<SpecialWeaponQuestNpcInteractable>(Vector3.zero, ("quest", HammerQuest(out _)));

        Approach(player, Vector3.zero);
        Call(panel, "HandleConfirm", (object)null);
        Assert.True(root.activeSelf);
        Tap(KeyCode.Escape);
        Assert.False(SpecialWeaponQuestUIController.IsAnyOpen);
    }

    // The Level 4 fire quest shipped in Resources/SpecialWeaponQuests, which the scene's NPC refers to.
    [Fact]
    public void J47_SpecialWeaponQuest_FireQuestInTheJournalShrinesAndMetalWatchedGiveTheFlamethrowerAndEndTheHeat()
    {
        var player = Player(new Vector3(0, 50, 0));
        var bag = Bag("KoalaMainInventory", 4);
        var keys = Bag("KoalaKeyInventory", 2);
        QuestUI();
        var panel = MakeWith<NPCOfferDecisionPanel>("DecisionPanel-NPC");
        // The fire quest asset from Resources, eight shrine targets, and the bridge and progress
        // monitor, which are expected to turn shrine and inventory changes into quest progress.
        var fire = Resources.Load<SpecialWeaponQuestSettingsSO>("SpecialWeaponQuests/Level4Fire");
        AtTrigger<SpecialWeaponQuestNpcInteractable>(Vector3.zero, ("quest", fire));
        var shrines = Enumerable.Range(0, 8).Select(i => MakeWith<AshRouteShrineTarget>("Shrine" + i, ("shrineId", "shrine" + i))).ToArray();
        Make<SpecialWeaponAshRouteBridge>();
        Make<SpecialWeaponQuestProgressMonitor>();

        Approach(player, Vector3.zero);
        Call(panel, "HandleConfirm", (object)null);
        Tap(KeyCode.Escape);
        // After acceptance the journal opens, and its Weapons tab lists a button named Quest_ plus
        // the quest id.
        Assert.True(SpecialWeaponQuestUIController.TryOpenJournalMenu(null));
        Press(Object.FindObjectOfType<SpecialWeaponQuestUIController>(), "Weapons");
        Assert.Contains(Object.FindObjectsOfType<Button>(), b => b.name == "Quest_" + fire.questId);
        Tap(KeyCode.Escape);

        // Activating all eight shrines and adding 3 Cash_Metal is expected to make the reward
        // available within 20 frames.
        foreach (var shrine in shrines) shrine.ActivateShrine();
        bag.AddItem(Resources.Load<InventoryItem>("Items/Cash_Metal"), 3);
        Frames(20);
        Assert.Equal(SpecialWeaponQuestPhase.RewardAvailable, SpecialWeaponQuestRuntime.GetProgress(fire).phase);
        Approach(player, Vector3.zero);
        Frames();
        Tap(KeyCode.X);
        Call(panel, "HandleConfirm", (object)null);

        // Taking the reward gives the tier-0 item, consumes all 3 Cash_Metal and disables the heat
        // for good.
        Assert.Equal(1, keys.GetQuantity(fire.tier0RewardItem.ItemID));
        Assert.Equal(0, bag.GetQuantity("Cash_Metal"));
        Assert.True(Object.FindObjectOfType<AshRouteShrineCompletionGate>().HeatDisabledForever);
    }

    [Fact]
    public void J47_SpecialWeaponQuest_RewardRefusedWhenBrokeOrOreGoneAndOwnedTierCountsAsAcquired()
    {
        Player(Vector3.zero);
        var money = Wallet(10);
        var bag = Bag("KoalaMainInventory", 4);
        var keys = Bag("KoalaKeyInventory", 2);
        var quest = HammerQuest(out var signal);
        // Acquiring before the quest starts fails, and completing an unknown objective id returns
        // false.
        Assert.False(SpecialWeaponQuestRewardService.TryAcquire(quest, out var message));
        SpecialWeaponQuestRuntime.StartQuest(quest);
        Assert.False(SpecialWeaponQuestRuntime.CompleteObjectiveById(quest, "missing"));
        SpecialWeaponQuestRuntime.CompleteObjective(quest, signal);
        bag.AddItem(Item("Ore"), 2);

        // With 10 coins against a price of 30, acquiring fails with the not-enough-money message;
        // neither the Ore nor the weapon changes hands.
        Assert.False(SpecialWeaponQuestRewardService.TryAcquire(quest, out message));
        Assert.Equal(quest.notEnoughMoneyMessage, message);
        Assert.Equal(2, bag.GetQuantity("Ore"));
        Assert.Equal(0, keys.GetQuantity("Hammer_Tier0"));

        // Money is now 40 but only 1 of the 2 Ore is held, so the missing turn-in message is
        // returned and the 40 coins are kept.
        money.AddCommonMoney(30);
        bag.RemoveItemByID("Ore", 1);
        Assert.False(SpecialWeaponQuestRewardService.TryAcquire(quest, out message));
        Assert.Equal(quest.missingTurnInItemMessage, message);
        Assert.Equal(40, money.CoinsQuantity);
        Assert.Equal(1, bag.GetQuantity("Ore"));

        // A copy under a new id, with a Hammer_Tier2 in the bag, is expected to count as already
        // owned: it becomes Acquired without charging anything or giving Hammer_Tier0.
        var other = HammerQuest(out _);
        other.questId = "hammer_copy";
        bag.AddItem(Item("Hammer_Tier2"), 1);
        Assert.True(SpecialWeaponQuestRewardService.TryAcquire(other, out message));
        Assert.Equal(SpecialWeaponQuestPhase.Acquired, SpecialWeaponQuestRuntime.GetProgress(other).phase);
        Assert.Equal(40, money.CoinsQuantity);
        Assert.Equal(0, keys.GetQuantity("Hammer_Tier0"));
    }

    /// <summary>
    /// Creates a Level 1 side quest point at the given position with a collider, configured with
    /// the role and the role's name.
    /// </summary>
    static Level1SideQuestInteractable Level1(Level1SideQuestRole role, Vector3 at)
    {
        var go = new GameObject(role.ToString());
        go.transform.position = at;
        go.AddComponent<BoxCollider2D>();
        var point = go.AddComponent<Level1SideQuestInteractable>();
        point.Configure(role, role.ToString());
        return point;
    }

    /// <summary>
    /// Waits a frame so freshly built buttons exist, then clicks the first button in the scene with
    /// that name.
    /// </summary>
    static void PressQuestButton(string name)
    {
        Frames();
        Object.FindObjectsOfType<Button>().First(b => b.name == name).onClick.Invoke();
    }

    /// <summary>
    /// Reads the Level 1 state through the service on every call, so asserts never hold a stale
    /// copy.
    /// </summary>
    static Level1SideQuestState Level1State() => Level1SideQuestService.Load();

    [Fact]
    public void J45_Level1SideQuests_OmaMealAcceptedBoughtWithAdvanceDeliveredAndRewardClaimed()
    {
        MakeWith<DialogueSystemController>("DialogueManager", ("initialDatabase", Asset<DialogueDatabase>()));
        // A failed prerequisite quest unlocks the meal, and the next test shows a successful one
        // does too; with no state set it stays locked.
        QuestLog.SetQuestState(Level1SideQuestService.MealPrerequisiteQuest, QuestState.Failure);
        var player = Player(new Vector3(0, 50, 0));
        var money = Wallet(5);
        var bag = Bag("KoalaMainInventory", 4);
        QuestUI();
        var oma = Level1(Level1SideQuestRole.OmaBasket, Vector3.zero);
        var herbs = Level1(Level1SideQuestRole.HerbPatch, new Vector3(10, 0, 0));
        Frames();

        // Accepting the meal sets an advance budget of 30.
        Approach(player, Vector3.zero);
        Frames();
        Tap(KeyCode.X);
        PressQuestButton("QuestAction");
        Assert.True(Level1State().mealAccepted);
        Assert.Equal(30, Level1State().mealBudget);

        // Visiting the herb patch gathers the herbs.
        Visit(player, herbs.transform.position);
        Assert.True(Level1State().herbs);
        // Small flour and water cost 12 together, taking the budget from 30 to 18; the wallet's 5
        // coins are untouched.
        Assert.True(Level1SideQuestService.TryAct(Level1SideQuestAction.BuySmallFlour, out _));
        Assert.True(Level1SideQuestService.TryAct(Level1SideQuestAction.BuyWater, out _));
        Assert.Equal(18, Level1State().mealBudget);
        Assert.Equal(5, money.CoinsQuantity);

        // Waits up to 600 frames for the earlier caption to clear before approaching again.
        Assert.True(Until(() => ConversationRuntimeGuard.Instance.CurrentText == null, 600));
        Approach(player, Vector3.zero);
        // The first action delivers the meal. After Escape and a new approach, the second claims
        // the reward: 100 coins on top of 5 make 105, plus 3 cheese buns.
        PressQuestButton("QuestAction");
        Assert.True(Level1State().mealCompleted);
        Tap(KeyCode.Escape);
        Approach(player, Vector3.zero);
        PressQuestButton("QuestAction");
        Assert.True(Level1State().mealRewardClaimed);
        Assert.Equal(105, money.CoinsQuantity);
        Assert.Equal(3, bag.GetQuantity("Cash_Bakery_LV1_CheeseBun"));
    }

    [Fact]
    public void J45_Level1SideQuests_OmaMealOpensOnceTheHoeErrandSucceeded()
    {
        MakeWith<DialogueSystemController>("DialogueManager", ("initialDatabase", Asset<DialogueDatabase>()));
        QuestLog.SetQuestState(Level1SideQuestService.MealPrerequisiteQuest, QuestState.Success);
        var player = Player(new Vector3(0, 50, 0));
        Wallet(5);
        QuestUI();
        Level1(Level1SideQuestRole.OmaBasket, Vector3.zero);
        Frames();

        Approach(player, Vector3.zero);
        Frames();
        Tap(KeyCode.X);
        PressQuestButton("QuestAction");
        Assert.True(Level1State().mealAccepted);
    }

    /// <summary>
    /// Writes a save whose only filled part is the given Level 1 state.
    /// </summary>
    static void SaveLevel1(Level1SideQuestState state) => SideQuestStateStore.Save(new SideQuestsSaveData { level1 = state });

    [Fact]
    public void J45_Level1SideQuests_MealIsLockedThenReserveBlocksDeliveryAndRefundRestoresAdvance()
    {
        MakeWith<DialogueSystemController>("DialogueManager", ("initialDatabase", Asset<DialogueDatabase>()));
        // With no prerequisite quest state, accepting is refused.
        Assert.False(Level1SideQuestService.TryAct(Level1SideQuestAction.AcceptMeal, out _));
        QuestLog.SetQuestState(Level1SideQuestService.MealPrerequisiteQuest, QuestState.Failure);
        Assert.True(Level1SideQuestService.TryAct(Level1SideQuestAction.AcceptMeal, out _));
        Assert.True(Level1SideQuestService.TryAct(Level1SideQuestAction.GatherHerbs, out _));
        // Bulk flour, beans and water cost 29 together, leaving 1 of the 30, which is too little
        // for small flour.
        foreach (var buy in new[] { Level1SideQuestAction.BuyBulkFlour, Level1SideQuestAction.BuyBeans, Level1SideQuestAction.BuyWater })
            Assert.True(Level1SideQuestService.TryAct(buy, out _));
        Assert.False(Level1SideQuestService.TryAct(Level1SideQuestAction.BuySmallFlour, out _));
        Assert.Equal(1, Level1State().mealBudget);
        // With these purchases, delivery is refused with a message containing reserva.
        Assert.False(Level1SideQuestService.TryAct(Level1SideQuestAction.DeliverMeal, out var message));
        Assert.Contains("reserva", message);

        // The refund returns the budget to 30 and clears the three purchases but keeps the herbs.
        // Small flour and water then allow delivery.
        Assert.True(Level1SideQuestService.TryAct(Level1SideQuestAction.RefundMealPurchases, out _));
        var s = Level1State();
        Assert.Equal(30, s.mealBudget);
        Assert.False(s.bulkFlour || s.beans || s.water);
        Assert.True(s.herbs);
        Assert.True(Level1SideQuestService.TryAct(Level1SideQuestAction.BuySmallFlour, out _));
        Assert.True(Level1SideQuestService.TryAct(Level1SideQuestAction.BuyWater, out _));
        Assert.True(Level1SideQuestService.TryAct(Level1SideQuestAction.DeliverMeal, out _));
    }

    [Fact]
    public void J45_Level1SideQuests_ToolCaseSaleAndBuyBackMoveTenAndRewardWaitsForSpace()
    {
        Player(Vector3.zero);
        var money = Wallet(0);
        var bag = Bag("KoalaMainInventory", 1);
        bag.AddItem(Item("Rock"), 1);
        // Starts with the tools errand accepted, a cluesMask of 7 and the case retrieved, while
        // the bag's only slot already holds Rock.
        SaveLevel1(new Level1SideQuestState { toolsAccepted = true, cluesMask = 7, caseRetrieved = true });
        // Selling pays 10 and a second sale is refused. The work option stays closed while the 10
        // needed to buy back is on hand.
        Assert.True(Level1SideQuestService.TryAct(Level1SideQuestAction.SellCase, out _));
        Assert.Equal(10, money.CoinsQuantity);
        Assert.False(Level1SideQuestService.TryAct(Level1SideQuestAction.SellCase, out _));
        Assert.False(Level1SideQuestService.IsWorkOptionOpen(Level1State()));

        // At 5 coins, buying back fails with a message starting No tienes $10 and keeps the 5, and
        // the work option opens.
        money.LessMoney(5);
        Assert.False(Level1SideQuestService.TryAct(Level1SideQuestAction.BuyBackCase, out var message));
        Assert.StartsWith("No tienes $10", message);
        Assert.Equal(5, money.CoinsQuantity);
        Assert.True(Level1SideQuestService.IsWorkOptionOpen(Level1State()));
        money.AddCommonMoney(5);
        // Back at 10, buying back costs all 10, after which the case can be returned.
        Assert.True(Level1SideQuestService.TryAct(Level1SideQuestAction.BuyBackCase, out _));
        Assert.Equal(0, money.CoinsQuantity);
        Assert.True(Level1SideQuestService.TryAct(Level1SideQuestAction.ReturnCase, out _));

        // The reward needs bag space: with Rock in the only slot the claim fails and pays nothing.
        // After freeing the slot it pays 120 and gives 3 Cash_Metal.
        Assert.False(Level1SideQuestService.TryAct(Level1SideQuestAction.ClaimToolsReward, out message));
        Assert.False(Level1State().toolsRewardClaimed);
        Assert.Equal(0, money.CoinsQuantity);
        bag.RemoveItemByID("Rock", 1);
        Assert.True(Level1SideQuestService.TryAct(Level1SideQuestAction.ClaimToolsReward, out _));
        Assert.Equal(120, money.CoinsQuantity);
        Assert.Equal(3, bag.GetQuantity("Cash_Metal"));
    }

    [Fact]
    public void J44_StoryQuests_QuestStateChangesAreTimedSentAsTelemetryRaiseStoryProgressAndAutosave()
    {
        SignedInApi();
        GameDataSaveLoaderController.SaveId = "save-j44";
        // The autosave counter hooks a static event; the finally block removes it so the handler
        // cannot outlive this test.
        MakeWith<DialogueSystemController>("DialogueManager", ("initialDatabase", QuestDatabase("TimeIsGold", "SlimCows")));
        int autosaves = 0;
        System.Action count = () => autosaves++;
        BedController.SetAutoSave += count;
        try
        {
            // The quest manager gets five frames to start before the first quest change.
            Make<QuestManagerWithDialogueSystem>("QuestManager");
            Frames(5);
            // Activating a quest stores a start time in PlayerPrefs and requests one autosave.
            Lua.Run("SetQuestState('TimeIsGold', 'active')");
            Frames(2);
            Assert.True(PlayerPrefs.HasKey("TimeIsGold_startTime"));
            Assert.Equal(1, autosaves);
            // After 60 frames, success autosaves again and removes the start time key. It raises
            // story progress to the first milestone, 0.04, that is 1 of 25.
            Frames(60);
            QuestLog.SetQuestState("TimeIsGold", QuestState.Success);
            Frames(2);
            Assert.Equal(2, autosaves);
            Assert.False(PlayerPrefs.HasKey("TimeIsGold_startTime"));
            Assert.Equal(0.04f, StoryProgressService.CurrentFraction, 4);
            Assert.Contains("\"highestMilestone\":1", MMSaveLoadManagerMethodJson.GetGameSaveEntry(StoryProgressService.SaveKey));

            // The time post may arrive after the quest change, so the test waits up to 600 frames
            // for the server to record it.
            Assert.True(Until(() => server.Posts("time").Count == 1, 600));
            var sent = JsonUtility.FromJson<TimeData>(server.Posts("time")[0]);
            Assert.Equal("Mission", sent.type);
            Assert.EndsWith("_TimeIsGold", sent.scene);
            Assert.Equal("save-j44", sent.save_id);
            // Compared at two decimals, 1/60 (about 0.0167) accepts roughly 0.015 to 0.025
            // minutes.
            Assert.Equal(1f / 60f, sent.minutes, 2);
        }
        finally { BedController.SetAutoSave -= count; }
    }

    [Fact]
    public void J44_StoryQuests_LuaMovesNpcOnTheFadeAndThenThePlayerThroughItsStoryPoint()
    {
        MakeWith<DialogueSystemController>("DialogueManager", ("initialDatabase", QuestDatabase()));
        var player = Player(Vector3.zero);
        var opa = new GameObject("Opa");
        opa.AddComponent<DialogueActor>().actor = "Opa";
        // Local helper that places a teleporter point on the x axis.
        TeleporterExtended Point(string name, float x) { var t = Make<TeleporterExtended>(name); t.transform.position = new Vector3(x, 0, 0); return t; }
        var data = new QuestSequenceData { npcTransform = opa.transform, npcStoryPoints = new[] { Point("OpaField", 5) }, playerStoryPoints = new[] { Point("CashField", 8) } };
        // The settings give fadeID 3, which the NPC move below waits for.
        MakeWith<QuestSequenceCharacterMovement>("QuestSequence", ("npcStoryPoints", new List<QuestSequenceData> { data }), ("fadeFeedbacks", Make<MoreMountains.Feedbacks.MMF_Player>()), ("settings", Asset<QuestSequenceSettingsSO>(("fadeID", 3))));
        Frames();

        // The NPC move waits for a fade: one with id 1 leaves Opa in place, and only id 3 moves
        // Opa to the story point at x 5.
        Lua.Run("MoveNPCCharacter('Opa', 0)");
        Assert.Equal(Vector3.zero, opa.transform.position);
        MMFadeOutEvent.Trigger(0.2f, null, 1);
        Assert.Equal(Vector3.zero, opa.transform.position);
        MMFadeOutEvent.Trigger(0.2f, null, 3);
        Assert.Equal(new Vector3(5, 0, 0), opa.transform.position);

        // Moving the player is expected to bring it to the story point at x 8 and leave it Normal
        // within 120 frames.
        Lua.Run("MovePlayer('Opa', 0)");
        Assert.True(Until(() => player.transform.position == new Vector3(8, 0, 0), 120));
        Assert.True(Until(() => player.ConditionState.CurrentState == CharacterStates.CharacterConditions.Normal, 120));
    }

    [Fact]
    public void J44_StoryQuests_QuestPromptShowsWhenTheQuestReturnsToNpcAndHidesOnFailure()
    {
        MakeWith<DialogueSystemController>("DialogueManager", ("initialDatabase", QuestDatabase("SailingMangrove")));
        var prompt = Make<ButtonPrompt>("Prompt");
        // The prompt starts hidden. After a conversation starts, it shows once SailingMangrove
        // reaches returnToNPC and hides again on failure.
        MakeWith<QuestPromptManager>("PromptManager", ("questName", "SailingMangrove"), ("questStateToActive", QuestState.ReturnToNPC), ("promptObject", prompt));
        Assert.False(prompt.gameObject.activeSelf);
        DialogueManager.instance.StartConversation("Captain", null, null, -1);
        Lua.Run("SetQuestState('SailingMangrove', 'returnToNPC')");
        Frames();
        Assert.True(prompt.gameObject.activeSelf);
        Lua.Run("SetQuestState('SailingMangrove', 'failure')");
        Frames();
        Assert.False(prompt.gameObject.activeSelf);
    }

    /// <summary>
    /// Stands in for the evidence story progress reads: quest states come from the dictionary and
    /// default to Unassigned, entries and variables are never done, and the test sets
    /// GeneratorCleared.
    /// </summary>
    sealed class Evidence : StoryProgressService.IEvidence
    {
        public Dictionary<string, QuestState> States = new Dictionary<string, QuestState>();
        public QuestState State(string quest) => States.TryGetValue(quest, out var s) ? s : QuestState.Unassigned;
        public bool EntryDone(string quest, int entry) => false;
        public bool Variable(string variable) => false;
        public bool GeneratorCleared { get; set; }
    }

    [Fact]
    public void J44_StoryQuests_ProgressCountsTheLatestMilestoneAndNeverGoesBack()
    {
        // Worked numbers: no evidence gives 0, RestoreWater active gives 4, and a cleared
        // generator gives 14.
        var e = new Evidence();
        Assert.Equal(0, StoryProgressService.EvaluateMilestones(e));
        e.States["RestoreWater"] = QuestState.Active;
        Assert.Equal(4, StoryProgressService.EvaluateMilestones(e));
        e.GeneratorCleared = true;
        Assert.Equal(14, StoryProgressService.EvaluateMilestones(e));
        // Merging keeps the higher milestone, so 14 and 4 give 14, while 40 comes back as 25.
        Assert.Equal(14, StoryProgressService.MergeMilestones(14, 4));
        Assert.Equal(25, StoryProgressService.MergeMilestones(40, 0));
        // The fraction is the milestone over 25: 14 gives 0.56, and 99 is capped at 1.
        Assert.Equal(0.56f, StoryProgressService.FractionFor(14), 4);
        Assert.Equal(1f, StoryProgressService.FractionFor(99));

        // A save entry written with version 2 is expected to make reading CurrentFraction throw.
        MMSaveLoadManagerMethodJson.SetGameSaveEntry(StoryProgressService.SaveKey, "{\"highestMilestone\":3,\"version\":2}");
        Assert.Throws<System.InvalidOperationException>(() => StoryProgressService.CurrentFraction);
    }
}
