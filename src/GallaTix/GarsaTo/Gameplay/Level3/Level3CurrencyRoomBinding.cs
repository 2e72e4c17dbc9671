/*
 * Ties a TopDownEngine Room to a currency context. While the player is in the room, this component
 * is registered as a currency source with the LevelCurrencyContextController singleton, and it is
 * unregistered on exit or when disabled. Room events drive registration. OnEnable and a Start
 * delayed by one frame also register if the room is already current. The _registered flag makes
 * repeated enter and exit calls harmless.
 */
using System.Collections;
using MoreMountains.TopDownEngine;
using UnityEngine;

namespace GallaTix.GarsaTo.Gameplay.Level3
{
    [DisallowMultipleComponent]
    [RequireComponent(typeof(Room))]
    public class Level3CurrencyRoomBinding : MonoBehaviour
    {
        [SerializeField] private MoneyType currency;
        /// <summary>
        /// Passed through to the controller at registration; what it does is decided there.
        /// </summary>
        [SerializeField] private bool convertCommonWalletOnOrcEntry = true;

        private Room _room;
        /// <summary>
        /// True only while a registration went through to a live controller. It turns duplicate
        /// enter or exit calls into no-ops.
        /// </summary>
        private bool _registered;

        private void Awake()
        {
            _room = GetComponent<Room>();
        }

        private void OnEnable()
        {
            AddRoomListeners();
            if (_room != null && _room.CurrentRoom)
                RegisterCurrencySource();
        }

        private void OnDisable()
        {
            RemoveRoomListeners();
            UnregisterCurrencySource();
        }

        private IEnumerator Start()
        {
            // Room visibility can be initialized by the player controller after
            // the private Room.CurrentRoom event, so reconcile on the next frame.
            yield return null;
            if (_room != null && _room.CurrentRoom)
                RegisterCurrencySource();
        }

        private void Reset()
        {
            _room = GetComponent<Room>();
        }

        /// <summary>
        /// Clears the flag without telling the controller, so the next entry event registers again.
        /// </summary>
        public void ReleaseCurrencySource()
        {
            _registered = false;
        }

        private void HandleRoomEntered()
        {
            RegisterCurrencySource();
        }

        private void HandleRoomExited()
        {
            UnregisterCurrencySource();
        }

        private void RegisterCurrencySource()
        {
            if (_registered)
                return;
            LevelCurrencyContextController.Instance?.EnterCurrencySource(
                this,
                currency,
                convertCommonWalletOnOrcEntry);
            // With no controller present the call above is skipped and this stays false, so a
            // later entry event retries.
            _registered = LevelCurrencyContextController.HasActiveInstance;
        }

        private void UnregisterCurrencySource()
        {
            if (!_registered)
                return;
            LevelCurrencyContextController.Instance?.ExitCurrencySource(this);
            _registered = false;
        }

        private void AddRoomListeners()
        {
            if (_room == null)
                _room = GetComponent<Room>();
            if (_room == null)
                return;
            _room.OnPlayerEntersRoomForTheFirstTime.AddListener(HandleRoomEntered);
            // If a first entry raises both this and the first-time event, _registered makes the
            // second call a no-op.
            _room.OnPlayerEntersRoom.AddListener(HandleRoomEntered);
            _room.OnPlayerExitsRoom.AddListener(HandleRoomExited);
        }

        private void RemoveRoomListeners()
        {
            if (_room == null)
                return;
            _room.OnPlayerEntersRoomForTheFirstTime.RemoveListener(HandleRoomEntered);
            _room.OnPlayerEntersRoom.RemoveListener(HandleRoomEntered);
            _room.OnPlayerExitsRoom.RemoveListener(HandleRoomExited);
        }
    }
}
