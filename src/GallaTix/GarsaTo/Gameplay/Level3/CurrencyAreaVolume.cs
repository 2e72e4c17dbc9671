/*
 * Tracks which registered players are inside a trigger area and tells
 * LevelCurrencyContextController when the area becomes occupied or empty. Because colliders are
 * counted in a set, several colliders or several players still produce one EnterArea when the
 * first arrives and one ExitArea when the last leaves. Disabling the component reports an exit if
 * anyone was still inside, then forgets them.
 */
using System.Collections.Generic;
using MoreMountains.Tools;
using MoreMountains.TopDownEngine;
using UnityEngine;

namespace GallaTix.GarsaTo.Gameplay.Level3
{
    [RequireComponent(typeof(Collider2D))]
    public class CurrencyAreaVolume : MonoBehaviour
    {
        [SerializeField] private MoneyType currency;

        /// <summary>
        /// Colliders counted as inside; EnterArea and ExitArea fire only when this set goes from
        /// empty to non-empty or back.
        /// </summary>
        private readonly HashSet<Collider2D> _playerCollidersInside = new();

        public MoneyType Currency => currency;

        /// <summary>
        /// Editor Reset hook that marks the collider as a trigger, which the OnTrigger callbacks
        /// below need.
        /// </summary>
        private void Reset()
        {
            var collider = GetComponent<Collider2D>();
            if (collider != null)
            {
                collider.isTrigger = true;
            }
        }

        private void OnDisable()
        {
            if (_playerCollidersInside.Count > 0 && LevelCurrencyContextController.Instance != null)
            {
                LevelCurrencyContextController.Instance.ExitArea(this);
            }

            _playerCollidersInside.Clear();
        }

        private void OnTriggerEnter2D(Collider2D other)
        {
            if (!IsRegisteredPlayer(other))
            {
                return;
            }

            // Read before Add, so a repeated enter by a collider already in the set cannot fire
            // EnterArea again.
            var wasEmpty = _playerCollidersInside.Count == 0;
            _playerCollidersInside.Add(other);

            if (wasEmpty && LevelCurrencyContextController.Instance != null)
            {
                LevelCurrencyContextController.Instance.EnterArea(this);
            }
        }

        private void OnTriggerExit2D(Collider2D other)
        {
            // Remove returns false for colliders that were never counted, such as non-players, so
            // their exits are ignored without repeating the player check.
            if (!_playerCollidersInside.Remove(other))
            {
                return;
            }

            if (_playerCollidersInside.Count == 0 && LevelCurrencyContextController.Instance != null)
            {
                LevelCurrencyContextController.Instance.ExitArea(this);
            }
        }

        private static bool IsRegisteredPlayer(Collider2D other)
        {
            // A collider on any child of the Character counts, but only if that Character is in
            // LevelManager's Players list.
            var character = other != null ? other.GetComponentInParent<Character>() : null;
            if (character == null || !MMSingleton<LevelManager>.HasInstance || LevelManager.Instance.Players == null)
            {
                return false;
            }

            return LevelManager.Instance.Players.Contains(character);
        }
    }
}
