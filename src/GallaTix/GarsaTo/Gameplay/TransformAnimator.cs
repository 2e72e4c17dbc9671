/*
 * Plays one looping ambient motion on a target transform while the component is enabled and
 * returns the target to its starting pose when disabled. Awake picks the target, can set the
 * target's layout element to ignore its layout group, and captures the starting local position,
 * rotation and scale. OnEnable starts Play at once or after a random delay, and Play either starts
 * LeanTween ping-pong loops around the captured values or turns on the spin flag. Update applies
 * the spin each frame. OnDisable cancels a pending start and calls Stop, which ends the motion and
 * restores the captured pose.
 */
using UnityEngine;
using UnityEngine.UI;

namespace GallaTix.GarsaTo.Gameplay
{
    /// <summary>
    /// Loops a small, ambient tween on this object's transform using LeanTween: a sway, float,
    /// spin, bob, pulse, swing, drift, breathe, or wobble. Each animation picks its own timing so it reads correctly by default.
    /// </summary>
    public class TransformAnimator : MonoBehaviour
    {
        [Header("Animation")]
        [SerializeField] private TransformAnimationType animationType = TransformAnimationType.Float;
        /// <summary>
        /// Tweens use period = 1 / max(speed, 0.01), so speed 2 gives 0.5 s and speed 0 gives 100
        /// s. Spin uses speed directly, so 0 stops it and a negative value reverses it.
        /// </summary>
        [SerializeField] private float speed = 1f;
        [SerializeField] private float intensity = 1f;

        [Header("Options")]
        [Tooltip("Offset the start of the animation by a random amount — desynchronizes groups of the same object.")]
        [SerializeField] private bool randomizeOffset = true;
        [Tooltip("Maximum random delay in seconds before the animation starts.")]
        [SerializeField] private float maxRandomOffset = 1.5f;
        /// <summary>
        /// Left empty, this defaults to the object's own transform in Awake.
        /// </summary>
        [SerializeField] private Transform animationTarget;
        [Tooltip("Enable when this animator lives on a UI element inside a Vertical / Horizontal / Grid Layout Group. Finds or adds a LayoutElement on the target and sets Ignore Layout, so the parent layout group stops overriding the tweened position.")]
        [SerializeField] private bool ignoreParentLayout;

        /// <summary>
        /// These captured values are the centres the loops move around and the pose Stop restores.
        /// </summary>
        private Vector3 _initialLocalPosition;
        private Quaternion _initialLocalRotation;
        private Vector3 _initialLocalScale;
        private bool _spinning;
        private float _spinDegreesPerSecond;

        private void Awake()
        {
            if (animationTarget == null)
            {
                animationTarget = transform;
            }

            // The layout element is set before the starting pose is captured, so the layout group
            // stops overriding tweened positions.
            if (ignoreParentLayout)
            {
                ApplyIgnoreLayout();
            }

            // Since these values are captured only once, later moves of the target while disabled
            // are undone by the next Stop.
            _initialLocalPosition = animationTarget.localPosition;
            _initialLocalRotation = animationTarget.localRotation;
            _initialLocalScale = animationTarget.localScale;
        }

        private void ApplyIgnoreLayout()
        {
            GameObject go = animationTarget.gameObject;
            LayoutElement layoutElement = go.GetComponent<LayoutElement>();

            if (layoutElement == null)
            {
                layoutElement = go.AddComponent<LayoutElement>();
            }

            layoutElement.ignoreLayout = true;
        }

        private void OnEnable()
        {
            if (animationType == TransformAnimationType.None)
            {
                return;
            }

            if (randomizeOffset && maxRandomOffset > 0f)
            {
                // The delay is drawn from 0 to maxRandomOffset seconds, so copies enabled together
                // start at different times.
                Invoke(nameof(Play), Random.Range(0f, maxRandomOffset));
            }
            else
            {
                Play();
            }
        }

        private void OnDisable()
        {
            // Without this, a delayed Play still pending could start a loop after the object is
            // disabled.
            CancelInvoke(nameof(Play));
            Stop();
        }

        private void Update()
        {
            if (!_spinning)
            {
                return;
            }

            // Spinning is a continuous per-frame drive, not a tween — one full turn takes 360 / (90 * speed * intensity) seconds.
            animationTarget.Rotate(0f, 0f, _spinDegreesPerSecond * Time.deltaTime, Space.Self);
        }

        private void Play()
        {
            GameObject target = animationTarget.gameObject;
            // The floor of 0.01 keeps a zero or negative speed from dividing by zero.
            float period = 1f / Mathf.Max(speed, 0.01f);

            switch (animationType)
            {
                case TransformAnimationType.Sway:
                    // With speed 1 and intensity 1, this swings between -6 and +6 degrees of Z
                    // rotation, taking 0.6 s each way.
                    float swayAngle = 6f * intensity;
                    LeanTween.rotateZ(target, swayAngle, period * 0.6f)
                        .setEaseInOutSine()
                        .setLoopPingPong()
                        .setFrom(-swayAngle);
                    break;

                case TransformAnimationType.Float:
                    // The range is not centred on the start: with intensity 1 it runs from y -
                    // 0.06 to y + 0.12.
                    float floatDistance = 0.12f * intensity;
                    LeanTween.moveLocalY(target, _initialLocalPosition.y + floatDistance, period)
                        .setEaseInOutSine()
                        .setLoopPingPong()
                        .setFrom(_initialLocalPosition.y - floatDistance * 0.5f);
                    break;

                case TransformAnimationType.Spin:
                    // With speed 1 and intensity 1, this turns 90 degrees per second, one full
                    // turn every 4 s.
                    _spinDegreesPerSecond = 90f * speed * intensity;
                    _spinning = true;
                    break;

                case TransformAnimationType.Bob:
                    float bobDistance = 0.07f * intensity;
                    LeanTween.moveLocalY(target, _initialLocalPosition.y + bobDistance, period * 0.25f)
                        .setEaseInOutQuad()
                        .setLoopPingPong()
                        .setFrom(_initialLocalPosition.y - bobDistance);
                    break;

                case TransformAnimationType.Pulse:
                    // With intensity 1, the scale loops between 0.96 and 1.09 times the captured
                    // scale, taking half a period each way.
                    Vector3 pulseScale = _initialLocalScale * (1f + 0.09f * intensity);
                    LeanTween.scale(target, pulseScale, period * 0.5f)
                        .setEaseInOutSine()
                        .setLoopPingPong()
                        .setFrom(_initialLocalScale * (1f - 0.04f * intensity));
                    break;

                case TransformAnimationType.Swing:
                    float swingAngle = 14f * intensity;
                    LeanTween.rotateZ(target, swingAngle, period * 0.65f)
                        .setEaseInOutSine()
                        .setLoopPingPong()
                        .setFrom(-swingAngle);
                    break;

                case TransformAnimationType.Drift:
                    float driftDistance = 0.3f * intensity;
                    LeanTween.moveLocalX(target, _initialLocalPosition.x + driftDistance, period * 1.2f)
                        .setEaseInOutSine()
                        .setLoopPingPong()
                        .setFrom(_initialLocalPosition.x - driftDistance);
                    break;

                case TransformAnimationType.Breathe:
                    // Breathe reaches further than Pulse and more slowly: 0.95 to 1.2 times the
                    // scale over 1.5 periods.
                    Vector3 breatheScale = _initialLocalScale * (1f + 0.2f * intensity);
                    LeanTween.scale(target, breatheScale, period * 1.5f)
                        .setEaseInOutSine()
                        .setLoopPingPong()
                        .setFrom(_initialLocalScale * (1f - 0.05f * intensity));
                    break;

                case TransformAnimationType.Wobble:
                    // The X and Y loops have different leg times (0.1 and 0.15 periods), so they
                    // drift in and out of step. With no start value set, both begin from the
                    // current scale.
                    float wobbleXScale = _initialLocalScale.x * (1f + 0.12f * intensity);
                    float wobbleYScale = _initialLocalScale.y * (1f - 0.08f * intensity);
                    LeanTween.scaleX(target, wobbleXScale, period * 0.1f)
                        .setEaseInOutQuad()
                        .setLoopPingPong();
                    LeanTween.scaleY(target, wobbleYScale, period * 0.15f)
                        .setEaseInOutQuad()
                        .setLoopPingPong();
                    break;
            }
        }

        private void Stop()
        {
            _spinning = false;
            // LeanTween.cancel on the GameObject ends every tween on that object, including any
            // started by other components.
            LeanTween.cancel(animationTarget.gameObject);
            // The pose is restored after cancelling, so no running tween can overwrite it and the
            // next Play starts from the captured pose.
            animationTarget.localPosition = _initialLocalPosition;
            animationTarget.localRotation = _initialLocalRotation;
            animationTarget.localScale = _initialLocalScale;
        }
    }
}
