/*
 * Switches between the common and Orc money counters from EarningCurrencyState and the active
 * scene. Currency changes, scene changes and enabling all go through RequestRefresh. That runs
 * Refresh at once and again on the next three LateUpdates. Outside an allowed scene, or without an
 * active level context, only the common counter may show. Inside one, the Orc currency shows the
 * Orc counter plus an extra common counter, which is looked up by name if it isn't assigned.
 */
using GallaTix.GarsaTo.Handlers;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace GallaTix.GarsaTo.UI.Views
{
    /// <summary>
    /// Shows the common or Orc money counter depending on the current earning currency.
    /// </summary>
    public class CurrencyCounterVisibilityController : MonoBehaviour
    {
        [SerializeField]
        private GameObject commonCounterRoot;

        [SerializeField]
        private GameObject orcCounterRoot;

        [Tooltip("Optional duplicate common-money counter shown alongside Orc money in Orc-denominated Level 3 rooms.")]
        [SerializeField]
        private GameObject level3OrcRoomCommonCounterRoot;

        [SerializeField]
        private bool showCommonOutsideLevelContext = true;

        [SerializeField]
        private bool restrictToLevel3Scene = true;

        [SerializeField]
        private string level3SceneNameToken = "Level3";

        /// <summary>
        /// The number of extra LateUpdate passes after each request, so a state that settles a
        /// frame or two later is still picked up.
        /// </summary>
        private const int StartupRefreshFrames = 3;

        private int _refreshFramesRemaining;

        private void OnEnable()
        {
            EarningCurrencyState.OnChanged += HandleCurrencyChanged;
            SceneManager.activeSceneChanged += HandleActiveSceneChanged;
            RequestRefresh();
        }

        private void OnDisable()
        {
            EarningCurrencyState.OnChanged -= HandleCurrencyChanged;
            SceneManager.activeSceneChanged -= HandleActiveSceneChanged;
            // Clears pending passes so a re-enable starts with a fresh count from RequestRefresh.
            _refreshFramesRemaining = 0;
        }

        private void LateUpdate()
        {
            if (_refreshFramesRemaining <= 0)
            {
                return;
            }

            _refreshFramesRemaining--;
            Refresh();
        }

        private void HandleCurrencyChanged(MoneyType currency)
        {
            RequestRefresh();
        }

        private void HandleActiveSceneChanged(Scene previousScene, Scene nextScene)
        {
            RequestRefresh();
        }

        private void RequestRefresh()
        {
            _refreshFramesRemaining = StartupRefreshFrames;
            Refresh();
        }

        private void Refresh()
        {
            ResolveLevel3CommonCounter();

            // Either condition falls back to the common counter, governed by
            // showCommonOutsideLevelContext.
            if (!IsAllowedScene() || !EarningCurrencyState.HasActiveLevelContext)
            {
                SetActive(commonCounterRoot, showCommonOutsideLevelContext);
                SetActive(orcCounterRoot, false);
                SetActive(level3OrcRoomCommonCounterRoot, false);
                return;
            }

            bool orcActive = EarningCurrencyState.Current == MoneyType.Orc;
            SetActive(commonCounterRoot, !orcActive);
            SetActive(orcCounterRoot, orcActive);
            // The extra common counter shows only together with the Orc counter.
            SetActive(level3OrcRoomCommonCounterRoot, orcActive);
        }

        private void ResolveLevel3CommonCounter()
        {
            // Once assigned or found, the search is skipped on later refreshes. While it isn't
            // found, every refresh searches again.
            if (level3OrcRoomCommonCounterRoot != null)
            {
                return;
            }

            // Searches this controller's own root hierarchy rather than the active scene's root objects.
            Transform sceneRoot = transform.root;
            Transform[] roots = sceneRoot != null ? sceneRoot.GetComponentsInChildren<Transform>(true) : null;
            if (roots == null)
            {
                return;
            }

            for (int index = 0; index < roots.Length; index++)
            {
                // Takes the first object in the hierarchy with this name.
                if (roots[index] != null && roots[index].name == "MoneyCounter_Common_LVL3")
                {
                    level3OrcRoomCommonCounterRoot = roots[index].gameObject;
                    return;
                }
            }
        }

        private static void SetActive(GameObject target, bool active)
        {
            if (target == null)
            {
                return;
            }

            if (target.activeSelf != active)
            {
                target.SetActive(active);
            }

            CanvasGroup canvasGroup = target.GetComponent<CanvasGroup>();
            if (canvasGroup != null)
            {
                // Alpha follows the same flag, so a CanvasGroup that another script faded out is
                // made visible again when the counter is shown.
                canvasGroup.alpha = active ? 1f : 0f;
            }
        }

        private bool IsAllowedScene()
        {
            if (!restrictToLevel3Scene)
            {
                return true;
            }

            string activeSceneName = SceneManager.GetActiveScene().name;
            // An empty token allows every scene. Otherwise, Contains is a case-sensitive ordinal
            // match on the scene name.
            return string.IsNullOrEmpty(level3SceneNameToken) || activeSceneName.Contains(level3SceneNameToken);
        }
    }
}
