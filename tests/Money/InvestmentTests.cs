using System.Collections.Generic;
using GallaTix.GarsaTo.Handlers;
using MoreMountains.InventoryEngine;
using MoreMountains.Tools;
using PixelCrushers.DialogueSystem;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public partial class MoneyTests
{
    /// <summary>
    /// Both Lua calls run, but the wallet pays only once: 1500 − 1000 = 500. The deed is also
    /// handed over only once.
    /// </summary>
    [Fact]
    public void J20_Invest_LuaBuysTheNpcOfferOnce()
    {
        var m = Wallet(1500);
        MakeWith<Inventory>("KoalaMainInventory", ("Content", new InventoryItem[4]));
        var deed = Asset<InventoryItem>(("ItemID", "Deed"), ("TargetInventoryName", "KoalaMainInventory"), ("MaximumStack", 10));
        // The offer's item target is KoalaMainInventory, so the deed lands in the main inventory
        // created above.
        Investor(false, Offer("Ana", 1000, 50, 800, ("itemToGive", deed), ("quantityItemToGive", 1)));

        Lua.Run("UserInvestMoneyCharacter('Ana')");
        Lua.Run("UserInvestMoneyCharacter('Ana')");
        Assert.Equal(500, m.CoinsQuantity);
        Assert.Equal(InvestStates.Bought, Investment("Ana").InvestState);
        Assert.Equal(1000, Investment("Ana").AcquisitionCost);
        Assert.Equal(1, Inventory.FindInventory("KoalaMainInventory", "Player1").GetQuantity("Deed"));
    }

    [Fact]
    public void J20_Invest_RefusedWhenBrokeAndScamTakesTheItem()
    {
        var m = Wallet(600);
        var main = MakeWith<Inventory>("KoalaMainInventory", ("Content", new InventoryItem[4]));
        var map = Asset<InventoryItem>(("ItemID", "Map"), ("TargetInventoryName", "KoalaMainInventory"), ("MaximumStack", 10));
        main.AddItem(map, 1);
        var messages = new Heard<InvestmentMessageEvent>();
        Investor(false, Offer("Ana", 1000, 50, 800), Offer("Pier", 400, 30, 0, ("fakeInvestment", true), ("itemToTake", map), ("quantityItemToTake", 1)));

        // Ana costs 1000 against a 600 wallet, so the purchase is refused. The state stays None
        // and the first message quotes the price.
        Lua.Run("UserInvestMoneyCharacter('Ana')");
        Assert.Equal(InvestStates.None, Investment("Ana").InvestState);
        Assert.Contains("necesitas $1000", messages.All[0].Message);

        // A fake offer still charges its price (600 − 400 = 200) and removes its itemToTake, but
        // never ends in Bought.
        Lua.Run("UserInvestMoneyCharacter('Pier')");
        Assert.Equal(200, m.CoinsQuantity);
        Assert.Equal(0, main.GetQuantity("Map"));
        Assert.NotEqual(InvestStates.Bought, Investment("Pier").InvestState);
    }

    [Fact]
    public void J21_NightlyReturns_PayTheNetIntoTheWallet()
    {
        var m = Wallet(1000);
        var alerts = new Heard<FinancialAlertPayoutEvent>();
        Investor(false, Offer("Ana", 1000, 50, 800));
        // The 1000 wallet is emptied by the purchase, so every coin after this comes from returns:
        // two nights at 50 give 100.
        Lua.Run("UserInvestMoneyCharacter('Ana')");

        Night(1);
        Night(2);
        Assert.Equal(100, m.CoinsQuantity);
        Assert.Equal(100, Investment("Ana").LifetimeEarned);
        Assert.Equal(50, alerts.All[0].Entry.GrossCommon);
    }

    [Fact]
    public void J21_NightlyReturns_LegacyMortgageInstallmentsComeOffTheNet()
    {
        var m = Wallet(1000);
        Investor(false, Offer("Ana", 1000, 50, 800, ("mortgageExpense", 200)));
        Lua.Run("UserInvestMoneyCharacter('Ana')");
        // The mortgage pays 200 into the emptied wallet and marks the investment Mortgaged.
        BankEvent.Trigger(BankTransactionsTypes.Mortgage, Investment("Ana"));
        Assert.Equal(InvestStates.Mortgaged, Investment("Ana").InvestState);
        Assert.Equal(200, m.CoinsQuantity);

        // Each of the five nights nets 50 − 46 = 4. After the fifth the state is back to Bought,
        // matching loanInstallments = 5 in the settings.
        for (int day = 1; day <= 5; day++) Night(day);
        Assert.Equal(200 + 5 * (50 - 46), m.CoinsQuantity);
        Assert.Equal(InvestStates.Bought, Investment("Ana").InvestState);
    }

    [Fact]
    public void J21_NightlyReturns_PortfolioScamCollapsesAfterItsPayouts()
    {
        var m = Wallet(100);
        Investor(false, Offer("Pier", 100, 40, 100, ("fakeInvestment", true), ("keepFakeInvestmentInPortfolio", true), ("scamCollapseAfterPayouts", 2)));
        Lua.Run("UserInvestMoneyCharacter('Pier')");
        // With scamCollapseAfterPayouts = 2, only nights one and two pay 40 each. Nights three and
        // four pay nothing, so the total is 80 and the scam is marked collapsed.
        for (int day = 1; day <= 4; day++) Night(day);
        Assert.Equal(80, m.CoinsQuantity);
        Assert.True(Investment("Pier").ScamCollapsed);
    }

    [Fact]
    public void J21_NightlyReturns_FollowTheLuaStoryAdjustments()
    {
        var m = Wallet(1000);
        Investor(false, Offer("Ana", 1000, 50, 800));
        Lua.Run("UserInvestMoneyCharacter('Ana')");
        // Night one pays 50 + 20 = 70. After the step to Bull, night two pays 88.
        Lua.Run("UpdateInvestDailyEarnings('Ana', 20)");
        Night(1);
        Lua.Run("StepInvestmentMarketState('Ana', 1)");
        Night(2);
        Assert.Equal(70 + 88, m.CoinsQuantity);
        Assert.Equal(InvestmentMarketState.Bull, Investment("Ana").MarketState);
    }

    (TMP_InputField, Button, Button) InvestmentPanel()
    {
        var go = new GameObject("InvestmentPanel");
        // The panel stays inactive while its fields are assigned, so the controller's Awake and
        // OnEnable run with the references already in place.
        go.SetActive(false);
        var input = Make<TMP_InputField>("Amount", go.transform);
        var contribute = Make<Button>("Contribute", go.transform);
        var sell = Make<Button>("Sell", go.transform);
        var ui = go.AddComponent<InvestmentUIController>();
        Set(ui, "contributeInputField", input);
        Set(ui, "confirmContributeButton", contribute);
        Set(ui, "confirmSellButton", sell);
        go.SetActive(true);
        return (input, contribute, sell);
    }

    [Fact]
    public void J22_Contribute_ClampedToWalletAndDailyMaxThenSell()
    {
        var m = Wallet(1300);
        var (input, contribute, sell) = InvestmentPanel();
        var investor = Investor(false, Offer("Ana", 1000, 50, 800, ("maxDailyContribute", 200)));
        Lua.Run("UserInvestMoneyCharacter('Ana')");
        investor.ShowInvestmentOnInventory(true);

        // The 500 is capped at maxDailyContribute 200, taking the wallet from 300 to 100. The
        // later 50 adds nothing because the day's cap is used up.
        input.text = "500";
        contribute.onClick.Invoke();
        input.text = "50";
        contribute.onClick.Invoke();
        Assert.Equal((100, 200), (m.CoinsQuantity, Investment("Ana").DailyContribute));

        int value = Investment("Ana").GetSellValue();
        // The 200 contribution lifts the sell value above the offer's base of 800.
        Assert.True(value > 800);
        sell.onClick.Invoke();
        Assert.Equal(InvestStates.Sold, Investment("Ana").InvestState);
        Assert.Equal(100 + value, m.CoinsQuantity);
    }

    [Fact]
    public void J22_Mortgage_BorrowsTheMaximumAndBlocksTheSale()
    {
        var m = Wallet(1000);
        InvestmentPanel();
        Investor(false, Offer("Ana", 1000, 0, 800));
        var bank = Make<BankLoanManager>("Bank");
        Lua.Run("UserInvestMoneyCharacter('Ana')");

        // Wallet 0 + 600 borrowed = 600.
        BankEvent.Trigger(BankTransactionsTypes.Mortgage, Investment("Ana"));
        Assert.Equal(600, m.CoinsQuantity);
        // While the loan is outstanding the sale is refused, so the investment is not Sold.
        BankEvent.Trigger(BankTransactionsTypes.SellInvestment, Investment("Ana"));
        Assert.Equal(InvestStates.Bought, Investment("Ana").InvestState);

        // 600 + 90 = 690 is exactly the repayment asserted below, which leaves the wallet at 0
        // before the sale pays 800.
        MoneyHandler.AddMoneyToPlayer(90);
        Assert.True(bank.TryRepayLoansByRisk(690, out var paid));
        Assert.Equal(690, paid);
        BankEvent.Trigger(BankTransactionsTypes.SellInvestment, Investment("Ana"));
        Assert.Equal((InvestStates.Sold, 800), (Investment("Ana").InvestState, m.CoinsQuantity));
    }

    [Fact]
    public void J23_Portfolio_SavedPerUserAndRestoredWithStoryProgress()
    {
        PlayerPrefs.SetString("UserEmail", "ana@mail");
        // The story phase uses a Quest trigger on Generator with afterNights = 1. Setting the
        // quest to Success here lets Night(1) activate it.
        QuestLog.SetQuestState("Generator", QuestState.Success);
        var phase = new InvestmentStoryPhase { id = "boom", trigger = InvestmentStoryTrigger.Quest, questOrVariable = "Generator", afterNights = 1, incomePercent = 200 };
        Wallet(1200);
        InvestmentPanel();
        Investor(true, Offer("Ana", 1000, 50, 800, ("maxDailyContribute", 200), ("storyPhases", new[] { phase })));
        Lua.Run("UserInvestMoneyCharacter('Ana')");
        // 150 is under the 200 daily max, so the whole contribution is taken from the 1200 − 1000
        // = 200 left.
        Investment("Ana").SetSingleDayContribute(150);
        BankEvent.Trigger(BankTransactionsTypes.Contribute, Investment("Ana"));
        Night(1);
        MMGameEvent.Trigger("Save");

        // The save path includes the UserEmail set above, so portfolios are kept per user.
        string file = System.IO.Path.Combine(DataPath, "MMData", "InventoryEngine", "ana@mail", "InvestmentsStorage_.inventory");
        Assert.Contains("\"economySchemaVersion\":4", System.IO.File.ReadAllText(file));

        // Destroying and rebuilding the storage before Load proves that state comes from the file,
        // not from the objects still in memory.
        Object.DestroyImmediate(Storage.gameObject);
        Investor(true, Offer("Ana", 1000, 50, 800, ("maxDailyContribute", 200), ("storyPhases", new[] { phase })));
        MMGameEvent.Trigger("Load");
        var restored = Investment("Ana");
        Assert.Equal((InvestStates.Bought, 150, 1000), (restored.InvestState, restored.DailyContribute, restored.AcquisitionCost));
        Assert.Equal("boom", restored.ActiveStoryPhase?.id);
    }

    [Fact]
    public void J23_Portfolio_SoldInvestmentReloadsAtItsBuybackPrice()
    {
        PlayerPrefs.SetString("UserEmail", "ana@mail");
        var m = Wallet(1000);
        InvestmentPanel();
        Investor(true, Offer("Ana", 1000, 0, 700, ("buybackPremiumPercent", 10)));
        Lua.Run("UserInvestMoneyCharacter('Ana')");
        BankEvent.Trigger(BankTransactionsTypes.SellInvestment, Investment("Ana"));
        // The sale pays the sell value of 700.
        Assert.Equal(700, m.CoinsQuantity);

        Object.DestroyImmediate(Storage.gameObject);
        Investor(true, Offer("Ana", 1000, 0, 700, ("buybackPremiumPercent", 10)));
        MMGameEvent.Trigger("Load");
        // After reload the buyback price is 700 × 110% = 770.
        Assert.Equal((InvestStates.Sold, 770), (Investment("Ana").InvestState, Investment("Ana").GetPurchasePrice()));
        // The 700 in hand is short of 770, so the buyback is refused.
        Lua.Run("UserInvestMoneyCharacter('Ana')");
        Assert.Equal((InvestStates.Sold, 700), (Investment("Ana").InvestState, m.CoinsQuantity));
        MoneyHandler.AddMoneyToPlayer(70);
        // 700 + 70 = 770 buys it back exactly, leaving 0.
        Lua.Run("UserInvestMoneyCharacter('Ana')");
        Assert.Equal((InvestStates.Bought, 0), (Investment("Ana").InvestState, m.CoinsQuantity));
    }
}
