/*
 * Runs one roguelike arena scene. In Start it takes the current challenge session or builds one
 * from the fallback profile, binds it to the arena and HUD, subscribes to run end, and begins the
 * run. When the run ends for any reason, it clears the runtime session and unloads its own scene a
 * frame later. QuitArena cancels the run, which leads into that same unload path. OnDestroy
 * unsubscribes and clears the shared session only if it is still the one this scene used.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace GallaTix.GarsaTo.Minigames.Roguelike
{
    public sealed class RoguelikeSceneController : MonoBehaviour
    {
        [Header("Scene References")]
        [SerializeField] private RoguelikeArenaController arenaController;
        [SerializeField] private RoguelikeArenaHudView hudView;

        [Header("Fallback")]
        [SerializeField] private RoguelikeArenaProfile fallbackProfile;

        private RoguelikeChallengeSession _session;
        private bool _quitting;

        /// <summary>
        /// References are resolved in both Awake and Start, so they are available early and are
        /// filled again if something assigned them in between.
        /// </summary>
        private void Awake()
        {
            AutoResolveReferences();
        }

        private void Start()
        {
            AutoResolveReferences();
            // Lets the scene run on its own with the fallback profile when no session was set up
            // beforehand.
            _session = RoguelikeChallengeRuntime.Current
                     ?? new RoguelikeChallengeSession { ArenaProfile = fallbackProfile };

            if (arenaController == null)
            {
                Debug.LogWarning(name + ": No RoguelikeArenaController found.", this);
                return;
            }

            arenaController.BindSession(_session);
            arenaController.RunEnded += HandleRunEnded;
            if (hudView != null)
            {
                hudView.Bind(arenaController);
            }

            arenaController.BeginRun();
        }

        private void OnDestroy()
        {
            if (arenaController != null)
            {
                arenaController.RunEnded -= HandleRunEnded;
            }

            // Clears the session only if it is still this scene's, so a newer session stored
            // elsewhere is not wiped.
            if (ReferenceEquals(RoguelikeChallengeRuntime.Current, _session))
            {
                RoguelikeChallengeRuntime.Clear();
            }
        }

        public void QuitArena()
        {
            if (arenaController != null)
            {
                arenaController.EndRun(RoguelikeRunEndReason.Cancelled);
                return;
            }

            // With no arena there is no RunEnded event to wait for, so the scene unloads directly.
            StartCoroutine(UnloadSelfRoutine());
        }

        private void HandleRunEnded(RoguelikeRunEndReason reason)
        {
            // Several RunEnded calls still start only one unload.
            if (_quitting)
            {
                return;
            }

            _quitting = true;
            StartCoroutine(UnloadSelfRoutine());
        }

        private IEnumerator UnloadSelfRoutine()
        {
            // Waits one frame so the code that raised RunEnded finishes before the scene starts
            // unloading.
            yield return null;
            RoguelikeChallengeRuntime.Clear();
            var scene = gameObject.scene;
            // Skips the unload when the scene is invalid or is no longer loaded.
            if (scene.IsValid() && scene.isLoaded)
            {
                SceneManager.UnloadSceneAsync(scene);
            }
        }

        private void AutoResolveReferences()
        {
            if (arenaController == null)
            {
                arenaController = GetComponentInChildren<RoguelikeArenaController>(true);
            }

            if (hudView == null)
            {
                hudView = GetComponentInChildren<RoguelikeArenaHudView>(true);
            }
        }
    }
}
