/*
 * Minigame tests for the pipe puzzle cell, the scrap-yard crate puzzle, the repair workshop,
 * fishing and the roguelike arena. Small static builders assemble each feature's objects in code,
 * usually keeping the root inactive while private fields are set through Set or MakeWith and
 * activating it last. Wallet supplies a MoneyHandler with its two money inventories, while Click
 * and Confirm press buttons by name or through the decision panel's private confirm handler.
 * Workshop rules are also checked directly on a RepairWorkshopSave with explicit timestamps,
 * whereas the UI tests go through the service's Load and Begin. Arena tests register a scene
 * builder so that loading RoguelikeArena builds the arena and hands its controller back to the
 * test.
 */
using System.Collections.Generic;
using System.Linq;
using GallaTix.GarsaTo.Gameplay;
using GallaTix.GarsaTo.Gameplay.SideQuests;
using GallaTix.GarsaTo.Gameplay.SpecialWeaponQuests;
using GallaTix.GarsaTo.Handlers;
using GallaTix.GarsaTo.Minigames.Roguelike;
using MoreMountains.InventoryEngine;
using MoreMountains.TopDownEngine;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

public class MinigamesTests : GameTest
{

    /// <summary>
    /// Builds an active pipe cell that turns 90° per step at 900°/s, so one turn takes 0.1 s. Its
    /// connectors are a four-entry array, matched in these tests against the four-entry neighbour
    /// array given to AddAroundCells.
    /// </summary>
    static BoardPieceHandler Cell(bool[] connectors)
    {
        var cell = MakeWith<BoardPieceHandler>("Cell", ("pieceOverlayImage", Make<Image>()), ("pieceConnectionImage", Make<Image>()),
            ("selectedPieceImage", Make<Image>()), ("pieceKindText", Make<TextMeshProUGUI>()));
        cell.Initialize(new BoardPieceData { rotationAngle = 90, rotationSpeed = 900, rotationLimit = 1 });
        cell.SetConnectors(connectors);
        cell.SetPieceActive(true);
        return cell;
    }

    [Fact]
    public void J60_PipePuzzleCell_ClickRotatesFloodFillConnectsAndInactiveCellIgnoresClicks()
    {
        // a opens at index 1 toward b. b opens at 0 and 2, with c at its index 1 and a at index 3.
        // c opens at index 3 toward b.
        var a = Cell(new[] { false, true, false, false });
        var b = Cell(new[] { true, false, true, false });
        var c = Cell(new[] { false, false, false, true });
        a.AddAroundCells(new BoardPieceHandler[] { null, b, null, null });
        b.AddAroundCells(new BoardPieceHandler[] { null, c, null, a });
        c.AddAroundCells(new BoardPieceHandler[] { null, null, null, b });
        // The first Check from a leaves b unconnected.
        a.Check();
        Assert.False(b.HasConnection);

        int rotated = 0;
        b.PieceRotated += _ => rotated++;
        // One click shifts b's connectors by one index, {T,F,T,F} to {F,T,F,T}, so b now opens
        // toward both c (1) and a (3). PieceRotated fires once when the turn ends.
        b.OnPointerClick(null);
        Assert.True(Until(() => rotated == 1, 60));
        Assert.Equal(new[] { false, true, false, true }, b.Connectors);

        // With a marked checked, Check floods from a through b to c, and c records b as the cell
        // that activated it.
        a.SetIsChecked(true);
        a.Check();
        Assert.True(b.HasConnection && c.HasConnection);
        Assert.Same(b, c.PieceActivator);

        // A deactivated cell ignores clicks, so its connectors are unchanged after 30 frames.
        b.SetPieceActive(false);
        b.OnPointerClick(null);
        Frames(30);
        Assert.Equal(new[] { false, true, false, true }, b.Connectors);
    }

    /// <summary>
    /// Builds a 5 × 5 trigger area centred at (2.5, 2.5), spanning 0 to 5 on both axes. It holds
    /// one pushable crate per given cell, placed at the cell centre, so cell (2, 2) sits at (2.5,
    /// 2.5). The yard stays inactive until its bounds, reset point and retry sprite are set.
    /// </summary>
    static ScrapYardPuzzleController Yard(Transform reset, params Vector2Int[] crates)
    {
        var yard = new GameObject("Yard");
        yard.SetActive(false);
        var bounds = yard.AddComponent<BoxCollider2D>();
        bounds.isTrigger = true;
        bounds.size = new Vector2(5, 5);
        yard.transform.position = new Vector3(2.5f, 2.5f, 0);
        foreach (var cell in crates)
        {
            var box = new GameObject("Crate");
            box.transform.SetParent(yard.transform, false);
            box.transform.position = new Vector3(cell.x + 0.5f, cell.y + 0.5f, 0);
            box.AddComponent<Rigidbody2D>();
            box.AddComponent<BoxCollider2D>().size = new Vector2(0.9f, 0.9f);
            box.AddComponent<PuzzlePushable>();
        }
        var controller = yard.AddComponent<ScrapYardPuzzleController>();
        Set(controller, "puzzleBounds", bounds);
        Set(controller, "playerResetPoint", reset);
        Set(controller, "retryButtonSprite", Resources.Load<Sprite>("Retry"));
        yard.SetActive(true);
        return controller;
    }

    /// <summary>
    /// Builds the tutorial panel's hierarchy under an inactive root until the controller is
    /// attached: a Tutorials child holding ExplanationContainer, plus a TutorialTitleContainer.
    /// </summary>
    static TutorialPanelController TutorialPanel()
    {
        var go = new GameObject("TutorialPanel", typeof(RectTransform));
        go.SetActive(false);
        go.AddComponent<CanvasGroup>();
        RectTransform Rect(string name, Transform parent) { var g = new GameObject(name, typeof(RectTransform)); g.transform.SetParent(parent, false); return (RectTransform)g.transform; }
        var tutorials = Rect("Tutorials", go.transform);
        Rect("ExplanationContainer", tutorials);
        Rect("TutorialTitleContainer", go.transform);
        var panel = go.AddComponent<TutorialPanelController>();
        go.SetActive(true);
        return panel;
    }

    [Fact]
    public void J59_CratePuzzle_AttackPushesCrateOneCellAndResetRestoresCrateAndPlayer()
    {
        var reset = new GameObject("Reset").transform;
        reset.position = new Vector3(0.5f, 0.5f, 0);
        // The crate is at cell (2, 2), with the player one cell to its left.
        var yard = Yard(reset, new Vector2Int(2, 2));
        var crate = yard.GetComponentInChildren<PuzzlePushable>();
        var player = QuestsTests.Player(new Vector3(1.5f, 2.5f, 0));
        Frames(2);
        Assert.Equal(new Vector2Int(2, 2), crate.CurrentCell);

        // A size-1 hit box at (2.2, 2.5) overlaps the crate and pushes right with an empty set of
        // already-hit ids. This moves the crate one cell to (3, 2), whose centre x is 3 + 0.5 =
        // 3.5.
        Assert.True(yard.TryHitPushables(new Vector2(2.2f, 2.5f), Vector2.one, Vector2.right, new HashSet<int>()));
        Assert.True(Until(() => !crate.IsMoving, 60));
        Assert.Equal(new Vector2Int(3, 2), crate.CurrentCell);
        Assert.Equal(3.5f, crate.transform.position.x, 3);

        Frames(10);
        // Refreshing the active puzzle puts the crate back at (2, 2) and the player at the reset
        // point. The player's condition must return to Normal within 120 frames.
        Assert.True(ScrapYardPuzzleController.TryRefreshActivePuzzle());
        Assert.True(Until(() => player.ConditionState.CurrentState == CharacterStates.CharacterConditions.Normal, 120));
        Assert.Equal(new Vector2Int(2, 2), crate.CurrentCell);
        Assert.Equal(reset.position, player.transform.position);
    }

    [Fact]
    public void J59_CratePuzzle_TrappedPlayerGetsRetryTipThatResetsThePuzzle()
    {
        var reset = new GameObject("Reset").transform;
        var panel = TutorialPanel();
        // Crates at (1, 2), (3, 2), (2, 1) and (2, 3) close off the player's cell (2, 2) on all
        // four sides, and the SCRAPYARD_RETRY tip must appear.
        var yard = Yard(reset, new Vector2Int(1, 2), new Vector2Int(3, 2), new Vector2Int(2, 1), new Vector2Int(2, 3));
        var player = QuestsTests.Player(new Vector3(2.5f, 2.5f, 0));
        Assert.True(Until(() => panel.CurrentTutorialId == "SCRAPYARD_RETRY", 300));

        // Searches inactive children too for the RetryButton. Invoking it returns the player to
        // the reset point and closes the panel.
        System.Array.Find(panel.GetComponentsInChildren<Button>(true), b => b.name == "RetryButton").onClick.Invoke();
        Assert.True(Until(() => player.transform.position == reset.position, 120));
        Assert.False(panel.IsShowing);
    }

    static MoneyHandler Wallet(int coins)
    {
        // A player is created only when no LevelManager exists yet.
        if (!LevelManager.HasInstance) QuestsTests.Player(Vector3.zero);
        MakeWith<Inventory>("KoalaMoneyInventory", ("Content", new InventoryItem[1]), ("Persistent", false));
        MakeWith<Inventory>("KoalaOrcMoneyInventory", ("Content", new InventoryItem[1]), ("Persistent", false));
        var money = MakeWith<MoneyHandler>("Money", ("coinReference", Resources.Load<InventoryItem>("Items/Coin")), ("orcCoinReference", Resources.Load<InventoryItem>("Items/Orc_Coin")));
        money.AddCommonMoney(coins);
        return money;
    }

    static void Click(string button)
    {
        // Advances one frame before the search. First throws if no button has that name.
        Frames();
        Object.FindObjectsOfType<Button>().First(b => b.name == button).onClick.Invoke();
    }

    /// <summary>
    /// Repairs the cheapest part of the round's order that matches kind, needs no components and is
    /// not yet used. Bit p of usedMask marks part p used, so a mask of 0b101 excludes parts 0 and
    /// 2. The mask comes from a paid Attempt on the freshly loaded save; the helper then clicks
    /// Part_i and Repair.
    /// </summary>
    static void RepairCheapest(int round, System.Func<RepairPart, bool> kind)
    {
        var parts = RepairWorkshopRules.Orders[round].Parts;
        var used = RepairWorkshopService.Attempt(RepairWorkshopService.Load(), RepairWorkshopMode.Paid).usedMask;
        int i = Enumerable.Range(0, parts.Length).Where(p => kind(parts[p]) && parts[p].Components == 0 && (used & (1 << p)) == 0).OrderBy(p => parts[p].Cost).First();
        Object.FindObjectsOfType<RepairWorkshopDragPart>().First(p => p.name == "Part_" + i).OnPointerClick(null);
        Click("Repair");
    }

    [Fact]
    public void J58_RepairWorkshop_RoqueOpensWorkshopFreeFirstOrderPaysTwenty()
    {
        var money = Wallet(0);
        QuestsTests.QuestUI();
        // The saved state has the tools quest completed, the state in which Roque opens the
        // workshop here.
        SideQuestStateStore.Save(new SideQuestsSaveData { level1 = new Level1SideQuestState { toolsCompleted = true } });
        var roque = Make<Level1SideQuestInteractable>("Roque");
        roque.Configure(Level1SideQuestRole.Roque, "Roque");
        Frames();
        roque.Interact();
        Assert.True(SpecialWeaponQuestUIController.IsAnyOpen);

        Click("ConfirmEntry");
        // Two gear parts and then one hinge part are repaired, cheapest first, before delivery.
        RepairCheapest(0, p => p.Gears > 0);
        RepairCheapest(0, p => p.Gears > 0);
        RepairCheapest(0, p => p.Hinges > 0);
        Click("Deliver");

        // Starting from 0 coins, the first order is entered for nothing and pays 20. The save then
        // shows one paid round and 20 earned, and the next order is quoted at 5.
        Assert.Equal(20, money.CoinsQuantity);
        var save = RepairWorkshopService.Load();
        Assert.Equal(1, save.paidRound);
        Assert.Equal(20, save.earned);
        Assert.Equal(5, RepairWorkshopService.Quote(save));
    }

    [Fact]
    public void J58_RepairWorkshop_SessionPaysAtMostTwoHundredThenLocksForADay()
    {
        // Drives the rules directly with a fixed clock t = 1000. Each of five rounds reads
        // EntryFee for the current paidRound, begins, fills 9 of every part and delivers against
        // the save's revision.
        var s = new RepairWorkshopSave();
        long t = 1000;
        int earned = 0, fees = 0;
        for (int round = 0; round < 5; round++)
        {
            fees += RepairWorkshopRules.EntryFee(s.paidRound);
            Assert.True(RepairWorkshopRules.BeginPaid(s, t));
            s.paid.gears = 9; s.paid.hinges = 9; s.paid.springs = 9;
            Assert.True(RepairWorkshopRules.DeliverPaid(s, s.revision, out int reward));
            earned += reward;
        }
        // Rewards over the five rounds total 200, and fees total 75.
        Assert.Equal(200, earned);
        Assert.Equal(75, fees);
        // BeginPaid is refused one second short of CooldownSeconds after t and accepted at exactly
        // CooldownSeconds, which restarts the session with paidRound and earned back at 0.
        Assert.False(RepairWorkshopRules.BeginPaid(s, t + RepairWorkshopRules.CooldownSeconds - 1));
        Assert.True(RepairWorkshopRules.BeginPaid(s, t + RepairWorkshopRules.CooldownSeconds));
        Assert.Equal(0, s.paidRound);
        Assert.Equal(0, s.earned);
    }

    [Fact]
    public void J58_RepairWorkshop_UnaffordableEntryIsRefusedAndAffordableOneIsCharged()
    {
        var money = Wallet(4);
        SideQuestStateStore.Save(new SideQuestsSaveData { level1 = new Level1SideQuestState { toolsCompleted = true },
            repairWorkshop = new RepairWorkshopSave { sessionStartedUtc = RepairWorkshopService.UtcNow, paidRound = 1 } });
        // With 4 coins after one paid round in a session started now, Begin fails with the message
        // and charges nothing.
        Assert.False(RepairWorkshopService.Begin(RepairWorkshopMode.Paid, 0, out string message, 5));
        Assert.Equal("Necesitas $5 para el siguiente pedido.", message);
        Assert.Equal(4, money.CoinsQuantity);

        money.AddCommonMoney(6);
        // Adding 6 makes 10. Begin then succeeds and charges 5, leaving 5, and feesPaid records 5.
        Assert.True(RepairWorkshopService.Begin(RepairWorkshopMode.Paid, 0, out message, 5));
        Assert.Equal(5, money.CoinsQuantity);
        Assert.Equal(5, RepairWorkshopService.Load().feesPaid);
    }

    [Fact]
    public void J58_RepairWorkshop_LateOrderFailsAndEndsThePaidRun()
    {
        var s = new RepairWorkshopSave();
        Assert.True(RepairWorkshopRules.BeginPaid(s, 1000));
        // The deadline is the round-0 Duration after the start. EndIfFailed ignores a check one
        // second early but fails the order at the deadline itself, marking it timed out and ending
        // the run, after which BeginPaid refuses.
        s.paid.deadlineUtc = 1000 + RepairWorkshopRules.Duration(0);
        Assert.False(RepairWorkshopRules.EndIfFailed(s, s.paid, RepairWorkshopMode.Paid, s.paid.deadlineUtc - 1));
        Assert.True(RepairWorkshopRules.EndIfFailed(s, s.paid, RepairWorkshopMode.Paid, s.paid.deadlineUtc));
        Assert.True(s.paid.timedOut && s.runEnded);
        Assert.False(RepairWorkshopRules.BeginPaid(s, s.paid.deadlineUtc));
    }

    /// <summary>
    /// Builds a fishing point whose waves follow waveTimes. Wave w asks for keys.Skip(w).Take(2 -
    /// w), so wave 0 is A then B and wave 1 is B alone; a third wave would get an empty sequence.
    /// The rod enters the 4-slot bag only when rod is true, and a catch gives 2 fish.
    /// </summary>
    static FishingPoint Pond(out Inventory bag, out Character player, bool rod, params float[] waveTimes)
    {
        player = QuestsTests.Player(Vector3.zero);
        bag = MakeWith<Inventory>("KoalaMainInventory", ("Content", new InventoryItem[4]), ("Persistent", false));
        var rodItem = QuestsTests.Item("Rod", "KoalaMainInventory", 1);
        if (rod) bag.AddItem(rodItem, 1);
        var keys = new[] { KeyCode.A, KeyCode.B, KeyCode.C };
        var waves = waveTimes.Select((t, w) => new FishingData { sequenceTime = t,
            sequence = keys.Skip(w).Take(2 - w).Select(k => Asset<ButtonReferenceSO>(("buttonName", k.ToString()), ("buttonKeyCode", k))).ToArray() }).ToArray();
        var points = new GameObject("FishingPoints");
        var go = new GameObject("Point");
        go.transform.SetParent(points.transform, false);
        go.SetActive(false);
        go.AddComponent<ButtonActivated>();
        go.AddComponent<FishingHandler>();
        go.AddComponent<FishingSequenceController>();
        // The point is configured while inactive and activated once its settings are in place.
        var point = go.AddComponent<FishingPoint>();
        Set(point, "settings", Asset<FishingPointSettingsSO>(("fishingData", waves), ("fishingRod", rodItem), ("givenItem", QuestsTests.Item("Fish", "KoalaMainInventory")), ("itemQuantity", 2)));
        go.SetActive(true);
        MakeWith<FishingManager>("FishingManager", ("fishingPointParent", points.transform), ("settings", Asset<FishingSettingsSO>()));
        return point;
    }

    [Fact]
    public void J57_Fishing_TwoWavesPressedInTimeGiveTheFishAndFreeThePlayer()
    {
        var point = Pond(out var bag, out var player, true, 5f, 5f);
        // Starting freezes the player and makes the point not activable until fishing ends.
        point.StartFishing();
        Assert.Equal(CharacterStates.CharacterConditions.Frozen, player.ConditionState.CurrentState);
        Assert.False(point.GetComponent<ButtonActivated>().Activable);
        // A separate TimerCounter is started and ticked beside the sequence. Until's predicate
        // always returns false, so it just spends its 10 frames ticking, and the catch below must
        // still succeed.
        var otherTimer = new TimerCounter();
        otherTimer.StartCounting(0.05f);
        Until(() => { otherTimer.UpdateTimer(); return false; }, 10);

        // A stray B before A does not cost the first wave, which A then B completes. After 70
        // frames B completes the second wave, giving 2 fish before the player is freed and the
        // point is activable again.
        Tap(KeyCode.B);
        Tap(KeyCode.A);
        Tap(KeyCode.B);
        Frames(70);
        Tap(KeyCode.B);
        Assert.Equal(2, bag.GetQuantity("Fish"));
        Assert.True(Until(() => player.ConditionState.CurrentState == CharacterStates.CharacterConditions.Normal, 180));
        Assert.True(point.GetComponent<ButtonActivated>().Activable);
    }

    [Fact]
    public void J57_Fishing_TimeRunsOutWithoutFishAndNoRodNoStart()
    {
        // A single 0.5 s wave of A then B. The B comes 40 frames after A, and the test expects no
        // fish.
        var point = Pond(out var bag, out var player, true, 0.5f);
        point.StartFishing();
        Tap(KeyCode.A);
        Frames(40);
        Tap(KeyCode.B);
        Assert.Equal(0, bag.GetQuantity("Fish"));
        Assert.True(Until(() => player.ConditionState.CurrentState == CharacterStates.CharacterConditions.Normal, 180));
        Assert.True(point.GetComponent<ButtonActivated>().Activable);

        // Without the rod in the bag, StartFishing leaves the player unfrozen.
        bag.RemoveItemByID("Rod", 1);
        point.StartFishing();
        Assert.Equal(CharacterStates.CharacterConditions.Normal, player.ConditionState.CurrentState);
    }

    static NPCOfferDecisionPanel DecisionPanel() => MakeWith<NPCOfferDecisionPanel>("DecisionPanel-NPC");

    static void Confirm(NPCOfferDecisionPanel panel) => Call(panel, "HandleConfirm", (object)null);

    /// <summary>
    /// Two waves with a fixed budget of 2 each (growth 0), no destructibles and no spawn interval.
    /// The single enemy type has its health doubled, so the 10-health template spawns at 20.
    /// </summary>
    static RoguelikeArenaProfile ArenaProfile(int cost, Health enemy) => Asset<RoguelikeArenaProfile>(("entryCost", cost), ("finalWave", 2),
        ("baseWaveBudget", 2), ("budgetGrowthPerWave", 0), ("waveIntroDelay", 0.1f), ("spawnInterval", 0f), ("baseDestructiblesPerWave", 0),
        ("enemies", new List<RoguelikeEnemyEntry> { new RoguelikeEnemyEntry { prefab = enemy.gameObject, healthMultiplier = 2f } }));

    /// <summary>
    /// Registers the builder run when RoguelikeArena loads. It places an arena with the given spawn
    /// point and short wave and unload delays under a root carrying the scene controller, then
    /// passes the arena to built.
    /// </summary>
    static void ArenaScene(Transform spawn, System.Action<RoguelikeArenaController> built) =>
        SceneManager.RegisterSceneBuilder("RoguelikeArena", () =>
        {
            var root = new GameObject("RoguelikeScene");
            var arena = MakeWith<RoguelikeArenaController>("Arena", ("playerSpawnPoint", spawn), ("delayBeforeNextWave", 0.1f), ("delayBeforeUnload", 0.1f));
            arena.transform.SetParent(root.transform, false);
            root.AddComponent<RoguelikeSceneController>();
            built(arena);
        });

    /// <summary>
    /// An enemy template with 10 health that is not destroyed on death.
    /// </summary>
    static Health EnemyTemplate() => MakeWith<Health>("Enemy", ("InitialHealth", 10f), ("MaximumHealth", 10f), ("DestroyOnDeath", false));

    [Fact]
    public void J56_RoguelikeArena_PaidEntryRunsTwoWavesThenCompletesAndReturnsPlayerWithoutReward()
    {
        var player = QuestsTests.Player(new Vector3(5, 0, 0));
        var money = Wallet(30);
        var spawn = new GameObject("Spawn").transform;
        spawn.position = new Vector3(50, 50, 0);
        var enemy = EnemyTemplate();
        RoguelikeArenaController arena = null;
        ArenaScene(spawn, a => arena = a);
        var panel = DecisionPanel();
        AtTrigger<RoguelikeNpcInteractable>(new Vector3(5, 0, 0), ("arenaProfile", ArenaProfile(10, enemy)));
        Frames(2);
        Tap(KeyCode.X);
        Assert.True(panel.IsOpen);
        Confirm(panel);
        // Confirming the 10-coin entry takes the wallet from 30 to 20 at once.
        Assert.Equal(20, money.CoinsQuantity);
        Assert.True(Until(() => arena != null && arena.State == RoguelikeArenaState.WaveActive, 60));
        // Once the first wave is active, the player has been moved to the spawn point (50, 50, 0).
        Assert.Equal(spawn.position, player.transform.position);

        var ended = new List<RoguelikeRunEndReason>();
        arena.RunEnded += ended.Add;
        // Four kills across the two waves, each picking a living tracked enemy and checking its
        // doubled maximum of 20.
        for (int kills = 0; kills < 4; kills++)
        {
            Assert.True(Until(() => arena.EnemiesRemaining > 0, 120));
            var foe = Object.FindObjectsOfType<RoguelikeTrackedHealth>().Select(t => t.GetComponent<Health>()).First(h => h.CurrentHealth > 0);
            Assert.Equal(20f, foe.MaximumHealth);
            foe.Kill();
        }
        // The run ends once, as Completed. The player is back at (5, 0, 0), coins stay at 20 with
        // no reward, and the arena scene is unloaded.
        Assert.True(Until(() => ended.Count == 1, 120));
        Assert.Equal(RoguelikeRunEndReason.Completed, ended[0]);
        Assert.Equal(new Vector3(5, 0, 0), player.transform.position);
        Assert.Equal(20, money.CoinsQuantity);
        Assert.True(Until(() => !SceneManager.GetSceneByName("RoguelikeArena").IsValid(), 10));
    }

    [Fact]
    public void J56_RoguelikeArena_BrokePlayerIsRefusedAndNoArenaLoads()
    {
        QuestsTests.Player(Vector3.zero);
        // 9 coins is one short of the 10 entry, so confirming loads no arena, charges nothing and
        // leaves no challenge active.
        var money = Wallet(9);
        bool loaded = false;
        ArenaScene(null, a => loaded = true);
        var panel = DecisionPanel();
        AtTrigger<RoguelikeNpcInteractable>(Vector3.zero, ("arenaProfile", ArenaProfile(10, EnemyTemplate())));
        Frames(2);
        Tap(KeyCode.X);
        Confirm(panel);
        Frames(30);
        Assert.False(loaded);
        Assert.Equal(9, money.CoinsQuantity);
        Assert.False(RoguelikeChallengeRuntime.IsActive);
    }

    [Fact]
    public void J56_RoguelikeArena_PowerupsApplyAndRevertAndPlayerDeathFailsTheRun()
    {
        var player = QuestsTests.Player(Vector3.zero);
        var health = MakeWith<Health>("PlayerHealth", ("InitialHealth", 100f), ("MaximumHealth", 100f), ("DestroyOnDeath", false));
        health.transform.SetParent(player.transform, false);
        player.CharacterHealth = health;
        RoguelikeArenaController arena = null;
        ArenaScene(null, a => arena = a);
        // Begins the session directly with a free profile and a return position of (1, 1, 1), then
        // loads the arena additively.
        RoguelikeChallengeRuntime.Begin(new RoguelikeChallengeSession { ArenaProfile = ArenaProfile(0, EnemyTemplate()), ReturnPosition = Vector3.one, HasReturnPosition = true });
        SceneManager.LoadSceneAsync("RoguelikeArena", LoadSceneMode.Additive);
        Assert.True(Until(() => arena != null && arena.IsRunning, 30));
        var powerups = player.GetComponent<RoguelikePlayerPowerupController>();
        RoguelikePowerupDefinition Power(RoguelikePowerupEffectType type, float value, float duration) =>
            Asset<RoguelikePowerupDefinition>(("powerupId", type.ToString()), ("effectType", type), ("value", value), ("duration", duration));

        // A heal of 80 from 40 is capped at the 100 maximum.
        health.SetHealth(40f);
        Assert.True(powerups.ApplyPowerup(Power(RoguelikePowerupEffectType.Heal, 80f, 0f)));
        Assert.Equal(100f, health.CurrentHealth);
        // A 0.5 s shield makes the player invulnerable, and it has lapsed within the next 40
        // frames.
        Assert.True(powerups.ApplyPowerup(Power(RoguelikePowerupEffectType.Shield, 1f, 0.5f)));
        Assert.True(health.Invulnerable);
        Frames(40);
        Assert.False(health.Invulnerable);

        var ended = new List<RoguelikeRunEndReason>();
        arena.RunEnded += ended.Add;
        // Player death ends the run as Failed and returns the player to (1, 1, 1). Afterwards,
        // powerups are refused.
        health.Kill();
        Assert.True(Until(() => ended.Count == 1, 60));
        Assert.Equal(RoguelikeRunEndReason.Failed, ended[0]);
        Assert.Equal(Vector3.one, player.transform.position);
        Assert.False(powerups.ApplyPowerup(Power(RoguelikePowerupEffectType.Heal, 1f, 0f)));
    }
}
