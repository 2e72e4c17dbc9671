using GallaTix.GarsaTo.Gameplay;
using GallaTix.GarsaTo.Handlers;
using MoreMountains.Tools;
using PixelCrushers.DialogueSystem;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

public partial class MoneyTests
{
    /// <summary>
    /// The 1000 extra is spent on the Ana investment, so the wallet ends with exactly `cash` and
    /// the investment serves as collateral.
    /// </summary>
    BankLoanManager BankWithInvestment(int cash, int sellValue, params (string f, object v)[] extra)
    {
        Wallet(cash + 1000);
        Investor(false, Offer("Ana", 1000, 0, sellValue, extra));
        Lua.Run("UserInvestMoneyCharacter('Ana')");
        return Make<BankLoanManager>("Bank");
    }

    static T Npc<T>(string name, Vector3 at) where T : Component
    {
        var go = new GameObject(name);
        go.SetActive(false);
        go.transform.position = at;
        go.AddComponent<BoxCollider2D>();
        var c = go.AddComponent<T>();
        go.SetActive(true);
        return c;
    }

    void WalkUpAndTapX(Vector3 at)
    {
        // Starting 40 units away and then stepping onto the NPC gives its trigger an enter event
        // before X is tapped.
        Player.transform.position = at + new Vector3(40, 0, 0);
        Frames(2);
        Player.transform.position = at;
        Frames(2);
        Tap(KeyCode.X);
    }

    [Fact]
    public void J14_BankLoan_BorrowAgainstAnInvestmentPayNightlyAndRepay()
    {
        var bank = BankWithInvestment(0, 1000);
        var ui = new GameObject("BankCanvas");
        ui.AddComponent<Canvas>();
        ui.AddComponent<CanvasGroup>();
        var bankUi = ui.AddComponent<BankLoanUIController>();
        Set(Npc<BankEmployeeInteractable>("Clerk", new Vector3(10, 0, 0)), "bankLoanUI", bankUi);
        WalkUpAndTapX(new Vector3(10, 0, 0));
        Assert.True(bankUi.IsOpen);

        // The request screen's accept button ends in this call with the quoted amount and term.
        Assert.True(bank.TryRequestLoan(BankCollateralType.Investment, "Ana", 5000, 5, 1, out var loan));
        // The 5000 request is capped at 750 against a sell value of 1000. 750 at 15% is 862.5,
        // rounded up to 863; 863 / 5 = 172.6, rounded up to 173 a night.
        Assert.Equal((750, 863, 173), (loan.principal, loan.remainingBalance, loan.dailyPayment));
        Assert.Equal(750, MoneyHandler.instance.CoinsQuantity);

        Night(1);
        // Night 1 collects 173: cash 750 to 577, balance 863 to 690.
        Assert.Equal((577, 690), (MoneyHandler.instance.CoinsQuantity, loan.remainingBalance));
        Assert.True(bank.TryRepayLoan(loan.loanId, 1000));
        // Repaying 1000 with only 577 in cash takes all 577, leaving 113 owed.
        Assert.Equal((0, 113), (MoneyHandler.instance.CoinsQuantity, loan.remainingBalance));
        Assert.Equal(113, bank.TotalDebt);
    }

    [Fact]
    public void J14_BankLoan_InterestByTermAndCollateralCaps()
    {
        var bank = BankWithInvestment(0, 1000);
        var farm = Asset<FarmSettingsSO>(("propertyId", "farm"), ("acquisitionCost", 1000));
        var catalog = Asset<PropertyCatalogSO>();
        Get<System.Collections.Generic.List<PropertyCatalogEntry>>(catalog, "properties").Add(new PropertyCatalogEntry { settings = farm });
        var properties = PropertiesStorage.GetOrCreate();
        Set(properties, "catalog", catalog);
        properties.SetState(farm, new FarmDataSave { isOwned = true });

        // On a principal of 101, interest grows with the term: 3 gives 13%, 5 gives 15%, 8 gives
        // 21%, 40 gives 29%. Totals round up, e.g. 101 * 1.15 = 116.15 becomes 117.
        Assert.Equal((15, 117), Terms(bank.GetLoanTermQuote(BankCollateralType.Investment, "Ana", 101, 5)));
        Assert.Equal((13, 115), Terms(bank.GetLoanTermQuote(BankCollateralType.Investment, "Ana", 101, 3)));
        Assert.Equal((21, 123), Terms(bank.GetLoanTermQuote(BankCollateralType.Investment, "Ana", 101, 8)));
        Assert.Equal((29, 131), Terms(bank.GetLoanTermQuote(BankCollateralType.Investment, "Ana", 101, 40)));
        // A farm with an acquisition cost of 1000 lends at most 350. Total capacity is 750 + 350 =
        // 1100.
        Assert.Equal(350, bank.GetLoanTermQuote(BankCollateralType.Property, "farm", 9999, 5).Principal);
        Assert.Equal(1100, bank.AvailableDebtCapacity);

        Assert.True(bank.TryRequestLoan(BankCollateralType.Property, "farm", 9999, 1, 1, out var loan));
        // A one-day term on property is raised to 3 installments.
        Assert.Equal((350, 3), (loan.principal, loan.installments));
        // A second loan against the same farm is refused. Capacity drops by the 350 already lent.
        Assert.False(bank.TryRequestLoan(BankCollateralType.Property, "farm", 10, 1, out _));
        Assert.Equal(750, bank.AvailableDebtCapacity);
    }

    static (int, int) Terms(BankLoanTermQuote q) => (q.InterestPercent, q.TotalDebt);

    [Fact]
    public void J14_BankLoan_ThirdConsecutiveMissLiquidatesTheInvestment()
    {
        var bank = BankWithInvestment(0, 1000);
        bank.TryRequestLoan(BankCollateralType.Investment, "Ana", 750, 5, 1, out var loan);
        // The wallet is emptied, so every night misses unless cash is added back.
        MoneyHandler.LessMoneyToPlayer(750);
        Night(1);
        Night(2);
        // This covers night 3's 173 installment. That payment resets the strike count, so nights 4
        // and 5 leave only 2 strikes.
        MoneyHandler.AddMoneyToPlayer(173);
        Night(3);
        Night(4);
        Night(5);
        Assert.Equal((BankLoanStatus.Active, 2), (loan.status, loan.missedPaymentStrikes));
        // The third consecutive miss sells the investment at 1000, which settles the loan in full.
        Night(6);
        Assert.Equal(BankLoanStatus.Paid, loan.status);
        Assert.Equal(InvestStates.Sold, Investment("Ana").InvestState);
        Assert.Equal(1000, Investment("Ana").LastSellPrice);
        Assert.Equal(0, bank.TotalDebt);
    }

    [Fact]
    public void J14_BankLoan_MarginCallThenForcedSaleWhenCollateralFalls()
    {
        var bank = BankWithInvestment(1000, 1000, ("bearSellMultiplierPercent", 50));
        var messages = new Heard<InvestmentMessageEvent>();
        bank.TryRequestLoan(BankCollateralType.Investment, "Ana", 750, 5, 1, out var loan);
        Night(1);
        Assert.Equal(BankLoanStatus.MarginCalled, loan.status);
        Assert.Contains(messages.All, m => m.Message.StartsWith("Aviso de margen"));

        Lua.Run("SetInvestmentMarketState('Ana', 'bear')");
        Night(2);
        // Night 1 collects 173, leaving 690, and night 2 takes another 173, leaving 517. The
        // bear-market sale at 50% of 1000 brings 500, leaving 17.
        Assert.Equal((BankLoanStatus.Liquidated, 17), (loan.status, loan.remainingBalance));
        Assert.Equal(InvestStates.Sold, Investment("Ana").InvestState);
    }

    [Fact]
    public void J14_BankLoan_LoansSurviveASaveAndReload()
    {
        var bank = BankWithInvestment(0, 1000);
        bank.TryRequestLoan(BankCollateralType.Investment, "Ana", 400, 4, 1, out var loan);
        Object.DestroyImmediate(bank.gameObject);
        var reloaded = Make<BankLoanManager>("Bank");
        // 400 over a 4-day term at 14% is 456. The reloaded manager must read it back from the
        // save.
        Assert.Equal(456, reloaded.TotalDebt);
        Assert.Equal(loan.loanId, reloaded.FindActiveLoan(BankCollateralType.Investment, "Ana").loanId);
    }

    void Level3()
    {
        // An empty scene under the level 3 name becomes the active scene for the level 3 managers.
        SceneManager.RegisterSceneBuilder("GarsaTo_Dev_Level3", () => { });
        SceneManager.LoadScene("GarsaTo_Dev_Level3");
        Frames(1);
    }

    Level3OrcBankLoanManager OrcBankWithInvestment(int sellValue)
    {
        Level3();
        MakeWith<Level3EconomyStateController>("Economy", ("inflationProfile", Asset<InflationProfileSO>()), ("persistent", false));
        BankWithInvestment(0, sellValue);
        return Make<Level3OrcBankLoanManager>("OrcBank");
    }

    [Fact]
    public void J15_OrcBank_LendsOrcAndCollectsAtDusk()
    {
        var orcBank = OrcBankWithInvestment(1000);
        var ui = new GameObject("OrcBankCanvas");
        ui.AddComponent<Canvas>();
        ui.AddComponent<CanvasGroup>();
        var bankUi = ui.AddComponent<Level3OrcBankUIController>();
        Set(Npc<Level3OrcBankInteractable>("OrcClerk", new Vector3(10, 0, 0)), "bankUI", bankUi);
        WalkUpAndTapX(new Vector3(10, 0, 0));
        Assert.True(bankUi.IsOpen);

        // The branch's request screen ends in this call with the chosen collateral and amount.
        Assert.True(orcBank.TryRequestLoan(Level3OrcBankId.AgriCredit, BankCollateralType.Investment, "Ana", 10000, out var loan));
        // 10000 at 20% gives 12000 owed, paid in 4 installments of 3000.
        Assert.Equal((12000, 3000), (loan.remainingBalance, loan.installmentAmount));
        Assert.Equal(10000, MoneyHandler.instance.OrcCoinsQuantity);

        Night(1, TimeOfDay.Dusk);
        Assert.Equal((7000, 9000), (MoneyHandler.instance.OrcCoinsQuantity, loan.remainingBalance));
        Assert.True(orcBank.TryRepayLoan(Level3OrcBankId.AgriCredit, 1000, out var paid));
        // After repaying 1000 the 8000 left is spread over the 3 remaining installments: 8000 / 3
        // rounded up is 2667.
        Assert.Equal((1000, 8000, 2667), (paid, loan.remainingBalance, loan.installmentAmount));
    }

    [Fact]
    public void J15_OrcBank_CapsByCollateralAndBankAndOneLoanPerCollateral()
    {
        var orcBank = OrcBankWithInvestment(10);
        // Quotes stay at 1500 and 2250 even with collateral worth only 10.
        Assert.Equal(1500, orcBank.GetLoanQuote(Level3OrcBankId.AgriCredit, BankCollateralType.Investment, "Ana", 99999).Principal);
        Assert.Equal(2250, orcBank.GetLoanQuote(Level3OrcBankId.IndustrialBank, BankCollateralType.Investment, "Ana", 99999).Principal);
        Assert.True(orcBank.TryRequestLoan(Level3OrcBankId.AgriCredit, BankCollateralType.Investment, "Ana", 99999, out _));
        // Only one loan per collateral is allowed across banks, so the industrial bank refuses
        // Ana.
        Assert.False(orcBank.TryRequestLoan(Level3OrcBankId.IndustrialBank, BankCollateralType.Investment, "Ana", 100, out _));
        Assert.Equal(1500, MoneyHandler.instance.OrcCoinsQuantity);
    }

    [Fact]
    public void J15_OrcBank_LateFeesAndThirdStrikeLiquidates()
    {
        var orcBank = OrcBankWithInvestment(1000);
        orcBank.TryRequestLoan(Level3OrcBankId.AgriCredit, BankCollateralType.Investment, "Ana", 10000, out var loan);
        MoneyHandler.instance.LessOrcMoney(10000);
        Night(1, TimeOfDay.Dusk);
        // A missed dusk installment adds a 750 late fee to 12000 and records the first miss.
        Assert.Equal((12750, 1), (loan.remainingBalance, loan.missedPayments));
        Night(1);
        Night(2, TimeOfDay.Dusk);
        Night(2);
        Night(3, TimeOfDay.Dusk);
        Assert.Equal(InvestStates.Sold, Investment("Ana").InvestState);
        // The third missed dusk sells the investment and clears the active loan.
        Assert.Null(orcBank.GetActiveLoan(Level3OrcBankId.AgriCredit));
    }

    [Fact]
    public void J16_LoanShark_LendsThroughTheQuantityPanel()
    {
        var m = Wallet();
        var shark = Npc<LoanSharkInteractable>("ElFixer", new Vector3(10, 0, 0));
        shark.gameObject.AddComponent<LoanSharkLoanManager>();
        var panel = Make<NPCOfferDecisionPanel>("DecisionPanel-NPC");
        WalkUpAndTapX(new Vector3(10, 0, 0));
        Assert.True(panel.IsOpen);
        Call(panel, "HandleConfirm", new object[] { null });
        Assert.False(panel.IsOpen);
        Assert.Equal(100, m.CoinsQuantity);
        Assert.Equal(140, new DebtOverviewService().GetTotalDebt());
    }

    [Fact]
    public void J16_LoanShark_CollectsNightlyWithLateFeesAndSurpriseCharges()
    {
        var m = Wallet();
        var shark = Make<LoanSharkLoanManager>("ElFixer");
        Assert.True(shark.TryRequestLoan(5000, false, out _));
        // A second request is refused while a loan is open.
        Assert.False(shark.TryRequestLoan(10, false, out _));
        Assert.Equal(1000, m.CoinsQuantity);
        Night(1);
        Assert.Equal(720, m.CoinsQuantity);
        MoneyHandler.LessMoneyToPlayer(720);
        Night(2);
        Night(3);
        // Night 1 collects 280; after two missed nights the total owed has grown to 1560.
        Assert.Equal(1560, new DebtOverviewService().GetTotalDebt());
    }

    [Fact]
    public void J16_LoanShark_AppearsOnceANonDefaultAssetIsOwned()
    {
        Wallet(1000);
        var lender = new GameObject("LoanShark");
        var watcher = MakeWith<LoanSharkAppearanceController>("Watcher", ("loanSharkRoot", lender), ("refreshInterval", 0.1f));
        Investor(false, Offer("Ana", 1000, 0, 800));
        Frames(10);
        // An investment that is only offered does not count as owned, so the lender stays hidden.
        Assert.False(lender.activeSelf);
        Lua.Run("UserInvestMoneyCharacter('Ana')");
        Frames(10);
        Assert.True(lender.activeSelf);
    }

    [Fact]
    public void J17_DebtAndNetWorth_SumProvidersAndRecordTheNight()
    {
        var bank = BankWithInvestment(0, 800);
        MoneyHandler.instance.AddOrcMoney(500);
        bank.TryRequestLoan(BankCollateralType.Investment, "Ana", 400, 5, 1, out _);
        Make<LoanSharkLoanManager>("ElFixer").TryRequestLoan(100, false, out _);

        var debts = new DebtOverviewService();
        // The bank loan of 400 at 15% is 460, collected 92 a night; the shark loan is 140,
        // collected 28 a night. Totals: 600 owed and 120 a night.
        Assert.Equal((600, 120), (debts.GetTotalDebt(), debts.GetDailyDebt()));
        var wealth = PlayerWealthService.Capture();
        // Net worth is cash plus investments minus debt: 510 + 800 - 600 = 710.
        Assert.Equal((510L, 800L, 600L, 710L), (wealth.Cash, wealth.Investments, wealth.Debt, wealth.NetWorth));

        Night(1);
        Assert.Equal(355, PropertiesStorage.Instance.GetPricingWealth(0));
    }
}
