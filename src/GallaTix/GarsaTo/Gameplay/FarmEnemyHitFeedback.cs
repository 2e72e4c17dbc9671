/*
 * Shows a brief white overlay on an enemy sprite and shakes the camera each time its Health raises
 * OnHit. HandleHit is subscribed in OnEnable and removed in OnDisable. Each hit restarts one
 * coroutine that copies the visible sprite onto a second renderer drawn one sorting order above
 * it. While that coroutine runs, LateUpdate keeps copying, so the overlay follows animation frames
 * and flips. Missing references are filled from the same object or its children, preferring the
 * renderer driven by FarmEnemySpriteAnimator.
 */
using MoreMountains.Feedbacks;
using MoreMountains.TopDownEngine;
using System.Collections;
using UnityEngine;

namespace GallaTix.GarsaTo.Gameplay
{
    [DisallowMultipleComponent]
    [AddComponentMenu("GarsaTo/Enemies/Farm Enemy Hit Feedback")]
    public sealed class FarmEnemyHitFeedback : MonoBehaviour
    {
        [Header("Components")]
        [SerializeField] private Health health;
        [SerializeField] private SpriteRenderer sourceRenderer;
        [SerializeField] private SpriteRenderer whiteFlashRenderer;

        [Header("White Flash")]
        [SerializeField, Min(0.01f)] private float flashDuration = 0.1f;

        [Header("Camera Shake")]
        [SerializeField, Min(0f)] private float shakeDuration = 0.1f;
        [SerializeField, Min(0f)] private float shakeAmplitude = 0.1f;
        [SerializeField, Min(0f)] private float shakeFrequency = 40f;

        /// <summary>
        /// Non-null only while a flash is running, so LateUpdate and OnDisable use it to tell
        /// whether a flash is in progress.
        /// </summary>
        private Coroutine _flashRoutine;

        private void Awake()
        {
            ResolveComponents();
            // Hides the overlay from the start so it is not drawn until the first hit.
            SetFlashVisible(false);
        }

        private void OnEnable()
        {
            ResolveComponents();

            if (health != null)
            {
                health.OnHit += HandleHit;
            }
        }

        private void OnDisable()
        {
            if (health != null)
            {
                health.OnHit -= HandleHit;
            }

            // Stopping the coroutine skips its own cleanup at the end, so the handle is cleared
            // and the overlay hidden here instead.
            if (_flashRoutine != null)
            {
                StopCoroutine(_flashRoutine);
                _flashRoutine = null;
            }

            SetFlashVisible(false);
        }

        private void LateUpdate()
        {
            if (_flashRoutine != null)
            {
                SyncFlashRenderer();
            }
        }

        private void HandleHit()
        {
            if (!isActiveAndEnabled || health == null)
            {
                return;
            }

            // A new hit restarts the flash, so the full duration counts from the latest hit rather
            // than the first.
            if (_flashRoutine != null)
            {
                StopCoroutine(_flashRoutine);
            }

            _flashRoutine = StartCoroutine(FlashRoutine());
            MMCameraShakeEvent.Trigger(shakeDuration, shakeAmplitude, shakeFrequency, 0f, 0f, 0f);
        }

        private IEnumerator FlashRoutine()
        {
            SyncFlashRenderer();
            // The overlay appears only if the source renderer is currently enabled, so a hidden
            // sprite does not flash.
            SetFlashVisible(sourceRenderer != null && sourceRenderer.enabled);
            yield return new WaitForSeconds(Mathf.Max(0.01f, flashDuration));
            SetFlashVisible(false);
            _flashRoutine = null;
        }

        private void SyncFlashRenderer()
        {
            if (sourceRenderer == null || whiteFlashRenderer == null)
            {
                return;
            }

            whiteFlashRenderer.sprite = sourceRenderer.sprite;
            whiteFlashRenderer.flipX = sourceRenderer.flipX;
            whiteFlashRenderer.flipY = sourceRenderer.flipY;
            whiteFlashRenderer.sortingLayerID = sourceRenderer.sortingLayerID;
            // Plus one draws the overlay just above the source sprite within the same sorting
            // layer.
            whiteFlashRenderer.sortingOrder = sourceRenderer.sortingOrder + 1;

            // Only alpha is copied and the overlay keeps its own RGB, so fading the source fades
            // the flash with it.
            Color color = whiteFlashRenderer.color;
            color.a = sourceRenderer.color.a;
            whiteFlashRenderer.color = color;
            // While a flash runs, this follows the source's visibility every frame.
            whiteFlashRenderer.enabled = sourceRenderer.enabled;
        }

        private void SetFlashVisible(bool visible)
        {
            if (whiteFlashRenderer != null)
            {
                whiteFlashRenderer.enabled = visible;
            }
        }

        private void ResolveComponents()
        {
            if (health == null)
            {
                health = GetComponent<Health>();
            }

            if (sourceRenderer == null)
            {
                // Prefers the animator's target renderer, so the overlay copies the animated
                // sprite rather than whichever SpriteRenderer is found first.
                FarmEnemySpriteAnimator animator = GetComponentInChildren<FarmEnemySpriteAnimator>(true);
                sourceRenderer = animator != null ? animator.TargetRenderer : GetComponentInChildren<SpriteRenderer>(true);
            }
        }
    }
}
