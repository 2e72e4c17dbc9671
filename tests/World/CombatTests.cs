using System.Collections.Generic;
using GallaTix.GarsaTo.Gameplay;
using GallaTix.GarsaTo.Gameplay.SpecialWeapons;
using MoreMountains.InventoryEngine;
using MoreMountains.TopDownEngine;
using UnityEngine;
using Xunit;

public class CombatTests : GameTest
{
    static CharacterBattle Player(out Character character, params (string, object)[] fields) => Player(out character, null, fields);

    static CharacterBattle Player(out Character character, System.Action<GameObject> extra, params (string, object)[] fields)
    {
        if (InputManager.Instance == null) Make<InputManager>();
        var go = new GameObject("Player") { tag = "Player" };
        go.SetActive(false);
        character = go.AddComponent<Character>();
        character.CharacterType = Character.CharacterTypes.Player;
        go.AddComponent<BoxCollider2D>();
        go.AddComponent<CharacterHealth>();
        var sensors = new PhysicsEventSensor2D[2];
        for (int i = 0; i < 2; i++)
        {
            var s = new GameObject("Sensor" + i);
            s.transform.SetParent(go.transform, false);
            sensors[i] = s.AddComponent<PhysicsEventSensor2D>();
        }
        var battle = go.AddComponent<CharacterBattle>();
        Set(battle, "damageCollider", sensors[0]);
        Set(battle, "objectInteractableCollider", sensors[1]);
        Set(battle, "_radiusDetection", 1f);
        Set(battle, "_damageVariance", 0f);
        Set(battle, "_critChance", 0f);
        foreach (var (f, v) in fields) Set(battle, f, v);
        extra?.Invoke(go);
        go.SetActive(true);
        Frames();
        battle.ChangeDamageDoneByWeapon(10f);
        return battle;
    }

    static Health Enemy(Vector3 at, float hp = 100f)
    {
        var go = new GameObject("Slime") { layer = 13, tag = "Enemy" };
        go.transform.position = at;
        go.AddComponent<BoxCollider2D>().size = new Vector2(0.4f, 0.4f);
        go.AddComponent<TopDownController>();
        var h = go.AddComponent<Health>();
        h.InitialHealth = h.MaximumHealth = h.CurrentHealth = hp;
        return h;
    }

    [Fact]
    public void J61_PlayerMelee_SwingDamagesEnemyOnceAndKnocksItBack()
    {
        Player(out _);
        var enemy = Enemy(new Vector3(0.42f, 0.24f));
        Input.SetKey(KeyCode.Mouse0, true);
        Frames(20);
        Input.SetKey(KeyCode.Mouse0, false);
        Assert.Equal(90f, enemy.CurrentHealth);
        Assert.True(enemy.transform.position.x > 0.5f);
    }

    class Lever : MonoBehaviour, IInteractor
    {
        public int Uses;
        public bool IsUsed => false;
        public void Interact() => Uses++;
        public void Restart() { }
    }

    [Fact]
    public void J61_PlayerMelee_CritMultipliesAndInteractKeyUsesInteractorInsteadOfAttacking()
    {
        Player(out _, ("_critChance", 1f), ("_critMultiplier", 2f));
        var enemy = Enemy(new Vector3(0.42f, 0.24f));
        var lever = new GameObject("Lever").AddComponent<Lever>();
        lever.gameObject.AddComponent<BoxCollider2D>();
        Tap(KeyCode.X);
        Frames(20);
        Assert.Equal(1, lever.Uses);
        Assert.Equal(100f, enemy.CurrentHealth);
        Tap(KeyCode.Mouse0);
        Frames(20);
        Assert.Equal(80f, enemy.CurrentHealth);
    }

    [Fact]
    public void J61_CharacterHealth_ArmorThenReductionAndNoHealingFromStrongArmor()
    {
        Player(out var character);
        var health = (CharacterHealth)character.CharacterHealth;
        health.InitialHealth = health.MaximumHealth = 20f;
        health.SetHealth(20f);
        health.ChangeArmorValue(4f);
        health.SetPermanentDamageReduction(0.25f);
        health.Damage(10f, null, 0f, 0f, Vector3.zero);
        Assert.Equal(15.5f, health.CurrentHealth, 3);
        health.SetTemporaryArmorBonus(10f);
        health.Damage(10f, null, 0f, 0f, Vector3.zero);
        Assert.Equal(15.5f, health.CurrentHealth, 3);
    }

    static Inventory Bag(string name, params (string id, int qty)[] items)
    {
        var inv = new GameObject(name).AddComponent<Inventory>();
        inv.Content = new InventoryItem[12];
        foreach (var (id, qty) in items) inv.AddItem(Item(id), qty);
        return inv;
    }

    static InventoryItem Item(string id, int stack = 999) => Asset<InventoryItem>(("ItemID", id), ("ItemName", id), ("MaximumStack", stack));

    [Fact]
    public void J62_SpecialWeapons_BubbleCastSpendsMpAndDamagesEnemy()
    {
        Bag("KoalaMainInventory");
        Bag("KoalaKeyInventory", ("Bubble_T1", 1));
        var prefab = new GameObject("BubblePrefab");
        prefab.AddComponent<SpecialBubbleProjectile>();
        var profile = new SpecialWeaponProfile { DisplayName = "Bubble", UnlockItemID = "Bubble_T1", Family = SpecialWeaponFamily.Bubble, Tier = 1, MpCostPerCast = 30f, Prefab = prefab, MinDamage = 5f, MaxDamage = 5f, Lifetime = 3f };
        var loadout = Asset<SpecialWeaponLoadoutSO>(("profiles", new List<SpecialWeaponProfile> { profile }));
        CharacterSpecialWeaponAbility special = null;
        Player(out _, go => { special = go.AddComponent<CharacterSpecialWeaponAbility>(); Set(special, "loadout", loadout); });
        var enemy = Enemy(new Vector3(0.45f, 0f));
        Assert.True(special.IsUnlocked);
        Tap(KeyCode.C);
        Assert.InRange(special.CurrentMp, 70f, 71f);
        Tap(KeyCode.C);
        Assert.InRange(special.CurrentMp, 70f, 71f);
        Frames(30);
        Assert.Equal(95f, enemy.CurrentHealth);
    }

    [Fact]
    public void J62_SpecialWeapons_NpcUnlocksWeaponOnlyWithAllMaterialsAndConsumesThem()
    {
        var main = Bag("KoalaMainInventory", ("Ore", 2));
        var keys = Bag("KoalaKeyInventory");
        Player(out var character);
        MakeWith<LevelManager>("LevelManager", ("SceneCharacters", new List<Character> { character }));
        var weapon = Asset<InventoryItem>(("ItemID", "Bubble_T1"), ("TargetInventoryName", "KoalaKeyInventory"));
        var npc = new GameObject("Smith");
        npc.SetActive(false);
        npc.AddComponent<BoxCollider2D>().isTrigger = true;
        var unlock = npc.AddComponent<NPCSpecialWeaponUnlockInteractable>();
        Set(unlock, "upgradeTree", Asset<BlacksmithUpgradeTreeSO>(("baseItem", weapon)));
        Set(unlock, "settings", Asset<BlacksmithSettingsSO>(("mainInventoryName", "KoalaMainInventory"), ("keyInventoryName", "KoalaKeyInventory")));
        Set(unlock, "requiredItems", new List<ReceiptItem> { new ReceiptItem { inventoryItem = Item("Ore"), itemQuantity = 3 } });
        npc.SetActive(true);
        Frames(2);
        Tap(KeyCode.X);
        Assert.Equal(0, keys.GetQuantity("Bubble_T1"));
        main.AddItem(Item("Ore"), 2);
        Tap(KeyCode.X);
        Assert.Equal(1, keys.GetQuantity("Bubble_T1"));
        Assert.Equal(1, main.GetQuantity("Ore"));
    }

    static IA_BasicEnemy Brawler(Vector3 at)
    {
        var go = new GameObject("Brawler") { layer = 13, tag = "Enemy" };
        go.SetActive(false);
        go.transform.position = at;
        go.AddComponent<BoxCollider2D>().size = new Vector2(0.4f, 0.4f);
        var ch = go.AddComponent<Character>();
        var ctrl = go.AddComponent<TopDownController>();
        var move = go.AddComponent<CharacterMovement>();
        var h = go.AddComponent<Health>();
        h.InitialHealth = h.MaximumHealth = 100f;
        var touch = go.AddComponent<DamageOnTouch>();
        touch.MinDamageCaused = touch.MaxDamageCaused = 5f;
        var ai = go.AddComponent<IA_BasicEnemy>();
        Set(ai, "_health", h); Set(ai, "_character", ch); Set(ai, "_characterMovement", move);
        Set(ai, "_topDownController", ctrl); Set(ai, "_damageOnTouch", touch);
        go.SetActive(true);
        return ai;
    }

    [Fact]
    public void J63_EnemyAI_BasicEnemyChasesAndHitsPlayerNotItself()
    {
        Player(out var player, go => go.AddComponent<TopDownController>());
        var enemy = Brawler(new Vector3(2f, 0.5f));
        Assert.True(Until(() => player.CharacterHealth.CurrentHealth < 10f, 120));
        Assert.Equal(5f, player.CharacterHealth.CurrentHealth);
        Assert.InRange(enemy.transform.position.x, -0.5f, 0.5f);
        Assert.Equal(100f, enemy.GetComponent<Health>().CurrentHealth);
        Frames(2);
        Assert.True(player.transform.position.y < 0f);
    }
}
