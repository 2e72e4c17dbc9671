using System.Collections.Generic;
using System.Reflection;
using GallaTix.GarsaTo.Gameplay;
using MoreMountains.InventoryEngine;
using UnityEngine;
using Xunit;

public partial class EconomyTests
{
    // Puts an asset where Resources.Load finds it, as a Resources/<path> asset of the build.
    static void Provide<T>(string path, T asset) where T : Object
    {
        var cache = (Dictionary<string, Object>)typeof(Resources).GetField("cache", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        cache[path + "|" + typeof(T).FullName] = asset;
    }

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
        var recipe = new PropertyProductionRecipe { recipeId = "maiz", outputItem = corn, quantityPerCycle = 2, cycleNights = 1, maxLocalStock = 10 };
        var offer = new PropertySupplyContractOffer { contractId = "tienda", recipeId = "maiz", quantityPerDelivery = 1, deliveryCount = 1, fixedUnitPrice = 7 };
        var settings = Asset<FarmSettingsSO>(("propertyId", "milpa"), ("farmName", "Milpa"), ("productionManagementAvailableByDefault", true),
            ("productionRecipes", new List<PropertyProductionRecipe> { recipe }), ("supplyContractOffers", new List<PropertySupplyContractOffer> { offer }));
        var storage = Storage(settings);
        storage.SetState(settings, new FarmDataSave { isOwned = true });
        MakeWith<RegionalMarketDayClock>("RegionalMarketDayClock");

        Night(1);
        Assert.Equal(2, PropertyProductionService.GetLocalStock(settings, "maiz"));
        Assert.True(PropertyProductionService.AcceptContract(settings, offer));
        Assert.False(PropertyProductionService.AcceptContract(settings, offer));
        Assert.True(PropertyProductionService.SetMode(settings, PropertyProductionMode.ShipToInventory));
        Night(2);
        Assert.Equal(7, Coins);
        Assert.Equal(1, Main.GetQuantity("Maiz"));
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
        var mill = new PropertyProductionRecipe { recipeId = "harina", outputItem = flour, quantityPerCycle = 2, maxLocalStock = 3, inputs = new List<SupplyChainIngredient> { new SupplyChainIngredient { item = corn, quantity = 1 } } };
        var field = new PropertyProductionRecipe { recipeId = "maiz", outputItem = corn, quantityPerCycle = 2, cycleNights = 2, maxLocalStock = 3 };
        var settings = Asset<FarmSettingsSO>(("propertyId", "molino"), ("farmName", "Molino"), ("productionRecipes", new List<PropertyProductionRecipe> { mill, field }));
        var storage = Storage(settings);
        storage.SetState(settings, new FarmDataSave { isOwned = true, productionMode = PropertyProductionMode.ShipToInventory, productionIngredients = new List<SupplyChainStock> { new SupplyChainStock { itemId = "Maiz", quantity = 5 } } });
        Assert.False(PropertyProductionService.SetMode(settings, PropertyProductionMode.AutomaticSale));

        PropertyProductionService.ProcessAllOwnedProperties(1);
        PropertyProductionService.ProcessAllOwnedProperties(1);
        Assert.Equal(2, PropertyProductionService.GetLocalStock(settings, "harina"));
        Assert.Equal(0, PropertyProductionService.GetLocalStock(settings, "maiz"));
        Assert.Equal(0, Main.GetQuantity("Harina"));
        PropertyProductionService.ProcessAllOwnedProperties(2);
        Assert.Equal(2, PropertyProductionService.GetLocalStock(settings, "harina"));
        Assert.Equal(4, storage.GetState(settings).productionIngredients[0].quantity);
        Assert.Equal(2, PropertyProductionService.GetLocalStock(settings, "maiz"));
    }

    // Entered at BakeryPilotService.Deliver/Buy, which the Buen Ojo choices of BakeryPilotInteractable call.
    [Fact]
    public void J29_Bakery_OpensAfterFirstFlourThenBuysAtEightyPercentAndSellsBread()
    {
        Scene(20);
        var flour = Item("Harina");
        flour.PrizeInStore = 13;
        var bread = Item("Pan");
        var opening = Task("molienda", 0, 0);
        var mill = Asset<FarmSettingsSO>(("propertyId", "molino"), ("farmName", "Molino"), ("allTasks", new List<FarmTaskSO> { opening }));
        Provide("Production/BakeryPilotSettings", Asset<BakeryPilotSettingsSO>(("mill", mill), ("milestone", opening), ("flour", flour), ("cheese", Item("Queso")),
            ("bread", new SupplyChainRecipe { recipeId = "pan", output = bread, outputQuantity = 2, retailPrice = 7, inputs = new List<SupplyChainIngredient> { new SupplyChainIngredient { item = flour, quantity = 1 } } }),
            ("specialty", new SupplyChainRecipe { recipeId = "bollo", output = Item("Bollo") })));
        var storage = Storage(mill);
        Main.AddItem(flour, 4);
        Assert.False(BakeryPilotService.Deliver(false, false, true, out _));
        storage.SetState(mill, new FarmDataSave { isOwned = true, completedTaskIds = new List<string> { "molienda" } });

        Assert.True(BakeryPilotService.Deliver(false, false, true, out _));
        Assert.Equal(2, Main.GetQuantity("Harina"));
        Assert.Equal(20, Coins);
        Assert.False(BakeryPilotService.Buy(false, out _));
        MakeWith<RegionalMarketDayClock>("RegionalMarketDayClock");
        Night(1);
        Assert.True(BakeryPilotService.Deliver(false, false, false, out _));
        Assert.Equal(30, Coins);
        Assert.True(BakeryPilotService.Buy(false, out _));
        Assert.Equal(23, Coins);
        Assert.Equal(1, Main.GetQuantity("Pan"));
        Assert.Equal(1, SupplyChainProductionCalculator.Quantity(BakeryPilotService.Load().products, "Pan"));
    }
}
