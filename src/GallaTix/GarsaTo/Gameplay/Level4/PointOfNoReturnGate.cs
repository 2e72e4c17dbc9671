/*
 * Coordinates two flags: _armed limits the panel to one showing per player entry, and
 * _transitionStarted blocks any further entry once the level change begins. Awake takes control
 * away from GoToLevelEntryPoint by disabling it, so the level changes only when the panel runs
 * StartTransition as its success continuation. The showdown sprite sent to the panel is chosen
 * from the gender settings. If no entry point is found, StartTransition clears its flag so a later
 * confirm can try again.
 */
using GallaTix.GarsaTo.Controls;
using MoreMountains.TopDownEngine;
using UnityEngine;

namespace GallaTix.GarsaTo.Gameplay.Level4
{
    /// <summary>
    /// Trigger on the final-level gate. When the player walks onto the gate,
    /// opens the shared NPC decision panel with the point-of-no-return warning.
    /// Confirming starts the level transition through the configured
    /// GoToLevelEntryPoint; declining lets the player keep exploring.
    /// Re-entry is suppressed until the player has stepped out of the trigger,
    /// and is permanently disabled once the transition has started.
    /// </summary>
    [RequireComponent(typeof(Collider2D))]
    public class PointOfNoReturnGate : MonoBehaviour
    {
        private const string DecisionPanelObjectName = "DecisionPanel-NPC";

        [Header("Decision Panel")]
        [SerializeField] private NPCOfferDecisionPanel decisionPanel;
        /// <summary>
        /// A genderSelection of 1 picks femaleShowdown; any other value, or missing settings, picks
        /// maleShowdown.
        /// </summary>
        [SerializeField] private CharacterGenderSelectedSO genderSettings;
        [TextArea]
        [SerializeField] private string warningTitle = "¡Punto de no retorno! Tras tu paso por el Reino del Fuego, llega la noticia: Taida ha invadido el Reino del Sol. ¿Quieres continuar?";
        [SerializeField] private UnityEngine.Sprite maleShowdown;
        [SerializeField] private UnityEngine.Sprite femaleShowdown;
        [SerializeField] private UnityEngine.Sprite darkFrame;
        [SerializeField] private UnityEngine.Sprite lightFrame;

        public Sprite SelectedShowdown =>
            genderSettings != null && genderSettings.genderSelection == 1
                ? femaleShowdown
                : maleShowdown;

        [Header("Transition")]
        [SerializeField] private GoToLevelEntryPoint goToLevelEntryPoint;
        [TextArea]
        [SerializeField] private string confirmNarration = "Cash dejó atrás el Reino del Fuego. Taida había invadido el Reino del Sol; había llegado el momento de enfrentarlo.";
        [SerializeField] private float confirmNarrationDuration = 5f;

        private bool _armed = true;
        private bool _transitionStarted;

        private void Awake()
        {
            if (goToLevelEntryPoint == null)
            {
                // Falls back to an entry point on the same GameObject when none is assigned.
                goToLevelEntryPoint = GetComponent<GoToLevelEntryPoint>();
            }

            // Keep GoToLevelEntryPoint from transitioning on its own; the gate
            // triggers the transition itself through StartTransition().
            if (goToLevelEntryPoint != null)
            {
                goToLevelEntryPoint.AutoActivation = false;
                goToLevelEntryPoint.enabled = false;
            }
        }

        private void OnTriggerEnter2D(Collider2D collision)
        {
            if (!_armed || _transitionStarted || !IsPlayerCollider(collision)) return;

            NPCOfferDecisionPanel panel = ResolveDecisionPanel();
            if (panel == null)
            {
                Debug.LogWarning($"{name}: No NPCOfferDecisionPanel referenced and no DecisionPanel-NPC found in the scene.", this);
                return;
            }
            // An already open panel leaves the gate armed, but because enter fires once per entry,
            // the player must step out and back in to get the warning.
            if (panel.IsOpen) return;

            // Disarmed before showing, so re-entering the trigger while the panel is up cannot
            // open it again.
            _armed = false;
            panel.ShowPointOfNoReturn(
                warningTitle,
                SelectedShowdown,
                darkFrame,
                lightFrame,
                OnConfirm,
                OnDecline,
                confirmNarration,
                null,
                confirmNarrationDuration,
                StartTransition);
        }

        private void OnTriggerExit2D(Collider2D collision)
        {
            if (!IsPlayerCollider(collision)) return;
            // Re-arms on exit only; after the transition starts, exit leaves the gate disarmed for
            // good.
            if (!_transitionStarted) _armed = true;
        }

        private bool OnConfirm()
        {
            // The panel runs StartTransition as its success continuation.
            return true;
        }

        private void OnDecline()
        {
            // The gate re-arms once the player leaves the trigger.
        }

        private void StartTransition()
        {
            // Makes a second continuation call a no-op once the transition is under way.
            if (_transitionStarted) return;
            _transitionStarted = true;

            if (goToLevelEntryPoint == null)
            {
                Debug.LogWarning($"{name}: No GoToLevelEntryPoint found on the gate; cannot transition.", this);
                // Cleared so a later confirm can retry, though the gate stays disarmed until the
                // player leaves the trigger.
                _transitionStarted = false;
                return;
            }

            // The entry point was disabled in Awake; the transition starts through this direct
            // call.
            goToLevelEntryPoint.GoToNextLevel();
        }

        private NPCOfferDecisionPanel ResolveDecisionPanel()
        {
            if (decisionPanel != null) return decisionPanel;
            if (NPCOfferDecisionPanel.Instance != null)
            {
                decisionPanel = NPCOfferDecisionPanel.Instance;
                return decisionPanel;
            }

            GameObject panelObject = GameObject.Find(DecisionPanelObjectName);
            if (panelObject != null && panelObject.TryGetComponent(out NPCOfferDecisionPanel panel))
            {
                decisionPanel = panel;
                return decisionPanel;
            }

            return null;
        }

        private static bool IsPlayerCollider(Collider2D collision)
        {
            if (collision == null) return false;
            if (collision.CompareTag("Player")) return true;
            // Matches child colliders whose attached rigidbody is tagged Player, as well as
            // directly tagged colliders.
            return collision.attachedRigidbody != null && collision.attachedRigidbody.CompareTag("Player");
        }
    }
}
