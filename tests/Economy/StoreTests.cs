using System.Collections.Generic;
using GallaTix.GarsaTo.Gameplay;
using GallaTix.GarsaTo.Handlers;
using GallaTix.GarsaTo.UI;
using MoreMountains.InventoryEngine;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public partial class EconomyTests
{
    static GameObject Child(string name, GameObject parent)
    {
        var go = new GameObject(name, typeof(RectTransform));
        if (parent != null) go.transform.SetParent(parent.transform, false);
        return go;
    }

    static Button Btn(string name, GameObject parent)
    {
        var b = Child(name, parent).AddComponent<Button>();
        b.targetGraphic = b.gameObject.AddComponent<Image>();
        return b;
    }

    // The store canvas by the names StoreManagerV2 looks up; returns buy, sell, confirm and plus buttons.
    static StoreManagerV2 Store(out Button buy, out Button sell, out Button confirm, out Button plus)
    {
        var root = Child("Store Panel_V2", null);
        var decision = Child("StoreDecisionFrame", root);
        buy = Btn("OpenBuyStore_Button", decision);
        sell = Btn("OpenSellStore_Button", decision);
        var items = Child("Buy/Sell_ItemsPanel", root);
        var grid = Child("StoreItemInventory_Grid", items);
        var content = Child("Content", grid);
        content.AddComponent<GridLayoutGroup>();
        grid.AddComponent<ScrollRect>().content = (RectTransform)content.transform;
        Btn("ItemCardTemplate", grid);
        confirm = Btn("Buy/Sell_Button", items);
        plus = Btn("PlusButton", items);
        Child("StoreAlertPanel", root);
        return MakeWith<StoreManagerV2>("StoreManager", ("itemPicker", Make<ItemPicker>("StorePicker")), ("playerInventory", Main));
    }

    static void ClickCard(string itemId)
    {
        foreach (var card in Object.FindObjectsOfType<StoreItemCardV2>())
            if (card.gameObject.activeSelf && card.ItemData?.item?.ItemID == itemId) { card.GetComponent<Button>().onClick.Invoke(); return; }
        Assert.Fail("no card for " + itemId);
    }

    [Fact]
    public void J31_Store_BuysLimitedStockAtShopNpcAndSellsBack()
    {
        var player = Scene(500);
        var potion = Item("Pocion", 10);
        potion.PrizeInStore = 40;
        var catalog = Asset<StorageSettingsSO>(("storeId", "tienda"), ("items", new List<StoreItemData> { new StoreItemData { item = potion, stockMode = StoreStockMode.LimitedStock, totalStock = 3 } }));
        var store = Store(out var buy, out var sell, out var confirm, out var plus);
        var npc = new GameObject("Tendera");
        npc.SetActive(false);
        npc.AddComponent<BoxCollider2D>().isTrigger = true;
        var shop = npc.AddComponent<ShopNpcInteractable>();
        Set(shop, "store", store);
        Set(shop, "progressionCatalog", catalog);
        Set(shop, "greeting", "Hola");
        npc.SetActive(true);
        Frames(3);
        Tap(KeyCode.X);
        Assert.True(store.IsPanelVisible);

        buy.onClick.Invoke();
        foreach (var c in Object.FindObjectsOfType<StoreItemCardV2>(true)) System.Console.WriteLine("DBG card " + c.name + " active=" + c.gameObject.activeSelf + " id=" + c.ItemData?.item?.ItemID + " btn=" + (c.GetComponent<Button>() != null));
        System.Console.WriteLine("DBG spawned=" + Get<System.Collections.IList>(store, "_spawnedCards").Count);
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
}
