/*
 * Makes a sprite blink by flipping its SpriteRenderer on and off in a coroutine. The coroutine is
 * started on enable and on Start, and it is stopped on disable.
 */
using System.Collections;
using UnityEngine;

public class BlinkSprite : MonoBehaviour
{
    private SpriteRenderer spriteRenderer;

    void Awake()
    {
        spriteRenderer = GetComponent<SpriteRenderer>();
    }
    void Start()
    {
        if (spriteRenderer == null)
        {
            spriteRenderer = GetComponent<SpriteRenderer>();
        }
        StartCoroutine(Blink());
    }

    IEnumerator Blink()
    {
        while (true)
        {
            // Each new state is held for a random 1 to 3 seconds, so the visible and hidden spells
            // vary independently.
            float waitTime = Random.Range(1f, 3f);
            spriteRenderer.enabled = !spriteRenderer.enabled;
            yield return new WaitForSeconds(waitTime);
        }
    }

    void OnEnable()
    {
        StartCoroutine(Blink());
    }

    void OnDisable()
    {
        StopAllCoroutines();
    }
}
