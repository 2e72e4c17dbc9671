/*
 * Runs the hotel reception. Player colliders entering its trigger are tracked, and each Update
 * shows a proximity subtitle with either the price or the booking's remaining time. Releasing
 * Interact, or tapping the subtitle, opens the shared decision panel, whose confirm callback calls
 * TryBook on the booking controller. Once the panel opens or closes, the prompt stays hidden until
 * every player has left the trigger and one enters again. The held Interact button must also be
 * let go before another release counts.
 */
using System;
using System.Collections.Generic;
using GallaTix.GarsaTo.Audio;
using GallaTix.GarsaTo.Controls;
using MoreMountains.TopDownEngine;
using PixelCrushers.DialogueSystem;
using UnityEngine;

namespace GallaTix.GarsaTo.Gameplay
{
    /// <summary>
    /// Shows the receptionist's proximity subtitle and opens the booking panel
    /// when the player interacts with it.
    /// </summary>
    public class HotelReceptionistInteractable : MonoBehaviour
    {
        [SerializeField] private string speakerName = "Recepcionista";
        [SerializeField] private Sprite speakerPortrait;
        [SerializeField] private HotelBookingController booking;
        [SerializeField] private NPCOfferDecisionPanel decisionPanel;
        [SerializeField] private Sprite roomIcon;
        [SerializeField] private KeyCode interactKey = KeyCode.X;
        [SerializeField] private SpriteRenderer bubbleSprite;

        /// <summary>
        /// Player colliders currently inside the trigger. A player with several colliders adds each
        /// of them, and the prompt stays up while any remain.
        /// </summary>
        private readonly HashSet<Collider2D> _visitors  = new HashSet<Collider2D>();
        private bool   _showingPrompt;
        private bool   _wasBooked;
        private bool   _waitingForRelease;
        private bool   _suppressPromptUntilTriggerReenter;
        private bool   _ownsBookingPanel;
        private string _failure;

        private void Update()
        {
            // Destroyed or deactivated colliders are pruned each frame, so the set does not rely
            // on exit callbacks alone.
            _visitors.RemoveWhere(c => c == null || !c.gameObject.activeInHierarchy);
            // If the panel was closed without this component's callbacks, ownership is released as
            // if it had closed normally.
            if (_ownsBookingPanel && (decisionPanel == null || !decisionPanel.IsOpen))
                OnPanelClosed();

            if (_visitors.Count == 0)
            {
                _suppressPromptUntilTriggerReenter = false;
                HidePrompt();
                return;
            }
            if (booking == null || _suppressPromptUntilTriggerReenter)
            {
                HidePrompt();
                return;
            }
            if (ResolvePanel() != null && decisionPanel.IsOpen)
            {
                HidePrompt();
                return;
            }

            bool hasBooking = booking.HasActiveBooking;
            // A change in booking status hides the subtitle. ShowPrompt returns early while a
            // prompt is shown, so hiding it here lets ShowPrompt rebuild it with the new message.
            if (hasBooking != _wasBooked) HidePrompt();
            _wasBooked = hasBooking;

            ShowPrompt();
            // After the panel opens or closes, the Interact press that caused it must be let go
            // before a new release counts, so one press cannot open the panel twice.
            if (_waitingForRelease)
            {
                if (!FuryInput.IsHeld(FuryInputAction.Interact, interactKey))
                    _waitingForRelease = false;
                return;
            }

            if (FuryInput.WasReleased(FuryInputAction.Interact, interactKey))
                OnPromptTapped();
        }

        private void OnPromptTapped()
        {
            // Una reserva ya activa no se convierte en segundo cobro: el tap
            // sólo cierra la conversación.
            if (booking != null && booking.HasActiveBooking)
            {
                OnPanelClosed();
                return;
            }
            OpenBooking();
        }

        /// <summary>
        /// Abre el panel de reserva si hay un jugador cerca y aún no tiene una
        /// reserva vigente.
        /// </summary>
        public void OpenBooking()
        {
            if (_visitors.Count == 0 || booking == null || booking.HasActiveBooking)
                return;
            NPCOfferDecisionPanel panel = ResolvePanel();
            if (panel == null || panel.IsOpen)
                return;

            // Flags are set before Show, so the prompt stays hidden until the player leaves and
            // re-enters, and the panel's callbacks are known to belong to this receptionist.
            _waitingForRelease = true;
            _suppressPromptUntilTriggerReenter = true;
            _ownsBookingPanel = true;
            HidePrompt();
            // The final callback returns _failure at the moment it is invoked, so it reports
            // whatever message TryBook wrote during ConfirmBooking.
            panel.Show("¿Reservar una noche?",
                booking.NightlyFee.ToString(),
                roomIcon,
                $"Habitación\n{booking.BookingHours:0} horas",
                ConfirmBooking, OnPanelClosed,
                "Tu habitación está lista.",
                $"Reserva por {booking.BookingHours:0} horas",
                2f,
                OnPanelClosed,
                () => _failure);
        }

        private bool ConfirmBooking()
        {
            // Fails with its own message if every player has left the trigger while the panel was
            // open.
            if (_visitors.Count == 0 || booking == null)
            {
                _failure = "Acércate a la recepción para reservar.";
                return false;
            }
            return booking.TryBook(out _failure);
        }

        private NPCOfferDecisionPanel ResolvePanel()
        {
            if (decisionPanel == null)
            {
                // Reuse the panel singleton before falling back to this
                // scene's own panel.
                decisionPanel = NPCOfferDecisionPanel.Instance != null
                    ? NPCOfferDecisionPanel.Instance
                    : FindFirstObjectByType<NPCOfferDecisionPanel>(FindObjectsInactive.Include);
            }
            return decisionPanel;
        }

        /// <summary>
        /// Suppresses the prompt after a response until the player leaves the
        /// receptionist's trigger and enters it again.
        /// </summary>
        private void OnPanelClosed()
        {
            _ownsBookingPanel = false;
            _waitingForRelease = true;
            // Suppression is needed only while a player is still inside; with none, the next entry
            // already counts as re-entering.
            _suppressPromptUntilTriggerReenter = _visitors.Count > 0;
            HidePrompt();
        }

        private void OnTriggerEnter2D(Collider2D other)
        {
            // Only colliders whose parent chain holds a Player-type Character are tracked.
            Character visitor = other.GetComponentInParent<Character>();
            if (visitor != null && visitor.CharacterType == Character.CharacterTypes.Player)
                _visitors.Add(other);
        }

        private void OnTriggerExit2D(Collider2D other)
        {
            _visitors.Remove(other);
            if (_visitors.Count == 0)
            {
                _suppressPromptUntilTriggerReenter = false;
                HidePrompt();
            }
        }

        private void OnDisable()
        {
            // Hides the shared panel only when this receptionist opened it.
            if (_ownsBookingPanel && decisionPanel != null && decisionPanel.IsOpen)
                decisionPanel.Hide();
            _ownsBookingPanel = false;
            _visitors.Clear();
            _suppressPromptUntilTriggerReenter = false;
            HidePrompt();
        }

        private void ShowPrompt()
        {
            if (_showingPrompt || _suppressPromptUntilTriggerReenter
                || booking == null || _visitors.Count == 0
                || ConversationRuntimeGuard.Instance == null)
            {
                return;
            }

            string message;
            if (booking.HasActiveBooking)
            {
                // Remaining minutes are rounded up before they are split, so 90.2 minutes becomes
                // 91 and shows as 01:31.
                int total = (int)Math.Ceiling(booking.RemainingGameMinutes);
                message = $"Tu reserva sigue vigente: {total / 60:00}:{total % 60:00} restantes. Puedes pasar.";
            }
            else
            {
                message = $"Una noche cuesta {booking.NightlyFee} monedas y te da acceso por {booking.BookingHours:0} horas. ¿Quieres una habitación?";
            }

            // Stays false when the guard refuses the subtitle, so the next Update tries again.
            _showingPrompt = ConversationRuntimeGuard.Instance.TryShowProximitySubtitle(
                this,
                nameof(HotelReceptionistInteractable),
                speakerName,
                speakerPortrait,
                message,
                false,
                OnPromptTapped);
            if (bubbleSprite != null) bubbleSprite.gameObject.SetActive(_showingPrompt);
        }

        private void HidePrompt()
        {
            // Hides the manual subtitle only when this receptionist owns it, leaving another
            // speaker's subtitle in place.
            if (ConversationRuntimeGuard.HasInstance
                && ConversationRuntimeGuard.Instance.IsCurrentManualSubtitleOwner(this))
            {
                ConversationRuntimeGuard.Instance.HideManualSubtitle(this);
            }
            _showingPrompt = false;
            if (bubbleSprite != null) bubbleSprite.gameObject.SetActive(false);
        }
    }
}
