// Stand-in for MoreMountains Tools: scene loaders through SceneManager (the additive one awaits the transition bridge first).
using System.Collections;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace MoreMountains.Tools
{
    public class MMSceneLoadingManager : MonoBehaviour
    {
        /// <summary>
        /// loadingSceneName is ignored; the library opens that loading scene first.
        /// </summary>
        public static void LoadScene(string sceneToLoad, string loadingSceneName = "LoadingScreen")
        {
            SceneManager.LoadSceneAsync(sceneToLoad);
        }
    }

    public class MMAdditiveSceneLoadingManager : MonoBehaviour
    {
        public static bool LoadingInProgress { get; protected set; }
        static MMAdditiveSceneLoadingManager() { EngineRuntime.OnReset += () => LoadingInProgress = false; }

        /// <summary>
        /// Only sceneToLoad is used; the library also loads the named loading screen additively.
        /// </summary>
        public static void LoadScene(string sceneToLoad, string loadingScreenSceneName = "MMAdditiveLoadingScreen",
            ThreadPriority threadPriority = ThreadPriority.High, bool secureLoad = true, bool interpolateProgress = true)
        {
            var runner = new GameObject("MMSceneLoader").AddComponent<MMAdditiveSceneLoadingManager>();
            DontDestroyOnLoad(runner.gameObject);
            LoadingInProgress = true;
            runner.StartCoroutine(runner.LoadRoutine(sceneToLoad));
        }

        IEnumerator LoadRoutine(string sceneToLoad)
        {
            if (LevelTransitionPersistenceBridge.FlushBeforeExit != null)
                yield return LevelTransitionPersistenceBridge.FlushBeforeExit(sceneToLoad, "MMAdditiveSceneLoadingManager", this);
            AsyncOperation operation = SceneManager.LoadSceneAsync(sceneToLoad);
            while (operation != null && !operation.isDone) yield return null;
            LoadingInProgress = false;
            Destroy(gameObject);
        }
    }
}
