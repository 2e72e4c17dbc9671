using System.Collections.Generic;
using GallaTix.GarsaTo.Gameplay;
using GallaTix.GarsaTo.Gameplay.Level3;
using GallaTix.GarsaTo.Handlers;
using MoreMountains.InventoryEngine;
using MoreMountains.Tools;
using MoreMountains.TopDownEngine;
using PixelCrushers.DialogueSystem;
using UnityEngine;
using Xunit;

public partial class MoneyTests : GameTest
{
    Character Player;

    MoneyHandler Wallet(int common = 0, int orc = 0, int max = 1000000)
    {
        // The player is tagged, typed and given a collider so that trigger areas and player
        // lookups find it.
        Player = Make<Character>("Player");
        Player.CharacterType = Character.CharacterTypes.Player;
        Player.gameObject.tag = "Player";
        Player.gameObject.AddComponent<BoxCollider2D>();
        Make<LevelManager>();
        var coin = Asset<InventoryItem>(("ItemID", "Coin"), ("TargetInventoryName", "KoalaMoneyInventory"), ("MaximumStack", max));
        var orcCoin = Asset<InventoryItem>(("ItemID", "Orc_Coin"), ("TargetInventoryName", "KoalaOrcMoneyInventory"), ("MaximumStack", max));
        // Each currency has its own one-slot inventory, so max caps each balance separately.
        MakeWith<WalletInventory>("KoalaMoneyInventory", ("Content", new InventoryItem[1]));
        MakeWith<WalletInventory>("KoalaOrcMoneyInventory", ("Content", new InventoryItem[1]));
        var money = MakeWith<MoneyHandler>("MoneyHandler", ("coinReference", coin), ("orcCoinReference", orcCoin));
        money.AddCommonMoney(common);
        money.AddOrcMoney(orc);
        return money;
    }

    static (int, int) Coins(MoneyHandler m) => (m.CoinsQuantity, m.OrcCoinsQuantity);

    sealed class Heard<T> : MMEventListener<T>
    {
        public readonly List<T> All = new List<T>();
        /// <summary>
        /// Registering in the constructor means every event raised after creation is recorded in
        /// order.
        /// </summary>
        public Heard() { MMEventManager.AddListener(this); }
        public void OnMMEvent(T e) => All.Add(e);
    }

    /// <summary>
    /// The two frames let listeners react to the time-of-day event before the test asserts.
    /// </summary>
    static void Night(int day, TimeOfDay phase = TimeOfDay.Night) { TimeOfDayEvent.Trigger(phase, day); Frames(2); }

    static InvestmentItem Offer(string npc, int price, int daily, int sell, params (string f, object v)[] extra)
    {
        var item = Asset<InvestmentItem>(("ItemID", npc), ("ItemName", npc), ("TargetInventoryName", "KoalaInvestmentInventory"));
        var d = item.investData;
        d.npc = Asset<NPCInvestSO>(("npcName", npc));
        d.investMoney = price;
        d.dailyEarned = daily;
        d.sellValue = sell;
        // Variance pinned at 100% and all market-transition chances at 0 keep payouts
        // deterministic. The extra fields are applied afterwards and override these defaults.
        d.varianceMinPercent = d.varianceMaxPercent = 100;
        d.baseToBearChancePercent = d.baseToBullChancePercent = d.bearToBaseChancePercent = d.bullToBaseChancePercent = 0;
        d.ignoreMarketClimate = true;
        foreach (var (f, v) in extra) Set(d, f, v);
        return item;
    }

    InvestmentsStorage Storage;

    InvestController Investor(bool persistent, params InvestmentItem[] items)
    {
        if (Object.FindObjectOfType<ApiManager>() == null) Make<ApiManager>();
        foreach (var item in items)
        {
            var actor = Make<DialogueActor>(item.investData.npc.npcName);
            actor.actor = item.investData.npc.npcName;
            actor.gameObject.AddComponent<InvestmentCharacter>();
        }
        var settings = Asset<InvestSettingsSO>(("investData", new List<InvestmentItem>(items)), ("loanInstallments", 5), ("investmentInventoryName", "KoalaInvestmentInventory"));
        var go = new GameObject("InvestmentsStorage");
        // The storage stays inactive while settings and persistence are assigned. Frames(1) then
        // lets startup build InvestDataMap before the seeds are set.
        go.SetActive(false);
        Storage = go.AddComponent<InvestmentsStorage>();
        Set(Storage, "settings", settings);
        Set(Storage, "persistent", persistent);
        go.AddComponent<MoneyInvestmentManager>();
        var controller = go.AddComponent<InvestController>();
        Set(controller, "settings", settings);
        go.SetActive(true);
        Frames(1);
        // The default seed is the name's string hash (random per .NET process); 8159 keeps every market at its state for 12 nights.
        foreach (var d in Storage.InvestDataMap.Values) d.SetRandomSeed(8159);
        return controller;
    }

    InvestData Investment(string npc) => Storage.InvestDataMap[npc];

    static T Area<T>(string name, MoneyType currency, Vector3 at) where T : Component
    {
        var go = new GameObject(name);
        go.SetActive(false);
        go.transform.position = at;
        go.AddComponent<BoxCollider2D>().isTrigger = true;
        // A room binding needs a Room on the same object.
        if (typeof(T) == typeof(Level3CurrencyRoomBinding)) go.AddComponent<Room>();
        var c = go.AddComponent<T>();
        Set(c, "currency", currency);
        go.SetActive(true);
        return c;
    }

    [Fact]
    public void J11_Wallet_AddsSpendsAndRedirectsEarningsToOrc()
    {
        var m = Wallet(100);
        // Spending 130 from 100 empties the wallet rather than going negative, so the +50 leaves
        // 50.
        MoneyHandler.LessMoneyToPlayer(130, ItemSourceType.Store);
        MoneyHandler.AddMoneyToPlayer(50, ItemSourceType.Enemy);
        Assert.Equal((50, 0), Coins(m));

        EarningCurrencyState.ActivateLevelContext();
        EarningCurrencyState.Set(MoneyType.Orc);
        // In an Orc context, Enemy earnings go to orc while Shop earnings stay common: (55, 20).
        MoneyHandler.AddMoneyToPlayer(20, ItemSourceType.Enemy);
        MoneyHandler.AddMoneyToPlayer(5, ItemSourceType.Shop);
        Assert.Equal((55, 20), Coins(m));

        // 50 common at 0.5 gives 25 orc, leaving (5, 45).
        Assert.Equal(25, m.ConvertCommonToOrc(50, 0.5f));
        // This yields 7 common for 4 orc (7 × 0.5 = 3.5, charged as 4), giving (12, 41).
        Assert.Equal(4, m.ConvertOrcToCommon(7, 0.5f));
        Assert.Equal((12, 41), Coins(m));
    }

    [Fact]
    public void J11_Wallet_StackCapAndWholeOrNothingExchange()
    {
        var m = Wallet(950, 990, max: 1000);
        // The stack cap clips 950 + 100 to 1000.
        m.AddCommonMoney(100);
        Assert.Equal((1000, 990), Coins(m));
        // 100 common would give 50 orc, but only 10 fits under the cap. The whole exchange is
        // refused rather than partly done.
        Assert.Equal(0, m.ConvertCommonToOrc(100, 0.5f));
        Assert.Equal(0, m.ConvertOrcToCommon(10, 1f));
        Assert.Equal((1000, 990), Coins(m));
        // 21 common at 0.5 is 10.5, which fills the remaining 10 orc exactly. The wallet
        // conversion therefore moves 21 common for 10 orc: (979, 1000).
        Assert.Equal(21, m.GetMaximumCommonToOrc(0.5f));
        Assert.Equal(10, m.ConvertWalletCommonToOrc(0.5f));
        Assert.Equal((979, 1000), Coins(m));
    }

    [Fact]
    public void J11_Wallet_CommonStoreSaleInOrcAreaPaysCommon()
    {
        var m = Wallet();
        EarningCurrencyState.ActivateLevelContext();
        EarningCurrencyState.Set(MoneyType.Orc);
        m.AddMoney(30, ItemSourceType.Store); // StoreManagerV2.AddMoney pays a Common-store sale this way
        Assert.Equal((30, 0), Coins(m));
    }

    [Fact]
    public void J12_CurrencyArea_OrcWhileAnyOrcSourceIsActive()
    {
        var m = Wallet();
        Player.transform.position = new Vector3(50, 0, 0);
        Make<LevelCurrencyContextController>();
        // The player stands at 50, outside both the area at 0 and the room at 100, until moved in
        // below.
        Area<CurrencyAreaVolume>("OrcArea", MoneyType.Orc, Vector3.zero);
        var commonRoom = Area<Level3CurrencyRoomBinding>("Room", MoneyType.Common, new Vector3(100, 0, 0));
        Frames(2);

        Player.transform.position = Vector3.zero;
        Frames(1);
        // Entering a Common room while still inside the Orc area keeps Orc current.
        commonRoom.GetComponent<Room>().PlayerEntersRoom();
        MoneyHandler.AddMoneyToPlayer(10, ItemSourceType.Enemy);
        Assert.Equal(MoneyType.Orc, EarningCurrencyState.Current);

        // Leaving the Orc area drops its source, so the next 7 go to common: (7, 10).
        Player.transform.position = new Vector3(50, 0, 0);
        Frames(1);
        MoneyHandler.AddMoneyToPlayer(7, ItemSourceType.Enemy);
        Assert.Equal((7, 10), Coins(m));
    }

    [Fact]
    public void J12_CurrencyRoom_EnteringAnotherRoomDropsTheStaleOne()
    {
        Wallet();
        Make<LevelCurrencyContextController>();
        var orcRoom = Area<Level3CurrencyRoomBinding>("OrcRoom", MoneyType.Orc, new Vector3(100, 0, 0));
        var commonRoom = Area<Level3CurrencyRoomBinding>("CommonRoom", MoneyType.Common, new Vector3(200, 0, 0));
        orcRoom.GetComponent<Room>().PlayerEntersRoom();
        Assert.Equal(MoneyType.Orc, EarningCurrencyState.Current);
        commonRoom.GetComponent<Room>().PlayerEntersRoom();
        Assert.Equal(MoneyType.Common, EarningCurrencyState.Current);
        orcRoom.GetComponent<Room>().PlayerEntersRoom();
        Assert.Equal(MoneyType.Orc, EarningCurrencyState.Current);
    }

    NPCOfferDecisionPanel ExchangeNpc(CurrencyConversionDirection direction, int scale)
    {
        var profile = Asset<InflationProfileSO>(("itemScalizationMultiplier", scale));
        var go = new GameObject("Cambista");
        go.SetActive(false);
        go.AddComponent<BoxCollider2D>();
        var npc = go.AddComponent<Level3CurrencyExchangeNpcInteractable>();
        Set(npc, "direction", direction);
        Set(npc, "inflationProfile", profile);
        go.SetActive(true);
        // Starting the player away and then moving it onto the NPC produces a fresh entry, which
        // lets the X tap open the offer.
        Player.transform.position = new Vector3(30, 0, 0);
        var panel = Make<NPCOfferDecisionPanel>("DecisionPanel-NPC");
        Frames(2);
        Player.transform.position = Vector3.zero;
        Frames(2);
        Tap(KeyCode.X);
        return panel;
    }

    [Fact]
    public void J13_Exchange_CommonToOrcAtSpotLessFivePercent()
    {
        var m = Wallet(100);
        var picks = new Heard<MMInventoryEvent>();
        var panel = ExchangeNpc(CurrencyConversionDirection.CommonToOrc, 4);
        Assert.True(panel.IsOpen);
        Call(panel, "HandleConfirm", new object[] { null });
        // All 100 common convert; 190 is 200 less 5%. Every pick event is tagged Currency.
        Assert.Equal((0, 190), Coins(m));
        Assert.All(picks.All.FindAll(e => e.InventoryEventType == MMInventoryEventType.Pick), e => Assert.Equal(ItemSourceType.Currency, e.Source));
    }

    [Fact]
    public void J13_Exchange_OrcToCommonCostsSpotPlusFivePercent()
    {
        var m = Wallet(0, 1000);
        var panel = ExchangeNpc(CurrencyConversionDirection.OrcToCommon, 100);
        Call(panel, "HandleConfirm", new object[] { null });
        // 19 common cost 998 of the 1000 orc, and the 2 left over stay in the wallet.
        Assert.Equal((19, 1000 - 998), Coins(m));
    }

    (GameObject, TMPro.TextMeshProUGUI) AlertPanel()
    {
        Make<DailyMoneyFlowTracker>();
        var go = new GameObject("FinancialAlert", typeof(RectTransform));
        go.SetActive(false);
        var container = new GameObject("FinanceAlert_Container", typeof(RectTransform));
        container.transform.SetParent(go.transform, false);
        var summary = Make<TMPro.TextMeshProUGUI>("FinancialSummary_Text", container.transform);
        go.AddComponent<FinancialAlertController>();
        go.SetActive(true);
        return (container, summary);
    }

    [Fact]
    public void J18_DailySummary_ShowsTheDaysInOutAndNet()
    {
        Wallet(500);
        var (popup, summary) = AlertPanel();
        // Dawn opens day one's tracking, so only the money moved after it appears in the summary.
        Night(1, TimeOfDay.Dawn);
        MoneyHandler.AddMoneyToPlayer(100, ItemSourceType.Enemy);
        MoneyHandler.LessMoneyToPlayer(30, ItemSourceType.Store);
        Night(1);
        Assert.True(Until(() => popup.activeSelf, 120));
        Assert.Equal("Entradas: +$100\nSalidas: -$30\nResultado neto: +$70", summary.text);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void J18_DailySummary_HeldBackNearEnemiesOrDuringActivities(bool enemy)
    {
        Wallet(500);
        var (popup, _) = AlertPanel();
        // The blocker suppresses the popup in one of two ways: as a nearby trigger with Health, or
        // as a registered activity.
        var blocker = new GameObject("Orc") { layer = 13 };
        if (enemy)
        {
            blocker.transform.position = new Vector3(2, 0, 0);
            blocker.AddComponent<BoxCollider2D>().isTrigger = true;
            blocker.AddComponent<Health>();
        }
        else FinancialPopupSuppressionRegistry.RegisterActivity(blocker);
        Night(1, TimeOfDay.Dawn);
        MoneyHandler.AddMoneyToPlayer(100, ItemSourceType.Enemy);
        Night(1);
        // Within 120 frames the popup must stay hidden while the blocker exists.
        Assert.False(Until(() => popup.activeSelf, 120));

        FinancialPopupSuppressionRegistry.UnregisterActivity(blocker);
        Object.Destroy(blocker);
        // Once the blocker is unregistered and destroyed, the held-back summary appears.
        Assert.True(Until(() => popup.activeSelf, 400));
    }

    LotteryManager Lottery(int cash)
    {
        Wallet(cash);
        // maxNumber 5 limits picks to 1–5. A zero gap between nights lets consecutive Night calls
        // each count.
        return MakeWith<LotteryManager>("Lottery", ("config", Asset<LotteryConfigSO>(("maxNumber", 5))), ("minSecondsBetweenNights", 0f));
    }

    [Fact]
    public void J19_Lottery_FifthNightDrawPaysTheTaxedJackpotOnce()
    {
        var lottery = Lottery(1000);
        var alerts = new Heard<InvestmentMessageEvent>();
        var panel = Make<LotteryPanelController>("LotteryPanel");
        Set(Npc<LotteryClerkInteractable>("Clerk", new Vector3(10, 0, 0)), "pickerSource", panel);
        WalkUpAndTapX(new Vector3(10, 0, 0));
        Assert.True(panel.IsOpen);
        // With five distinct picks out of 1–5, every draw matches regardless of order, so the draw
        // is a jackpot.
        Get<System.Action<int[]>>(panel, "_onConfirm")(new[] { 5, 4, 3, 2, 1 });
        // A second ticket is refused, and the one bought costs 1000 − 750 = 250.
        Assert.False(lottery.TryBuyTicket(new[] { 1, 2, 3, 4, 5 }));
        Assert.Equal(750, MoneyHandler.instance.CoinsQuantity);
        for (int night = 1; night <= 4; night++) Night(night);
        Assert.Null(lottery.LastDrawResult);

        Night(5);
        var result = lottery.LastDrawResult;
        Assert.True(result.IsJackpot);
        Assert.Equal(50000, result.GrossPrizeAmount);
        Assert.InRange(result.PrizeAmount, 30000, 35000);
        lottery.ClaimPrize(result);
        // The second claim pays nothing.
        lottery.ClaimPrize(result);
        Assert.Equal(750 + result.PrizeAmount, MoneyHandler.instance.CoinsQuantity);
        Assert.DoesNotContain(alerts.All, a => a.Message.Contains("no salieron"));
        Assert.True(lottery.CanBuyTicket);
    }

    [Fact]
    public void J19_Lottery_RefusesBadPicksAndEmptyLoadDropsUnclaimedPrize()
    {
        var lottery = Lottery(300);
        // 6 is outside 1–5.
        Assert.False(lottery.TryBuyTicket(new[] { 1, 2, 3, 4, 6 }, out var error, out _));
        Assert.Contains("entre 1 y 5", error);
        // Duplicate picks are refused.
        Assert.False(lottery.TryBuyTicket(new[] { 1, 1, 2, 3, 4 }));
        Assert.True(lottery.TryBuyTicket(new[] { 1, 2, 3, 4, 5 }));
        for (int night = 1; night <= 5; night++) Night(night);

        // Loading empty data clears the unclaimed prize, so the claim leaves the wallet at 300 −
        // 250 = 50.
        lottery.OnLoad("");
        lottery.ClaimPrize(lottery.LastDrawResult);
        Assert.Equal(50, MoneyHandler.instance.CoinsQuantity);
    }
}
