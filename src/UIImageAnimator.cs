/*
 * In play mode, loops the Image's sprite through sprites, one step every frameRate real-time
 * seconds, from enable (when sprites is non-empty) until disable.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

// Only supports looped animation
public class UIImageAnimator : MonoBehaviour
{
    [SerializeField] private Sprite[] sprites;
    [SerializeField] private float frameRate = 0.1f;

    private Image imageComponent;
    private int currentFrame;
    private Coroutine animationRoutine;

    private void OnEnable()
    {
        imageComponent = GetComponent<Image>();
        if (Application.isPlaying && sprites != null && sprites.Length > 0)
        {
            animationRoutine = StartCoroutine(Animate());
        }
    }

    private IEnumerator Animate()
    {
        while (true)
        {
            imageComponent.sprite = sprites[currentFrame];
            // Wraps with modulo (three sprites: 0, 1, 2, 0); the index is kept across disable, so
            // playback resumes where it stopped.
            currentFrame = (currentFrame + 1) % sprites.Length;
            // A real-time wait keeps animating when Time.timeScale is 0.
            yield return new WaitForSecondsRealtime(frameRate);
        }
    }

    private void OnDisable()
    {
        if (Application.isPlaying && animationRoutine != null)
        {
            StopCoroutine(animationRoutine);
            animationRoutine = null;
        }
    }
}
