/*
 * Keeps one persistent component that exposes two methods to Dialogue System Lua: one opens the
 * travel panel from a conversation, the other shows or hides named scene objects. A bootstrap
 * finds or creates the instance before the first scene loads, Awake removes duplicates, and only
 * the kept instance registers the functions on enable and after each scene load. A travel callback
 * then runs Lua that depends on SetSceneObjectActive being registered.
 */
using PixelCrushers.DialogueSystem;
using UnityEngine;
using UnityEngine.SceneManagement;

public class DragonTravelDialogueBridge : MonoBehaviour
{
    private const string RuntimeObjectName = "DragonTravelDialogueBridge";
    private const string LuaFunctionName = "ShowDragonTravelPanelFromDialogue";
    private const string SetSceneObjectActiveFunctionName = "SetSceneObjectActive";

    private static DragonTravelDialogueBridge _instance;

    /// <summary>
    /// Runs before the first scene loads, so the Lua functions exist before any conversation
    /// starts.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    private static void Bootstrap()
    {
        EnsureInstance();
    }

    private static void EnsureInstance()
    {
        if (_instance != null)
        {
            return;
        }

        // Reuses a bridge already placed in a scene instead of adding another.
        _instance = FindObjectOfType<DragonTravelDialogueBridge>();
        if (_instance != null)
        {
            return;
        }

        GameObject go = new GameObject(RuntimeObjectName);
        _instance = go.AddComponent<DragonTravelDialogueBridge>();
    }

    private void Awake()
    {
        // A duplicate destroys its whole GameObject, and the surviving instance persists across
        // scene loads.
        if (_instance != null && _instance != this)
        {
            Destroy(gameObject);
            return;
        }

        _instance = this;
        DontDestroyOnLoad(gameObject);
    }

    private void OnEnable()
    {
        // Skips registration for a duplicate that is enabled before its destruction takes effect.
        if (_instance != this)
        {
            return;
        }

        SceneManager.sceneLoaded += OnSceneLoaded;
        RegisterLuaFunctions();
    }

    private void OnDisable()
    {
        if (_instance != this)
        {
            return;
        }

        SceneManager.sceneLoaded -= OnSceneLoaded;
        Lua.UnregisterFunction(LuaFunctionName);
        Lua.UnregisterFunction(SetSceneObjectActiveFunctionName);
    }

    private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        RegisterLuaFunctions();
    }

    private void RegisterLuaFunctions()
    {
        Lua.UnregisterFunction(LuaFunctionName);
        Lua.RegisterFunction(LuaFunctionName, this, SymbolExtensions.GetMethodInfo(() => ShowDragonTravelPanelFromDialogue()));
        // The fire-realm progression below calls this before setting its quest state.
        Lua.UnregisterFunction(SetSceneObjectActiveFunctionName);
        // The lambda arguments only let GetMethodInfo identify the method and are never passed at
        // run time.
        Lua.RegisterFunction(SetSceneObjectActiveFunctionName, this, SymbolExtensions.GetMethodInfo(() => SetSceneObjectActive(string.Empty, false)));
    }

    /// <summary>
    /// Shows or hides every loaded scene object with that name, inactive ones included.
    /// </summary>
    public void SetSceneObjectActive(string objectName, bool active)
    {
        foreach (Transform candidate in Resources.FindObjectsOfTypeAll<Transform>())
        {
            // FindObjectsOfTypeAll also returns assets such as prefabs, which the IsValid check
            // excludes.
            if (candidate.name == objectName && candidate.gameObject.scene.IsValid())
            {
                candidate.gameObject.SetActive(active);
            }
        }
    }

    public void ShowDragonTravelPanelFromDialogue()
    {
        // Passing true also finds an inactive controller, so a hidden panel can still be opened.
        DragonTravelPanelController panelController = FindObjectOfType<DragonTravelPanelController>(true);
        if (panelController == null)
        {
            Debug.LogWarning("[DragonTravelDialogueBridge] No DragonTravelPanelController was found in the scene.", this);
            return;
        }

        panelController.OpenDialogueTravelSelection(ApplyDialogueProgressionBeforeTravel);
    }

    private void ApplyDialogueProgressionBeforeTravel(string destinationId)
    {
        // The match ignores case, so "Fire_Empire" also qualifies, while null or any other
        // destination does nothing.
        if (!string.Equals(destinationId, "fire_empire", System.StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        Lua.Run("SetSceneObjectActive(\"FlyingDragonInteractable\", true); SetQuestState(\"TravelFireEmpire\", \"success\")");
    }
}
