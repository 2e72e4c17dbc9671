/*
 * Builds the input action asset in code at run time. The constructor creates three maps and adds
 * each action through Add, which gives buttons a press-and-release interaction, while Vector
 * layers keyboard 2D composites on an action. The wrappers returned by PlayerControls,
 * GameControls and UI are built anew on each access and look their actions up by name, so a name
 * changed in the constructor must be changed in its wrapper too. Enable and Disable act on the
 * whole asset, and Dispose disables and destroys it.
 */
using System;
using UnityEngine;
using UnityEngine.InputSystem;

namespace GallaTix.GarsaTo.Controls
{
    /// <summary>
    /// The game's input actions in the shape Unity's Input System generates for them: one asset with
    /// the PlayerControls, GameControls and UI maps, and a typed wrapper per map. Keyboard keys follow
    /// the legacy backend and the fallback keys the gameplay code passes (X interact, Z carriel,
    /// C special weapon, M map, R puzzle reset, Enter/Escape, arrows, F9/F10 debug).
    /// </summary>
    public class GarsaToInputActions : IDisposable
    {
        /// <summary>
        /// Created by the constructor and owned by this instance; Dispose destroys it.
        /// </summary>
        public InputActionAsset asset { get; }

        /// <summary>
        /// The maps are kept so the wrapper properties can be built without looking each map up by
        /// name.
        /// </summary>
        private readonly InputActionMap m_PlayerControls;
        private readonly InputActionMap m_GameControls;
        private readonly InputActionMap m_UI;

        public GarsaToInputActions()
        {
            // CreateInstance makes an empty asset in memory, and every map and binding below is
            // added to it at run time, so nothing here is saved as an asset file.
            asset = ScriptableObject.CreateInstance<InputActionAsset>();
            asset.name = nameof(GarsaToInputActions);

            m_PlayerControls = asset.AddActionMap("PlayerControls");
            // Add returns the action, so Vector can append WASD as a 2D composite next to the
            // gamepad stick binding.
            Vector(Add(m_PlayerControls, "PrimaryMovement", InputActionType.Value, "<Gamepad>/leftStick"), "w", "s", "a", "d");
            // A second composite on the same action lets the arrow keys move too; FindAction
            // returns the action added on the line above.
            Vector(m_PlayerControls.FindAction("PrimaryMovement"), "upArrow", "downArrow", "leftArrow", "rightArrow");
            Add(m_PlayerControls, "SecondaryMovement", InputActionType.Value, "<Gamepad>/rightStick");
            // CameraRotation has no plain binding: the shoulders form a 1D axis, with left
            // negative and right positive.
            Add(m_PlayerControls, "CameraRotation", InputActionType.Value).AddCompositeBinding("1DAxis")
                .With("negative", "<Gamepad>/leftShoulder").With("positive", "<Gamepad>/rightShoulder");
            // Jump shares the gamepad south button with Submit in GameControls, and Shoot shares
            // space with AdvanceNarrative and FishingSequence; with both maps enabled, one press
            // triggers each of these actions.
            Add(m_PlayerControls, "Jump", InputActionType.Button, "<Gamepad>/buttonSouth");
            Add(m_PlayerControls, "Run", InputActionType.Button, "<Keyboard>/leftShift", "<Gamepad>/leftStickPress");
            // C drives Dash here and SpecialWeapon in GameControls, and M drives SwitchWeapon and
            // MapToggle, so which action responds depends on the maps the caller enables.
            Add(m_PlayerControls, "Dash", InputActionType.Button, "<Keyboard>/c", "<Gamepad>/buttonNorth");
            Add(m_PlayerControls, "Crouch", InputActionType.Button, "<Keyboard>/leftCtrl");
            Add(m_PlayerControls, "Shoot", InputActionType.Button, "<Keyboard>/space", "<Mouse>/leftButton", "<Gamepad>/buttonWest");
            Add(m_PlayerControls, "SecondaryShoot", InputActionType.Button, "<Mouse>/rightButton", "<Gamepad>/rightTrigger");
            Add(m_PlayerControls, "Interact", InputActionType.Button, "<Keyboard>/x", "<Gamepad>/buttonEast");
            Add(m_PlayerControls, "Reload", InputActionType.Button, "<Gamepad>/leftTrigger");
            // Escape also drives Cancel in GameControls and UI.
            Add(m_PlayerControls, "Pause", InputActionType.Button, "<Keyboard>/escape", "<Gamepad>/start");
            Add(m_PlayerControls, "SwitchWeapon", InputActionType.Button, "<Keyboard>/m", "<Gamepad>/select");
            Add(m_PlayerControls, "SwitchCharacter", InputActionType.Button, "<Keyboard>/tab");
            Add(m_PlayerControls, "TimeControl", InputActionType.Button, "<Keyboard>/t");

            m_GameControls = asset.AddActionMap("GameControls");
            // Most GameControls actions below have only keyboard bindings.
            Add(m_GameControls, "Submit", InputActionType.Button, "<Keyboard>/enter", "<Keyboard>/numpadEnter", "<Gamepad>/buttonSouth");
            Add(m_GameControls, "Cancel", InputActionType.Button, "<Keyboard>/escape", "<Gamepad>/buttonEast");
            Add(m_GameControls, "InventoryToggle", InputActionType.Button, "<Keyboard>/i");
            Add(m_GameControls, "MapToggle", InputActionType.Button, "<Keyboard>/m");
            Add(m_GameControls, "Carriel", InputActionType.Button, "<Keyboard>/z");
            Add(m_GameControls, "SpecialWeapon", InputActionType.Button, "<Keyboard>/c");
            Add(m_GameControls, "ResetPuzzle", InputActionType.Button, "<Keyboard>/r");
            Add(m_GameControls, "NavigateLeft", InputActionType.Button, "<Keyboard>/leftArrow", "<Gamepad>/dpad/left");
            Add(m_GameControls, "NavigateRight", InputActionType.Button, "<Keyboard>/rightArrow", "<Gamepad>/dpad/right");
            Add(m_GameControls, "NavigateUp", InputActionType.Button, "<Keyboard>/upArrow", "<Gamepad>/dpad/up");
            Add(m_GameControls, "NavigateDown", InputActionType.Button, "<Keyboard>/downArrow", "<Gamepad>/dpad/down");
            // Space and Enter both advance the narrative; Enter also submits, and space also fires
            // Shoot and FishingSequence.
            Add(m_GameControls, "AdvanceNarrative", InputActionType.Button, "<Keyboard>/space", "<Keyboard>/enter");
            Add(m_GameControls, "QuestionnaireAnswerA", InputActionType.Button, "<Keyboard>/digit1");
            Add(m_GameControls, "QuestionnaireAnswerB", InputActionType.Button, "<Keyboard>/digit2");
            Add(m_GameControls, "QuestionnaireAnswerC", InputActionType.Button, "<Keyboard>/digit3");
            Add(m_GameControls, "QuestionnaireAnswerD", InputActionType.Button, "<Keyboard>/digit4");
            Add(m_GameControls, "QuestionnaireAnswerYes", InputActionType.Button, "<Keyboard>/y");
            Add(m_GameControls, "QuestionnaireAnswerNo", InputActionType.Button, "<Keyboard>/n");
            // The debug actions take F8 to F11, and none of these keys is bound to another action.
            Add(m_GameControls, "DebugToggle", InputActionType.Button, "<Keyboard>/f9");
            Add(m_GameControls, "DebugCameraDump", InputActionType.Button, "<Keyboard>/f11");
            Add(m_GameControls, "DebugGodMode", InputActionType.Button, "<Keyboard>/f10");
            Add(m_GameControls, "DebugQuestState", InputActionType.Button, "<Keyboard>/f8");
            // Space is this action's only binding, while FishingSequenceController also passes
            // each wave button's own key code to FuryInput.WasPressed together with this action.
            Add(m_GameControls, "FishingSequence", InputActionType.Button, "<Keyboard>/space");
            Add(m_GameControls, "MinimapZoomIn", InputActionType.Button, "<Keyboard>/e");
            Add(m_GameControls, "MinimapZoomOut", InputActionType.Button, "<Keyboard>/q");

            // The UI map holds the pointer, click, scroll, navigation, submit, cancel and
            // tracked-device actions that Unity's InputSystemUIInputModule takes.
            m_UI = asset.AddActionMap("UI");
            // PassThrough actions report every value change without press logic, as pointer
            // position and clicks need; touch position and press sit beside the mouse so a tap
            // acts as a click.
            Add(m_UI, "Point", InputActionType.PassThrough, "<Mouse>/position", "<Touchscreen>/primaryTouch/position");
            Add(m_UI, "Click", InputActionType.PassThrough, "<Mouse>/leftButton", "<Touchscreen>/primaryTouch/press");
            Add(m_UI, "RightClick", InputActionType.PassThrough, "<Mouse>/rightButton");
            Add(m_UI, "MiddleClick", InputActionType.PassThrough, "<Mouse>/middleButton");
            Add(m_UI, "ScrollWheel", InputActionType.PassThrough, "<Mouse>/scroll");
            // Besides the left stick, UI navigation uses only the arrow keys, not WASD.
            Vector(Add(m_UI, "Navigate", InputActionType.PassThrough, "<Gamepad>/leftStick"), "upArrow", "downArrow", "leftArrow", "rightArrow");
            Add(m_UI, "Submit", InputActionType.Button, "<Keyboard>/enter", "<Gamepad>/buttonSouth");
            Add(m_UI, "Cancel", InputActionType.Button, "<Keyboard>/escape", "<Gamepad>/buttonEast");
            // These XR bindings resolve only when an XR controller device is present.
            Add(m_UI, "TrackedDevicePosition", InputActionType.PassThrough, "<XRController>/devicePosition");
            Add(m_UI, "TrackedDeviceOrientation", InputActionType.PassThrough, "<XRController>/deviceRotation");
        }

        /// <summary>
        /// Disables before Destroy so no map of the asset is left enabled while it is torn down;
        /// Unity carries out Destroy at the end of the frame.
        /// </summary>
        public void Dispose()
        {
            asset.Disable();
            UnityEngine.Object.Destroy(asset);
        }

        /// <summary>
        /// Enables every map of the asset at once; a wrapper's Enable turns on a single map.
        /// </summary>
        public void Enable()
        {
            asset.Enable();
        }

        public void Disable()
        {
            asset.Disable();
        }

        /// <summary>
        /// Each access returns a new struct over the same map, so holding one is cheap and its
        /// actions are always those of this asset.
        /// </summary>
        public PlayerControlsActions PlayerControls => new PlayerControlsActions(m_PlayerControls);
        public GameControlsActions GameControls => new GameControlsActions(m_GameControls);
        public UIActions UI => new UIActions(m_UI);

        /// <summary>
        /// params lets each call list any number of plain bindings; a call with none, as for
        /// CameraRotation, leaves the action for composites to fill.
        /// </summary>
        private static InputAction Add(InputActionMap map, string name, InputActionType type, params string[] bindings)
        {
            // Buttons report press and release, so the input manager sees both edges.
            InputAction action = map.AddAction(name, type, interactions: type == InputActionType.Button ? "Press(behavior=2)" : null);
            // Bindings are added in the order given, and the action reacts to any of them.
            foreach (string binding in bindings)
            {
                action.AddBinding(binding);
            }

            return action;
        }

        /// <summary>
        /// Each part is bound under &lt;Keyboard&gt;/, so the names passed must be keyboard control
        /// names such as w or upArrow.
        /// </summary>
        private static void Vector(InputAction action, string up, string down, string left, string right)
        {
            action.AddCompositeBinding("2DVector")
                .With("up", "<Keyboard>/" + up).With("down", "<Keyboard>/" + down)
                .With("left", "<Keyboard>/" + left).With("right", "<Keyboard>/" + right);
        }

        /// <summary>
        /// Each property looks up through the map's string indexer, which throws when no action has
        /// that name, so every property must match an action added in the constructor.
        /// </summary>
        public readonly struct PlayerControlsActions
        {
            private readonly InputActionMap m_Map;
            public PlayerControlsActions(InputActionMap map) { m_Map = map; }
            public InputAction PrimaryMovement => m_Map["PrimaryMovement"];
            public InputAction SecondaryMovement => m_Map["SecondaryMovement"];
            public InputAction CameraRotation => m_Map["CameraRotation"];
            public InputAction Jump => m_Map["Jump"];
            public InputAction Run => m_Map["Run"];
            public InputAction Dash => m_Map["Dash"];
            public InputAction Crouch => m_Map["Crouch"];
            public InputAction Shoot => m_Map["Shoot"];
            public InputAction SecondaryShoot => m_Map["SecondaryShoot"];
            public InputAction Interact => m_Map["Interact"];
            public InputAction Reload => m_Map["Reload"];
            public InputAction Pause => m_Map["Pause"];
            public InputAction SwitchWeapon => m_Map["SwitchWeapon"];
            public InputAction SwitchCharacter => m_Map["SwitchCharacter"];
            public InputAction TimeControl => m_Map["TimeControl"];
            /// <summary>
            /// Get exposes the underlying map for code that needs the raw InputActionMap, such as
            /// subscribing to all its actions.
            /// </summary>
            public InputActionMap Get() => m_Map;
            public void Enable() => m_Map.Enable();
            public void Disable() => m_Map.Disable();
            /// <summary>
            /// True only while this map is enabled, whether it was turned on through the wrapper or
            /// through the whole asset.
            /// </summary>
            public bool enabled => m_Map.enabled;
        }

        /// <summary>
        /// The same wrapper shape over the GameControls map; a property whose name has no matching
        /// action throws when read.
        /// </summary>
        public readonly struct GameControlsActions
        {
            private readonly InputActionMap m_Map;
            public GameControlsActions(InputActionMap map) { m_Map = map; }
            public InputAction Submit => m_Map["Submit"];
            public InputAction Cancel => m_Map["Cancel"];
            public InputAction InventoryToggle => m_Map["InventoryToggle"];
            public InputAction MapToggle => m_Map["MapToggle"];
            public InputAction Carriel => m_Map["Carriel"];
            public InputAction SpecialWeapon => m_Map["SpecialWeapon"];
            public InputAction ResetPuzzle => m_Map["ResetPuzzle"];
            public InputAction NavigateLeft => m_Map["NavigateLeft"];
            public InputAction NavigateRight => m_Map["NavigateRight"];
            public InputAction NavigateUp => m_Map["NavigateUp"];
            public InputAction NavigateDown => m_Map["NavigateDown"];
            public InputAction AdvanceNarrative => m_Map["AdvanceNarrative"];
            public InputAction QuestionnaireAnswerA => m_Map["QuestionnaireAnswerA"];
            public InputAction QuestionnaireAnswerB => m_Map["QuestionnaireAnswerB"];
            public InputAction QuestionnaireAnswerC => m_Map["QuestionnaireAnswerC"];
            public InputAction QuestionnaireAnswerD => m_Map["QuestionnaireAnswerD"];
            public InputAction QuestionnaireAnswerYes => m_Map["QuestionnaireAnswerYes"];
            public InputAction QuestionnaireAnswerNo => m_Map["QuestionnaireAnswerNo"];
            public InputAction DebugToggle => m_Map["DebugToggle"];
            public InputAction DebugCameraDump => m_Map["DebugCameraDump"];
            public InputAction DebugGodMode => m_Map["DebugGodMode"];
            public InputAction DebugQuestState => m_Map["DebugQuestState"];
            public InputAction FishingSequence => m_Map["FishingSequence"];
            public InputAction MinimapZoomIn => m_Map["MinimapZoomIn"];
            public InputAction MinimapZoomOut => m_Map["MinimapZoomOut"];
            public InputActionMap Get() => m_Map;
            public void Enable() => m_Map.Enable();
            public void Disable() => m_Map.Disable();
            public bool enabled => m_Map.enabled;
        }

        /// <summary>
        /// The same wrapper shape over the UI map, with the same name-matching rule.
        /// </summary>
        public readonly struct UIActions
        {
            private readonly InputActionMap m_Map;
            public UIActions(InputActionMap map) { m_Map = map; }
            public InputAction Point => m_Map["Point"];
            public InputAction Click => m_Map["Click"];
            public InputAction RightClick => m_Map["RightClick"];
            public InputAction MiddleClick => m_Map["MiddleClick"];
            public InputAction ScrollWheel => m_Map["ScrollWheel"];
            public InputAction Navigate => m_Map["Navigate"];
            public InputAction Submit => m_Map["Submit"];
            public InputAction Cancel => m_Map["Cancel"];
            public InputAction TrackedDevicePosition => m_Map["TrackedDevicePosition"];
            public InputAction TrackedDeviceOrientation => m_Map["TrackedDeviceOrientation"];
            public InputActionMap Get() => m_Map;
            public void Enable() => m_Map.Enable();
            public void Disable() => m_Map.Disable();
            public bool enabled => m_Map.enabled;
        }
    }
}
