/*
 * Tracks which currency the player currently earns in a level by storing each active currency
 * source (areas, room bindings or any Unity object) with its currency. Each enter or exit
 * recalculates the result: Orc wins if any active source is Orc, otherwise Common, and the result
 * is pushed to EarningCurrencyState. Enabling registers the static Instance and resets to Common;
 * disabling clears all sources, resets to Common and deactivates the level context. Entering a
 * room binding can drop other room sources, and entering an Orc source can optionally open a
 * wallet conversion prompt, which is suppressed for a few frames after leaving another Orc source.
 */
using System;
using System.Collections.Generic;
using GallaTix.GarsaTo.Handlers;
using UnityEngine;
using UnityEngine.Serialization;

namespace GallaTix.GarsaTo.Gameplay.Level3
{
    [DisallowMultipleComponent]
    public class LevelCurrencyContextController : MonoBehaviour
    {
        [Tooltip("Legacy automatic prompt. Keep disabled when dedicated exchange NPCs are present.")]
        [SerializeField] private bool allowAutomaticCurrencyConversionPrompts;

        [Header("Default wallet conversion")]
        [FormerlySerializedAs("convertCommonWalletOnOrcEntry")]
        [SerializeField] private bool convertCommonWalletOnOrcEntryByDefault = true;
        /// <summary>
        /// Number of frames after an Orc exit during which a new Orc entry does not prompt; with 2,
        /// the exit frame and the next two frames are suppressed.
        /// </summary>
        [SerializeField, Min(0)] private int sameCurrencyTransitionPromptSuppressionFrames = 2;

        [Header("Room sources")]
        [Tooltip("The player can only stand in one room at a time, so entering a room drops every other room currency source. Without this, a teleporter that doesn't fire its room exit event leaves the previous room registered and the HUD stuck on that room's currency.")]
        [SerializeField] private bool roomCurrencySourcesAreExclusive = true;

        /// <summary>
        /// Keyed by source object, so the same source entering twice only updates its currency
        /// instead of adding a second entry.
        /// </summary>
        private readonly Dictionary<UnityEngine.Object, MoneyType> _activeCurrencySources = new();
        /// <summary>
        /// Stale room sources are collected here first because the dictionary cannot be changed
        /// while its keys are being enumerated.
        /// </summary>
        private readonly List<UnityEngine.Object> _staleRoomSourceBuffer = new();

        private MoneyType _lastExitedCurrency;
        /// <summary>
        /// Stays -1 until a tracked source exits.
        /// </summary>
        private int _lastCurrencyExitFrame = -1;

        public static LevelCurrencyContextController Instance { get; private set; }
        public MoneyType CurrentEarningCurrency { get; private set; }
        public static bool HasActiveInstance => Instance != null && Instance.isActiveAndEnabled;

        private void OnEnable()
        {
            // The most recently enabled controller becomes Instance; OnDisable clears it only if
            // it still points to this one.
            Instance = this;
            _activeCurrencySources.Clear();
            EarningCurrencyState.ActivateLevelContext();
            SetCurrency(MoneyType.Common);
        }

        private void OnDisable()
        {
            _activeCurrencySources.Clear();
            SetCurrency(MoneyType.Common);
            EarningCurrencyState.DeactivateLevelContext();

            if (Instance == this)
                Instance = null;
        }

        public void EnterArea(CurrencyAreaVolume area)
        {
            if (area == null)
                return;

            // Areas always use the component-wide default for converting the common wallet on Orc
            // entry.
            EnterCurrencySource(area, area.Currency, convertCommonWalletOnOrcEntryByDefault);
        }

        public void ExitArea(CurrencyAreaVolume area)
        {
            if (area == null)
                return;

            ExitCurrencySource(area);
        }

        public void EnterCurrencySource(UnityEngine.Object source, MoneyType currency, bool convertCommonWalletOnOrcEntry)
        {
            if (source == null)
                return;

            // Both values are captured before the dictionary changes, so the prompt check can tell
            // a fresh entry from a re-entry and a switch into Orc from staying in Orc.
            var added = !_activeCurrencySources.ContainsKey(source);
            var previousCurrency = CurrentEarningCurrency;

            // Only one room is ever occupied, so a new room source replaces any
            // stale ones instead of waiting on a room exit that may not fire.
            if (source is Level3CurrencyRoomBinding enteredRoom)
                ReleaseOtherRoomSources(enteredRoom);

            _activeCurrencySources[source] = currency;
            var resolvedCurrency = RecalculateCurrency();

            if (ShouldPromptForOrcConversion(added, currency, previousCurrency, resolvedCurrency, convertCommonWalletOnOrcEntry))
                Level3CurrencyConversionPromptController.Instance?.PromptForCurrentWallet();
        }

        public void ExitCurrencySource(UnityEngine.Object source)
        {
            if (source == null)
                return;

            // Only tracked sources record an exit for prompt suppression; an unknown source still
            // triggers a recalculation.
            if (_activeCurrencySources.TryGetValue(source, out var sourceCurrency))
            {
                _lastExitedCurrency = sourceCurrency;
                _lastCurrencyExitFrame = Time.frameCount;
            }

            _activeCurrencySources.Remove(source);
            RecalculateCurrency();
        }

        private void ReleaseOtherRoomSources(Level3CurrencyRoomBinding enteredRoom)
        {
            if (!roomCurrencySourcesAreExclusive)
                return;

            _staleRoomSourceBuffer.Clear();

            foreach (var source in _activeCurrencySources.Keys)
            {
                if (source is Level3CurrencyRoomBinding roomSource && roomSource != enteredRoom)
                    _staleRoomSourceBuffer.Add(source);
            }

            for (var i = 0; i < _staleRoomSourceBuffer.Count; i++)
            {
                var source = _staleRoomSourceBuffer[i];
                // Removed before the binding is told to release, so a call back into
                // ExitCurrencySource finds nothing to remove.
                _activeCurrencySources.Remove(source);
                ((Level3CurrencyRoomBinding)source).ReleaseCurrencySource();
            }

            _staleRoomSourceBuffer.Clear();
        }

        private MoneyType RecalculateCurrency()
        {
            // Example: {area: Common, room: Orc} resolves to Orc; after the room exits, {area:
            // Common} resolves to Common, as does an empty set.
            foreach (var currency in _activeCurrencySources.Values)
            {
                if (currency != MoneyType.Orc)
                    continue;

                SetCurrency(MoneyType.Orc);
                return MoneyType.Orc;
            }

            SetCurrency(MoneyType.Common);
            return MoneyType.Common;
        }

        private bool ShouldPromptForOrcConversion(
            bool added,
            MoneyType enteredCurrency,
            MoneyType previousCurrency,
            MoneyType currentCurrency,
            bool convertCommonWalletOnOrcEntry)
        {
            // A prompt needs all of these: a newly added source, prompts enabled globally and for
            // this entry, an Orc source that switched the result from non-Orc to Orc, and no Orc
            // exit in the last few frames.
            return added
                   && allowAutomaticCurrencyConversionPrompts
                   && convertCommonWalletOnOrcEntry
                   && enteredCurrency == MoneyType.Orc
                   && previousCurrency != MoneyType.Orc
                   && currentCurrency == MoneyType.Orc
                   && !RecentlyExitedOrcCurrencySource();
        }

        private bool RecentlyExitedOrcCurrencySource()
        {
            if (_lastExitedCurrency != MoneyType.Orc)
                return false;

            var frameSinceExit = Time.frameCount - _lastCurrencyExitFrame;
            // Example: an Orc exit at frame 100 suppresses entries at frames 100 to 102 with the
            // default of 2, but frame 103 prompts; a negative difference never suppresses.
            return frameSinceExit >= 0 && frameSinceExit <= sameCurrencyTransitionPromptSuppressionFrames;
        }

        private void SetCurrency(MoneyType currency)
        {
            CurrentEarningCurrency = currency;
            EarningCurrencyState.Set(currency);
        }
    }
}
