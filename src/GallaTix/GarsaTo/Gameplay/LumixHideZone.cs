/*
 * Makes a character run off the first time the player enters a 2D trigger. The character is parked
 * at a visible point on load, then a coroutine carries it to a hidden point with hops and a
 * rocking tilt, optionally deactivating it at the end. OnTriggerEnter2D guards the one-shot with
 * _triggered, plays an optional sound and starts SkipAway. The coroutine reads both points once,
 * then sets position and rotation every frame from scaled time.
 */
using System.Collections;
using UnityEngine;

namespace GallaTix.GarsaTo.Gameplay
{
    public class LumixHideZone : MonoBehaviour
    {
        [Header("Lumix References")]
        [SerializeField] private Transform _lumix;
        [SerializeField] private Transform _visiblePoint;
        [SerializeField] private Transform _hiddenPoint;
        [Tooltip("Optional one-shot SFX played when Lumix starts skipping away.")]
        [SerializeField] private AudioClip _skipSfx;
        [SerializeField] private AudioSource _audioSource;

        [Header("Skip Tuning")]
        [Tooltip("Total time it takes Lumix to travel from the visible point to the hidden point.")]
        [SerializeField] private float _skipDuration = 1.2f;
        [Tooltip("How many little hops Lumix does on the way out.")]
        [SerializeField] private int _hopCount = 4;
        [Tooltip("Peak height of each hop, in world units.")]
        [SerializeField] private float _hopHeight = 0.6f;
        [Tooltip("Curve that maps normalized time (0..1) to horizontal progress. Use ease-out for a playful 'rushing away' feel.")]
        [SerializeField] private AnimationCurve _moveCurve = AnimationCurve.EaseInOut(0f, 0f, 1f, 1f);
        [Tooltip("How much Lumix wiggles in rotation (degrees) while skipping.")]
        [SerializeField] private float _wiggleAngle = 12f;

        [Header("Hide Behavior")]
        [Tooltip("If true, Lumix is deactivated once he reaches the hidden point.")]
        [SerializeField] private bool _deactivateWhenHidden = true;

        private bool _triggered;
        private Coroutine _skipRoutine;

        private void Awake()
        {
            // Snapping to the visible point at load makes the character's resting spot match the
            // start of the path SkipAway follows.
            if (_lumix != null && _visiblePoint != null)
                _lumix.position = _visiblePoint.position;
        }

        private void OnTriggerEnter2D(Collider2D other)
        {
            if (_triggered) return;
            if (!other.CompareTag("Player")) return;
            // Missing references return before _triggered is set, so the zone stays armed for a
            // later entry.
            if (_lumix == null || _visiblePoint == null || _hiddenPoint == null) return;

            // Set before the coroutine starts so further player overlaps are ignored while and
            // after the skip runs.
            _triggered = true;

            if (_skipSfx != null && _audioSource != null)
                _audioSource.PlayOneShot(_skipSfx);

            _skipRoutine = StartCoroutine(SkipAway());
        }

        private IEnumerator SkipAway()
        {
            // Start and end are captured once, so moving either point during the skip does not
            // change the path.
            Vector3 start = _visiblePoint.position;
            Vector3 end = _hiddenPoint.position;

            float elapsed = 0f;
            // A zero or negative duration skips the loop and goes straight to the final snap.
            while (elapsed < _skipDuration)
            {
                elapsed += Time.deltaTime;
                // Clamping keeps t at 1 on the last frame, where elapsed overshoots the duration.
                float t = Mathf.Clamp01(elapsed / _skipDuration);

                // Horizontal travel follows the curve (ease-out feels like rushing away).
                float eased = _moveCurve.Evaluate(t);
                Vector3 horizontal = Vector3.Lerp(start, end, eased);

                // Vertical: a series of little hops. abs(sin) gives a smooth hump per hop.
                float hop = Mathf.Abs(Mathf.Sin(eased * Mathf.PI * _hopCount)) * _hopHeight;

                _lumix.position = horizontal + Vector3.up * hop;

                // Anime wiggle: sinusoidal rotation while skipping, settles back to flat at the end.
                float wiggle = Mathf.Sin(eased * Mathf.PI * _hopCount * 2f) * _wiggleAngle;
                _lumix.rotation = Quaternion.Euler(0f, 0f, wiggle);

                yield return null;
            }

            // The final snap sets the exact end position and flat rotation even when the curve
            // does not finish at 1.
            _lumix.position = end;
            _lumix.rotation = Quaternion.identity;

            if (_deactivateWhenHidden)
                _lumix.gameObject.SetActive(false);
        }
    }
}
