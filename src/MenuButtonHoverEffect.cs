/*
 * Gives a menu button hover feedback through the event system's pointer enter and exit callbacks.
 * Entering shows a selector glove, which Update then swings sideways along a sine wave, grows the
 * child label with LeanTween and plays a sound. Leaving hides the glove and tweens the label back
 * to unit scale. Each reference is optional and is checked before use.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using TMPro;

public class MenuButtonHoverEffect : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    [Header("Selector Glove")]
    [SerializeField] private RectTransform selectorGlove;
    [SerializeField] private float pingPongDistance = 10f;
    [SerializeField] private float pingPongSpeed = 3f;

    [Header("Text Scale")]
    [SerializeField] private float hoverScale = 1.15f;
    [SerializeField] private float scaleDuration = 0.15f;

    [Header("Sound")]
    [SerializeField] private AudioSource audioSource;
    [SerializeField] private AudioClip hoverSound;

    private TextMeshProUGUI buttonText;
    /// <summary>
    /// Captured in Awake as the centre of the swing; the glove is put back there on each enter.
    /// </summary>
    private Vector3 gloveStartPos;
    private bool isHovering;

    private void Awake()
    {
        buttonText = GetComponentInChildren<TextMeshProUGUI>();

        if (selectorGlove)
        {
            gloveStartPos = selectorGlove.localPosition;
            selectorGlove.gameObject.SetActive(false); // Hide initially
        }
    }

    private void Update()
    {
        if (!isHovering || selectorGlove == null) return;

        // Ping-pong effect when hovering
        float offset = Mathf.Sin(Time.time * pingPongSpeed) * pingPongDistance;
        // The offset swings between -pingPongDistance and +pingPongDistance; with the defaults
        // that is ±10 units at roughly half a cycle per second.
        selectorGlove.localPosition = new Vector3(
            gloveStartPos.x + offset,
            gloveStartPos.y,
            gloveStartPos.z
        );
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        isHovering = true;

        if (selectorGlove)
        {
            selectorGlove.localPosition = gloveStartPos; // Reset position
            selectorGlove.gameObject.SetActive(true); // Show
        }

        if (buttonText)
        {
            LeanTween.scale(buttonText.rectTransform, Vector3.one * hoverScale, scaleDuration);
        }

        if (audioSource && hoverSound)
        {
            audioSource.PlayOneShot(hoverSound);
        }
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        isHovering = false;

        if (selectorGlove)
        {
            selectorGlove.gameObject.SetActive(false); // Hide
        }

        if (buttonText)
        {
            LeanTween.scale(buttonText.rectTransform, Vector3.one, scaleDuration);
        }
    }
}
