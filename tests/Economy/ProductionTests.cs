/*
 * Economy tests for property production and the bakery pilot, entered through the same service
 * calls and interactions the game makes. Each test builds a scene and registers FarmSettingsSO
 * assets in a PropertiesStorage through the Storage helper. It then writes saved state with
 * SetState before nights are advanced, either through RegionalMarketDayClock and Night or by
 * calling ProcessAllOwnedProperties directly. Assertions read local stock, inventory quantities
 * and coins between steps, so the order of calls inside each test is the scenario being checked.
 */
using System.Collections.Generic;
using GallaTix.GarsaTo.Gameplay;
using MoreMountains.InventoryEngine;
using UnityEngine;
using Xunit;

public partial class EconomyTests
{
    /// <summary>
    /// Builds a PropertiesStorage whose catalog asset holds one PropertyCatalogEntry per settings
    /// asset passed in, in argument order. With no arguments the catalog's properties list is
    /// empty.
    /// </summary>
    static PropertiesStorage Storage(params FarmSettingsSO[] properties)
    {
        var entries = new List<PropertyCatalogEntry>();
        foreach (var p in properties) entries.Add(new PropertyCatalogEntry { settings = p });
        return MakeWith<PropertiesStorage>("PropertiesStorage", ("catalog", Asset<PropertyCatalogSO>(("properties", entries))));
    }

    // Entered at the service calls the production panel's buttons make (SetMode, AcceptContract); the night comes through RegionalMarketDayClock.
    [Fact]
    public void J28_Production_NightlyOutputServesContractThenChosenMode()
    {
        Scene(0);
        var corn = Item("Maiz");
        // Each cycle takes one night and yields 2 corn. The local cap of 10 is far above any stock
        // this test asserts.
        var recipe = new PropertyProductionRecipe { recipeId = "maiz", outputItem = corn, quantityPerCycle = 2, cycleNights = 1, maxLocalStock = 10 };
        // One delivery of 1 unit at a fixed price of 7, so the whole contract is worth 1 × 1 × 7 =
        // 7 coins.
        var offer = new PropertySupplyContractOffer { contractId = "tienda", recipeId = "maiz", quantityPerDelivery = 1, deliveryCount = 1, fixedUnitPrice = 7 };
        // productionManagementAvailableByDefault is set here. In the locked test below, without
        // this flag, SetMode returns false.
        var settings = Asset<FarmSettingsSO>(("propertyId", "milpa"), ("farmName", "Milpa"), ("productionManagementAvailableByDefault", true),
            ("productionRecipes", new List<PropertyProductionRecipe> { recipe }), ("supplyContractOffers", new List<PropertySupplyContractOffer> { offer }));
        var storage = Storage(settings);
        // Marks the property owned with an otherwise default save, so production mode and
        // ingredients start empty.
        storage.SetState(settings, new FarmDataSave { isOwned = true });
        MakeWith<RegionalMarketDayClock>("RegionalMarketDayClock");

        // The first night runs with no contract and the default mode, and its 2 units stay in
        // local stock.
        Night(1);
        Assert.Equal(2, PropertyProductionService.GetLocalStock(settings, "maiz"));
        Assert.True(PropertyProductionService.AcceptContract(settings, offer));
        // A second acceptance of the same offer returns false.
        Assert.False(PropertyProductionService.AcceptContract(settings, offer));
        Assert.True(PropertyProductionService.SetMode(settings, PropertyProductionMode.ShipToInventory));
        // Night 2's output of 2 is split: 1 unit goes to the contract for 7 coins and 1 to the
        // inventory. The 2 units from night 1 stay in local stock.
        Night(2);
        Assert.Equal(7, Coins);
        Assert.Equal(1, Main.GetQuantity("Maiz"));
        // With the single delivery made, night 3's 2 units all go to the inventory (1 + 2 = 3).
        // Coins stay at 7 and local stock still reads 2.
        Night(3);
        Assert.Equal(7, Coins);
        Assert.Equal(3, Main.GetQuantity("Maiz"));
        Assert.Equal(2, PropertyProductionService.GetLocalStock(settings, "maiz"));
    }

    [Fact]
    public void J28_Production_LockedManagementStallsOnStockCapAndIngredients()
    {
        Scene(0);
        var corn = Item("Maiz");
        var flour = Item("Harina");
        // The mill turns 1 corn ingredient into 2 flour per cycle, capped at 3 in local stock. A
        // second cycle (2 + 2 = 4) would overshoot that cap.
        var mill = new PropertyProductionRecipe { recipeId = "harina", outputItem = flour, quantityPerCycle = 2, maxLocalStock = 3, inputs = new List<SupplyChainIngredient> { new SupplyChainIngredient { item = corn, quantity = 1 } } };
        // The field needs 2 nights per cycle and has no inputs.
        var field = new PropertyProductionRecipe { recipeId = "maiz", outputItem = corn, quantityPerCycle = 2, cycleNights = 2, maxLocalStock = 3 };
        var settings = Asset<FarmSettingsSO>(("propertyId", "molino"), ("farmName", "Molino"), ("productionRecipes", new List<PropertyProductionRecipe> { mill, field }));
        var storage = Storage(settings);
        // The save holds 5 corn in the production ingredient pool, kept apart from the field's
        // local corn stock, and a stored ShipToInventory mode.
        storage.SetState(settings, new FarmDataSave { isOwned = true, productionMode = PropertyProductionMode.ShipToInventory, productionIngredients = new List<SupplyChainStock> { new SupplyChainStock { itemId = "Maiz", quantity = 5 } } });
        // Without the management flag the mode cannot be changed.
        Assert.False(PropertyProductionService.SetMode(settings, PropertyProductionMode.AutomaticSale));

        // After the two calls with 1, flour has run one cycle (stock 2) and the field has produced
        // nothing. No flour has reached the inventory despite the stored ShipToInventory mode.
        PropertyProductionService.ProcessAllOwnedProperties(1);
        PropertyProductionService.ProcessAllOwnedProperties(1);
        Assert.Equal(2, PropertyProductionService.GetLocalStock(settings, "harina"));
        Assert.Equal(0, PropertyProductionService.GetLocalStock(settings, "maiz"));
        Assert.Equal(0, Main.GetQuantity("Harina"));
        // At 2 the field yields its 2 corn, while flour holds at 2 against its cap of 3. The
        // ingredient pool reads 4, so only the first flour cycle drew corn, and the field's corn
        // went to local stock, not the pool.
        PropertyProductionService.ProcessAllOwnedProperties(2);
        Assert.Equal(2, PropertyProductionService.GetLocalStock(settings, "harina"));
        Assert.Equal(4, storage.GetState(settings).productionIngredients[0].quantity);
        Assert.Equal(2, PropertyProductionService.GetLocalStock(settings, "maiz"));
    }

    // Entered at the baker's X (BakeryPilotInteractable), on the shipped Production/BakeryPilotSettings.
    [Fact]
    public void J29_Bakery_OpensAfterFirstFlourThenBuysAtEightyPercentAndSellsBread()
    {
        var player = Scene(20);
        var panel = QuestsTests.BuenOjoPanel();
        AtTrigger<BakeryPilotInteractable>(Vector3.zero);
        var settings = BakeryPilotService.Settings;
        // The catalog holds only the mill from the shipped bakery settings.
        var storage = Storage(settings.mill);
        Main.AddItem(settings.flour, 3);
        QuestsTests.Approach(player, Vector3.zero);
        // Before the mill is owned with its milestone task completed, approaching the baker opens
        // no panel, even with 3 flour in hand.
        Assert.False(panel.IsOpen);
        storage.SetState(settings.mill, new FarmDataSave { isOwned = true, completedTaskIds = new List<string> { settings.milestone.taskId } });

        QuestsTests.Approach(player, Vector3.zero);
        // Donating moves 2 flour out of the inventory (3 → 1) and pays nothing, so coins remain
        // 20.
        QuestsTests.Answer(panel, "Aportar 2 harinas del inventario");
        Assert.True(Until(() => !panel.IsOpen, 60));
        Assert.Equal(1, Main.GetQuantity(settings.flour.ItemID));
        Assert.Equal(20, Coins);
        MakeWith<RegionalMarketDayClock>("RegionalMarketDayClock");
        Night(1);

        QuestsTests.Approach(player, Vector3.zero);
        QuestsTests.Answer(panel, "Hablar de suministros");
        Frames(60);
        QuestsTests.Answer(panel, "Vender 1 harina del inventario");
        Assert.True(Until(() => !panel.IsOpen, 60));
        // A sale pays 80% of the spot price, which is the flour's store price times the
        // DryMaterials index, rounded. The integer division truncates: a spot of 13 pays 13 * 80 /
        // 100 = 10.
        var spot = Mathf.RoundToInt(settings.flour.PrizeInStore * CommodityMarketStateStore.GetIndex(RegionalTradeCategory.DryMaterials));
        Assert.Equal(20 + spot * 80 / 100, Coins);
        QuestsTests.Approach(player, Vector3.zero);
        // Bread costs a flat 7 taken from the sale proceeds, and one bread item lands in the
        // inventory.
        QuestsTests.Answer(panel, "Comprar pan · $7");
        Assert.True(Until(() => !panel.IsOpen, 60));
        Assert.Equal(20 + spot * 80 / 100 - 7, Coins);
        Assert.Equal(1, Main.GetQuantity(settings.bread.output.ItemID));
    }
}
