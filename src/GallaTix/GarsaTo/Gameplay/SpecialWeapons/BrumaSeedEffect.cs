using System;
using UnityEngine;

namespace GallaTix.GarsaTo.Gameplay.SpecialWeapons
{
    /// <summary>
    /// The Bruma special weapon: an effect on the player, not a prefab. Activating it wraps the
    /// player in mist that hides them from enemy AI for activeDuration seconds, or until they
    /// attack or cast; the cooldown starts when the mist ends.
    /// </summary>
    [DisallowMultipleComponent]
    public class BrumaSeedEffect : MonoBehaviour
    {
        public event Action StateChanged;

        [SerializeField, Min(0.1f)] private float activeDuration = 6f;
        [SerializeField, Min(0f)] private float cooldown = 12f;

        private float _endsAt;
        private float _readyAt;
        private bool _coolingDown;

        public bool IsActive { get; private set; }
        public bool IsReady => !IsActive && Time.time >= _readyAt;

        /// <summary>
        /// While active, the share of the mist left; while cooling down, the share recovered; 1
        /// when ready.
        /// </summary>
        public float GaugeNormalized
        {
            get
            {
                if (IsActive)
                    return Mathf.Clamp01((_endsAt - Time.time) / activeDuration);
                return cooldown > 0f ? Mathf.Clamp01(1f - (_readyAt - Time.time) / cooldown) : 1f;
            }
        }

        public float SecondsUntilReady => IsActive
            ? Mathf.Max(0f, _endsAt - Time.time) + cooldown
            : Mathf.Max(0f, _readyAt - Time.time);

        public bool TryActivate()
        {
            if (!IsReady)
                return false;

            IsActive = true;
            _endsAt = Time.time + activeDuration;
            AITargetConcealment.SetHidden(transform, true);
            StateChanged?.Invoke();
            return true;
        }

        public void EndEffect()
        {
            if (!IsActive)
                return;

            IsActive = false;
            _readyAt = Time.time + cooldown;
            _coolingDown = true;
            AITargetConcealment.SetHidden(transform, false);
            StateChanged?.Invoke();
        }

        private void Update()
        {
            if (IsActive && Time.time >= _endsAt)
            {
                EndEffect();
            }
            else if (_coolingDown && IsReady)
            {
                _coolingDown = false;
                StateChanged?.Invoke();
            }
        }

        private void OnDisable()
        {
            EndEffect();
        }
    }
}
