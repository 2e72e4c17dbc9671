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
    [Fact]
    public void J20_Invest_LuaBuysTheNpcOfferOnce()
    {
        var m = Wallet(1500);
        MakeWith<Inventory>("KoalaMainInventory", ("Content", new InventoryItem[4]));
        var deed = Asset<InventoryItem>(("ItemID", "Deed"), ("TargetInventoryName", "KoalaMainInventory"), ("MaximumStack", 10));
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

        Lua.Run("UserInvestMoneyCharacter('Ana')");
        Assert.Equal(InvestStates.None, Investment("Ana").InvestState);
        Assert.Contains("necesitas $1000", messages.All[0].Message);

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
        BankEvent.Trigger(BankTransactionsTypes.Mortgage, Investment("Ana"));
        Assert.Equal(InvestStates.Mortgaged, Investment("Ana").InvestState);
        Assert.Equal(200, m.CoinsQuantity);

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
        for (int day = 1; day <= 4; day++) Night(day);
        Assert.Equal(80, m.CoinsQuantity);
        Assert.True(Investment("Pier").ScamCollapsed);
    }
}
