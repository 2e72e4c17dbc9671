/*
 * Exercises the travel, time and world-state systems end to end by building small scenes in code,
 * stepping frames and asserting what the player, UI, clock, inventories and save data look like
 * afterwards. Most tests create objects inactive, assign private fields through Set, and then
 * activate them, so the components start with that configuration. Scene tests register builders
 * with SceneManager.RegisterSceneBuilder and then call LoadScene, so scene content only exists
 * once the load has run. Shared helpers build clocks, teleport assets, waypoints, UI hierarchies,
 * music rooms and playlists, and the Clock listener records each time-of-day event so the sequence
 * can be compared afterwards.
 */
using System.Collections.Generic;
using GallaTix.GarsaTo.Gameplay;
using GallaTix.GarsaTo.Handlers;
using MoreMountains.Feedbacks;
using MoreMountains.InventoryEngine;
using MoreMountains.Tools;
using PixelCrushers.DialogueSystem;
using MoreMountains.TopDownEngine;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

public class TravelTests : GameTest
{
    /// <summary>
    /// Records every TimeOfDayEvent it hears as a (phase, day) pair, so a test can compare the
    /// whole sequence at once. Create it just before the action under test so that earlier events
    /// are not captured.
    /// </summary>
    sealed class Clock : MMEventListener<TimeOfDayEvent>
    {
        public readonly List<(TimeOfDay phase, int day)> Seen = new List<(TimeOfDay, int)>();
        /// <summary>
        /// Subscribes in the constructor and never unsubscribes, so each instance keeps recording
        /// for the rest of the test.
        /// </summary>
        public Clock() => this.MMEventStartListening<TimeOfDayEvent>();
        public void OnMMEvent(TimeOfDayEvent e) => Seen.Add((e.EventType, e.CurrentDay));
    }

    /// <summary>
    /// Builds a TimeOfDayHandler that starts at the given hour. Speed is in game minutes per real
    /// second, and the default of 0 keeps the clock still unless a test advances it by hand.
    /// </summary>
    static TimeOfDayHandler Time(float hour, float speed = 0f) => MakeWith<TimeOfDayHandler>("Clock", ("startHour", hour), ("gameMinutesPerSecond", speed));

    /// <summary>
    /// Starting at 20:00, a twelve-hour sleep lands on 08:00 of day 1. That is why ElapsedTime is
    /// expected to be 8 * 60 = 480 minutes and why only Dawn and then Day are raised, both for day
    /// 1.
    /// </summary>
    [Fact]
    public void J69_Sleep_BedAdvancesTwelveHoursSavesClockAndRevivesPlayer()
    {
        CombatTests.Player(out var player);
        MakeWith<LevelManager>("LevelManager", ("SceneCharacters", new List<Character> { player }));
        var clock = Time(20f);
        var bed = MakeWith<BedController>("Bed", ("timeOfDayHandler", clock));
        Frames();
        // 50 damage leaves the test player at 0 health, the dead state that the bed must revive it
        // from.
        player.CharacterHealth.Damage(50f, null, 0f, 0f, Vector3.zero);
        Assert.Equal(0f, player.CharacterHealth.CurrentHealth);
        // Listening starts after setup, so only the events caused by SetSleep are recorded.
        var events = new Clock();
        bed.SetSleep();
        Assert.Equal(1, clock.CurrentDay);
        Assert.Equal(8 * 60f, clock.ElapsedTime, 3);
        Assert.Equal(new[] { (TimeOfDay.Dawn, 1), (TimeOfDay.Day, 1) }, events.Seen.ToArray());
        Assert.Equal(10f, player.CharacterHealth.CurrentHealth);
        Assert.Contains("1920", MMSaveLoadManagerMethodJson.GetGameSaveEntry("TimeOfDay"));
        // Saving must already be finished by the time SetSleep returns.
        Assert.False(GameDataSaveLoaderController.IsSaving);
    }

    /// <summary>
    /// At 60 game minutes per second from 17:30, the clock passes 18:00 within half a real second.
    /// The lamp is expected to fade in toward its authored intensity of 2, with a single Night
    /// phase raised for day 0.
    /// </summary>
    [Fact]
    public void J76_DayNight_ClockRaisesPhasesAndLightsFadeInFromSixPm()
    {
        var clock = Time(17.5f, 60f);
        var lamp = new GameObject("Lamp");
        // The lamp stays inactive until both components exist, so LightTimeElement starts with the
        // Light2D already present and its intensity already set to 2.
        lamp.SetActive(false);
        var light = lamp.AddComponent<Light2D>();
        light.intensity = 2f;
        var element = lamp.AddComponent<LightTimeElement>();
        lamp.SetActive(true);
        var events = new Clock();
        // After 46 frames the fade is expected to be about halfway, near 1 of the full 2.
        Frames(46);
        Assert.InRange(light.intensity, 0.9f, 1.1f);
        Assert.True(light.enabled);
        Frames(45);
        Assert.Equal(new[] { (TimeOfDay.Night, 0) }, events.Seen.ToArray());
        Assert.Equal(2f, light.intensity, 3);
        // Eleven more game hours from the evening cross midnight. The last event should then be
        // Dawn of day 1, and the lamp should be switched off.
        clock.AdvanceGameMinutes(11 * 60f);
        Frames();
        Assert.Equal((TimeOfDay.Dawn, 1), events.Seen[events.Seen.Count - 1]);
        Assert.False(light.enabled);
    }

    /// <summary>
    /// A teleport name asset whose teleportName string is also used as the waypoint object's name
    /// in Waypoint.
    /// </summary>
    static TeleportNameSO Point(string name) => Asset<TeleportNameSO>(("teleportName", name));

    /// <summary>
    /// Builds teleport settings whose entries keep the given order, each starting activated or not
    /// according to its flag.
    /// </summary>
    static TeleportSettingsSO Points(params (TeleportNameSO name, bool on)[] points)
    {
        var data = new List<TeleportData>();
        foreach (var (name, on) in points) data.Add(new TeleportData { teleportName = name, isActived = on });
        return Asset<TeleportSettingsSO>(("teleportData", data));
    }

    /// <summary>
    /// Builds a waypoint with a trigger collider while it is inactive and sets its private
    /// teleportReference. It is activated only afterwards, so TeleporterOnLevelsExtended and
    /// TeleportWaypointRegistration start up with the reference already in place.
    /// </summary>
    static TeleporterOnLevelsExtended Waypoint(TeleportNameSO name, Vector3 at, Transform parent)
    {
        var go = new GameObject(name.teleportName);
        go.SetActive(false);
        go.transform.SetParent(parent, false);
        go.transform.position = at;
        go.AddComponent<BoxCollider2D>().isTrigger = true;
        var tp = go.AddComponent<TeleporterOnLevelsExtended>();
        Set(tp, "teleportReference", name);
        go.AddComponent<TeleportWaypointRegistration>();
        go.SetActive(true);
        return tp;
    }

    /// <summary>
    /// Plaza starts locked and Mine unlocked. The player stands on Plaza's waypoint at the origin,
    /// so two frames of overlap are expected to unlock it. Choosing Mine must wait about a second
    /// before the player jumps to x 20, and then control is handed back.
    /// </summary>
    [Fact]
    public void J70_FastTravel_WaypointUnlocksAndMenuButtonTeleportsAfterOneSecond()
    {
        CombatTests.Player(out var player);
        MakeWith<LevelManager>("LevelManager", ("SceneCharacters", new List<Character> { player }));
        TeleportNameSO a = Point("Plaza"), b = Point("Mine");
        var ui = Make<TeleporterUIController>();
        var manager = MakeWith<TeleportManager>("TeleportManager", ("settings", Points((a, false), (b, true))));
        var parent = new GameObject("TeleportPoints").transform;
        Waypoint(a, Vector3.zero, parent);
        Waypoint(b, new Vector3(20f, 0f), parent);
        Frames(2);
        Assert.True(manager.IsTeleportActive(a));
        // The TeleportEntered game event is what freezes the player for travel. The test raises it
        // directly instead of walking into a waypoint.
        MMGameEvent.Trigger("TeleportEntered");
        Assert.Equal(CharacterStates.CharacterConditions.Frozen, player.ConditionState.CurrentState);
        ui.ButtonPressed(b);
        Frames(50);
        // After 50 frames the player must still be at the origin, which proves the jump is delayed
        // rather than immediate.
        Assert.Equal(0f, player.transform.position.x);
        Assert.True(Until(() => player.transform.position.x == 20f, 120));
        Frames(40);
        Assert.Equal(CharacterStates.CharacterConditions.Normal, player.ConditionState.CurrentState);
        // The save JSON must now record Plaza as activated, the result of the unlock done by
        // standing on it.
        Assert.Contains("\"teleportName\":\"Plaza\",\"isActived\":true", manager.OnSave());
    }

    /// <summary>
    /// Mine is unlocked in the settings but has no waypoint in the scene, so the jump has nowhere
    /// to land. Within 90 frames the player must be back in the Normal state instead of staying
    /// frozen.
    /// </summary>
    [Fact]
    public void J70_FastTravel_DestinationMissingFromSceneGivesControlBack()
    {
        CombatTests.Player(out var player);
        MakeWith<LevelManager>("LevelManager", ("SceneCharacters", new List<Character> { player }));
        TeleportNameSO a = Point("Plaza"), b = Point("Mine");
        var ui = Make<TeleporterUIController>();
        MakeWith<TeleportManager>("TeleportManager", ("settings", Points((a, true), (b, true))));
        Waypoint(a, Vector3.zero, new GameObject("TeleportPoints").transform);
        Frames(2);
        MMGameEvent.Trigger("TeleportEntered");
        ui.ButtonPressed(b);
        Frames(90);
        Assert.Equal(CharacterStates.CharacterConditions.Normal, player.ConditionState.CurrentState);
    }

    /// <summary>
    /// The saved list holds an entry named Removed that matches no configured point. Loading must
    /// skip it, still apply the Mine entry, and leave Plaza inactive.
    /// </summary>
    [Fact]
    public void J70_FastTravel_LoadIgnoresUnknownSavedPoint()
    {
        TeleportNameSO a = Point("Plaza"), b = Point("Mine");
        var manager = MakeWith<TeleportManager>("TeleportManager", ("settings", Points((a, false), (b, false))));
        manager.OnLoad("{\"saveTeleportData\":{\"list\":[{\"teleportName\":\"Removed\",\"isActived\":true},{\"teleportName\":\"Mine\",\"isActived\":true}]}}");
        Assert.False(manager.IsTeleportActive(a));
        Assert.True(manager.IsTeleportActive(b));
    }

    /// <summary>
    /// Only the second entry gets teleportID 1, so SetCurrentTeleport(1) targets Mine. After Save,
    /// its flag is cleared by hand. Load must restore the flag and keep the very same
    /// TeleportNameSO instance in the entry.
    /// </summary>
    [Fact]
    public void J71_Train_TrainManagerSaveAndLoadKeepsStationNameAssets()
    {
        TeleportNameSO a = Point("Plaza"), b = Point("Mine");
        var settings = Points((a, false), (b, false));
        settings.teleportData[1].teleportID = 1;
        var train = MakeWith<TrainManager>("Trains", ("settings", settings), ("persistent", true));
        train.SetCurrentTeleport(1);
        MMGameEvent.Trigger("Save");
        settings.teleportData[1].isActived = false;
        MMGameEvent.Trigger("Load");
        Assert.Same(b, settings.teleportData[1].teleportName);
        Assert.True(settings.teleportData[1].isActived);
    }

    /// <summary>
    /// Creates an empty child, keeping its local coordinates relative to the parent.
    /// </summary>
    internal static GameObject Child(Transform parent, string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        return go;
    }

    /// <summary>
    /// Searches the whole hierarchy below root, inactive objects included, for the first transform
    /// with exactly that name. With no match, Array.Find yields null and reading gameObject throws.
    /// </summary>
    internal static GameObject Deep(Component root, string name) => System.Array.Find(root.GetComponentsInChildren<Transform>(true), t => t.name == name).gameObject;

    internal static Button Button(Transform parent, string name) => Child(parent, name).AddComponent<Button>();

    /// <summary>
    /// Builds the train panel hierarchy with the child names the test later reaches through Deep.
    /// The controller is added to the inactive root, so its Awake waits until the panel is first
    /// shown.
    /// </summary>
    static TrainPanelController TrainPanel()
    {
        var root = new GameObject("TrainPanel");
        root.SetActive(false);
        var step1 = Child(root.transform, "Step1-ChooseDestination").transform;
        var cards = Child(step1, "DestinationCardContainer").transform;
        foreach (var card in new[] { "SunEmpire_DestinationCard", "WaterEmpire_DestinationCard", "EarthEmpire_DestinationCard" }) Child(cards, card);
        Button(step1, "Step1_BuyButton");
        Button(Child(root.transform, "Step2-ConfirmationDecision").transform, "Step2_Confirm_Button");
        var step3 = Child(root.transform, "Step3-Success").transform;
        Child(step3, "SucessElements"); Child(step3, "FailElements");
        return root.AddComponent<TrainPanelController>();
    }

    /// <summary>
    /// The wallet holds 120 coins and 70 must remain after the trip, so the sun_empire fare comes
    /// to 50. The station lists both sun_empire and earth_empire routes, yet the Earth card is
    /// expected to stay hidden.
    /// </summary>
    [Fact]
    public void J71_Train_StationTicketChargesFareRecordsTripAndLoadsDestination()
    {
        TrainPanelController panel = null;
        // The builder runs when GarsaTo_Dev_Level2 loads, so panel is only assigned after
        // LoadScene and the following frames.
        SceneManager.RegisterSceneBuilder("GarsaTo_Dev_Level2", () =>
        {
            CombatTests.Player(out var player);
            CombatTests.Wallet(player, 120);
            Make<WorldTravelController>();
            panel = TrainPanel();
            var station = new GameObject("Station");
            station.SetActive(false);
            station.AddComponent<BoxCollider2D>().isTrigger = true;
            var interactable = station.AddComponent<TrainStationInteractable>();
            Set(interactable, "trainPanel", panel);
            Set(interactable, "stationRoutes", new List<WorldTravelRouteOverride> { new WorldTravelRouteOverride { destinationId = "sun_empire" }, new WorldTravelRouteOverride { destinationId = "earth_empire" } });
            station.SetActive(true);
        });
        // Level1 is the destination scene. Its builder only needs to produce some content so the
        // load has something to build.
        SceneManager.RegisterSceneBuilder("GarsaTo_Dev_Level1", () => new GameObject("Level1"));
        SceneManager.LoadScene("GarsaTo_Dev_Level2");
        Frames(2);
        var coins = Inventory.FindInventory("KoalaMoneyInventory", "Player1");
        // The coin inventory is kept across the scene change so its quantity can still be read
        // once Level1 is active.
        Object.DontDestroyOnLoad(coins);
        Tap(KeyCode.X);
        Assert.True(panel.gameObject.activeSelf);
        Assert.False(Deep(panel, "EarthEmpire_DestinationCard").activeSelf);
        // The card is clicked through its EventTrigger with no pointer data.
        Deep(panel, "SunEmpire_DestinationCard").GetComponent<EventTrigger>().OnPointerClick(null);
        Deep(panel, "Step1_BuyButton").GetComponent<Button>().onClick.Invoke();
        Deep(panel, "Step2_Confirm_Button").GetComponent<Button>().onClick.Invoke();
        Assert.True(Until(() => SceneManager.GetActiveScene().name == "GarsaTo_Dev_Level1", 300));
        Assert.Equal(70, coins.GetQuantity("Coin"));
        var state = WorldTravelStateStore.Load();
        Assert.True(state.trainDiscovered);
        // The stored travel state must list Level1 in trainReturnsBeforeEarthEmpire.
        Assert.Contains("GarsaTo_Dev_Level1", state.trainReturnsBeforeEarthEmpire);
    }

    /// <summary>
    /// The player starts at x -50, far from the named entry object. Reaching the entry position
    /// therefore shows that the arrival logic placed the player there.
    /// </summary>
    static Character Arrival(string scene, Vector3 entry, string entryName)
    {
        CombatTests.Player(out var player);
        player.transform.position = new Vector3(-50f, 0f);
        MakeWith<LevelManager>("LevelManager", ("SceneCharacters", new List<Character> { player }));
        new GameObject(entryName).transform.position = entry;
        return player;
    }

    /// <summary>
    /// The Fire route is expected to cost nothing, so a wallet of 10 coins is enough. Confirming it
    /// must load Level4, activate the dragon object, and mark TravelFireEmpire as a success. It
    /// must also land the player on DragonEntryPoint at (5, 5) and record 4 as the highest level
    /// reached.
    /// </summary>
    [Fact]
    public void J72_DragonTravel_DialogueOpensPanelFireRouteIsFreeSetsQuestAndLandsAtDragonEntry()
    {
        DragonTravelPanelController panel = null;
        GameObject dragon = null;
        SceneManager.RegisterSceneBuilder("GarsaTo_Dev_Level3", () =>
        {
            CombatTests.Wallet(Arrival("GarsaTo_Dev_Level3", Vector3.zero, "PointOfEntry1"), 10);
            Make<WorldTravelController>();
            var root = new GameObject("DragonTravelPanel");
            root.SetActive(false);
            var list = Child(root.transform, "DestinationList").transform;
            foreach (var id in new[] { "SunEmpire", "WaterEmpire", "EarthEmpire", "FireEmpire" }) Button(list, "DestinationButton_" + id);
            Button(Child(root.transform, "DecisionConfirmation").transform, "Confirm_Button");
            panel = root.AddComponent<DragonTravelPanelController>();
            dragon = new GameObject("FlyingDragonInteractable");
            dragon.SetActive(false);
        });
        Character arrived = null;
        SceneManager.RegisterSceneBuilder("GarsaTo_Dev_Level4", () => arrived = Arrival("GarsaTo_Dev_Level4", new Vector3(5f, 5f), "DragonEntryPoint"));
        SceneManager.LoadScene("GarsaTo_Dev_Level3");
        // The bridge is created after LoadScene, outside the Level3 builder. Lua.Run then calls
        // ShowDragonTravelPanelFromDialogue the same way a dialogue line would.
        Make<DragonTravelDialogueBridge>();
        Frames(2);
        Lua.Run("ShowDragonTravelPanelFromDialogue()");
        Assert.True(panel.gameObject.activeSelf);
        Deep(panel, "DestinationButton_FireEmpire").GetComponent<Button>().onClick.Invoke();
        Deep(panel, "Confirm_Button").GetComponent<Button>().onClick.Invoke();
        Assert.True(Until(() => SceneManager.GetActiveScene().name == "GarsaTo_Dev_Level4", 300));
        Assert.True(dragon.activeSelf);
        Assert.Equal(QuestState.Success, QuestLog.GetQuestState("TravelFireEmpire"));
        // Arrival runs inside the Level4 builder, so arrived stays null until that scene is built,
        // and the check waits for both conditions.
        Assert.True(Until(() => arrived != null && arrived.transform.position == new Vector3(5f, 5f), 30));
        Assert.Equal(4, WorldTravelStateStore.Load().highestReachedGameplayLevel);
    }

    /// <summary>
    /// One bridge exists before the load and a second is built with the scene. With two present,
    /// the Lua call must still open the panel.
    /// </summary>
    [Fact]
    public void J72_DragonTravel_SceneHoldingASecondBridgeStillOpensPanelFromDialogue()
    {
        DragonTravelPanelController panel = null;
        Make<DragonTravelDialogueBridge>();
        SceneManager.RegisterSceneBuilder("GarsaTo_Dev_Level3", () =>
        {
            var root = new GameObject("DragonTravelPanel");
            root.SetActive(false);
            Button(Child(root.transform, "DestinationList").transform, "DestinationButton_FireEmpire");
            Button(Child(root.transform, "DecisionConfirmation").transform, "Confirm_Button");
            panel = root.AddComponent<DragonTravelPanelController>();
            Make<DragonTravelDialogueBridge>();
        });
        SceneManager.LoadScene("GarsaTo_Dev_Level3");
        Frames(2);
        Lua.Run("ShowDragonTravelPanelFromDialogue()");
        Assert.True(panel.gameObject.activeSelf);
    }

    /// <summary>
    /// The player has no permit at first, so pressing X at the gate must leave it at x 0 even after
    /// 60 frames. Once MinePermit is in KoalaKeyInventory, the same press must carry the player to
    /// the exit at x 30.
    /// </summary>
    [Fact]
    public void J73_Gates_PermitTeleporterTurnsBackPlayerWithoutPermit()
    {
        CombatTests.Player(out var player, go => go.AddComponent<CharacterButtonActivation>());
        MakeWith<LevelManager>("LevelManager", ("SceneCharacters", new List<Character> { player }));
        var keys = CombatTests.Bag("KoalaKeyInventory");
        var exit = new GameObject("Exit").AddComponent<Teleporter>();
        exit.transform.position = new Vector3(30f, 0f);
        var gate = new GameObject("Gate");
        // The gate stays inactive while the required item ID and destination are assigned, so the
        // teleporter starts with both.
        gate.SetActive(false);
        gate.AddComponent<BoxCollider2D>().isTrigger = true;
        var permit = gate.AddComponent<PermitTeleporterOnLevelsExtended>();
        Set(permit, "requiredPermitItemID", "MinePermit");
        permit.Destination = exit;
        gate.SetActive(true);
        Frames(2);
        Tap(KeyCode.X);
        Frames(60);
        Assert.Equal(0f, player.transform.position.x);
        keys.AddItem(CombatTests.Item("MinePermit"), 1);
        Tap(KeyCode.X);
        Assert.True(Until(() => player.transform.position.x == 30f, 60));
    }

    /// <summary>
    /// The door needs two RustyKey items and the bag starts with one, so the first press must fail.
    /// With a second key added, the press unlocks the door, uses up both keys and hides the
    /// barrier. The unlocked state must then come back after Save, destroy and Load.
    /// </summary>
    [Fact]
    public void J73_Gates_LockedDoorNeedsAllKeysConsumesThemAndStaysOpenAfterSaveAndLoad()
    {
        CombatTests.Player(out var player);
        MakeWith<LevelManager>("LevelManager", ("SceneCharacters", new List<Character> { player }));
        var keys = CombatTests.Bag("KoalaKeyInventory", ("RustyKey", 1));
        Make<MMPersistenceManager>();
        // A local factory, so the replacement door is built with the same name, position and
        // settings as the destroyed one.
        LockUnlockInteractable Door(GameObject barrier)
        {
            var go = new GameObject("Door");
            go.SetActive(false);
            go.transform.position = new Vector3(0.5f, 0f);
            go.AddComponent<BoxCollider2D>();
            var door = go.AddComponent<LockUnlockInteractable>();
            Set(door, "requiredKey", Asset<InventoryItem>(("ItemID", "RustyKey"), ("TargetInventoryName", "KoalaKeyInventory")));
            Set(door, "requiredKeyQuantity", 2);
            Set(door, "consumeKeyOnUnlock", true);
            Set(door, "objectsToDeactivateOnUnlock", new[] { barrier });
            go.SetActive(true);
            return door;
        }
        var bars = new GameObject("Bars");
        var door = Door(bars);
        Frames();
        Tap(KeyCode.X);
        Assert.False(door.IsUnlocked);
        keys.AddItem(CombatTests.Item("RustyKey"), 1);
        Frames(60);
        Tap(KeyCode.X);
        Assert.True(door.IsUnlocked);
        Assert.False(bars.activeSelf);
        Assert.Equal(0, keys.GetQuantity("RustyKey"));
        MMGameEvent.Trigger("Save");
        // Object.Destroy takes effect at the end of the frame, so Frames() runs before the
        // replacement is built.
        Object.Destroy(door.gameObject);
        Frames();
        var reloaded = Door(new GameObject("Bars2"));
        MMGameEvent.Trigger("Load");
        Assert.True(reloaded.IsUnlocked);
    }

    /// <summary>
    /// Builds an economy controller that shares the given inflation profile.
    /// </summary>
    static Level3EconomyStateController Economy(InflationProfileSO profile) => MakeWith<Level3EconomyStateController>("Economy", ("inflationProfile", profile));

    /// <summary>
    /// Ten frames in, the economy is expected to be on day 1. A base price of 100 should cost 125
    /// in common money and 6300 in orc money, with an orc rate of 62.5. A Night event for day 0
    /// must not advance the day, while one for day 1 moves it to 2. A rebuilt controller must read
    /// day 2 back from the save, and the common price for 100 then rises to 150.
    /// </summary>
    [Fact]
    public void J74_Level3Economy_NightAdvancesDayOnceAndInflatesPricesAndOrcRateAcrossSaves()
    {
        var profile = Asset<InflationProfileSO>();
        Level3InflationController inflation = null;
        Level3EconomyStateController economy = null;
        SceneManager.RegisterSceneBuilder("GarsaTo_Dev_Level3", () =>
        {
            // The running clock is created only inside the Level3 builder, so its events are
            // raised while that scene is active.
            Time(18.9f, 60f);
            inflation = MakeWith<Level3InflationController>("Inflation", ("inflationProfile", profile));
            economy = Economy(profile);
        });
        SceneManager.LoadScene("GarsaTo_Dev_Level3");
        Frames(10);
        Assert.Equal(1, economy.CurrentDay);
        Assert.Equal(125, inflation.GetPrice(100, MoneyType.Common));
        Assert.Equal(6300, inflation.GetPrice(100, MoneyType.Orc));
        Assert.Equal(62.5f, economy.CurrentOrcPerCommonRate);
        TimeOfDayEvent.Trigger(TimeOfDay.Night, 0);
        Assert.Equal(1, economy.CurrentDay);
        TimeOfDayEvent.Trigger(TimeOfDay.Night, 1);
        Assert.Equal(2, economy.CurrentDay);
        MMGameEvent.Trigger("Save");
        Object.DestroyImmediate(economy.gameObject);
        Assert.Equal(2, Economy(profile).CurrentDay);
        Assert.Equal(150, inflation.GetPrice(100, MoneyType.Common));
    }

    /// <summary>
    /// Loaded in GarsaTo_Dev_Level2, the controller must ignore Night events, leaving day 0 and an
    /// inflation multiplier of 1.
    /// </summary>
    [Fact]
    public void J74_Level3Economy_OutsideLevel3NightsDoNotAdvance()
    {
        SceneManager.RegisterSceneBuilder("GarsaTo_Dev_Level2", () => Economy(Asset<InflationProfileSO>()));
        SceneManager.LoadScene("GarsaTo_Dev_Level2");
        Frames();
        TimeOfDayEvent.Trigger(TimeOfDay.Night, 4);
        // Read through the static Instance rather than a held reference, so this assertion also
        // relies on the controller having set Instance.
        Assert.Equal(0, Level3EconomyStateController.Instance.CurrentDay);
        Assert.Equal(1f, Level3EconomyStateController.Instance.CurrentInflationMultiplier);
    }

    /// <summary>
    /// Entering the bridge zone must replace the obstacle mask with layer 20 and open the ground
    /// mask to every layer (~0). It must also move the sprite to the Bridge sorting layer at order
    /// 15, which is the original 5 plus the 10 passed to Configure. Leaving must restore the layer
    /// 8 mask and order 5.
    /// </summary>
    [Fact]
    public void J75_HeightLayers_BridgeZoneSwapsMasksAndSortingUntilPlayerLeaves()
    {
        // Built by hand with a tag, a collider, a controller and a child sprite, instead of using
        // the combat test player.
        var player = new GameObject("Player") { tag = "Player" };
        player.AddComponent<BoxCollider2D>();
        var controller = player.AddComponent<TopDownController2D>();
        controller.ObstaclesLayerMask = 1 << 8;
        var sprite = Child(player.transform, "Model").AddComponent<SpriteRenderer>();
        sprite.sortingOrder = 5;
        var bridge = new GameObject("Bridge");
        bridge.SetActive(false);
        bridge.transform.position = new Vector3(10f, 0f);
        bridge.AddComponent<BoxCollider2D>().isTrigger = true;
        var zone = bridge.AddComponent<HeightLayerZone>();
        zone.Configure(0, 1 << 20, 0, 1, true, "Bridge", 10, null);
        bridge.SetActive(true);
        // The player first sits at the origin, outside the bridge at x 10, so the later move into
        // the bridge counts as an entry.
        Frames();
        player.transform.position = new Vector3(10f, 0f);
        Frames();
        Assert.Equal(1 << 20, controller.ObstaclesLayerMask.value);
        Assert.Equal(~0, controller.GroundLayerMask.value);
        Assert.Equal(15, sprite.sortingOrder);
        Assert.Equal("Bridge", sprite.sortingLayerName);
        player.transform.position = Vector3.zero;
        Frames();
        Assert.Equal(1 << 8, controller.ObstaclesLayerMask.value);
        Assert.Equal(5, sprite.sortingOrder);
    }

    /// <summary>
    /// Builds a room with a 10 by 10 collider and a RoomMusicTrigger holding the playlist index to
    /// play.
    /// </summary>
    static Room MusicRoom(string name, Vector3 at, int song)
    {
        var go = new GameObject(name);
        go.SetActive(false);
        go.transform.position = at;
        go.AddComponent<BoxCollider2D>().size = new Vector2(10f, 10f);
        var room = go.AddComponent<Room>();
        Set(go.AddComponent<RoomMusicTrigger>(), "songIndex", song);
        go.SetActive(true);
        return room;
    }

    /// <summary>
    /// Creates the sound manager and a playlist manager whose songs use 60-second clips, indexed in
    /// the order given.
    /// </summary>
    static MMSMPlaylistManagerExtended Music(params string[] songs)
    {
        Make<MMSoundManager>();
        var playlist = Asset<MMSMPlaylist>();
        foreach (var name in songs) playlist.Songs.Add(new MMSMPlaylistSong { Name = name, Clip = new AudioClip { length = 60f } });
        return MakeWith<MMSMPlaylistManagerExtended>("Music", ("Playlist", playlist));
    }

    /// <summary>
    /// A feedback player that, when played, asks the playlist for one song index.
    /// </summary>
    static MMF_Player PlaylistFeedback(string name, int song)
    {
        var feedback = Make<MMF_Player>(name);
        feedback.FeedbacksList.Add(new MMF_Playlist { SongIndex = song });
        return feedback;
    }

    /// <summary>
    /// Right after RefreshActiveRoom picks the Cave room there is still no audio source, and the
    /// switch is expected within 10 frames. Moving back to Forest changes the song name at once, on
    /// a fresh source. After 120 frames the Cave source must be faded to 0 while the new one is at
    /// 1.
    /// </summary>
    [Fact]
    public void J77_Music_EnteringRoomsSwitchesSongWithCrossfadeAfterLoadsSettle()
    {
        var music = Music("Forest", "Cave");
        MusicRoom("ForestRoom", Vector3.zero, 0);
        MusicRoom("CaveRoom", new Vector3(20f, 0f), 1);
        Room.RefreshActiveRoom(new Vector3(20f, 0f));
        Assert.Null(music.CurrentAudioSource);
        Assert.True(Until(() => music.CurrentSongIndex == 1 && music.CurrentAudioSource.isPlaying, 10));
        // Keeps the Cave source so its fade-out can be checked after the switch.
        var cave = music.CurrentAudioSource;
        Room.RefreshActiveRoom(Vector3.zero);
        Assert.Equal("Forest", music.CurrentSongName);
        Assert.NotSame(cave, music.CurrentAudioSource);
        Frames(120);
        Assert.Equal(0f, cave.volume, 2);
        Assert.Equal(1f, music.CurrentAudioSource.volume, 2);
    }

    /// <summary>
    /// The zone trigger is expected to play song 2, Hall, once the player stands in it. The intro
    /// fallback is then given the feedback for song 3 and must play Intro after a LevelStart event,
    /// within 200 frames.
    /// </summary>
    [Fact]
    public void J77_Music_WalkingIntoAZoneAndTheIntroFallbackPlayTheirPlaylistSongs()
    {
        var music = Music("Forest", "Cave", "Hall", "Intro");
        CombatTests.Player(out var player);
        AtTrigger<MusicZoneTrigger>(new Vector3(20f, 0f), ("MusicFeedback", PlaylistFeedback("HallMusic", 2)));
        Frames();
        player.transform.position = new Vector3(20f, 0f);
        Assert.True(Until(() => music.CurrentSongName == "Hall" && music.CurrentAudioSource.isPlaying, 20));
        MakeWith<IntroSongFallback>("IntroFallback", ("introMusicFeedback", PlaylistFeedback("IntroMusic", 3)), ("playlistManager", music));
        TopDownEngineEvent.Trigger(TopDownEngineEventTypes.LevelStart, null);
        Assert.True(Until(() => music.CurrentSongName == "Intro", 200));
    }

    /// <summary>
    /// The wallet holds 150 and 50 remain after booking, so a room costs 100. While the booking is
    /// active, a second TryBook is refused. After 25 game hours the booking has lapsed and the door
    /// is no longer activable. Booking again is then refused with a message containing 100, and no
    /// coins are taken.
    /// </summary>
    [Fact]
    public void J69_Sleep_HotelBookingChargesOnceOpensRoomAndExpiresAfterADay()
    {
        CombatTests.Player(out var player);
        var money = CombatTests.Wallet(player, 150);
        Make<MMPersistanceManagerExtended>();
        var clock = Time(20f);
        var door = new GameObject("RoomDoor").AddComponent<HotelBookingTeleporter>();
        var booking = MakeWith<HotelBookingController>("Hotel", ("entrance", door));
        Set(door, "booking", booking);
        var desk = new GameObject("Reception");
        desk.SetActive(false);
        desk.AddComponent<BoxCollider2D>().isTrigger = true;
        var receptionist = desk.AddComponent<HotelReceptionistInteractable>();
        Set(receptionist, "booking", booking);
        Set(receptionist, "decisionPanel", UITests.DecisionPanel(out _));
        desk.SetActive(true);
        Frames(2);
        // The room door must stay closed until a booking exists.
        Assert.False(door.Activable);
        // Two presses, two frames apart, go through the receptionist and then the decision panel
        // built by UITests.DecisionPanel.
        Tap(KeyCode.X);
        Frames(2);
        Tap(KeyCode.X);
        Assert.Equal(50, money.CoinsQuantity);
        Assert.True(booking.HasActiveBooking);
        Assert.True(door.Activable);
        Assert.False(booking.TryBook(out _));
        clock.AdvanceGameMinutes(25 * 60f);
        Frames();
        Assert.False(door.Activable);
        Assert.False(booking.TryBook(out string refusal));
        Assert.Contains("100", refusal);
        Assert.Equal(50, money.CoinsQuantity);
    }

    /// <summary>
    /// With only 30 coins, the water_empire ticket is refused with a reason containing "monedas".
    /// The purchase routine must report false through its callback without charging anything. The
    /// progression bypass is switched on before these checks. A route list holding only
    /// water_empire must also rule out fire_empire.
    /// </summary>
    [Fact]
    public void J71_Train_TicketRefusedWhenBrokeChargesNothingAndStays()
    {
        CombatTests.Player(out var player);
        var money = CombatTests.Wallet(player, 30);
        var travel = Make<WorldTravelController>();
        travel.SetTemporaryDebugProgressionBypass(true);
        Assert.False(travel.CanTravel("water_empire", out string reason));
        Assert.Contains("monedas", reason);
        bool? started = null;
        travel.StartCoroutine(travel.PurchaseTicketAndTravelRoutine("water_empire", null, ok => started = ok));
        Frames(5);
        Assert.False(started);
        Assert.Equal(30, money.CoinsQuantity);
        Assert.False(travel.CanTravel("fire_empire", out _, new List<WorldTravelRouteOverride> { new WorldTravelRouteOverride { destinationId = "water_empire" } }));
    }

    // No job names the patrolling NPCs; a spawned prefab with no config of its own is given one, then walks.
    [Fact]
    public void GenericNpc_SpawnedPrefabTakesItsConfigAndFacesLeftWalkingLeft()
    {
        // The prefab sits under an inactive parent, so its setup and patrol components do not
        // start. The instantiated copy has no parent and starts normally.
        var prefabs = new GameObject("Prefabs");
        prefabs.SetActive(false);
        var villager = Child(prefabs.transform, "Villager");
        var body = Child(villager.transform, "Body");
        body.AddComponent<SpriteRenderer>();
        body.AddComponent<Animator>();
        villager.AddComponent<GenericNPCSetup>();
        var patrol = villager.AddComponent<GenericNPCPatrol>();
        Set(patrol, "patrolPoints", new[] { new Vector3(-3f, 0f, 0f), new Vector3(3f, 0f, 0f) });
        // A stop chance of 0 keeps the NPC from pausing, so it is still walking when it is
        // checked.
        Set(patrol, "randomStopChance", 0f);
        var look = Sprite.Create(new Texture2D(1, 1), new Rect(0, 0, 1, 1), Vector2.zero);
        var npc = Object.Instantiate(villager);
        // The config is handed over right after Instantiate, before any frame runs, so the setup
        // can apply the sprite from it.
        npc.GetComponent<GenericNPCSetup>().SetConfig(Asset<GenericNPCConfig>(("sprites", new[] { look })));
        Frames(10);
        var renderer = npc.GetComponentInChildren<SpriteRenderer>();
        Assert.Same(look, renderer.sprite);
        // The NPC is expected to be heading left toward the patrol point at x -3, which shows as
        // flipX and a DirectionX of -1.
        Assert.True(renderer.flipX);
        Assert.Equal(-1f, npc.GetComponentInChildren<Animator>().GetFloat("DirectionX"), 3);
    }
}
