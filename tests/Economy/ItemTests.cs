/*
 * Covers the item side of the economy: backpack sorting, filtering and expansion, the quick-use
 * carriel, timed and food consumables, equipment stats, permanent upgrade pickups, chests, magnet
 * pickups with alerts, the oil lamp and regional market prices. It shares Scene, Item, Main, Coins
 * and Night with the farm tests in the same partial class. Fighter adds health, movement, boosts
 * and the inventory ability, while Equipment, Upgrade, MakeChest, Alerts, Pickup and Lamp wire
 * components by setting fields through reflection. Several helpers create a GameObject inactive,
 * set its fields and only then activate it, so the component's startup sees its configured fields.
 * Frame counts stand in for time and assume 60 frames per second, as five seconds is written 5 *
 * 60 + 5.
 */
using System.Collections.Generic;
using GallaTix.GarsaTo.Gameplay;
using GallaTix.GarsaTo.Handlers;
using MoreMountains.InventoryEngine;
using MoreMountains.TopDownEngine;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public partial class EconomyTests
{
    [Fact]
    public void J35_Backpack_SortsAndSavesFiltersTabsAndGrowsByExpansion()
    {
        // Scene's main inventory has 24 slots, and after two frames the display mirrors each of
        // them.
        Scene(500);
        Main.AddItem(Resources.Load<InventoryItem>("Items/Cash_Metal"), 1);
        Main.AddItem(Resources.Load<InventoryItem>("Items/Cash_Potion 1"), 3);
        Main.AddItem(Resources.Load<InventoryItem>("Items/Cash_Bakery_LV1_CheeseBun"), 2);
        var section = Child("InventorySection", Child("InventoryCanvas", null));
        var display = Child("InventoryDisplay", section).AddComponent<ExpandableInventoryDisplay>();
        display.TargetInventoryName = "KoalaMainInventory";
        display.NumberOfColumns = 5;
        Frames(2);
        Assert.Equal(24, display.SlotContainer.Count);

        // After sorting, the potion, the bun and the metal fill the first three slots; emptying
        // and reloading the saved inventory brings the potion back to slot 0, so the sorted order
        // was also saved.
        display.SortItems(5);
        Assert.Equal(new[] { "Cash_Potion 1", "Cash_Bakery_LV1_CheeseBun", "Cash_Metal" }, new[] { Main.Content[0].ItemID, Main.Content[1].ItemID, Main.Content[2].ItemID });
        Main.EmptyInventory();
        Main.LoadSavedInventory();
        Assert.Equal("Cash_Potion 1", Main.Content[0]?.ItemID);

        // Adds a usable Salud food, making four items; after category filter 1 and a frame to
        // redraw, three slots stay visible.
        Main.AddItem(Food("Manzana"), 1);
        display.SetCategoryFilter(1);
        Frames(1);
        Assert.Equal(3, display.SlotContainer.FindAll(slot => slot.gameObject.activeSelf).Count);

        // A backpack expansion costing 100, sold once through a store: 500 → 400 coins, and the
        // main inventory grows from 24 to 32 slots. The display rebuilds its slots a frame later,
        // and the purchase is counted under the expansion scope.
        var bag = Asset<InventoryExpansionItem>(("ItemID", "Mochila"), ("ItemName", "Mochila"), ("TargetInventoryName", "KoalaMainInventory"), ("PrizeInStore", 100));
        var store = Store(out var buy, out _, out var confirm, out _);
        store.ShowWithStorageData(Asset<StorageSettingsSO>(("storeId", "t"), ("items", new List<StoreItemData> { new StoreItemData { item = bag, stockMode = StoreStockMode.OneTimePurchase } })));
        buy.onClick.Invoke();
        ClickCard("Mochila");
        confirm.onClick.Invoke();
        Assert.Equal(400, Coins);
        Assert.Equal(32, Main.Content.Length);
        Frames(1);
        Assert.Equal(32, display.SlotContainer.Count);
        Assert.Equal(1, StorePurchaseStateStore.GetPurchasedQuantity(InventoryExpansionItem.PurchaseScope, "Mochila"));
    }

    /// <summary>
    /// Usable item with a category, as the carriel and filter tests need; the default category is
    /// Salud.
    /// </summary>
    static InventoryItem Food(string id, InventoryItem.CategoryItem category = InventoryItem.CategoryItem.Salud)
    {
        var item = Item(id);
        item.Usable = true;
        item.categoryName = category;
        return item;
    }

    [Fact]
    public void J36_Carriel_ZUsesBestStockedOrPinnedConsumableOnceUnlocked()
    {
        Scene(0);
        // Key inventory with four slots, where the carriel unlock item goes.
        var keys = MakeWith<InventoryExtended>("KoalaKeyInventory", ("Content", new InventoryItem[4]));
        Main.AddItem(Food("Manzana"), 2);
        Main.AddItem(Food("Cafe", InventoryItem.CategoryItem.Bonus), 5);
        Main.AddItem(Item("Piedra"), 9);
        Make<CarrielController>("Carriel");
        Frames(1);
        // Before the unlock item is held, Z uses nothing, so Cafe stays at 5.
        Tap(KeyCode.Z);
        Assert.Equal(5, Main.GetQuantity("Cafe"));

        // With Cash_Carriel in the key inventory, Z uses the consumable with the most units, Cafe
        // (5) over Manzana (2); Piedra is not usable and is never touched.
        keys.AddItem(Item("Cash_Carriel", 1, "KoalaKeyInventory"), 1);
        Frames(1);
        Tap(KeyCode.Z);
        Assert.Equal(4, Main.GetQuantity("Cafe"));
        Assert.True(CarrielStateStore.IsUnlocked);
        // Pinning Manzana makes Z use it until its 2 units run out; then the selection clears and
        // Z falls back to Cafe (4 → 3).
        CarrielStateStore.SetSelectedItem("Manzana");
        Tap(KeyCode.Z);
        Tap(KeyCode.Z);
        Assert.Equal(0, Main.GetQuantity("Manzana"));
        Assert.Equal("", CarrielStateStore.SelectedItemId ?? "");
        Tap(KeyCode.Z);
        Assert.Equal(3, Main.GetQuantity("Cafe"));
        Assert.Equal(9, Main.GetQuantity("Piedra"));
    }

    // The player as a level has it: health, movement, boosts and the inventory ability that owns the backpack.
    static Character Fighter(int coins = 0)
    {
        var player = Scene(coins);
        // Reloads the permanent stat bonuses from storage before the player's components start.
        PermanentStatUpgradeState.Reload();
        var health = player.gameObject.AddComponent<CharacterHealth>();
        health.MaximumHealth = 100;
        player.CharacterHealth = health;
        player.gameObject.AddComponent<CharacterMovement>();
        player.gameObject.AddComponent<PlayerBoostController>();
        player.gameObject.AddComponent<CharacterInventoryExtended>().MainInventoryName = "KoalaMainInventory";
        // One frame lets the added components run their startup.
        Frames(1);
        return player;
    }

    /// <summary>
    /// Raises a use request for the first main-inventory slot holding the item.
    /// </summary>
    static void Use(string itemId) => MMInventoryEvent.Trigger(MMInventoryEventType.UseRequest, null, "KoalaMainInventory", Main.Content[Main.InventoryContains(itemId)[0]], 0, Main.InventoryContains(itemId)[0], "Player1");

    [Fact]
    public void J37_Consumables_TimedSpeedBoostRejectsWeakerAndFoodFortifies()
    {
        var player = Fighter();
        var boosts = player.GetComponent<PlayerBoostController>();
        var movement = player.GetComponent<CharacterMovement>();
        // Two speed boosts with equal one-second durations, magnitudes 0.5 and 0.2, followed by a
        // fortifying food.
        Main.AddItem(Asset<PlayerBoostInventoryItem>(("ItemID", "Cafe"), ("TargetInventoryName", "KoalaMainInventory"), ("MaximumStack", 9), ("BoostType", PlayerBoostType.Speed), ("Magnitude", 0.5f), ("Duration", 1f)), 2);
        Main.AddItem(Asset<PlayerBoostInventoryItem>(("ItemID", "Te"), ("TargetInventoryName", "KoalaMainInventory"), ("MaximumStack", 9), ("BoostType", PlayerBoostType.Speed), ("Magnitude", 0.2f), ("Duration", 1f)), 1);
        Main.AddItem(Asset<FortifyingFoodInventoryItem>(("ItemID", "Sopa"), ("TargetInventoryName", "KoalaMainInventory"), ("MaximumStack", 9)), 1);

        // Cafe's magnitude 0.5 sets the movement multiplier to 1 + 0.5 = 1.5 and uses one unit.
        Use("Cafe");
        Assert.Equal(1, Main.GetQuantity("Cafe"));
        Assert.Equal(1.5f, Get<float>(movement, "_temporarySpeedMultiplier"), 3);
        // Te is weaker than the running 0.5 boost, so it is refused: its unit stays and the
        // magnitude is still 0.5.
        Use("Te");
        Assert.Equal(1, Main.GetQuantity("Te"));
        Assert.Equal(0.5f, boosts.GetMagnitude(PlayerBoostType.Speed), 3);
        // 70 frames outlast the one-second duration, so the boost ends and the multiplier returns
        // to 1.
        Frames(70);
        Assert.False(boosts.IsActive(PlayerBoostType.Speed));
        Assert.Equal(1f, Get<float>(movement, "_temporarySpeedMultiplier"), 3);

        // From 50 health, the soup is expected to leave 70 health and a 1.5 temporary armour
        // bonus.
        player.CharacterHealth.SetHealth(50);
        Use("Sopa");
        Assert.Equal(0, Main.GetQuantity("Sopa"));
        Assert.Equal(70f, player.CharacterHealth.CurrentHealth, 3);
        Assert.Equal(1.5f, player.CharacterHealth.TemporaryArmorBonus, 3);
    }

    static InventoryItem Equipment(InventoryItem item, string id, string slot)
    {
        // Fields are set by reflection; the item lives in the main inventory and, once equipped,
        // in the named equipment inventory.
        Set(item, "ItemID", id);
        Set(item, "ItemName", id);
        Set(item, "TargetInventoryName", "KoalaMainInventory");
        Set(item, "TargetEquipmentInventoryName", slot);
        Set(item, "Equippable", true);
        // The equipment inventory is made once per slot name, with one slot, so a second item for
        // the same slot reuses it.
        if (Inventory.FindInventory(slot, "Player1") == null)
            MakeWith<InventoryExtended>(slot, ("Content", new InventoryItem[1]), ("InventoryType", Inventory.InventoryTypes.Equipment));
        return item;
    }

    static void Request(MMInventoryEventType type, string inventory, string itemId)
    {
        var owner = Inventory.FindInventory(inventory, "Player1");
        // Takes the first slot holding the item, so the item must already be in that inventory.
        int index = owner.InventoryContains(itemId)[0];
        MMInventoryEvent.Trigger(type, null, inventory, owner.Content[index], 0, index, "Player1");
    }

    [Fact]
    public void J38_Gear_WeaponShoesAndMountSetStats()
    {
        var player = Fighter();
        var go = player.gameObject;
        var stats = go.AddComponent<PlayerStats>();
        var run = go.AddComponent<CharacterRun>();
        // Key inventory for the shoes, which the progression applier reads.
        var keys = MakeWith<InventoryExtended>("KoalaKeyInventory", ("Content", new InventoryItem[4]));
        go.AddComponent<PlayerShoeProgressionApplier>();
        Frames(1);

        var sword = (WeaponInventory)Equipment(ScriptableObject.CreateInstance<WeaponInventory>(), "Machete", "KoalaWeaponInventory");
        sword.strength = 12;
        sword.critChance = 0.3f;
        Main.AddItem(sword, 1);
        // Equipping moves the machete into the weapon inventory, and its strength 12 and crit
        // chance 0.3 become the player's stats.
        Request(MMInventoryEventType.EquipRequest, "KoalaMainInventory", "Machete");
        Assert.Equal(1, Inventory.FindInventory("KoalaWeaponInventory", "Player1").GetQuantity("Machete"));
        Assert.Equal(12f, stats.EffectiveStrength);
        Assert.Equal(0.3f, stats.EquippedCritChance, 3);

        // The shoes are only added to the key inventory, with no equip request, yet run speed
        // becomes their 9.
        keys.AddItem(Asset<ShoeInventory>(("ItemID", "Alpargatas"), ("TargetInventoryName", "KoalaKeyInventory"), ("shoeLevel", 2), ("runSpeed", 9f)), 1);
        Assert.Equal(9f, run.RunSpeed);

        var movement = go.GetComponent<CharacterMovement>();
        var horse = (MountsInventory)Equipment(ScriptableObject.CreateInstance<MountsInventory>(), "Caballo", "KoalaMountInventory");
        Set(horse, "movingSpeed", 12f);
        Main.AddItem(horse, 1);
        // Mounting sets walk speed to the horse's 12; unequipping brings it back to 6 and returns
        // the horse to the main inventory.
        Request(MMInventoryEventType.EquipRequest, "KoalaMainInventory", "Caballo");
        Assert.Equal(12f, movement.WalkSpeed);
        Request(MMInventoryEventType.UnEquipRequest, "KoalaMountInventory", "Caballo");
        Assert.Equal(6f, movement.WalkSpeed);
        Assert.Equal(1, Main.GetQuantity("Caballo"));
    }

    static PermanentStatUpgradePickup Upgrade(string id, PlayerStatType stat, float amount)
    {
        var go = new GameObject("Upgrade_" + id);
        // Created inactive so that upgradeId, stat and amount are set before the pickup's startup
        // runs on activation.
        go.SetActive(false);
        go.AddComponent<BoxCollider2D>();
        var pickup = go.AddComponent<PermanentStatUpgradePickup>();
        Set(pickup, "upgradeId", id);
        Set(pickup, "statType", stat);
        Set(pickup, "amount", amount);
        go.SetActive(true);
        return pickup;
    }

    [Fact]
    public void J39_PermanentUpgrade_PickupAddsBonusOncePersisted()
    {
        var player = Fighter();
        var stats = player.gameObject.AddComponent<PlayerStats>();
        // Weapon strength 10 plus the pickup's 3 gives 13; the pickup sits at the origin with the
        // player and is collected within 30 frames, then disabled.
        stats.SetWeaponStrength(10);
        var first = Upgrade("fuerza_1", PlayerStatType.Strength, 3f);
        Frames(30);
        Assert.False(first.gameObject.activeSelf);
        Assert.Equal(13f, stats.EffectiveStrength);

        // A second pickup with the same id hides itself without adding again; reloading from
        // storage shows that the single 3 bonus was persisted.
        var copy = Upgrade("fuerza_1", PlayerStatType.Strength, 3f);
        Frames(2);
        Assert.False(copy.gameObject.activeSelf);
        Assert.Equal(13f, stats.EffectiveStrength);
        PermanentStatUpgradeState.Reload();
        Assert.Equal(3f, PermanentStatUpgradeState.GetBonus(PlayerStatType.Strength));
    }

    static Chest MakeChest(string name, Transform parent, InventoryItem item, int quantity, int minCoins = 0, int maxCoins = 0)
    {
        var go = new GameObject(name);
        // Inactive while the parent and private fields are set, so the chest starts up with them.
        go.SetActive(false);
        go.transform.SetParent(parent, false);
        var chest = go.AddComponent<Chest>();
        var canvas = Child("Obtained", null);
        // Each tuple names a private field of Chest and its value; the obtained canvas gets an
        // Image to show the item.
        foreach (var (f, v) in new (string, object)[] { ("itemToGive", item), ("itemQuantity", quantity), ("minCoins", minCoins), ("maxCoins", maxCoins),
            ("m_SpriteRenderer", go.AddComponent<SpriteRenderer>()), ("obtainedCanvas", canvas), ("obtainedItem", canvas.AddComponent<Image>()),
            ("minimapIcon", new GameObject("MinimapIcon").AddComponent<SpriteRenderer>()), ("audioSource", go.AddComponent<AudioSource>()) })
            Set(chest, f, v);
        go.SetActive(true);
        return chest;
    }

    [Fact]
    public void J40_Chests_GiveCoinsOrItemOnceCountedAndSaved()
    {
        Scene(0);
        MakeWith<ApiManager>("ApiManager", ("isTesting", true));
        var chests = new GameObject("Chests").transform;
        // The gold chest gives coins and no items, with bounds 10 and 11; the test expects exactly
        // 10.
        var gold = MakeChest("CofreOro", chests, Resources.Load<InventoryItem>("Items/Coin"), 0, 10, 11);
        var gem = MakeChest("CofreGema", chests, Item("Gema"), 2);
        // The manager is given the chest parent, so it sees both chests.
        var manager = MakeWith<ChestsManager>("ChestsManager", ("chestParent", chests));
        Frames(1);

        // The second interaction gives nothing, so coins stay at 10; with both chests opened, the
        // manager's chest count reads 2.
        gold.Interact();
        gold.Interact();
        Assert.Equal(10, Coins);
        gem.Interact();
        Assert.Equal(2, Main.GetQuantity("Gema"));
        Assert.Equal(2, Get<int>(manager, "_chestCount"));

        // The opened gem chest's saved state is loaded into a fresh chest, which is then used, so
        // interacting gives no more gems.
        var saved = gem.OnSave();
        var reloaded = MakeChest("CofreGema2", null, Item("Gema"), 2);
        Frames(1);
        reloaded.OnLoad(saved);
        reloaded.Interact();
        Assert.True(reloaded.IsUsed);
        Assert.Equal(2, Main.GetQuantity("Gema"));
    }

    static AlertsUIManager Alerts()
    {
        // Inactive template for each alert, with text, icon and animator set by reflection.
        var prefab = new GameObject("AlertPrefab");
        prefab.SetActive(false);
        var alert = prefab.AddComponent<AlertUI>();
        Set(alert, "alertText", Child("Text", prefab).AddComponent<Text>());
        Set(alert, "alertIcon", Child("Icon", prefab).AddComponent<Image>());
        Set(alert, "animator", prefab.AddComponent<Animator>());
        var container = Child("Alerts", null);
        return MakeWith<AlertsUIManager>("AlertsUIManager", ("alertPrefab", prefab), ("alertContainer", container.transform), ("startLine", Child("StartLine", container).AddComponent<Image>()));
    }

    static ItemPicker Pickup(InventoryItem item, Vector3 position)
    {
        var go = new GameObject("Pickup_" + item.ItemID);
        go.transform.position = position;
        // A 0.2 radius collider for the pickup, plus the component that pulls it toward the
        // player.
        go.AddComponent<CircleCollider2D>().radius = 0.2f;
        var picker = go.AddComponent<ItemPicker>();
        picker.Item = item;
        go.AddComponent<CollectableFloatAttract>();
        return picker;
    }

    [Fact]
    public void J41_Pickups_MagnetCollectsAndAlertsCapAtFourForFiveSeconds()
    {
        var player = Scene(0);
        // The player radius 0.3 and pickup radius 0.2 touch only within 0.5, but the pickup starts
        // 1.2 away, so collecting it within 120 frames needs the magnet.
        player.GetComponent<CircleCollider2D>().radius = 0.3f;
        var alerts = Alerts();
        var feather = Item("Pluma");
        var pickup = Pickup(feather, new Vector3(1.2f, 0f, 0f));
        Assert.True(Until(() => Main.GetQuantity("Pluma") == 1, 120));
        // After collection, the pickup is either inactive or has nothing left.
        Assert.False(pickup.gameObject.activeSelf && pickup.RemainingQuantity > 0);
        var shown = Get<Transform>(alerts, "alertContainer").GetComponentsInChildren<AlertUI>(true);
        Assert.Contains(shown, a => Get<Text>(a, "alertText").text == "Recibiste X1 Pluma");

        // Five messages at once: only four alerts stay active, and after five seconds (5 × 60 + 5
        // frames) none remain and the start line hides.
        for (int i = 0; i < 5; i++) InvestmentMessageEvent.Trigger("aviso " + i, null);
        Frames(1);
        Assert.Equal(4, Get<List<GameObject>>(alerts, "activeAlerts").Count);
        Frames(5 * 60 + 5);
        Assert.Empty(Get<List<GameObject>>(alerts, "activeAlerts"));
        Assert.False(Get<Image>(alerts, "startLine").gameObject.activeSelf);
    }

    [Fact]
    public void J41_Pickups_FullBackpackStopsMagnetAndWarnsOnce()
    {
        Scene(0);
        var alerts = Alerts();
        // 24 one-stack items with distinct ids fill all 24 slots.
        for (int i = 0; i < 24; i++) Main.AddItem(Item("Piedra" + i, 1), 1);
        var pickup = Pickup(Item("Pluma", 1), new Vector3(1.2f, 0f, 0f));
        // With no room, the pickup is neither taken nor pulled: after 60 frames it is still past x
        // = 1, and the full-inventory warning appears exactly once.
        Frames(60);
        Assert.Equal(0, Main.GetQuantity("Pluma"));
        Assert.True(pickup.transform.position.x > 1f);
        var messages = Get<Transform>(alerts, "alertContainer").GetComponentsInChildren<AlertUI>(true);
        Assert.Single(messages, a => Get<Text>(a, "alertText").text == "inventario lleno, no puedes recoger este item");
    }

    // A lamp with one fuel unit that drains in 2 s, refills in 0.5 s and lights up 0.5 s after equipping.
    static CharacterLighting Lamp(Character player, int oil)
    {
        // Equipment inventory with one slot; the lamp is placed there directly rather than
        // equipped through a request.
        MakeWith<InventoryExtended>("KoalaLightInventory", ("Content", new InventoryItem[1]), ("InventoryType", Inventory.InventoryTypes.Equipment));
        var lampItem = Item("Lampara", 1);
        lampItem.TargetEquipmentInventoryName = "KoalaLightInventory";
        var oilItem = Item("Aceite");
        Main.AddItem(oilItem, oil);
        Inventory.FindInventory("KoalaLightInventory", "Player1").AddItem(lampItem, 1);
        var settings = Asset<CharacterLightSettingsSO>(("lightItem", lampItem), ("oilFuelItem", oilItem), ("maxLightValue", 1f), ("dropValueMultiplier", 0.5f),
            ("addValueMultiplier", 2f), ("timeEquipingLight", 0.5f), ("maxInnerRadius", 2f));
        // Light2D from the Universal Render Pipeline; the lamp scales its inner radius by fuel.
        var light = new GameObject("LampLight").AddComponent<UnityEngine.Rendering.Universal.Light2D>();
        var lamp = player.gameObject.AddComponent<CharacterLighting>();
        Set(lamp, "lampLight", light);
        Set(lamp, "settings", settings);
        Frames(1);
        return lamp;
    }

    [Fact]
    public void J42_OilLamp_EquipBurnsOilFuelDrainsRadiusFollowsAndRefills()
    {
        var lamp = Lamp(Scene(0), 2);
        var light = Get<UnityEngine.Rendering.Universal.Light2D>(lamp, "lampLight");
        // Equipping burns one oil unit at once (2 → 1), and the light comes on after the 0.5 s
        // equip time.
        lamp.EquipLight();
        Frames(2);
        Assert.Equal(1, Main.GetQuantity("Aceite"));
        Assert.True(Until(() => lamp.LightState == OilLightStates.Using, 60));
        // One second of use drains half the fuel, and the inner radius equals fuel × the maximum
        // radius 2.
        Frames(60);
        Assert.InRange(lamp.CurrentFuel, 0.45f, 0.55f);
        Assert.Equal(lamp.CurrentFuel * 2f, light.pointLightInnerRadius, 2);
        // When the fuel runs out, the lamp recharges with the last oil unit and refills to 1; once
        // that burns with no oil left, it goes to NoOil with zero intensity.
        Assert.True(Until(() => lamp.LightState == OilLightStates.Recharging, 90));
        Assert.Equal(0, Main.GetQuantity("Aceite"));
        Assert.True(Until(() => lamp.LightState == OilLightStates.Using && lamp.CurrentFuel >= 1f, 60));
        Assert.True(Until(() => lamp.LightState == OilLightStates.NoOil, 200));
        Assert.Equal(0f, light.intensity);
    }

    [Fact]
    public void J42_OilLamp_ReequipWithNewOilStartsFull()
    {
        var lamp = Lamp(Scene(0), 2);
        lamp.EquipLight();
        Assert.True(Until(() => lamp.LightState == OilLightStates.Using, 60));
        Frames(60);
        // Unequipping mid-use and equipping again burns the remaining oil unit, and the lamp comes
        // back near full instead of keeping the half-drained fuel.
        lamp.UnequipLight();
        lamp.EquipLight();
        Assert.True(Until(() => lamp.LightState == OilLightStates.Using, 60));
        Frames(2);
        Assert.Equal(0, Main.GetQuantity("Aceite"));
        Assert.True(lamp.CurrentFuel > 0.9f);
    }

    [Fact]
    public void J43_MarketPrices_NightMovesIndexTowardOneWithinBounds()
    {
        Scene(0);
        // Stores a market state with playthrough seed 7 and the fresh-food index at 1.3 before any
        // market component is made.
        MoreMountains.Tools.MMSaveLoadManagerMethodJson.SetGameSaveEntry("CommodityMarketStateV1", JsonUtility.ToJson(new CommodityMarketState { playthroughSeed = 7,
            categories = new List<CommodityCategoryPriceState> { new CommodityCategoryPriceState { category = RegionalTradeCategory.FreshFoodAndSeeds, index = 1.3f } } }));
        var corn = Item("Maiz");
        corn.PrizeInStore = 100;
        var goods = Asset<TradeGoodsCatalogSO>(("goods", new List<TradeGoodDefinition> { new TradeGoodDefinition { item = corn, category = RegionalTradeCategory.FreshFoodAndSeeds } }));
        // The day clock turns each night into a new day for both the commodity store and the
        // demand store.
        MakeWith<RegionalMarketDayClock>("RegionalMarketDayClock");

        // Night 1 keeps 1.3 as the previous index; the new index must fall within a window centred
        // below 1.3, so it moves toward 1.
        Night(1);
        Assert.Equal(1, CommodityMarketStateStore.CurrentDay);
        Assert.Equal(1, RegionalMarketDemandStateStore.CurrentDay);
        Assert.Equal(1.3f, CommodityMarketStateStore.GetPreviousIndex(RegionalTradeCategory.FreshFoodAndSeeds), 3);
        float index = CommodityMarketStateStore.GetIndex(RegionalTradeCategory.FreshFoodAndSeeds);
        Assert.InRange(index, 1.3f - 0.048f - 0.08f, 1.3f - 0.048f + 0.08f);
        // The spot price is the item's base price of 100 times the index, rounded.
        Assert.Equal(Mathf.RoundToInt(100 * index), CommodityMarketStateStore.GetSpotUnitPrice(corn, goods));
        // 58 more nights must keep the index inside 0.70 to 1.45.
        for (int day = 2; day < 60; day++) Night(day);
        Assert.InRange(CommodityMarketStateStore.GetIndex(RegionalTradeCategory.FreshFoodAndSeeds), 0.70f, 1.45f);
    }

    [Fact]
    public void J43_MarketPrices_ImportPremiumPaysUrgentThenRemainingAndRecovers()
    {
        Scene(0);
        var fish = Item("Pescado");
        fish.PrizeInStore = 10;
        // The fish originates from the coast market, so the coast offers no premium for it, while
        // the sierra, with a demand rule for marine resources, does.
        var goods = Asset<TradeGoodsCatalogSO>(("goods", new List<TradeGoodDefinition> { new TradeGoodDefinition { item = fish, originMarketId = "costa", category = RegionalTradeCategory.MarineResources } }));
        var sierra = Asset<RegionalMarketProfileSO>(("marketId", "sierra"), ("tradeGoodsCatalog", goods), ("demandRules", new List<RegionalDemandRule> { new RegionalDemandRule { category = RegionalTradeCategory.MarineResources } }));
        var coast = Asset<RegionalMarketProfileSO>(("marketId", "costa"), ("tradeGoodsCatalog", goods), ("demandRules", new List<RegionalDemandRule> { new RegionalDemandRule { category = RegionalTradeCategory.MarineResources } }));
        Assert.False(RegionalMarketPriceService.TryGetPremiumOffer(coast, fish, out _));
        Main.AddItem(fish, 9);
        var store = Store(out _, out var sell, out var confirm, out var plus);
        store.ShowWithStorageData(Asset<StorageSettingsSO>(("storeId", "sierra"), ("items", new List<StoreItemData>()), ("regionalMarketProfile", sierra)));
        sell.onClick.Invoke();
        ClickCard("Pescado");
        // Five plus presses raise the sale quantity before confirming; the first sale is expected
        // to pay 4 × 20 and the next one 15 more, as urgent demand is used up before the remaining
        // band.
        for (int i = 0; i < 5; i++) plus.onClick.Invoke();
        confirm.onClick.Invoke();
        Assert.Equal(4 * 20, Coins);
        ClickCard("Pescado");
        confirm.onClick.Invoke();
        Assert.Equal(4 * 20 + 15, Coins);

        // Afterwards the sierra still offers the remaining band with 5 units, and two nights of
        // the day clock restore the urgent band with 4 units.
        Assert.True(RegionalMarketPriceService.TryGetPremiumOffer(sierra, fish, out var left));
        Assert.Equal(RegionalDemandBand.Remaining, left.Band);
        Assert.Equal(5, left.AvailableQuantity);
        MakeWith<RegionalMarketDayClock>("RegionalMarketDayClock");
        Night(1);
        Night(2);
        Assert.True(RegionalMarketPriceService.TryGetPremiumOffer(sierra, fish, out var offer));
        Assert.Equal(RegionalDemandBand.Urgent, offer.Band);
        Assert.Equal(4, offer.AvailableQuantity);
    }
}
