/*
 * Exercises property ownership, farm tasks, bank-financed tasks, nightly property income and
 * property save and load through the real gameplay components. Scene builds the player, wallets,
 * main inventory and money handler that every test needs. Farm and OwnedFarm add a farm from
 * settings built in memory, and Night drives the day cycle by raising the night event with a day
 * number. The tests follow money through MoneyHandler, inventory counts and task state, so each
 * one starts with Scene before making any farm. Repeating a night with the same day number checks
 * that payouts and ticks happen only once per day.
 */
using System.Collections.Generic;
using GallaTix.GarsaTo.Gameplay;
using GallaTix.GarsaTo.Handlers;
using MoreMountains.InventoryEngine;
using MoreMountains.TopDownEngine;
using PixelCrushers.DialogueSystem;
using UnityEngine;
using Xunit;

public partial class EconomyTests : GameTest
{
    // Player "Koala" with wallets, main inventory and MoneyHandler, as a level scene has them.
    static Character Scene(int coins)
    {
        // Reset first, before any component exists, so the components made below start from a
        // reset loader and the chosen save slot rather than from state left by an earlier test.
        GameDataSaveLoaderController.ResetRuntimeLoadState();
        MainMenuController.SetSaveId("slot-1");
        foreach (var n in new[] { "KoalaMoneyInventory", "KoalaOrcMoneyInventory" })
            MakeWith<WalletInventory>(n, ("Content", new InventoryItem[1]));
        MakeWith<InventoryExtended>("KoalaMainInventory", ("Content", new InventoryItem[24]));
        var p = new GameObject("Koala") { tag = "Player" };
        p.AddComponent<Rigidbody2D>();
        p.AddComponent<CircleCollider2D>();
        var c = p.AddComponent<Character>();
        c.CharacterType = Character.CharacterTypes.Player;
        MakeWith<LevelManager>("LevelManager", ("SceneCharacters", new List<Character> { c }));
        // MoneyHandler gets both coin item assets and must exist before the starting coins are
        // added below.
        MakeWith<MoneyHandler>("MoneyHandler", ("coinReference", Resources.Load<InventoryItem>("Items/Coin")), ("orcCoinReference", Resources.Load<InventoryItem>("Items/Orc_Coin")));
        MoneyHandler.AddCommonMoneyToPlayer(coins);
        return c;
    }

    /// <summary>
    /// Reads the live coin count through the MoneyHandler instance, so every debit and payout shows
    /// here.
    /// </summary>
    static int Coins => MoneyHandler.instance.CoinsQuantity;

    /// <summary>
    /// Every task built here is productive; yield is the daily income the task adds once completed,
    /// and it is 0 when omitted.
    /// </summary>
    static FarmTaskSO Task(string id, int cost, int days, int yield = 0) =>
        Asset<FarmTaskSO>(("taskId", id), ("taskName", id), ("coinsCost", cost), ("daysToComplete", days), ("dailyEarnedIncrease", yield), ("taskType", FarmTaskType.Productive));

    static FarmUpgradeManager Farm(int cost, int baseYield, params FarmTaskSO[] tasks)
    {
        // The property id "granja" is the key the bank financing asserts look up.
        var settings = Asset<FarmSettingsSO>(("propertyId", "granja"), ("farmName", "Granja"), ("acquisitionCost", cost), ("baseDailyEarned", baseYield), ("allTasks", new List<FarmTaskSO>(tasks)));
        var farm = MakeWith<FarmUpgradeManager>("Farm", ("farmSettings", settings));
        // Clears the farm's record of the last day yield was paid per scope, so a day already paid
        // in an earlier test cannot suppress this test's first night.
        Get<Dictionary<string, int>>(farm, "LastPaidYieldDayByScope").Clear();
        return farm;
    }

    // An owned farm, bought at the offer as J24 does.
    static FarmUpgradeManager OwnedFarm(int baseYield, params FarmTaskSO[] tasks)
    {
        var farm = Farm(0, baseYield, tasks);
        // One frame lets the new farm run its startup before it is bought.
        Frames(1);
        // The acquisition cost is 0, so the purchase succeeds whatever the wallet holds and leaves
        // the coins unchanged.
        Assert.True(farm.PurchaseProperty());
        return farm;
    }

    static InventoryItem Item(string id, int stack = 99, string inventory = "KoalaMainInventory") =>
        Asset<InventoryItem>(("ItemID", id), ("ItemName", id), ("TargetInventoryName", inventory), ("MaximumStack", stack));

    static Inventory Main => Inventory.FindInventory("KoalaMainInventory", "Player1");

    static void Night(int day) => TimeOfDayEvent.Trigger(TimeOfDay.Night, day);

    // The property seller: an offer NPC over the player and the property decision panel; returns the panel's YES button.
    static BaseElementInteractable PropertyOffer(FarmUpgradeManager farm)
    {
        var yes = Make<BaseElementInteractable>("YESButton");
        MakeWith<PropertyPurchaseDecisionPanel>("Panel", ("confirmButton", yes), ("panelRoot", new GameObject("DecisionPanelUI")));
        Npc<NPCOfferInteractable>("Seller", ("offerType", NPCOfferType.BuyProperty), ("propertyManager", farm));
        // Two frames let the seller and the panel start; X is the interaction key, and after it
        // the panel must be open.
        Frames(2);
        Tap(KeyCode.X);
        Assert.True(PropertyPurchaseDecisionPanel.Instance.IsOpen);
        return yes;
    }

    [Fact]
    public void J24_BuyProperty_OfferConfirmDebitsAndOwns()
    {
        // Confirming with the YES button takes the 1000 cost from 1500, leaving the asserted 500.
        Scene(1500);
        var farm = Farm(1000, 40);
        PropertyOffer(farm).OnPointerClick(null);
        Assert.True(farm.IsOwned);
        Assert.Equal(500, Coins);
        Assert.True(PropertiesStorage.GetOrCreate().HasOwnedProperty());
    }

    [Fact]
    public void J24_BuyProperty_RefusedWhenBroke()
    {
        // 999 is one coin short of the 1000 cost, so confirming changes nothing and the panel
        // closes.
        Scene(999);
        var farm = Farm(1000, 40);
        PropertyOffer(farm).OnPointerClick(null);
        Assert.False(farm.IsOwned);
        Assert.Equal(999, Coins);
        Assert.False(PropertyPurchaseDecisionPanel.Instance.IsOpen);
        Assert.False(PropertiesStorage.GetOrCreate().HasOwnedProperty());
    }

    // Entered at StartTask: FarmInvestCanvasController.ExecuteActivateTask calls it on confirm (the canvas view is a 2.7k-line UI).
    [Fact]
    public void J25_UpgradeProperty_TaskTakesCoinsAndMaterialsAndCompletesAfterNights()
    {
        Scene(500);
        var wood = Item("Madera");
        // Five wood units; the task needs 3, leaving 2 once it starts.
        Main.AddItem(wood, 5);
        var task = Task("riego", 200, 2, 25);
        task.materials.Add(new FarmTaskMaterial { item = wood, quantity = 3 });
        var shed = new GameObject("Shed");
        shed.SetActive(false);
        var farm = OwnedFarm(10, task);
        // The shed starts inactive and is listed as a world effect of the task, to be switched on
        // when the task completes.
        Set(farm, "taskWorldEffects", new List<FarmTaskWorldEffect> { new FarmTaskWorldEffect { task = task, objectsToEnable = new List<GameObject> { shed } } });

        farm.StartTask(task);
        Assert.Equal(300, Coins);
        Assert.Equal(2, Main.GetQuantity("Madera"));
        Assert.Equal(FarmTaskState.InProgress, farm.GetTaskState(task));
        // Night 1 pays the base yield of 10 (300 → 310) and counts the two days down to one.
        Night(1);
        Assert.Equal(310, Coins);
        Assert.Equal(1, farm.GetDaysRemaining(task));
        Assert.False(shed.activeSelf);
        // Night 2 completes the task and lifts yield to 10 + 25 = 35, yet pays only 10 (310 →
        // 320), so the added yield counts from the following night.
        Night(2);
        Assert.Equal(FarmTaskState.Completed, farm.GetTaskState(task));
        Assert.True(shed.activeSelf);
        Assert.Equal(35, farm.CurrentYield);
        Assert.Equal(320, Coins);
    }

    [Fact]
    public void J25_UpgradeProperty_RefusedWhenShortAndCancelRefundsBoth()
    {
        Scene(150);
        var wood = Item("Madera");
        Main.AddItem(wood, 3);
        var task = Task("riego", 200, 2);
        task.materials.Add(new FarmTaskMaterial { item = wood, quantity = 3 });
        var farm = OwnedFarm(0, task);
        // 150 coins is short of the 200 cost while the wood is exactly enough, so the task stays
        // Available and nothing is taken.
        farm.StartTask(task);
        Assert.Equal(FarmTaskState.Available, farm.GetTaskState(task));
        Assert.Equal(150, Coins);

        MoneyHandler.AddCommonMoneyToPlayer(50);
        farm.StartTask(task);
        Assert.Equal(0, Coins);
        // Cancelling an in-progress task returns both the 200 coins and the 3 wood units.
        Assert.True(farm.CancelTask(task));
        Assert.Equal(200, Coins);
        Assert.Equal(3, Main.GetQuantity("Madera"));
        Assert.Equal(FarmTaskState.Available, farm.GetTaskState(task));
    }

    [Fact]
    public void J25_UpgradeProperty_TaskOpensOnceItsQuestSucceeds()
    {
        Scene(300);
        var task = Task("riego", 200, 2);
        task.prerequisiteQuestName = "Riego";
        var farm = OwnedFarm(0, task);
        // While its prerequisite quest is not a success the task is Locked and no coins move; once
        // SetQuestState marks it Success, the task starts and takes 200 of 300.
        farm.StartTask(task);
        Assert.Equal(FarmTaskState.Locked, farm.GetTaskState(task));
        Assert.Equal(300, Coins);

        QuestLog.SetQuestState("Riego", QuestState.Success);
        farm.StartTask(task);
        Assert.Equal(FarmTaskState.InProgress, farm.GetTaskState(task));
        Assert.Equal(100, Coins);
    }

    // Entered at StartFinancedTask: FarmInvestCanvasController.ExecuteFinanceTask calls it after RequestFinanceTask is confirmed.
    [Fact]
    public void J26_FinanceTask_RecordsBankDebtAndCollectsNightly()
    {
        Scene(1200);
        MakeWith<BankLoanManager>("BankLoanManager");
        var task = Task("silo", 400, 1, 30);
        var farm = OwnedFarm(0, task);
        Assert.True(farm.CanFinanceTask(task));

        // Financing takes no coins; the expected balance 540 and daily payment 135 give four
        // nightly installments (4 × 135 = 540).
        farm.StartFinancedTask(task);
        Assert.Equal(1200, Coins);
        var loan = Assert.Single(BankLoanManager.Instance.Loans);
        Assert.Equal(540, loan.remainingBalance);
        Assert.Equal(135, loan.dailyPayment);
        Assert.True(BankLoanManager.Instance.HasActiveTaskFinancing("granja", "silo"));
        // One day to complete, so night 1 finishes the task and collects one installment, leaving
        // 540 − 135 = 405.
        Night(1);
        Assert.Equal(FarmTaskState.Completed, farm.GetTaskState(task));
        Assert.Equal(1200 - 135, Coins);
        Assert.Equal(405, loan.remainingBalance);
    }

    [Fact]
    public void J26_FinanceTask_GatedByNetWorthAndRevertedAfterThreeMisses()
    {
        Scene(900);
        MakeWith<BankLoanManager>("BankLoanManager");
        var task = Task("silo", 400, 0, 30);
        var farm = OwnedFarm(0, task);
        // With 900 coins financing is refused and with 1000 it is allowed, so the gate depends on
        // what the player holds.
        Assert.False(farm.CanFinanceTask(task));
        MoneyHandler.AddCommonMoneyToPlayer(100);
        Assert.True(farm.CanFinanceTask(task));
        // Zero days to complete, so the financed task completes at once and its 30 yield applies.
        farm.StartFinancedTask(task);
        Assert.Equal(FarmTaskState.Completed, farm.GetTaskState(task));
        Assert.Equal(30, farm.CurrentYield);

        // The farm was bought for 0, so the wallet holds 1000; taking 1000 leaves too little for
        // the installments, and after three such nights the financing is dropped, the task returns
        // to Available and its yield is removed.
        MoneyHandler.LessMoneyToPlayer(1000);
        for (int day = 1; day <= 3; day++) Night(day);
        Assert.Equal(FarmTaskState.Available, farm.GetTaskState(task));
        Assert.False(BankLoanManager.Instance.HasActiveTaskFinancing("granja", "silo"));
        Assert.Equal(0, farm.CurrentYield);
    }

    [Fact]
    public void J27_PropertyIncome_BasePlusTasksOncePerNightMaintenanceDebtFirst()
    {
        Scene(20);
        var well = Task("pozo", 0, 0, 100);
        // A base yield of −30 acts as nightly maintenance: night 1 takes all 20 coins and leaves
        // 10 as debt.
        var farm = OwnedFarm(-30, well);
        Night(1);
        Assert.Equal(0, Coins);
        Assert.Equal(10, farm.UnpaidMaintenanceDebt);
        // The same day again changes nothing; day 2 adds another 30, making 40.
        Night(1);
        Assert.Equal(10, farm.UnpaidMaintenanceDebt);
        Night(2);
        Assert.Equal(40, farm.UnpaidMaintenanceDebt);

        // The well costs nothing and takes no days, so it completes at once and yield becomes −30
        // + 100 = 70.
        farm.StartTask(well);
        Assert.Equal(70, farm.CurrentYield);
        // Night 3 pays 70, first clearing the 40 debt, which leaves 30 coins; repeating day 3 pays
        // nothing more.
        Night(3);
        Assert.Equal(0, farm.UnpaidMaintenanceDebt);
        Assert.Equal(30, Coins);
        Night(3);
        Assert.Equal(30, Coins);
    }

    [Fact]
    public void J27_PropertyIncome_StoredPropertyWithoutLiveManagerPaidOnceAndTicksTasks()
    {
        Scene(0);
        var well = Task("pozo", 0, 0, 100);
        var mill = Task("molino", 0, 1, 50);
        var settings = Asset<FarmSettingsSO>(("propertyId", "finca"), ("farmName", "Finca"), ("baseDailyEarned", 20), ("allTasks", new List<FarmTaskSO> { well, mill }));
        var catalog = Asset<PropertyCatalogSO>(("properties", new List<PropertyCatalogEntry> { new PropertyCatalogEntry { settings = settings } }));
        var storage = MakeWith<PropertiesStorage>("PropertiesStorage", ("catalog", catalog));
        // Stored state only, with no FarmUpgradeManager: the farm is owned, the well is already
        // completed and the mill has one day left; lastYieldDay −1 lies before day 1.
        storage.SetState(settings, new FarmDataSave { isOwned = true, lastYieldDay = -1, completedTaskIds = new List<string> { "pozo" }, inProgressTasks = new List<FarmTaskInProgress> { new FarmTaskInProgress { taskId = "molino", daysRemaining = 1 } } });

        // Night 1 pays 20 + 100 = 120 and completes the mill; night 2 pays 20 + 100 + 50 = 170,
        // giving 290.
        Night(1);
        Assert.Equal(120, Coins);
        Assert.Contains("molino", storage.GetState(settings).completedTaskIds);
        Night(1);
        Assert.Equal(120, Coins);
        Night(2);
        Assert.Equal(290, Coins);
    }

    [Fact]
    public void J30_PropertyRecords_SaveAndLoadRestoreOwnershipAndRunningTask()
    {
        Scene(300);
        var task = Task("riego", 200, 3, 25);
        var farm = OwnedFarm(10, task);
        farm.StartTask(task);
        // The Save event writes the property records; destroying the farm and the storage and
        // waiting a frame, since Unity destroys at frame end, makes the next farm load from them.
        MoreMountains.Tools.MMGameEvent.Trigger("Save");
        Object.Destroy(farm.gameObject);
        Object.Destroy(PropertiesStorage.Instance.gameObject);
        Frames(1);

        // Same "granja" settings, so the new farm finds its stored record; no night has passed, so
        // all 3 days remain, and cancelling refunds the 200.
        var reloaded = Farm(0, 10, task);
        Frames(1);
        Assert.True(reloaded.IsOwned);
        Assert.Equal(3, reloaded.GetDaysRemaining(task));
        Assert.True(reloaded.CancelTask(task));
        Assert.Equal(300, Coins);
    }
}
