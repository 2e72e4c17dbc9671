/*
 * Plays frame-by-frame sprite animations on one SpriteRenderer, with one serialized sequence per
 * FarmEnemyVisualState. Play switches to the sequence for a state and shows its first frame.
 * Update then advances frames at the sequence's frame rate, either looping or holding on the last
 * frame. SetFacing and SetVisible flip or show the same renderer, and TargetRenderer exposes it to
 * other components such as the hit feedback.
 */
using System;
using UnityEngine;

namespace GallaTix.GarsaTo.Gameplay
{
    [DisallowMultipleComponent]
    [AddComponentMenu("GarsaTo/Enemies/Farm Enemy Sprite Animator")]
    public sealed class FarmEnemySpriteAnimator : MonoBehaviour
    {
        [SerializeField] private SpriteRenderer targetRenderer;
        /// <summary>
        /// True when the unflipped art faces right; SetFacing sets flipX relative to this.
        /// </summary>
        [SerializeField] private bool sourceFacesRight = true;
        [SerializeField] private SpriteSequence idle = new SpriteSequence();
        [SerializeField] private SpriteSequence moving = new SpriteSequence();
        [SerializeField] private SpriteSequence burrowStart = new SpriteSequence();
        [SerializeField] private SpriteSequence buried = new SpriteSequence();
        [SerializeField] private SpriteSequence erupt = new SpriteSequence();
        [SerializeField] private SpriteSequence chargeWindup = new SpriteSequence();
        [SerializeField] private SpriteSequence charging = new SpriteSequence();
        [SerializeField] private SpriteSequence stunned = new SpriteSequence();
        [SerializeField] private SpriteSequence hurt = new SpriteSequence();
        [SerializeField] private SpriteSequence dead = new SpriteSequence();

        /// <summary>
        /// Null until Play accepts a state that has at least one frame; Update does nothing while
        /// it is null.
        /// </summary>
        private SpriteSequence _activeSequence;
        private FarmEnemyVisualState _activeState;
        private float _elapsed;
        private int _frameIndex;

        public FarmEnemyVisualState ActiveState => _activeState;
        public SpriteRenderer TargetRenderer => targetRenderer;

        private void Awake()
        {
            if (targetRenderer == null)
            {
                targetRenderer = GetComponentInChildren<SpriteRenderer>(true);
            }

            // The forced restart shows the first idle frame at once; if idle has no frames,
            // nothing plays until a later Play succeeds.
            Play(FarmEnemyVisualState.Idle, true);
        }

        private void Update()
        {
            // A single-frame sequence needs no timing, so Update returns early for it as well as
            // for an empty one.
            if (_activeSequence == null || _activeSequence.frames == null || _activeSequence.frames.Length <= 1)
            {
                return;
            }

            _elapsed += Time.deltaTime;
            // The frame rate is floored at 0.1 so the frame duration stays finite; at 8 fps each
            // frame lasts 0.125 s.
            float frameDuration = 1f / Mathf.Max(0.1f, _activeSequence.framesPerSecond);
            // A loop rather than a single step catches up after a hitch. For example, a delta of
            // 0.3 s at 8 fps advances two frames and carries 0.05 s forward.
            while (_elapsed >= frameDuration)
            {
                _elapsed -= frameDuration;
                AdvanceFrame();
            }
        }

        public void Play(FarmEnemyVisualState state, bool restart = false)
        {
            // Repeated calls for the current state are ignored unless restart is true, so callers
            // can call Play every frame without resetting the animation.
            if (!restart && _activeSequence != null && _activeState == state)
            {
                return;
            }

            SpriteSequence sequence = ResolveSequence(state);
            // A state with no frames is ignored: the previous animation keeps playing and
            // _activeState stays unchanged.
            if (sequence == null || sequence.frames == null || sequence.frames.Length == 0)
            {
                return;
            }

            _activeState = state;
            _activeSequence = sequence;
            _elapsed = 0f;
            _frameIndex = 0;
            ApplyCurrentFrame();
        }

        public void SetFacing(Vector2 direction)
        {
            // Horizontal components under 0.01 are ignored, so the last facing is kept during
            // near-vertical movement.
            if (targetRenderer == null || Mathf.Abs(direction.x) < 0.01f)
            {
                return;
            }

            bool shouldFaceRight = direction.x >= 0f;
            // For example, with sourceFacesRight true, moving left (x = -1) sets flipX true; with
            // it false, the mapping reverses.
            targetRenderer.flipX = sourceFacesRight ? !shouldFaceRight : shouldFaceRight;
        }

        public void SetVisible(bool visible)
        {
            if (targetRenderer != null)
            {
                targetRenderer.enabled = visible;
            }
        }

        private void AdvanceFrame()
        {
            if (_activeSequence == null || _activeSequence.frames == null || _activeSequence.frames.Length == 0)
            {
                return;
            }

            int lastFrame = _activeSequence.frames.Length - 1;
            // At the last frame a looping sequence wraps to 0, while a non-looping one stays on
            // the last frame and keeps reapplying it.
            if (_frameIndex >= lastFrame)
            {
                _frameIndex = _activeSequence.loop ? 0 : lastFrame;
            }
            else
            {
                _frameIndex++;
            }

            ApplyCurrentFrame();
        }

        private void ApplyCurrentFrame()
        {
            if (targetRenderer == null || _activeSequence == null || _activeSequence.frames == null)
            {
                return;
            }

            // A null entry in frames is skipped, leaving the previous sprite on screen.
            if (_frameIndex >= 0 && _frameIndex < _activeSequence.frames.Length
                && _activeSequence.frames[_frameIndex] != null)
            {
                targetRenderer.sprite = _activeSequence.frames[_frameIndex];
            }
        }

        /// <summary>
        /// Idle and any state not listed fall through to the idle sequence.
        /// </summary>
        private SpriteSequence ResolveSequence(FarmEnemyVisualState state)
        {
            switch (state)
            {
                case FarmEnemyVisualState.Moving:
                    return moving;
                case FarmEnemyVisualState.BurrowStart:
                    return burrowStart;
                case FarmEnemyVisualState.Buried:
                    return buried;
                case FarmEnemyVisualState.Erupt:
                    return erupt;
                case FarmEnemyVisualState.ChargeWindup:
                    return chargeWindup;
                case FarmEnemyVisualState.Charging:
                    return charging;
                case FarmEnemyVisualState.Stunned:
                    return stunned;
                case FarmEnemyVisualState.Hurt:
                    return hurt;
                case FarmEnemyVisualState.Dead:
                    return dead;
                default:
                    return idle;
            }
        }

        /// <summary>
        /// Min on framesPerSecond limits only the Inspector value, so Update clamps the rate again
        /// at runtime.
        /// </summary>
        [Serializable]
        private sealed class SpriteSequence
        {
            public Sprite[] frames;
            [Min(0.1f)] public float framesPerSecond = 8f;
            public bool loop = true;
        }
    }
}
