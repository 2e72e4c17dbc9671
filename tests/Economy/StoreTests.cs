/*
 * Drives the game's shop flows end to end on UI hierarchies built in code. It covers the V2 store
 * opened by a shop NPC or by ShowWithStorageData, the outfit store opened by a trigger zone, the
 * blacksmith forge, NPC purchase offers on a shared decision panel, and the legacy StoreManager's
 * selling and exit. The tests build objects under the names the components look up and set private
 * fields while the object is inactive. They press buttons by invoking onClick and check coins
 * through Coins and item counts in Main. Prices are chosen so that a simple sum on the starting
 * coins gives each expected balance.
 */
using System.Collections.Generic;
using GallaTix.GarsaTo.Gameplay;
using GallaTix.GarsaTo.Handlers;
using GallaTix.GarsaTo.UI;
using MoreMountains.InventoryEngine;
using PixelCrushers.DialogueSystem;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public partial class EconomyTests
{
    /// <summary>
    /// Makes a UI object with a RectTransform. SetParent with false keeps the local layout instead
    /// of adjusting it to hold the world position. A null parent leaves the object at the scene
    /// root.
    /// </summary>
    static GameObject Child(string name, GameObject parent)
    {
        var go = new GameObject(name, typeof(RectTransform));
        if (parent != null) go.transform.SetParent(parent.transform, false);
        return go;
    }

    /// <summary>
    /// A clickable button whose own Image is its targetGraphic, the graphic the Button tints for
    /// its states.
    /// </summary>
    static Button Btn(string name, GameObject parent)
    {
        var b = Child(name, parent).AddComponent<Button>();
        b.targetGraphic = b.gameObject.AddComponent<Image>();
        return b;
    }

    // The store canvas by the names StoreManagerV2 looks up; returns buy, sell, confirm and plus buttons.
    static StoreManagerV2 Store(out Button buy, out Button sell, out Button confirm, out Button plus)
    {
        // Builds a decision frame holding the buy and sell entries, and an items panel whose grid
        // has a Content child as the ScrollRect content plus an ItemCardTemplate. An alert panel
        // completes it. Several of these parents each hold a CloseButton.
        var root = Child("Store Panel_V2", null);
        var decision = Child("StoreDecisionFrame", root);
        buy = Btn("OpenBuyStore_Button", decision);
        sell = Btn("OpenSellStore_Button", decision);
        Btn("CloseButton", decision);
        var items = Child("Buy/Sell_ItemsPanel", root);
        var grid = Child("StoreItemInventory_Grid", items);
        var content = Child("Content", grid);
        content.AddComponent<GridLayoutGroup>();
        grid.AddComponent<ScrollRect>().content = (RectTransform)content.transform;
        Btn("ItemCardTemplate", grid);
        confirm = Btn("Buy/Sell_Button", items);
        plus = Btn("PlusButton", items);
        Btn("MinusButton", items);
        Btn("CloseButton", items);
        Btn("CloseButton", Child("StoreAlertPanel", root));
        // The manager is made last, once the hierarchy exists, with an ItemPicker and the Main
        // inventory put into its private fields.
        return MakeWith<StoreManagerV2>("StoreManager", ("itemPicker", Make<ItemPicker>("StorePicker")), ("playerInventory", Main));
    }

    /// <summary>
    /// Clicks the first active card whose item ID is itemId by invoking its Button's onClick, the
    /// same listener a real click reaches. The activeSelf check skips cards the store has hidden.
    /// The test fails when no card matches.
    /// </summary>
    static void ClickCard(string itemId)
    {
        foreach (var card in Object.FindObjectsOfType<StoreItemCardV2>())
            if (card.gameObject.activeSelf && card.ItemData?.item?.ItemID == itemId) { card.GetComponent<Button>().onClick.Invoke(); return; }
        Assert.Fail("no card for " + itemId);
    }

    /// <summary>
    /// 500 coins, a potion at 40 with a stock of 3. Three plus taps and a confirm buy 3 for 120,
    /// leaving 380, and record 3 bought for store id tienda. No active card then shows the sold-out
    /// potion. Selling one back adds 40, giving 420 coins and 2 potions.
    /// </summary>
    [Fact]
    public void J31_Store_BuysLimitedStockAtShopNpcAndSellsBack()
    {
        Scene(500);
        var potion = Item("Pocion", 10);
        potion.PrizeInStore = 40;
        var catalog = Asset<StorageSettingsSO>(("storeId", "tienda"), ("items", new List<StoreItemData> { new StoreItemData { item = potion, stockMode = StoreStockMode.LimitedStock, totalStock = 3 } }));
        var store = Store(out var buy, out var sell, out var confirm, out var plus);
        // The NPC is built inactive so its Awake and OnEnable run only after SetActive(true), when
        // store, catalog and greeting are already set. Its trigger collider is what the
        // interaction key works through.
        var npc = new GameObject("Tendera");
        npc.SetActive(false);
        npc.AddComponent<BoxCollider2D>().isTrigger = true;
        var shop = npc.AddComponent<ShopNpcInteractable>();
        Set(shop, "store", store);
        Set(shop, "progressionCatalog", catalog);
        Set(shop, "greeting", "Hola");
        npc.SetActive(true);
        Frames(3);
        // X is the interact key here. The panel has to be visible before the buy button is used.
        Tap(KeyCode.X);
        Assert.True(store.IsPanelVisible);

        buy.onClick.Invoke();
        ClickCard("Pocion");
        plus.onClick.Invoke();
        plus.onClick.Invoke();
        plus.onClick.Invoke();
        confirm.onClick.Invoke();
        Assert.Equal(380, Coins);
        Assert.Equal(3, Main.GetQuantity("Pocion"));
        Assert.Equal(3, StorePurchaseStateStore.GetPurchasedQuantity("tienda", "Pocion"));
        Assert.DoesNotContain(Object.FindObjectsOfType<StoreItemCardV2>(), c => c.gameObject.activeSelf && c.ItemData?.item == potion);

        sell.onClick.Invoke();
        ClickCard("Pocion");
        confirm.onClick.Invoke();
        Assert.Equal(420, Coins);
        Assert.Equal(2, Main.GetQuantity("Pocion"));
    }

    /// <summary>
    /// With 50 coins the 60-coin sword is refused and nothing is charged. Then 24 distinct items go
    /// into Main, and the 5-coin bread, which the coins do cover, is refused as well. Both paths
    /// must leave the balance at 50.
    /// </summary>
    [Fact]
    public void J31_Store_RefusesWhenBrokeOrInventoryFullWithoutCharging()
    {
        Scene(50);
        var sword = Item("Espada", 1);
        sword.PrizeInStore = 60;
        var bread = Item("Pan", 1);
        bread.PrizeInStore = 5;
        var store = Store(out var buy, out _, out var confirm, out _);
        // This store is opened straight from storage data, with no NPC involved.
        store.ShowWithStorageData(Asset<StorageSettingsSO>(("storeId", "t2"), ("items", new List<StoreItemData> { new StoreItemData { item = sword }, new StoreItemData { item = bread } })));
        buy.onClick.Invoke();
        ClickCard("Espada");
        confirm.onClick.Invoke();
        Assert.Equal(50, Coins);
        Assert.Equal(0, Main.GetQuantity("Espada"));

        for (int i = 0; i < 24; i++) Main.AddItem(Item("Piedra" + i), 1);
        ClickCard("Pan");
        confirm.onClick.Invoke();
        Assert.Equal(50, Coins);
        Assert.Equal(0, Main.GetQuantity("Pan"));
    }

    /// <summary>
    /// 300 coins. The 900-coin gold suit is refused, with coins and outfit state unchanged. The
    /// 120-coin blue suit leaves 180, unlocks outfit azul and puts one TrajeAzul in Main. A frame
    /// later its card button is no longer interactable.
    /// </summary>
    [Fact]
    public void J32_OutfitStore_TriggerOpensAndPurchaseUnlocksOutfit()
    {
        Scene(300);
        var suit = Asset<OutfitInventoryItem>(("ItemID", "TrajeAzul"), ("ItemName", "Traje azul"), ("TargetInventoryName", "KoalaMainInventory"), ("PrizeInStore", 120), ("OutfitId", "azul"));
        var dear = Asset<OutfitInventoryItem>(("ItemID", "TrajeOro"), ("ItemName", "Traje oro"), ("TargetInventoryName", "KoalaMainInventory"), ("PrizeInStore", 900), ("OutfitId", "oro"));
        var outfits = Asset<CharacterOutfitStateSO>();
        var panel = Child("OutfitStore", null);
        var grid = Child("Items", panel);
        // The row prototype is a loose object whose StoreItemTemplate gets its button, three Text
        // fields and Image by field name. The cards later found under the Items grid carry these
        // fields.
        var proto = Child("ItemPrototype", null);
        var template = proto.AddComponent<StoreItemTemplate>();
        Set(template, "itemButton", Btn("Button", proto));
        foreach (var f in new[] { "itemName", "itemPrice", "actionBtn" }) Set(template, f, Child(f, proto).AddComponent<Text>());
        Set(template, "itemImage", Child("Image", proto).AddComponent<Image>());
        // The zone stays inactive while every field below is set, then SetActive(true) lets the
        // manager wake with them. The panel is expected open three frames later with no key press,
        // unlike the NPC store.
        var zone = new GameObject("OutfitZone");
        zone.SetActive(false);
        zone.AddComponent<BoxCollider2D>().isTrigger = true;
        var store = zone.AddComponent<OutfitStoreManager>();
        foreach (var (f, v) in new (string, object)[] { ("storageSettings", Asset<StorageSettingsSO>(("items", new List<StoreItemData> { new StoreItemData { item = suit }, new StoreItemData { item = dear } }))),
            ("itemsContainer", grid.transform), ("storeGameObject", panel), ("itemsPanel", grid), ("exitButton", Btn("Exit", panel)), ("titleStore", Child("Title", panel).AddComponent<Text>()),
            ("itemPrototype", template), ("moneyHandler", MoneyHandler.instance), ("inputManager", Make<MoreMountains.TopDownEngine.InputManager>()), ("itemPicker", Make<ItemPicker>("Picker")),
            ("questAlert", MakeWith<UI_Quests>("QuestAlert", ("questText", Child("QuestText", panel).AddComponent<Text>()), ("questsPanel", (RectTransform)Child("Quests", panel).transform))), ("playerInventory", Main), ("outfitState", outfits) })
            Set(store, f, v);
        zone.SetActive(true);
        Frames(3);
        Assert.True(panel.activeSelf);

        // Finds a card under the grid by the text of its itemName field, returning null when none
        // matches.
        StoreItemTemplate Card(string name) { foreach (var t in grid.GetComponentsInChildren<StoreItemTemplate>()) if (Get<Text>(t, "itemName").text == name) return t; return null; }
        Get<Button>(Card("Traje oro"), "itemButton").onClick.Invoke();
        Assert.Equal(300, Coins);
        Assert.False(outfits.IsUnlocked("oro"));
        Get<Button>(Card("Traje azul"), "itemButton").onClick.Invoke();
        Assert.Equal(180, Coins);
        Assert.True(outfits.IsUnlocked("azul"));
        Assert.Equal(1, Main.GetQuantity("TrajeAzul"));
        Frames(1);
        Assert.False(Get<Button>(Card("Traje azul"), "itemButton").interactable);
    }

    // The forge canvas with a one-tier machete tree (2 iron, 400 coins scaled by wealth down to 100); the view's buttons call the controller's handlers.
    static BlacksmithUpgradeUIController Forge(int coins, int iron)
    {
        // The weapon inventory is a one-slot Equipment inventory. The machete is the tree's base
        // item and starts in Main. Iron is added only when iron is above 0.
        Scene(coins);
        MakeWith<InventoryExtended>("KoalaWeaponInventory", ("Content", new InventoryItem[1]), ("InventoryType", Inventory.InventoryTypes.Equipment));
        var machete = Item("Machete", 1);
        machete.ItemClass = ItemClasses.Weapon;
        var steel = Item("Peinilla", 1);
        steel.ItemClass = ItemClasses.Weapon;
        var ore = Item("Hierro");
        Main.AddItem(machete, 1);
        if (iron > 0) Main.AddItem(ore, iron);
        // The single tier asks for 2 iron and 400 coins, with wealth pricing between thresholds 0
        // and 2000 and a floor of 100. It crafts the Peinilla at weapon level 1.
        var receipt = Asset<BlacksmithReceipts>(("coinsNeeded", 400), ("useWealthPricing", true), ("minimumCoinCost", 100), ("lowWealthThreshold", 0), ("highWealthThreshold", 2000),
            ("itemCrafted", new ReceiptItem { inventoryItem = steel, itemQuantity = 1, weaponLevel = 1 }), ("receiptItems", new List<ReceiptItem> { new ReceiptItem { inventoryItem = ore, itemQuantity = 2 } }));
        var tree = Asset<BlacksmithUpgradeTreeSO>(("weaponFamily", BlacksmithWeaponFamily.Peinilla), ("baseItem", machete), ("tierReceipts", new List<BlacksmithReceipts> { receipt }));
        var settings = Asset<BlacksmithSettingsSO>(("coins", Resources.Load<InventoryItem>("Items/Coin")), ("coinsInventoryName", "KoalaMoneyInventory"), ("mainInventoryName", "KoalaMainInventory"),
            ("weaponsInventoryName", "KoalaWeaponInventory"), ("upgradeTrees", new List<BlacksmithUpgradeTreeSO> { tree }));
        var canvas = new GameObject("ForgeCanvas");
        canvas.SetActive(false);
        canvas.AddComponent<BlacksmithUpgradeUIView>();
        var ui = canvas.AddComponent<BlacksmithUpgradeUIController>();
        Set(canvas.AddComponent<BlacksmithUpgradeStoreManager>(), "settings", settings);
        canvas.SetActive(true);
        // Opens the forge, then calls the controller's private handlers by name in the order a
        // player would click: the Peinilla family, its tier 0 node, then forge.
        UIEvent.Trigger(UIEventTypes.OpenForge, null);
        Call(ui, "HandleWeaponClicked", BlacksmithWeaponFamily.Peinilla);
        Call(ui, "HandleTierNodeClicked", BlacksmithWeaponFamily.Peinilla, 0);
        Call(ui, "HandleForgeClicked");
        return ui;
    }

    /// <summary>
    /// With 600 coins the charged 190 fits a linear wealth scale: 100 + (400 − 100) × 600 / 2000 =
    /// 190. The 2 iron are used up and one Peinilla is added.
    /// </summary>
    [Fact]
    public void J33_Blacksmith_UpgradeChargesWealthPriceAndMaterials()
    {
        var ui = Forge(600, 2);
        Assert.True(ui.IsCheckout);
        Call(ui, "HandleBuyClicked");
        Assert.Equal(600 - 190, Coins);
        Assert.Equal(0, Main.GetQuantity("Hierro"));
        Assert.Equal(1, Main.GetQuantity("Peinilla"));
    }

    /// <summary>
    /// 600 coins with only 1 iron lacks materials. 100 coins with 2 iron lacks coins, since the
    /// same scale gives 100 + 300 × 100 / 2000 = 115. Neither case reaches checkout, and pressing
    /// buy then charges nothing and crafts nothing.
    /// </summary>
    [Theory]
    [InlineData(600, 1)]
    [InlineData(100, 2)]
    public void J33_Blacksmith_NoCheckoutWithoutMaterialsOrCoins(int coins, int iron)
    {
        var ui = Forge(coins, iron);
        Assert.False(ui.IsCheckout);
        Call(ui, "HandleBuyClicked");
        Assert.Equal(coins, Coins);
        Assert.Equal(0, Main.GetQuantity("Peinilla"));
    }

    // The shared "DecisionPanel-NPC" with the confirm buttons the offers route to.
    static NPCOfferDecisionPanel OfferPanel(out BaseElementInteractable yes, out BaseElementInteractable binaryYes)
    {
        // Both confirm buttons sit under one holder. The offer tests click confirmButton for a
        // priced offer and binaryConfirmButton for the binary choice.
        var root = new GameObject("DecisionPanelHolder");
        yes = Make<BaseElementInteractable>("YESButton", root.transform);
        binaryYes = Make<BaseElementInteractable>("BinaryYESButton", root.transform);
        return MakeWith<NPCOfferDecisionPanel>("DecisionPanel-NPC", ("confirmButton", yes), ("binaryConfirmButton", binaryYes));
    }

    // An NPC with a trigger over the player, its fields set before it wakes.
    static T Npc<T>(string name, params (string field, object value)[] fields) where T : Component
    {
        // Built inactive so the component wakes only after every field has been set.
        var go = new GameObject(name);
        go.SetActive(false);
        go.AddComponent<BoxCollider2D>().isTrigger = true;
        var npc = go.AddComponent<T>();
        foreach (var (f, v) in fields) Set(npc, f, v);
        go.SetActive(true);
        return npc;
    }

    /// <summary>
    /// 100 coins: boots at 80 leave 20. The first seller is then deactivated and the panel hidden
    /// before a second NPC offers a cape at 50. The 20 left can't pay for it, so the confirm keeps
    /// 20 coins and gives no cape.
    /// </summary>
    [Fact]
    public void J34_NpcOffer_BuyOnConfirmAndRefuseWhenBroke()
    {
        Scene(100);
        var panel = OfferPanel(out var yes, out _);
        var boots = Item("Botas", 1);
        var cape = Item("Capa", 1);
        var seller = Npc<NPCOfferInteractable>("Zapatero", ("item", boots), ("price", 80));
        Frames(2);
        Tap(KeyCode.X);
        Assert.True(panel.IsOpen);
        yes.OnPointerClick(null);
        Assert.Equal(20, Coins);
        Assert.Equal(1, Main.GetQuantity("Botas"));

        seller.gameObject.SetActive(false);
        panel.Hide();
        Npc<NPCOfferInteractable>("Sastre", ("item", cape), ("price", 50));
        Frames(2);
        Tap(KeyCode.X);
        Assert.True(panel.IsOpen);
        yes.OnPointerClick(null);
        Assert.Equal(20, Coins);
        Assert.Equal(0, Main.GetQuantity("Capa"));
    }

    /// <summary>
    /// Option A pays 30 of 100 coins for 3 seeds and records OptionA on the target. Once the panel
    /// is hidden, a new X tap doesn't reopen it and the coins stay at 70.
    /// </summary>
    [Fact]
    public void J34_BinaryOffer_OneTimeChoicePaysAndGrantsOnce()
    {
        Scene(100);
        var panel = OfferPanel(out _, out var choose);
        var seeds = Item("Semillas");
        var option = new NPCBinaryOfferOption();
        Set(option, "rewardItem", seeds);
        Set(option, "rewardQuantity", 3);
        Set(option, "price", 30);
        var target = Make<NPCBinaryOfferTarget>("Huerto");
        Npc<NPCBinaryOfferInteractable>("Granjera", ("target", target), ("optionA", option));
        Frames(2);
        Tap(KeyCode.X);
        Assert.True(panel.IsOpen);
        choose.OnPointerClick(null);
        Assert.Equal(70, Coins);
        Assert.Equal(3, Main.GetQuantity("Semillas"));
        Assert.Equal(NPCBinaryOfferChoice.OptionA, target.Choice);

        panel.Hide();
        Frames(2);
        Tap(KeyCode.X);
        Assert.False(panel.IsOpen);
        Assert.Equal(70, Coins);
    }

    /// <summary>
    /// The shown sell price and the coins paid both fit base × (1 + multiplier × day): 40 × (1 +
    /// 0.5 × 2) = 80 and 100 × (1 + 0.1 × 3) = 130. The scene starts with 0 coins, so the balance
    /// after selling equals the price.
    /// </summary>
    [Theory]
    [InlineData(40, 0.5f, 2, 80)]
    [InlineData(100, 0.1f, 3, 130)]
    public void J31_Store_LegacySellPaysThePriceTheRowShows(int basePrice, float dailyMultiplier, int day, int expected)
    {
        Scene(0);
        var gem = Item("Gema");
        gem.PrizeInStore = basePrice;
        Main.AddItem(gem, 1);
        var row = new GameObject("Row");
        row.SetActive(false);
        var tpl = row.AddComponent<StoreItemTemplate>();
        var price = Child("Price", row).AddComponent<Text>();
        Set(tpl, "itemButton", row.AddComponent<Button>()); Set(tpl, "itemImage", row.AddComponent<Image>());
        Set(tpl, "itemName", Child("Name", row).AddComponent<Text>()); Set(tpl, "itemPrice", price); Set(tpl, "actionBtn", Child("Action", row).AddComponent<Text>());
        var list = Child("List", null);
        var sell = Btn("Sell Button", null);
        var store = MakeWith<StoreManager>("Legacy", ("storageSettings", Asset<StorageSettingsSO>(("items", new List<StoreItemData>()), ("moneyScalizerMultiplier", dailyMultiplier))),
            ("itemsContainer", list.transform), ("storeGameObject", Child("Store", null)), ("selectionPanel", Child("Choose", null)), ("buyItemsPanel", Child("Items", null)),
            ("itemPrototype", tpl), ("moneyHandler", MoneyHandler.instance), ("playerInventory", Main), ("sellButton", sell));
        // The Dawn event carries the day number. The frame after it gives the store a chance to
        // handle it before Show.
        TimeOfDayEvent.Trigger(TimeOfDay.Dawn, day);
        Frames(1);
        store.Show();
        sell.onClick.Invoke();
        Frames(1);
        // Price is the row's first Text child, so this finds the price label.
        var shown = list.GetComponentInChildren<StoreItemTemplate>();
        Assert.Equal(expected.ToString(), shown.GetComponentInChildren<Text>().text);
        shown.GetComponent<Button>().onClick.Invoke();
        Assert.Equal(expected, Coins);
        Assert.Equal(0, Main.GetQuantity("Gema"));
    }

    /// <summary>
    /// The canvas is created only after the StoreManager has had its first frame. ShowStore run
    /// through Lua must still find it and turn input detection off. The exit button under Store
    /// Choose Panel must then hide the canvas and turn input detection back on.
    /// </summary>
    [Fact]
    public void J31_Store_LegacyExitClosesACanvasLoadedAfterStart()
    {
        Scene(0);
        var input = Make<MoreMountains.TopDownEngine.InputManager>("InputManager");
        MakeWith<StoreManager>("Legacy", ("storageSettings", Asset<StorageSettingsSO>(("items", new List<StoreItemData>()))));
        Frames(1);
        var canvas = Child("StoreCanvas", null);
        var exit = Btn("Exit Button", Child("Store Choose Panel", canvas));
        Btn("Exit Button", Child("Store Panel", canvas));
        Lua.Run("ShowStore()");
        Assert.False(input.InputDetectionActive);
        exit.onClick.Invoke();
        Assert.False(canvas.activeSelf);
        Assert.True(input.InputDetectionActive);
    }
}
