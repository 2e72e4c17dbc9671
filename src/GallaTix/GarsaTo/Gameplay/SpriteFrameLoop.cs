/*
 * Cycles a serialized sprite array on the attached SpriteRenderer at a fixed frame rate. Enabling
 * restarts at frame 0, and Update advances one frame each time the scheduled time passes, wrapping
 * at the end. An array with fewer than two frames never advances.
 */
using UnityEngine;

namespace GallaTix.GarsaTo.Gameplay
{
    /// <summary>
    /// Loops an authored frame stack on a sprite renderer, seven frames per second by default.
    /// </summary>
    [RequireComponent(typeof(SpriteRenderer))]
    public sealed class SpriteFrameLoop : MonoBehaviour
    {
        [SerializeField, Min(0.01f)] private float framesPerSecond = 7f;
        [SerializeField] private Sprite[] frames;

        private SpriteRenderer _renderer;
        private int _frameIndex;
        private float _nextFrameTime;

        private void Awake()
        {
            _renderer = GetComponent<SpriteRenderer>();
            ApplyFrame(0);
        }

        private void OnEnable()
        {
            _frameIndex = 0;
            _nextFrameTime = Time.time + GetFrameDuration();
            ApplyFrame(_frameIndex);
        }

        private void Update()
        {
            // An empty or single-frame array stays on its applied frame.
            if (frames == null || frames.Length < 2 || Time.time < _nextFrameTime)
            {
                return;
            }

            // Wraps back to 0 after the last frame; the next deadline is measured from the current
            // time, so a slow frame delays the loop instead of skipping frames.
            _frameIndex = (_frameIndex + 1) % frames.Length;
            _nextFrameTime = Time.time + GetFrameDuration();
            ApplyFrame(_frameIndex);
        }

        /// <summary>
        /// For example, 7 fps gives about 0.143 s per frame; the 0.01 floor keeps the division
        /// finite.
        /// </summary>
        private float GetFrameDuration() => 1f / Mathf.Max(0.01f, framesPerSecond);

        private void ApplyFrame(int index)
        {
            if (_renderer == null || frames == null || frames.Length == 0)
            {
                return;
            }

            // Clamps the index so a shorter array assigned at runtime cannot go out of range.
            _renderer.sprite = frames[Mathf.Clamp(index, 0, frames.Length - 1)];
        }
    }
}
