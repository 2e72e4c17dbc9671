/*
 * Sells a timed hotel booking and gates the hotel entrance by it. TryBook checks that the clock,
 * wallet, persistence and players are ready, then takes the fee and confirms the wallet dropped by
 * exactly that amount. It then stores an expiry in game minutes and saves the clock, wallet and
 * this object in one batch. Each LateUpdate compares the expiry with the clock's total minutes and
 * enables or disables the entrance teleporter and its trigger. The teleporter subclass rechecks
 * the booking before acting, and the booking struct is saved and loaded as JSON.
 */
using System;
using GallaTix.GarsaTo.Audio;
using GallaTix.GarsaTo.Handlers;
using MoreMountains.InventoryEngine;
using MoreMountains.TopDownEngine;
using MoreMountains.Tools;
using UnityEngine;
using PixelCrushers.DialogueSystem;

namespace GallaTix.GarsaTo.Gameplay
{
    /// <summary>
    /// Reserva persistente de hotel: una vez pagada permanece activa hasta que
    /// vence el tiempo de juego reservado. TimeOfDay se lee para calcular el
    /// vencimiento.
    /// </summary>
    public class HotelBookingController : MMPersistentBase
    {
        [SerializeField] private TimeOfDayHandler   clock;
        [SerializeField] private HotelBookingTeleporter entrance;
        [SerializeField] private Collider2D          entranceTrigger;
        [SerializeField] private BedController       bedController;

        [SerializeField, Min(1)]   private int   nightlyFee    = 100;
        [SerializeField, Min(1f)] private float bookingHours  = 24f;

        /// <summary>
        /// The only state written by OnSave; its default value, with booked false, means no
        /// booking.
        /// </summary>
        private BookingData _booking;

        [Serializable]
        private struct BookingData
        {
            public bool   booked;
            /// <summary>
            /// Expiry in the clock's total game minutes: booking at minute 1000 with 24 hours gives
            /// 1000 + 1440 = 2440.
            /// </summary>
            public double expiresAtGameMinute;
        }

        public int   NightlyFee    => Mathf.Max(1, nightlyFee);
        public float BookingHours  => Mathf.Max(1f, bookingHours);
        public bool HasActiveBooking => clock != null
                                        && clock.IsClockReady
                                        && IsActiveAt(_booking.booked,
                                                      _booking.expiresAtGameMinute,
                                                      clock.TotalGameMinutes);

        public double RemainingGameMinutes => HasActiveBooking
            ? Math.Max(0d, _booking.expiresAtGameMinute - clock.TotalGameMinutes)
            : 0d;

        /// <summary>
        /// NaN or infinite values and a negative now all count as inactive. Expiry must be strictly
        /// later, so at now 2440 a 2440 expiry has already lapsed.
        /// </summary>
        public static bool IsActiveAt(bool booked, double expiry, double now)
        {
            return booked && !double.IsNaN(expiry) && !double.IsInfinity(expiry)
                && !double.IsNaN(now) && !double.IsInfinity(now)
                && now >= 0d && expiry > now;
        }

        private void Awake()
        {
            ResolveDependencies();
            // Starts closed; LateUpdate opens access once the clock is ready and a booking is
            // active.
            ApplyAccess(false);
        }

        private void LateUpdate()
        {
            // Dependencies are retried every frame because the clock or bed may be found later;
            // each lookup runs only while its reference is null.
            ResolveDependencies();
            RefreshAccess();
        }

        private void OnDisable() => ApplyAccess(false);

        private void ResolveDependencies()
        {
            if (clock == null) clock = FindFirstObjectByType<TimeOfDayHandler>();
            if (bedController == null) bedController = FindFirstObjectByType<BedController>();
        }

        public void RefreshAccess() => ApplyAccess(HasActiveBooking);

        private void ApplyAccess(bool allowed)
        {
            if (entrance != null)
            {
                entrance.Activable = allowed;
                entrance.enabled   = allowed;
            }
            if (entranceTrigger != null) entranceTrigger.enabled = allowed;
        }

        public bool TryBook(out string failure)
        {
            ResolveDependencies();
            failure = string.Empty;

            if (HasActiveBooking)
            {
                failure = "Tu reserva todavía está vigente. No necesitas pagar otra noche.";
                return false;
            }

            // A persistence manager that isn't the extended type yields null and is treated as not
            // ready.
            var persistence = MMPersistentSingleton<MMPersistenceManager>.Instance
                as MMPersistanceManagerExtended;
            var money       = MoneyHandler.instance;
            int coinsBefore = 0;
            // Every service that the payment and save need must be present. The coin count read
            // here is kept to verify the deduction.
            if (clock == null || !clock.IsClockReady || persistence == null
                || string.IsNullOrEmpty(GetGuid()) || money == null
                || !money.TryGetCoinsQuantity(out coinsBefore)
                || !LevelManager.HasInstance || LevelManager.Instance.Players == null
                || LevelManager.Instance.Players.Count == 0)
            {
                failure = "La recepción aún no está lista. Inténtalo de nuevo en un momento.";
                return false;
            }

            if (coinsBefore < NightlyFee)
            {
                failure = $"Necesitas {NightlyFee} monedas para reservar una noche.";
                return false;
            }

            money.LessMoney(NightlyFee, ItemSourceType.NPC);
            // The booking is recorded only if the wallet dropped by exactly the fee, for example
            // from 250 to 150 for a fee of 100.
            if (!money.TryGetCoinsQuantity(out int coinsAfter)
                || coinsAfter != coinsBefore - NightlyFee)
            {
                failure = "No se pudo completar el pago. Tu reserva no se ha activado.";
                return false;
            }

            // Written before the batch so that the save below includes the new booking.
            _booking = new BookingData
            {
                booked = true,
                expiresAtGameMinute = clock.TotalGameMinutes + (BookingHours * 60d)
            };
            // The clock, wallet and booking are saved inside one batch; finally closes the batch
            // even if a save step throws.
            MMSaveLoadManagerMethodJson.BeginBatch();
            try
            {
                clock.SaveHour();
                money.RequestWalletPersistence();
                persistence.SavePersistentObject(this);
                persistence.RequestDiskFlush();
            }
            finally
            {
                MMSaveLoadManagerMethodJson.EndBatch();
            }
            // Opens the entrance now instead of waiting for the next LateUpdate.
            RefreshAccess();
            return true;
        }

        public void TrySleep()
        {
            // Sleeping is allowed only during an active booking; otherwise a 4-second alert is
            // shown.
            if (!HasActiveBooking)
            {
                DialogueManager.ShowAlert(
                    "Tu reserva ha vencido. Habla con el recepcionista para pagar otra noche.",
                    4f);
                return;
            }

            if (bedController != null) bedController.SetSleep();
        }

        public override string OnSave() => JsonUtility.ToJson(_booking);

        public override void OnLoad(string data)
        {
            // Missing data loads as no booking. Access then closes until LateUpdate re-evaluates
            // it against the clock.
            _booking = string.IsNullOrEmpty(data)
                ? new BookingData()
                : JsonUtility.FromJson<BookingData>(data);
            ApplyAccess(false);
        }
    }

    /// <summary>
    /// Teleporter de la entrada del hotel: sólo se activa mientras la reserva
    /// está vigente.
    /// </summary>
    public class HotelBookingTeleporter : Teleporter
    {
        [SerializeField] private HotelBookingController booking;

        /// <summary>
        /// Both the button action and the teleport itself recheck the booking, so an expiry between
        /// frames blocks entry even while the teleporter is still activable.
        /// </summary>
        public override void TriggerButtonAction()
        {
            if (booking != null && booking.HasActiveBooking)
                base.TriggerButtonAction();
        }

        protected override void Teleport(GameObject character)
        {
            if (booking != null && booking.HasActiveBooking)
                base.Teleport(character);
        }
    }
}
