/*
 * Drives the visual feedback for a boss across its phases. Awake builds an aura child under the
 * visual root that holds a ring line, an eight-point sigil line and an Animator, and creates a
 * TaidaBattleJuice that is ticked every frame. Callers pick a look with Show or PlayDeath, and the
 * smaller public methods pass straight through to the juice object. Update also watches the Health
 * component to report hits and runs the death fade. Disabling the component resets everything and
 * hides the aura.
 */
using System.Collections.Generic;
using MoreMountains.TopDownEngine;
using UnityEngine;
using UnityEngine.Rendering;

namespace GallaTix.GarsaTo.Gameplay
{
    public sealed class TaidaPhasePresentation : MonoBehaviour
    {
        [SerializeField] private Transform visualRoot;
        [SerializeField] private Material cueMaterial;
        [SerializeField] private RuntimeAnimatorController auraController;
        [Tooltip("Snap, shield break, recovery, three phase loops, meteor warning, ground rumble, death, impact.")]
        [SerializeField] private AudioClip[] battleSounds;
        private TaidaBattleJuice _juice;
        private Health _health;
        private float _previousHealth;
        private Animator _animator;
        private GameObject _aura;
        private LineRenderer _ring, _sigil;
        private float _deathElapsed = -1f;

        /// <summary>
        /// Phase 2 maps to pink and phase 1 to violet; every other value, such as 0 or 3, maps to
        /// orange.
        /// </summary>
        public static Color PhaseColor(int phase)
        {
            return phase == 2 ? new Color(1f, .25f, .7f, .9f) : phase == 1 ? new Color(.55f, .3f, 1f, .8f) : new Color(1f, .55f, .12f, .95f);
        }

        private void Awake()
        {
            _health = GetComponent<Health>();
            _previousHealth = _health.CurrentHealth;
            _juice = new TaidaBattleJuice(transform, visualRoot, cueMaterial, battleSounds);
            _aura = new GameObject("Taida additional phase aura");
            _aura.transform.SetParent(visualRoot, false);
            _aura.transform.localPosition = Vector3.up * .4f;
            SortingGroup sortingGroup = GetComponent<SortingGroup>();
            _ring = BossCombatCueVisuals.CreateLine("Ring", _aura.transform, cueMaterial, sortingGroup);
            _ring.useWorldSpace = false; BossCombatCueVisuals.SetRing(_ring, Vector3.zero, .85f);
            _sigil = BossCombatCueVisuals.CreateLine("Sigil", _aura.transform, cueMaterial, sortingGroup);
            _sigil.useWorldSpace = false; _sigil.loop = true; _sigil.positionCount = 8;
            // Alternating radii of 1.1 and 0.9 every 45 degrees give a looped star shape: vertex 0
            // sits at (0, 1.1) and vertex 1 at about (-0.64, 0.64).
            for (int i = 0; i < 8; i++) _sigil.SetPosition(i, Quaternion.Euler(0f, 0f, i * 45f) * Vector3.up * (i % 2 == 0 ? 1.1f : .9f));
            _animator = _aura.AddComponent<Animator>(); _animator.runtimeAnimatorController = auraController;
            // The aura starts hidden, so nothing shows until Show or PlayDeath runs.
            ResetPresentation();
        }

        public void Show(int phase, bool exposed = false)
        {
            if (_aura == null) return;
            // Clearing the death timer stops a running fade from overwriting the new colors. The
            // sigil appears only from phase 2 onward and not while exposed.
            _deathElapsed = -1f; _juice?.Phase(phase, exposed); _aura.SetActive(true); _ring.enabled = true; _sigil.enabled = phase >= 2 && !exposed;
            Color color = exposed ? new Color(.2f, 1f, .85f, 1f) : PhaseColor(phase);
            _ring.startColor = _ring.endColor = _sigil.startColor = _sigil.endColor = color;
            // An animator that is not initialized is rebound before the state is played from its
            // start. The state is ShieldBreak when exposed, otherwise "Phase" plus the number,
            // such as Phase1.
            if (!_animator.isInitialized) _animator.Rebind(); _animator.Play(exposed ? "ShieldBreak" : "Phase" + phase, 0, 0f);
        }

        public void PlayDeath()
        {
            if (_aura == null) return;
            _aura.SetActive(true); _ring.enabled = _sigil.enabled = true; _ring.startColor = _ring.endColor = _sigil.startColor = _sigil.endColor = Color.white;
            // Setting the elapsed time to zero starts the fade that Update advances.
            if (!_animator.isInitialized) _animator.Rebind(); _animator.Play("DeathRelease", 0, 0f); _deathElapsed = 0f; _juice?.Death();
        }
        public void TrackEyes(IReadOnlyList<Health> eyes) { _juice?.TrackEyes(eyes); }
        public void RefreshEyes() { _juice?.UpdateEyes(); }
        public void ShieldBreak() { _juice?.ShieldBreak(); }
        public void RecoveryWarning() { _juice?.Recover(); }
        public void WarnHazard(GameObject owner, bool meteor) { _juice?.WarnHazard(owner, meteor); }
        public void ClearHazardCues() { _juice?.ClearHazards(); }

        private void Update()
        {
            _juice?.Tick(Time.deltaTime);
            if (_health != null)
            {
                // A hit counts only when health fell since the last frame, is still above zero,
                // and the Health is not immune. The stored value is refreshed every frame, so each
                // drop is reported once.
                if (_health.CurrentHealth > 0f && _health.CurrentHealth < _previousHealth && !_health.ImmuneToDamage) _juice?.Hit();
                _previousHealth = _health.CurrentHealth;
            }
            if (_deathElapsed < 0f) return;
            // Alpha falls linearly over 2.4 seconds: it is 0.75 at 0.6 s and 0.5 at 1.2 s, and the
            // aura is hidden once 2.4 s is reached.
            _deathElapsed += Time.deltaTime; Color color = Color.white; color.a = Mathf.Clamp01(1f - _deathElapsed / 2.4f); _ring.startColor = _ring.endColor = _sigil.startColor = _sigil.endColor = color;
            if (_deathElapsed >= 2.4f) _aura.SetActive(false);
        }
        /// <summary>
        /// Re-reading the current health here stops a change made while disabled from being counted
        /// as a hit later.
        /// </summary>
        public void ResetPresentation() { _deathElapsed = -1f; _juice?.Reset(); if (_health != null) _previousHealth = _health.CurrentHealth; if (_aura != null) _aura.SetActive(false); }
        private void OnDisable() { ResetPresentation(); }
    }
}
