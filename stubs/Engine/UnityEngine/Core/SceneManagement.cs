// Stand-in for Unity's engine: scenes made by registered builders, loaded, unloaded and switched.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    internal sealed class SceneData
    {
        internal int handle;
        internal string name;
        internal bool loaded;
    }

    public struct Scene
    {
        internal SceneData d;
        internal Scene(SceneData d) { this.d = d; }
        public string name => d?.name;
        /// <summary>
        /// The path is always built from the scene name under one fixed folder, whereas Unity
        /// reports the scene's real asset path.
        /// </summary>
        public string path => d == null ? null : "Assets/Scenes/" + d.name + ".unity";
        public int handle => d?.handle ?? 0;
        public bool isLoaded => d != null && d.loaded;
        public bool IsValid() => d != null && d.loaded;
        public GameObject[] GetRootGameObjects() { var s = d; return GameObject.All.Where(g => s != null && !g.destroyed && !g.asset && g.tr.parentT == null && g.sceneData == s).ToArray(); }
        public static bool operator ==(Scene a, Scene b) => a.d == b.d;
        public static bool operator !=(Scene a, Scene b) => a.d != b.d;
        public override bool Equals(object o) => o is Scene s && s.d == d;
        public override int GetHashCode() => handle;
    }

    public static class SceneManager
    {
        static readonly Dictionary<string, Action> builders = new Dictionary<string, Action>();
        static readonly List<SceneData> loaded = new List<SceneData>();
        static int nextHandle;
        static SceneData active, ddol;
        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static event Action<Scene> sceneUnloaded;
        public static event Action<Scene, Scene> activeSceneChanged;

        internal static SceneData ActiveData { get { if (active == null) ResetScenes(); return active; } }
        internal static SceneData DontDestroyScene { get { if (active == null) ResetScenes(); return ddol; } }
        internal static void ResetScenes()
        {
            loaded.Clear();
            ddol = new SceneData { handle = ++nextHandle, name = "DontDestroyOnLoad", loaded = true };
            active = new SceneData { handle = ++nextHandle, name = "", loaded = true };
            loaded.Add(active);
        }

        public static void RegisterSceneBuilder(string sceneName, Action build)
        {
            builders[sceneName] = build;
        }

        public static int sceneCount => loaded.Count;
        public static Scene GetActiveScene() => new Scene(ActiveData);
        public static Scene GetSceneAt(int index) => new Scene(loaded[index]);
        public static Scene GetSceneByName(string name) => new Scene(loaded.FirstOrDefault(s => s.name == name));
        public static void MoveGameObjectToScene(GameObject go, Scene scene) { if (go.transform.parent == null && scene.IsValid()) go.SetScene(scene.d); }


        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);
        public static void LoadScene(string sceneName, LoadSceneMode mode)
        {
            // Outside a frame the scene loads at once, while Unity always completes LoadScene in
            // the following frame.
            if (EngineRuntime.InFrame) EngineRuntime.EndOfFrameActions.Add(() => Load(sceneName, mode));
            else Load(sceneName, mode);
        }

        public static AsyncOperation LoadSceneAsync(string sceneName) => LoadSceneAsync(sceneName, LoadSceneMode.Single);
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode)
        {
            var op = new AsyncOperation();
            EngineRuntime.EndOfFrameActions.Add(() => { Load(sceneName, mode); op.Complete(); });
            return op;
        }

        public static AsyncOperation UnloadSceneAsync(string sceneName) => UnloadSceneAsync(GetSceneByName(sceneName));
        public static AsyncOperation UnloadSceneAsync(Scene scene)
        {
            // Unloading the last loaded scene is allowed here and leaves a fresh empty active
            // scene, whereas Unity refuses to unload the only loaded scene.
            if (!scene.IsValid()) return null;
            var op = new AsyncOperation();
            EngineRuntime.EndOfFrameActions.Add(() => { Unload(scene.d); op.Complete(); });
            return op;
        }

        static void Unload(SceneData s)
        {
            if (!s.loaded) return;
            foreach (var g in new Scene(s).GetRootGameObjects()) g.DestroyNow();
            s.loaded = false;
            loaded.Remove(s);
            if (active == s) active = loaded.FirstOrDefault() ?? new SceneData { handle = ++nextHandle, name = "", loaded = true };
            sceneUnloaded?.Invoke(new Scene(s));
        }

        static void Load(string sceneName, LoadSceneMode mode)
        {
            var old = ActiveData;
            if (mode == LoadSceneMode.Single) foreach (var s in loaded.ToList()) Unload(s);
            var data = new SceneData { handle = ++nextHandle, name = sceneName, loaded = true };
            loaded.Add(data);
            var prev = active;
            active = data;
            EngineRuntime.BeginDefer();
            // A name with no registered builder still yields a new, empty loaded scene; Unity
            // instead logs an error for a scene it cannot find.
            try { if (builders.TryGetValue(sceneName, out var b)) b(); }
            catch (Exception e) { Debug.LogException(e); }
            finally
            {
                if (mode == LoadSceneMode.Additive) active = prev;
                EngineRuntime.EndDefer();
            }
            try { sceneLoaded?.Invoke(new Scene(data), mode); } catch (Exception e) { Debug.LogException(e); }
            if (mode == LoadSceneMode.Single)
                try { activeSceneChanged?.Invoke(new Scene(old), new Scene(data)); } catch (Exception e) { Debug.LogException(e); }
        }
    }
}
