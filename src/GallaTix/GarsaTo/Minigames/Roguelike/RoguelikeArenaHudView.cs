/*
 * Shows the title, wave, remaining enemies and state of one arena controller. Bind drops any
 * earlier controller and hides the view when given null. Otherwise it subscribes to the
 * controller's events and calls each handler once, so the labels show current values before the
 * next event. OnDestroy unsubscribes.
 */
using TMPro;
using UnityEngine;

namespace GallaTix.GarsaTo.Minigames.Roguelike
{
    public sealed class RoguelikeArenaHudView : MonoBehaviour
    {
        [SerializeField] private GameObject root;
        [SerializeField] private TMP_Text titleText;
        [SerializeField] private TMP_Text waveText;
        [SerializeField] private TMP_Text enemiesText;
        [SerializeField] private TMP_Text stateText;

        private RoguelikeArenaController _arena;

        public void Bind(RoguelikeArenaController arena)
        {
            Unbind();
            _arena = arena;

            if (_arena == null)
            {
                SetVisible(false);
                return;
            }

            _arena.StateChanged += HandleStateChanged;
            _arena.WaveChanged += HandleWaveChanged;
            _arena.EnemiesRemainingChanged += HandleEnemiesRemainingChanged;

            SetVisible(true);
            if (titleText != null)
                titleText.text = _arena.Profile != null ? _arena.Profile.DisplayName : "Arena";
            HandleWaveChanged(_arena.CurrentWave, _arena.FinalWave);
            HandleEnemiesRemainingChanged(_arena.EnemiesRemaining);
            HandleStateChanged(_arena.State);
        }

        private void OnDestroy()
        {
            Unbind();
        }

        private void Unbind()
        {
            if (_arena == null)
                return;

            _arena.StateChanged -= HandleStateChanged;
            _arena.WaveChanged -= HandleWaveChanged;
            _arena.EnemiesRemainingChanged -= HandleEnemiesRemainingChanged;
            _arena = null;
        }

        private void HandleStateChanged(RoguelikeArenaState state)
        {
            if (stateText != null)
            {
                // States without a label, such as Inactive, Starting and CleaningUp, clear the
                // text.
                stateText.text = state switch
                {
                    RoguelikeArenaState.WaveIntro => "Preparando oleada",
                    RoguelikeArenaState.WaveActive => "Combate",
                    RoguelikeArenaState.WaveCleared => "Oleada superada",
                    RoguelikeArenaState.Completed => "Arena completada",
                    RoguelikeArenaState.Failed => "Arena fallida",
                    _ => string.Empty
                };
            }
        }

        private void HandleWaveChanged(int currentWave, int finalWave)
        {
            if (waveText != null)
                waveText.text = finalWave > 0 ? $"Oleada {currentWave}/{finalWave}" : "Oleada";
        }

        private void HandleEnemiesRemainingChanged(int enemiesRemaining)
        {
            if (enemiesText != null)
                enemiesText.text = $"Enemigos restantes: {enemiesRemaining}";
        }

        private void SetVisible(bool visible)
        {
            // If no root is assigned, this component's own GameObject is shown or hidden instead.
            if (root != null)
                root.SetActive(visible);
            else
                gameObject.SetActive(visible);
        }
    }
}
