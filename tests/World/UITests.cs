/*
 * Plays out HUD, decision-dialog, minimap, settings and input scenarios end to end and asserts
 * what the player would see or hear. Most fixtures are built on an inactive GameObject, have their
 * serialized fields filled by name through Set, and are only then activated, so Unity runs Awake
 * and OnEnable with every reference in place. Keyboard state is driven through Tap and
 * Input.SetKey, and time advances through Frames. GameEvents records broadcast MMGameEvent names
 * so tests can check open and close notifications and their order.
 */
using System.Collections.Generic;
using GallaTix.GarsaTo.Controls;
using GallaTix.GarsaTo.Gameplay;
using GallaTix.GarsaTo.Handlers;
using GallaTix.GarsaTo.Performance;
using MoreMountains.Tools;
using MoreMountains.TopDownEngine;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class UITests : GameTest
{
    /// <summary>
    /// Builds a 1x1 sprite with a given name so the tests can tell icons apart by reference with
    /// Assert.Same.
    /// </summary>
    static Sprite Icon(string name) { var s = Sprite.Create(new Texture2D(1, 1), new Rect(0, 0, 1, 1), Vector2.zero); s.name = name; return s; }

    [Fact]
    public void J78_HUD_ShowsClockDayIconAndFormattedCoins()
    {
        // Each view reference is assigned before the HUD is re-enabled, because a component added
        // to an inactive object does not run Awake or OnEnable until activation.
        CombatTests.Player(out var player);
        var hud = new GameObject("HUD");
        hud.SetActive(false);
        var controller = hud.AddComponent<HUDController>();
        var view = TravelTests.Child(hud.transform, "View").AddComponent<HUDView>();
        var time = TravelTests.Child(view.transform, "Time").AddComponent<TextMeshProUGUI>();
        var coins = TravelTests.Child(view.transform, "Coins").AddComponent<TextMeshProUGUI>();
        var orc = TravelTests.Child(view.transform, "Orc").AddComponent<TextMeshProUGUI>();
        var icon = TravelTests.Child(view.transform, "Icon").AddComponent<Image>();
        Sprite day = Icon("Sun"), night = Icon("Moon");
        Set(view, "timeOfDayText", time); Set(view, "coinText", coins); Set(view, "orcCoinText", orc);
        Set(view, "iconDayAndNight", icon); Set(view, "iconDay", day); Set(view, "iconNight", night);
        hud.SetActive(true);
        var money = CombatTests.Wallet(player, 5, 7);
        // startHour 6.5 means 06:30 on the game clock, and the first assertion expects the next
        // minute, "06:31", after a frame has run.
        MakeWith<TimeOfDayHandler>("Clock", ("startHour", 6.5f), ("gameMinutesPerSecond", 60f));
        Frames();
        Assert.Equal("06:31", time.text);
        // At 06:31 the HUD still shows the night icon, and thirty frames later it shows the day
        // icon.
        Assert.Same(night, icon.sprite);
        Frames(30);
        Assert.Same(day, icon.sprite);
        // The wallet starts at 5 coins and 7 orc coins, so 5 + 12340 = 12345 prints as "12,345"
        // and 7 + 1000 = 1007 prints as "1,007", with thousands separators.
        MoneyHandler.AddMoneyToPlayer(12340);
        money.AddOrcMoney(1000);
        Assert.Equal("12,345", coins.text);
        Assert.Equal("1,007", orc.text);
    }

    /// <summary>
    /// Starts listening in its constructor and never stops, so it records the name of every
    /// MMGameEvent sent after it is created, in the order they arrive.
    /// </summary>
    sealed class GameEvents : MMEventListener<MMGameEvent>
    {
        public readonly List<string> Names = new List<string>();
        public GameEvents() => this.MMEventStartListening<MMGameEvent>();
        public void OnMMEvent(MMGameEvent e) => Names.Add(e.EventName);
    }

    /// <summary>
    /// Builds a minimal decision panel with a content root holding Confirm and Cancel buttons and a
    /// success-alert subtree. The alert's message text is handed out so callers can read what the
    /// panel reports after confirming.
    /// </summary>
    internal static NPCOfferDecisionPanel DecisionPanel(out TextMeshProUGUI alert)
    {
        var go = new GameObject("DecisionPanel");
        go.SetActive(false);
        var root = TravelTests.Child(go.transform, "PanelRoot");
        root.AddComponent<CanvasGroup>();
        var content = TravelTests.Child(root.transform, "Content");
        var success = TravelTests.Child(root.transform, "SuccessAlert");
        alert = TravelTests.Child(success.transform, "Message").AddComponent<TextMeshProUGUI>();
        // The panel is added while the object is still inactive, so its references are set before
        // it first enables.
        var panel = go.AddComponent<NPCOfferDecisionPanel>();
        Set(panel, "panelRoot", root); Set(panel, "decisionContentRoot", content);
        Set(panel, "confirmButton", TravelTests.Child(content.transform, "Confirm").AddComponent<BaseElementInteractable>());
        Set(panel, "cancelButton", TravelTests.Child(content.transform, "Cancel").AddComponent<BaseElementInteractable>());
        Set(panel, "successAlertPanel", success); Set(panel, "successAlertMessageText", alert);
        go.SetActive(true);
        return panel;
    }

    [Fact]
    public void J79_DecisionDialog_KeyboardConfirmRunsCallbackShowsSuccessAndReleasesGameplay()
    {
        var panel = DecisionPanel(out var alert);
        var events = new GameEvents();
        int confirmed = 0, completed = 0, declined = 0;
        // Shows the panel through the static Instance. The confirm callback returns true, so the
        // success text "¡Comprado!" is expected. The completion callback should run only after the
        // alert is dismissed.
        NPCOfferDecisionPanel.Instance.Show("Comprar", "30", null, "Pala", () => { confirmed++; return true; }, () => declined++, "¡Comprado!", "Pala", 5f, () => completed++);
        Assert.True(ModalGameplayUI.IsActive);
        Assert.Contains("NPCDecisionPanelOpened", events.Names);
        Frames(2);
        // The first X confirms and shows the alert but does not yet run the completion callback.
        // The second X, after more frames, dismisses the alert, runs completion, closes the panel
        // and releases the modal gameplay lock.
        Tap(KeyCode.X);
        Assert.Equal(1, confirmed);
        Assert.Equal("¡Comprado!", alert.text);
        Assert.Equal(0, completed);
        Frames(2);
        Tap(KeyCode.X);
        Assert.Equal(1, completed);
        Assert.False(panel.IsOpen);
        Assert.False(ModalGameplayUI.IsActive);
        // The last recorded event must be the close notification, so nothing is broadcast after
        // the panel shuts.
        Assert.Equal("NPCDecisionPanelClosed", events.Names[events.Names.Count - 1]);
        Assert.Equal(0, declined);
    }

    [Fact]
    public void J79_DecisionDialog_ArrowToCancelDeclinesAndRefusedConfirmShowsFailure()
    {
        var panel = DecisionPanel(out var alert);
        int confirmed = 0, declined = 0;
        // The confirm callback returns false, so the panel shows the message from the trailing
        // callback instead of a success alert and stays open.
        panel.Show("Comprar", "30", null, "Pala", () => { confirmed++; return false; }, () => declined++, "ok", "Pala", 5f, null, () => "No tienes monedas");
        Frames(2);
        Tap(KeyCode.X);
        Assert.Equal("No tienes monedas", alert.text);
        Assert.True(panel.IsOpen);
        Frames(2);
        // This X dismisses the failure message before the panel is shown again with a confirm
        // callback that succeeds.
        Tap(KeyCode.X);
        panel.Show("Comprar", "30", null, "Pala", () => { confirmed++; return true; }, () => declined++, "ok", "Pala", 5f, null);
        Frames(2);
        // RightArrow moves the selection from Confirm to Cancel. X then declines, so confirmed
        // stays at 1 from the refused attempt and declined becomes 1.
        Tap(KeyCode.RightArrow);
        Tap(KeyCode.X);
        Assert.Equal(1, confirmed);
        Assert.Equal(1, declined);
        Assert.False(panel.IsOpen);
    }

    [Fact]
    public void J80_Minimap_TabOpensMapAfterCooldownTabClosesIt()
    {
        // The player gets a CharacterMovement, and a frame runs before the minimap is built, so
        // the player already exists when the minimap looks for it.
        CombatTests.Player(out var player, p => p.AddComponent<CharacterMovement>());
        CombatTests.Wallet(player);
        Frames();
        var events = new GameEvents();
        var go = new GameObject("Minimap");
        go.SetActive(false);
        var ui = TravelTests.Child(go.transform, "UI");
        var view = ui.AddComponent<MinimapView>();
        var mapPanel = TravelTests.Child(ui.transform, "Panel");
        var kingdom = TravelTests.Child(ui.transform, "Kingdom").AddComponent<TextMeshProUGUI>();
        Set(view, "minimapPanel", mapPanel); Set(view, "kingdomNameText", kingdom);
        ui.AddComponent<MinimapInterestHandler>();
        ui.AddComponent<MinimapUIController>();
        TravelTests.Child(go.transform, "Missions").AddComponent<MinimapMissionUIView>();
        var manager = go.AddComponent<MinimapManager>();
        Set(manager, "settings", Asset<MinimapSettingsSO>());
        Set(manager, "characterGenderSelected", Asset<CharacterGenderSelectedSO>());
        Set(manager, "currentKingdom", KingdomName.WaterKingdom);
        var camGo = TravelTests.Child(go.transform, "MinimapCamera");
        camGo.AddComponent<Camera>();
        // The PixelPerfectCamera is kept so the test can read zoom as assetsPPU: E sets it to 12
        // and Q sets it back to 8.
        var ppu = camGo.AddComponent<UnityEngine.Rendering.Universal.PixelPerfectCamera>();
        Set(manager, "cameraController", camGo.AddComponent<MinimapCameraController>()); Set(manager, "minimapLevelIcon", player.transform);
        go.SetActive(true);
        Frames();
        Tap(KeyCode.Tab);
        Assert.Equal(new[] { "MinimapOpened" }, events.Names.ToArray());
        Tap(KeyCode.E);
        Assert.Equal(12, ppu.assetsPPU);
        Tap(KeyCode.Q);
        Assert.Equal(8, ppu.assetsPPU);
        Assert.True(mapPanel.activeSelf);
        Assert.False(string.IsNullOrEmpty(kingdom.text));
        // A second Tab straight after opening is ignored by the cooldown, so no close event is
        // recorded. Only after thirty more frames does Tab close the map and hide the panel.
        Tap(KeyCode.Tab);
        Assert.Single(events.Names);
        Frames(30);
        Tap(KeyCode.Tab);
        Assert.Equal("MinimapClosed", events.Names[1]);
        Assert.False(mapPanel.activeSelf);
    }

    [Fact]
    public void J80_Minimap_Level5LayoutKeepsLevel1LayoutOffItsMarkers()
    {
        var prefabs = new GameObject("Prefabs");
        // The prefab root stays inactive, so the layout components on the template never run. Only
        // the instantiated copy does.
        prefabs.SetActive(false);
        var map = TravelTests.Child(prefabs.transform, "Level5Minimap");
        TravelTests.Child(map.transform, "LevelMap").AddComponent<SpriteRenderer>();
        TravelTests.Child(TravelTests.Child(map.transform, "MinimapLocations").transform, "Room1");
        Set(map.AddComponent<Level1MinimapV3Layout>(), "mapSprite", Icon("Level1"));
        map.AddComponent<Level5MinimapV3Layout>();
        // Both layouts sit on the copy, and Room1 must stay at the origin, which shows the Level1
        // layout does not reposition the markers under MinimapLocations.
        var placed = Object.Instantiate(map);
        Assert.Equal(Vector3.zero, TravelTests.Deep(placed.transform, "Room1").transform.localPosition);
    }

    [Fact]
    public void J81_Settings_AudioSliderSetsTrackVolumeAndVibrationToggleIsSaved()
    {
        var sound = Make<MMSoundManager>();
        var menu = new GameObject("AudioMenu");
        menu.SetActive(false);
        var frame = TravelTests.Child(menu.transform, "SoundFrame").transform;
        var sliderGo = TravelTests.Child(frame, "MusicSlider");
        var slider = sliderGo.AddComponent<Slider>();
        var percent = TravelTests.Child(sliderGo.transform, "Percent").AddComponent<TextMeshProUGUI>();
        // The slider object is disabled while its handler is configured, so the handler enables
        // with its slider, texts and settings already assigned.
        sliderGo.SetActive(false);
        var handler = sliderGo.AddComponent<AudioSliderHandlerInteractable>();
        Set(handler, "slider", slider); Set(handler, "audioPercentageText", percent);
        Set(handler, "audioSliderTagText", TravelTests.Child(sliderGo.transform, "Tag").AddComponent<TextMeshProUGUI>());
        // The slider range is 0 to 1 and drives the Music track, so a slider value of 0.4 becomes
        // a track volume of 0.4 and the label "40 %".
        Set(handler, "settings", Asset<AudioSliderSettingsSO>(("minValue", 0f), ("maxValue", 1f), ("track", new SoundTracksToString { trackName = "Música", track = MMSoundManager.MMSoundManagerTracks.Music })));
        sliderGo.SetActive(true);
        var toggle = TravelTests.Child(frame, "VibrationToggle").AddComponent<Toggle>();
        var audio = menu.AddComponent<UIAudioController>();
        Set(audio, "soundFrame", frame); Set(audio, "audioButtons", new[] { handler }); Set(audio, "soundButtons", new BaseElementInteractable[0]);
        menu.SetActive(true);
        // Opening the audio menu through a UIEvent activates the sound frame. Slider changes take
        // effect only while it is open.
        UIEvent.Trigger(UIEventTypes.OpenAudio, null);
        Assert.True(frame.gameObject.activeSelf);
        slider.value = 0.4f;
        Assert.Equal(0.4f, sound.GetTrackVolume(MMSoundManager.MMSoundManagerTracks.Music, false), 3);
        Assert.Equal("40 %", percent.text);
        toggle.isOn = !toggle.isOn;
        // The toggle is saved to PlayerPrefs as 1 or 0. The default -1 would show that nothing was
        // written.
        Assert.Equal(toggle.isOn ? 1 : 0, PlayerPrefs.GetInt(MobileHaptics.PlayerPrefsKey, -1));
        Assert.Equal(toggle.isOn, MobileHaptics.IsEnabled);
        UIEvent.Trigger(UIEventTypes.CloseAudio, null);
        // After CloseAudio, moving the slider to 0.9 leaves the music volume at 0.4.
        slider.value = 0.9f;
        Assert.Equal(0.4f, sound.GetTrackVolume(MMSoundManager.MMSoundManagerTracks.Music, false), 3);
    }

    [Fact]
    public void J81_Settings_QualityDropdownAppliesPresetAndNextStartRestoresIt()
    {
        var presets = new List<FuryQualityPreset> { Preset("low", 30), Preset("medium", 60), Preset("high", 60) };
        // With no saved choice, the manager uses the desktop default "high", which is the third
        // preset, so the dropdown later starts at index 2 and the frame rate at 60.
        var set = Asset<FuryQualityPresetSet>(("presets", presets), ("defaultDesktopPresetKey", "high"));
        var manager = MakeWith<FuryQualitySettingsManager>("Quality", ("presetSet", set));
        Assert.Equal("high", FuryQualitySettingsManager.CurrentPreset.PresetKey);
        Assert.Equal(60, Application.targetFrameRate);
        var dropdownGo = new GameObject("Dropdown");
        dropdownGo.SetActive(false);
        var dropdown = dropdownGo.AddComponent<TMP_Dropdown>();
        Set(dropdownGo.AddComponent<FuryQualityDropdownBinder>(), "qualitySettingsManager", manager);
        dropdownGo.SetActive(true);
        Assert.Equal(3, dropdown.options.Count);
        Assert.Equal(2, dropdown.value);
        // Choosing index 0 applies "low" and drops the frame rate to 30. A new manager built after
        // the old one is destroyed comes up on "low", so the choice outlives the manager.
        dropdown.value = 0;
        Assert.Equal(30, Application.targetFrameRate);
        Object.DestroyImmediate(manager.gameObject);
        MakeWith<FuryQualitySettingsManager>("Quality", ("presetSet", set));
        Assert.Equal("low", FuryQualitySettingsManager.CurrentPreset.PresetKey);
    }

    /// <summary>
    /// Builds a preset asset that overrides the target frame rate with the given value.
    /// </summary>
    static FuryQualityPreset Preset(string key, int frameRate) =>
        Asset<FuryQualityPreset>(("presetKey", key), ("overrideFrameRate", true), ("targetFrameRate", frameRate));

    /// <summary>
    /// Counts, per Update, the press, hold and release edges of the Interact action. Key is the
    /// extra key passed to FuryInput for that action.
    /// </summary>
    class Probe : MonoBehaviour
    {
        public KeyCode Key = KeyCode.X;
        public int Pressed, Held, Released;
        void Update()
        {
            if (FuryInput.WasPressed(FuryInputAction.Interact, Key)) Pressed++;
            if (FuryInput.IsHeld(FuryInputAction.Interact, Key)) Held++;
            if (FuryInput.WasReleased(FuryInputAction.Interact, Key)) Released++;
        }
    }

    /// <summary>
    /// Builds a player-type character with a TopDownController and CharacterMovement. The object is
    /// inactive while the components are added, so they initialize together on activation.
    /// </summary>
    static Character Walker()
    {
        var go = new GameObject("Player");
        go.SetActive(false);
        var player = go.AddComponent<Character>();
        player.CharacterType = Character.CharacterTypes.Player;
        go.AddComponent<TopDownController>();
        go.AddComponent<CharacterMovement>();
        go.SetActive(true);
        return player;
    }

    [Fact]
    public void J82_Input_InputSystemManagerDrivesMovementAndInteractEdgesUnlessModalBlocks()
    {
        var input = Make<FuryInputSystemManagerExtended>();
        var player = Walker();
        var probe = Make<Probe>();
        Frames();
        Input.SetKey(KeyCode.D, true);
        // Holding D for thirty frames must carry the walker past x = 1.
        Frames(30);
        Input.SetKey(KeyCode.D, false);
        Assert.True(player.transform.position.x > 1f);
        Input.SetKey(KeyCode.X, true);
        Frames(5);
        Input.SetKey(KeyCode.X, false);
        Frames(3);
        // X held for five frames and then released is expected to give one press, five held frames
        // and one release.
        Assert.Equal((1, 5, 1), (probe.Pressed, probe.Held, probe.Released));
        Frames(30);
        float x = player.transform.position.x;
        // Acquiring the modal lock must freeze movement and keep the manager's interact button
        // from reaching ButtonPressed, even with D and X held.
        ModalGameplayUI.Acquire(probe, true);
        Input.SetKey(KeyCode.D, true);
        Input.SetKey(KeyCode.X, true);
        Frames(30);
        Assert.Equal(x, player.transform.position.x);
        Assert.NotEqual(MMInput.ButtonStates.ButtonPressed, input.InteractButton.State.CurrentState);
    }

    [Fact]
    public void J82_Input_FallbackKeyCountsAsPressedAndHeldBesideManagerButton()
    {
        Make<FuryInputSystemManagerExtended>();
        // The probe's extra key is Return, and it is expected to count one press, four held frames
        // and one release, as the manager's own button does.
        var probe = MakeWith<Probe>("Probe", ("Key", KeyCode.Return));
        Frames();
        Input.SetKey(KeyCode.Return, true);
        Frames(4);
        Input.SetKey(KeyCode.Return, false);
        Frames(2);
        Assert.Equal((1, 4, 1), (probe.Pressed, probe.Held, probe.Released));
    }
}
