using System.Collections.Generic;
using System.Linq;
using GallaTix.GarsaTo.Gameplay;
using GallaTix.GarsaTo.Handlers;
using GallaTix.GarsaTo.Gameplay.SpecialWeapons;
using MoreMountains.InventoryEngine;
using MoreMountains.Tools;
using MoreMountains.TopDownEngine;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

public class CombatTests : GameTest
{
    /// <summary>
    /// Overload without a setup callback; it forwards a null callback so only the field overrides
    /// apply.
    /// </summary>
    internal static CharacterBattle Player(out Character character, params (string, object)[] fields) => Player(out character, null, fields);

    /// <summary>
    /// Builds a player whose hits deal exactly 10 with no variance or crit, unless the overrides
    /// say otherwise.
    /// </summary>
    internal static CharacterBattle Player(out Character character, System.Action<GameObject> extra, params (string, object)[] fields)
    {
        if (InputManager.Instance == null) Make<InputManager>();
        var go = new GameObject("Player") { tag = "Player" };
        // Kept inactive so Awake and OnEnable of every added component run only once the private
        // fields below and the callback have been applied.
        go.SetActive(false);
        character = go.AddComponent<Character>();
        character.CharacterType = Character.CharacterTypes.Player;
        go.AddComponent<BoxCollider2D>();
        go.AddComponent<CharacterHealth>();
        // Sensor 0 becomes the damage collider and sensor 1 the interactable collider, each on its
        // own child object.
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
        // Zero variance and zero crit chance make every hit land for the same amount, so tests can
        // assert exact health values.
        Set(battle, "_damageVariance", 0f);
        Set(battle, "_critChance", 0f);
        // Overrides go after the defaults, so a test can replace any of them, such as _critChance.
        foreach (var (f, v) in fields) Set(battle, f, v);
        // Runs while the object is still inactive, so components added here also see their fields
        // before Awake.
        extra?.Invoke(go);
        go.SetActive(true);
        Frames();
        // Applied after activation and one frame; every damage figure in these tests starts from
        // this 10.
        battle.ChangeDamageDoneByWeapon(10f);
        return battle;
    }

    internal static Health Enemy(Vector3 at, float hp = 100f)
    {
        var go = new GameObject("Slime") { layer = 13, tag = "Enemy" };
        go.transform.position = at;
        go.AddComponent<BoxCollider2D>().size = new Vector2(0.4f, 0.4f);
        go.AddComponent<TopDownController>();
        var h = go.AddComponent<Health>();
        // One chained assignment sets initial, maximum and current health to the same hp.
        h.InitialHealth = h.MaximumHealth = h.CurrentHealth = hp;
        return h;
    }

    [Fact]
    public void J61_PlayerMelee_SwingDamagesEnemyOnceAndKnocksItBack()
    {
        Player(out _);
        // About 0.48 from the origin, inside the 1.0 detection radius set on the player.
        var enemy = Enemy(new Vector3(0.42f, 0.24f));
        Input.SetKey(KeyCode.Mouse0, true);
        Frames(20);
        Input.SetKey(KeyCode.Mouse0, false);
        // 100 - 10 = 90: twenty frames of holding the button still count as one hit.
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
        // The interact key uses the lever and must not swing at the enemy in range.
        Tap(KeyCode.X);
        Frames(20);
        Assert.Equal(1, lever.Uses);
        Assert.Equal(100f, enemy.CurrentHealth);
        Tap(KeyCode.Mouse0);
        Frames(20);
        // Crit chance 1 with multiplier 2 gives 10 * 2 = 20, so 100 - 20 = 80.
        Assert.Equal(80f, enemy.CurrentHealth);
    }

    [Fact]
    public void J61_PlayerMelee_ArmorThenReductionAndStrongArmorNeverHeals()
    {
        Player(out var character);
        var health = (CharacterHealth)character.CharacterHealth;
        health.InitialHealth = health.MaximumHealth = 20f;
        health.SetHealth(20f);
        health.ChangeArmorValue(4f);
        health.SetPermanentDamageReduction(0.25f);
        // Armor is subtracted before the reduction: (10 - 4) * (1 - 0.25) = 4.5, leaving 20 - 4.5
        // = 15.5.
        health.Damage(10f, null, 0f, 0f, Vector3.zero);
        Assert.Equal(15.5f, health.CurrentHealth, 3);
        // Armor 4 + 10 = 14 exceeds the 10 damage; the result stays at 15.5 instead of going up.
        health.SetTemporaryArmorBonus(10f);
        health.Damage(10f, null, 0f, 0f, Vector3.zero);
        Assert.Equal(15.5f, health.CurrentHealth, 3);
    }

    internal static Inventory Bag(string name, params (string id, int qty)[] items)
    {
        var inv = new GameObject(name).AddComponent<Inventory>();
        // Twelve empty slots; Item's default stack of 999 lets each id fit in one slot.
        inv.Content = new InventoryItem[12];
        foreach (var (id, qty) in items) inv.AddItem(Item(id), qty);
        return inv;
    }

    internal static InventoryItem Item(string id, int stack = 999) => Asset<InventoryItem>(("ItemID", id), ("ItemName", id), ("MaximumStack", stack));

    [Fact]
    public void J62_SpecialWeapons_BubbleCastSpendsMpAndDamagesEnemy()
    {
        Bag("KoalaMainInventory");
        Bag("KoalaKeyInventory", ("Bubble_T1", 1));
        var prefab = new GameObject("BubblePrefab");
        prefab.AddComponent<SpecialBubbleProjectile>();
        // MinDamage equals MaxDamage, so a hit always costs 5.
        var profile = new SpecialWeaponProfile { DisplayName = "Bubble", UnlockItemID = "Bubble_T1", Family = SpecialWeaponFamily.Bubble, Tier = 1, MpCostPerCast = 30f, Prefab = prefab, MinDamage = 5f, MaxDamage = 5f, Lifetime = 3f };
        var loadout = Asset<SpecialWeaponLoadoutSO>(("profiles", new List<SpecialWeaponProfile> { profile }));
        CharacterSpecialWeaponAbility special = null;
        Player(out _, go => { special = go.AddComponent<CharacterSpecialWeaponAbility>(); Set(special, "loadout", loadout); });
        var enemy = Enemy(new Vector3(0.45f, 0f));
        // Holding Bubble_T1 in the key bag is what unlocks the profile.
        Assert.True(special.IsUnlocked);
        Tap(KeyCode.C);
        // 100 - 30 = 70; the range leaves a little slack above 70.
        Assert.InRange(special.CurrentMp, 70f, 71f);
        Tap(KeyCode.C);
        // An immediate second tap must not spend another 30.
        Assert.InRange(special.CurrentMp, 70f, 71f);
        Frames(30);
        // 100 - 5 = 95: exactly one bubble hit lands.
        Assert.Equal(95f, enemy.CurrentHealth);
    }

    [Fact]
    public void J62_SpecialWeapons_NpcUnlocksWeaponOnlyWithAllMaterialsAndConsumesThem()
    {
        // Two Ore against the three required, so the first interaction must fail.
        var main = Bag("KoalaMainInventory", ("Ore", 2));
        var keys = Bag("KoalaKeyInventory");
        Player(out var character);
        MakeWith<LevelManager>("LevelManager", ("SceneCharacters", new List<Character> { character }));
        var weapon = Asset<InventoryItem>(("ItemID", "Bubble_T1"), ("TargetInventoryName", "KoalaKeyInventory"));
        var npc = new GameObject("Smith");
        // Inactive until the unlock's private fields are set.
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
        // Brings Ore to 4; unlocking spends 3 and leaves 1.
        main.AddItem(Item("Ore"), 2);
        Tap(KeyCode.X);
        Assert.Equal(1, keys.GetQuantity("Bubble_T1"));
        Assert.Equal(1, main.GetQuantity("Ore"));
    }

    [Fact]
    public void J62_SpecialWeapons_BrumaHidesPlayerFromTaidaWithoutResettingPhaseTwo()
    {
        Bag("KoalaMainInventory");
        Bag("KoalaKeyInventory", ("Bruma_T1", 1));
        var profile = new SpecialWeaponProfile { DisplayName = "Bruma", UnlockItemID = "Bruma_T1", Family = SpecialWeaponFamily.Bruma, Tier = 1 };
        var loadout = Asset<SpecialWeaponLoadoutSO>(("profiles", new List<SpecialWeaponProfile> { profile }));
        Player(out var player, go => Set(go.AddComponent<CharacterSpecialWeaponAbility>(), "loadout", loadout));
        MakeWith<LevelManager>("LevelManager", ("SceneCharacters", new List<Character> { player }));
        var boss = new GameObject("Taida");
        boss.SetActive(false);
        boss.transform.position = new Vector3(2f, 2f);
        var health = boss.AddComponent<Health>();
        health.InitialHealth = health.MaximumHealth = 400f;
        var brain = boss.AddComponent<AIBrain>();
        var taida = boss.AddComponent<TaidaBossCombat>();
        Set(taida, "health", health); Set(taida, "weapons", boss.AddComponent<CharacterHandleWeapon>()); Set(taida, "arenaCenter", boss.transform);
        Set(taida, "eyePrefab", new GameObject("Eye").AddComponent<Health>()); Set(taida, "tentaclePrefab", new GameObject("Tentacle"));
        var presentation = boss.AddComponent<TaidaPhasePresentation>();
        Set(presentation, "visualRoot", boss.transform); Set(taida, "presentation", presentation);
        // These names must match the state names the boss combat transitions to, spelled as
        // written.
        var states = new[] { "WaitPlayer_F1", "Idle_F1", "SpawnEyes_F1", "Laser_HandRises_F1", "Stun_F1", "WaitPlayer_F2", "Spawn_Eyes_F2", "Tentacles_HandRises_F2_2", "Tentacles_Shoot_F2_2", "Laser_HandRises_F2" };
        brain.States = states.Select(name => new AIState { StateName = name, Actions = new AIActionsList { taida } }).ToList();
        boss.SetActive(true);
        // Phase one spawns three eyes; they are found under the "Taida encounter summons" object.
        Assert.True(Until(() => taida.LivingEyes == 3));
        foreach (var eye in GameObject.Find("Taida encounter summons").GetComponentsInChildren<Health>()) eye.Kill();
        Assert.True(Until(() => brain.CurrentState.StateName == "Stun_F1"));
        // 120 of 400 leaves 280 and moves the fight into phase two.
        health.Damage(120f, null, 0f, 0f, Vector3.zero);
        Assert.True(Until(() => brain.CurrentState.StateName == "Spawn_Eyes_F2"));
        // Casts Bruma, then the player moves away while hidden.
        Tap(KeyCode.C);
        player.transform.position = new Vector3(4f, 0f);
        Until(() => brain.CurrentState.StateName == "Laser_HandRises_F2");
        // Hiding must keep the 280 health and phase 2 and must not send the brain back to an
        // earlier state.
        Assert.Equal((280f, 2, "Laser_HandRises_F2"), (health.CurrentHealth, taida.Phase, brain.CurrentState.StateName));
        // (-0.707, -0.707) is the unit direction from the boss at (2, 2) to the origin, where the
        // player stood before moving, not toward (4, 0).
        Assert.True(Vector2.Distance(new Vector2(-.707f, -.707f), Get<Vector2>(taida, "_lockedDirection")) < .01f);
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
        // The AI's private references are wired by hand because they are not looked up here.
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
        // The player starts at 10; a single 5-damage touch takes it to 5.
        Assert.True(Until(() => player.CharacterHealth.CurrentHealth < 10f, 120));
        Assert.Equal(5f, player.CharacterHealth.CurrentHealth);
        // The brawler has to travel from x = 2 to the player to land the hit.
        Assert.InRange(enemy.transform.position.x, -0.5f, 0.5f);
        // Its own DamageOnTouch must not hurt the brawler.
        Assert.Equal(100f, enemy.GetComponent<Health>().CurrentHealth);
        Frames(2);
        // Hit from above (y 0.5), the player is knocked to negative y.
        Assert.True(player.transform.position.y < 0f);
    }

    [Fact]
    public void J63_EnemyAI_GunnerShootsDetectedPlayerAndStopsWhenHeLeaves()
    {
        Player(out var player);
        var bullet = new GameObject("Bullet");
        bullet.SetActive(false);
        bullet.AddComponent<CircleCollider2D>().radius = 0.1f;
        var projectile = bullet.AddComponent<GunnerProjectile2D>();
        var gunnerGo = new GameObject("Gunner") { layer = 13 };
        gunnerGo.SetActive(false);
        // At x = 4 the player at the origin is inside the 6-unit detection circle.
        gunnerGo.transform.position = new Vector3(4f, 0f);
        gunnerGo.AddComponent<Health>();
        var gunner = gunnerGo.AddComponent<GunnerEnemy>();
        Set(gunner, "projectilePrefab", projectile);
        var zone = new GameObject("Zone");
        zone.transform.SetParent(gunnerGo.transform, false);
        var circle = zone.AddComponent<CircleCollider2D>();
        circle.radius = 6f; circle.isTrigger = true;
        zone.AddComponent<GunnerDetectionZone2D>();
        gunnerGo.SetActive(true);
        Assert.True(Until(() => player.CharacterHealth.CurrentHealth < 10f, 90));
        player.transform.position = new Vector3(0f, 20f);
        Frames(30);
        float health = player.CharacterHealth.CurrentHealth;
        // (0, 8) is about 8.9 from the gunner, still outside the 6-unit zone, so health must not
        // change.
        player.transform.position = new Vector3(0f, 8f);
        Frames(120);
        Assert.Equal(health, player.CharacterHealth.CurrentHealth);
    }

    /// <summary>
    /// One action and one transition that moves to next when the decision is true.
    /// </summary>
    static AIState State(string name, AIAction action, AIDecision decision, string next)
    {
        var state = new AIState { StateName = name };
        state.Actions.Add(action);
        state.Transitions.Add(new AITransition { Decision = decision, TrueState = next });
        return state;
    }

    [Fact]
    public void J64_Bosses_OrcBossOverloadsBelowHalfHealthAndCountsAsEngagedUntilDead()
    {
        Player(out var player);
        player.gameObject.layer = 9;
        MakeWith<LevelManager>("LevelManager", ("SceneCharacters", new List<Character> { player }));
        var boss = new GameObject("OrcBoss");
        boss.SetActive(false);
        boss.transform.position = new Vector3(2f, 0f);
        var health = boss.AddComponent<Health>();
        health.InitialHealth = health.MaximumHealth = 100f;
        var brain = boss.AddComponent<AIBrain>();
        var move = boss.AddComponent<CharacterMovement>();
        var weapons = boss.AddComponent<CharacterHandleWeapon>();
        var detect = boss.AddComponent<AIDecisionDetectTargetRadius2D>();
        detect.Radius = 5f;
        var prep = boss.AddComponent<AIDecisionTimeInState>();
        var stun = boss.AddComponent<AIDecisionTimeInState>();
        // Short timings for the normal phase; the asserts below check that overload replaces them.
        prep.AfterTimeMin = prep.AfterTimeMax = stun.AfterTimeMin = stun.AfterTimeMax = 0.2f;
        var phase = boss.AddComponent<OrcBossCombatPhase>();
        Set(phase, "movement", move); Set(phase, "weapons", weapons); Set(phase, "visualRoot", boss.transform);
        Set(phase, "chargePreparation", prep); Set(phase, "stunDuration", stun);
        // Cycle: waiting until the player is in the 5-unit radius, then Restored and Stun
        // alternate on the two timers.
        brain.States = new List<AIState> { State("WaitingPlayer", phase, detect, "Restored"), State("Restored", phase, stun, "Stun"), State("Stun", phase, prep, "Restored") };
        Assert.False(BossBattleActivity.IsAnyBossEngaged());
        boss.SetActive(true);
        Frames(3);
        Assert.True(BossBattleActivity.IsAnyBossEngaged());
        // 100 - 40 = 60 is still above half, so there is no overload.
        health.Damage(40f, null, 0f, 0f, Vector3.zero);
        Frames(40);
        Assert.False(phase.IsOverloaded);
        // Total 60 damage leaves 40, below half, which triggers overload.
        health.Damage(20f, null, 0f, 0f, Vector3.zero);
        Assert.True(Until(() => phase.IsOverloaded, 60));
        // Overload rewrites the timers: stun 4 s, charge preparation 1.1 s.
        Assert.Equal(4f, stun.AfterTimeMin);
        Assert.Equal(1.1f, prep.AfterTimeMax);
        // Death must clear the engaged flag straight away.
        health.Kill();
        Assert.False(BossBattleActivity.IsAnyBossEngaged());
    }

    internal static GameObject Pickup(string name)
    {
        var go = new GameObject(name);
        go.AddComponent<ItemPicker>().Item = Item(name);
        return go;
    }

    /// <summary>
    /// Only instantiated drops count; Unity names them with a "(Clone)" suffix, which leaves the
    /// source prefabs out.
    /// </summary>
    static List<ItemPicker> Dropped(string name) => new List<ItemPicker>(Object.FindObjectsOfType<ItemPicker>()).FindAll(p => p.name.StartsWith(name + "(Clone)"));

    static Health LootEnemy(EnemyLootProfileSO profile, GoldenEnemyRewardProfileSO golden = null)
    {
        var go = new GameObject("Enemy");
        go.SetActive(false);
        var h = go.AddComponent<Health>();
        h.InitialHealth = h.MaximumHealth = 100f;
        // Keeps the dead enemy in the scene so its loot can be inspected.
        h.DestroyOnDeath = false;
        Set(go.AddComponent<EnemyDeathLoot>(), "lootProfile", profile);
        if (golden != null) Set(go.AddComponent<GoldenEnemyModifier>(), "rewardProfile", golden);
        go.SetActive(true);
        Frames();
        return h;
    }

    [Fact]
    public void J65_Loot_BossProfileDropsRewardAndCoinBundleOnceOnDeath()
    {
        var profile = Asset<EnemyLootProfileSO>(("dropMode", EnemyLootProfileMode.GuaranteedItemAndCoinBundle),
            ("bossRewardItems", new[] { new EnemyLootItemEntry { prefab = Pickup("Trophy"), weight = 1 } }),
            ("coinPickupPrefab", Pickup("Coin")), ("coinBundleMin", 3), ("coinBundleMax", 3), ("coinBundleCoinValue", 2));
        var enemy = LootEnemy(profile);
        enemy.Damage(150f, null, 0f, 0f, Vector3.zero);
        // A second death notification must not drop the reward again.
        enemy.OnDead.Invoke();
        Frames();
        Assert.Single(Dropped("Trophy"));
        var coins = Dropped("Coin");
        // Min and max are both 3, so three bundles of value 2 each.
        Assert.Equal(3, coins.Count);
        Assert.All(coins, c => Assert.Equal(2, c.Quantity));
    }

    [Fact]
    public void J65_Loot_GoldenEnemyHasDoubleHealthAndDropsCoinRingInsteadOfProfile()
    {
        var band = new GoldenEnemyRewardBand();
        Set(band, "minimumCoins", 10); Set(band, "maximumCoins", 10); Set(band, "weight", 1);
        Set(band, "minimumPickups", 4); Set(band, "maximumPickups", 4);
        var golden = Asset<GoldenEnemyRewardProfileSO>(("goldenChance", 1f), ("coinPickupPrefab", Pickup("GoldCoin")), ("rewardBands", new[] { band }));
        var profile = Asset<EnemyLootProfileSO>(("dropMode", EnemyLootProfileMode.GuaranteedItemAndCoinBundle), ("coinPickupPrefab", Pickup("Coin")));
        var enemy = LootEnemy(profile, golden);
        // The golden modifier doubles 100 to 200.
        Assert.Equal(200f, enemy.CurrentHealth);
        enemy.Kill();
        Frames();
        // A golden enemy drops its coin ring instead of the normal profile loot.
        Assert.Empty(Dropped("Coin"));
        var ring = Dropped("GoldCoin");
        Assert.Equal(4, ring.Count);
        // Four pickups that split exactly 10 coins between them.
        Assert.Equal(10, ring.ConvertAll(c => c.Quantity).Sum());
    }

    [Fact]
    public void J65_Loot_BouncingDropIsStoppedByLowWallOnItsGroundPath()
    {
        var wall = new GameObject("Wall") { layer = 8 };
        // The wall's left face is at 0.375; with a half-width of 0.05 the loot center stops by
        // about 0.325, short of the 0.75 drop.
        wall.transform.position = new Vector3(0.4f, 0f, 0f);
        wall.AddComponent<BoxCollider2D>().size = new Vector2(0.05f, 0.1f);
        var loot = new GameObject("Loot");
        loot.AddComponent<BoxCollider2D>().size = new Vector2(0.1f, 0.1f);
        var bounce = loot.AddComponent<LootDropBounce>();
        // Mask bit 8 matches only the wall's layer; the 2.0 bounce height must not carry the loot
        // over the wall.
        Set(bounce, "collisionMask", (LayerMask)(1 << 8)); Set(bounce, "bounceHeight", 2f); Set(bounce, "bounceCount", 1);
        bounce.PlayDrop(Vector2.right, 0.75f);
        Frames(90);
        Assert.InRange(loot.transform.position.x, 0.2f, 0.33f);
        Assert.Equal(0f, loot.transform.position.y, 3);
    }

    static GameObject Hazard<T>(Vector3 at) where T : Component
    {
        var go = new GameObject("Hazard");
        go.transform.position = at;
        var box = go.AddComponent<BoxCollider2D>();
        box.isTrigger = true;
        // 20 x 20 keeps the player inside the trigger even after being pushed back.
        box.size = new Vector2(20f, 20f);
        go.AddComponent<T>();
        return go;
    }

    [Fact]
    public void J66_Hazards_ContactDamageTwoPerSecondPushesPlayerAway()
    {
        Player(out var player, go => go.AddComponent<TopDownController>());
        Hazard<ContactDamage>(new Vector3(1f, 0f));
        Frames(75);
        // 10 - 2 - 2 = 6: two damage ticks in 75 frames.
        Assert.Equal(6f, player.CharacterHealth.CurrentHealth);
        Assert.True(player.transform.position.x < -1f);
        // The hazard sits on the same row, so the push is purely along x.
        Assert.Equal(0f, player.transform.position.y, 3);
    }

    internal static MoneyHandler Wallet(Character player, int coins = 0, int orc = 0)
    {
        // Reuses a LevelManager if the test already created one.
        if (!LevelManager.HasInstance) MakeWith<LevelManager>("LevelManager", ("SceneCharacters", new List<Character> { player }));
        InventoryItem Coin(string id, string bag, int qty)
        {
            // The large stack limit lets 999999 coins fit in the single slot.
            var item = Asset<InventoryItem>(("ItemID", id), ("TargetInventoryName", bag), ("MaximumStack", 99999999));
            var inv = new GameObject(bag).AddComponent<WalletInventory>();
            inv.Content = new InventoryItem[1];
            // A zero quantity leaves the one slot empty.
            if (qty > 0) inv.AddItem(item, qty);
            return item;
        }
        return MakeWith<MoneyHandler>("MoneyHandler", ("coinReference", Coin("Coin", "KoalaMoneyInventory", coins)), ("orcCoinReference", Coin("OrcCoin", "KoalaOrcMoneyInventory", orc)));
    }

    static AIBrain Grunt(string name, params string[] states)
    {
        var go = new GameObject(name) { tag = "Enemy" };
        go.SetActive(false);
        go.AddComponent<Character>();
        go.AddComponent<Health>();
        var brain = go.AddComponent<AIBrain>();
        // States are added while the object is inactive, before the brain initializes.
        foreach (var state in states) brain.States.Add(new AIState { StateName = state });
        go.SetActive(true);
        return brain;
    }

    [Fact]
    public void J67_CalmEnemies_PanelsPauseNonBossEnemiesUntilLastPanelCloses()
    {
        Make<EnemiesManager>();
        var grunt = Grunt("Slime");
        var boss = Grunt("OrcBoss");
        MMGameEvent.Trigger("MinimapOpened");
        MMGameEvent.Trigger("NPCDecisionPanelOpened");
        Frames();
        Assert.False(grunt.gameObject.activeSelf);
        // The boss-named enemy keeps running while panels are open.
        Assert.True(boss.gameObject.activeSelf);
        MMGameEvent.Trigger("MinimapClosed");
        // One panel is still open, so the grunt stays paused.
        Assert.False(grunt.gameObject.activeSelf);
        MMGameEvent.Trigger("NPCDecisionPanelClosed");
        Assert.True(grunt.gameObject.activeSelf);
    }

    [Fact]
    public void J67_CalmEnemies_EnemyInCombatStateHoldsFinancialPopupsUntilItDies()
    {
        AIBrain brain = null;
        SceneManager.RegisterSceneBuilder("GarsaTo_Dev_Level2", () => brain = Grunt("Wolf", "Idle", "Moving"));
        SceneManager.LoadScene("GarsaTo_Dev_Level2");
        Frames(2);
        Assert.Equal(0, FinancialPopupSuppressionRegistry.EngagedEnemyCount);
        // Entering Moving counts the wolf as engaged and holds financial popups.
        brain.TransitionToState("Moving");
        Assert.True(FinancialPopupSuppressionRegistry.ShouldSuppressPopup);
        // Death releases the hold, so the count is back to 0.
        brain.GetComponent<Health>().Kill();
        Assert.Equal(0, FinancialPopupSuppressionRegistry.EngagedEnemyCount);
    }

    [Fact]
    public void J68_DebugGodMode_F10GrantsCoinsItemsHealthAndInvulnerability()
    {
        Player(out var player);
        var money = Wallet(player, 50, 3);
        var keys = Bag("KoalaKeyInventory");
        var god = MakeWith<DebugGodModeController>("God", ("keyItems", new[] { Asset<InventoryItem>(("ItemID", "Permit"), ("TargetInventoryName", "KoalaKeyInventory")) }));
        player.CharacterHealth.SetHealth(3f);
        Tap(KeyCode.F10);
        Assert.Equal(999999, money.CoinsQuantity);
        Assert.Equal(999999, money.OrcCoinsQuantity);
        Assert.Equal(1, keys.GetQuantity("Permit"));
        Assert.Equal(10f, player.CharacterHealth.CurrentHealth);
        player.CharacterHealth.Damage(4f, null, 0f, 0f, Vector3.zero);
        Assert.Equal(10f, player.CharacterHealth.CurrentHealth);
        Tap(KeyCode.F10);
        Assert.False(DebugGodModeController.IsGodModeActive);
    }

    [Fact]
    public void J66_Hazards_ContactMoneyLossTakesOneCoinPerSecond()
    {
        Player(out var player);
        var money = Wallet(player, 5);
        Hazard<ContactMoneyLoss>(Vector3.zero);
        Frames(130);
        // 5 - 3 = 2: one coin lost on each of three ticks in 130 frames.
        Assert.Equal(2, money.CoinsQuantity);
    }

    static BlacksmithReceipts Recipe(string weapon, int level) => Asset<BlacksmithReceipts>(("itemCrafted", new ReceiptItem { inventoryItem = Item(weapon, 1), weaponLevel = level }));

    static DestructibleObject Crate(BlacksmithSettingsSO smith, GameObject loot)
    {
        var go = new GameObject("Crate");
        go.SetActive(false);
        go.transform.position = new Vector3(3f, 0f);
        go.AddComponent<BoxCollider2D>();
        var crate = go.AddComponent<DestructibleObject>();
        // The Machete recipe is level 1 and the Axe level 2, so only the Axe breaks the crate.
        Set(crate, "requiredWeaponLevel", 2); Set(crate, "blacksmithSettings", smith);
        Set(crate, "lootTable", Asset<LootTableSO>(("entries", new[] { new LootEntry { itemPrefab = loot } })));
        go.SetActive(true);
        return crate;
    }

    [Fact]
    public void J66_Hazards_CrateBreaksOnlyForStrongEnoughWeaponDropsLootAndStaysBroken()
    {
        Player(out var player);
        MakeWith<LevelManager>("LevelManager", ("SceneCharacters", new List<Character> { player }));
        var weapons = Bag("KoalaWeaponInventory");
        // Slot 0 of the weapon bag is the weapon whose recipe level is checked.
        weapons.Content[0] = Item("Machete", 1);
        Make<MMPersistenceManager>();
        var smith = Asset<BlacksmithSettingsSO>(("receipts", new List<BlacksmithReceipts> { Recipe("Machete", 1), Recipe("Axe", 2) }));
        var loot = Pickup("Plank");
        var crate = Crate(smith, loot);
        var hit = new GameObject("Hitbox");
        hit.AddComponent<BoxCollider2D>().isTrigger = true;
        hit.AddComponent<DamageOnTouch>().Owner = player.gameObject;
        // Moving the hitbox on and then far off makes each swing a new trigger entry.
        void Swing() { hit.transform.position = new Vector3(3f, 0f); Frames(); hit.transform.position = new Vector3(-9f, 0f); Frames(); }
        Swing();
        Assert.True(crate.GetComponent<BoxCollider2D>().enabled);
        Assert.Empty(Dropped("Plank"));
        weapons.Content[0] = Item("Axe", 1);
        Swing();
        Assert.False(crate.GetComponent<BoxCollider2D>().enabled);
        Assert.Single(Dropped("Plank"));
        // Saved after breaking; the rebuilt crate must come back broken once Load runs.
        MMGameEvent.Trigger("Save");
        Object.DestroyImmediate(crate.gameObject);
        var again = Crate(smith, loot);
        MMGameEvent.Trigger("Load");
        Assert.False(again.GetComponent<BoxCollider2D>().enabled);
    }
}
