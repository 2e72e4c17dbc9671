using System;
using UnityEngine;

/// <summary>
/// Scrolls the main menu background layers sideways, each at its own speed, wrapping every layer
/// after wrapWidth. Unscaled time keeps it moving while gameplay time is stopped.
/// </summary>
public class ParallaxBackground : MonoBehaviour
{
    [Serializable]
    public class Layer
    {
        public RectTransform rect;
        public float speed = 20f;
    }

    [SerializeField] private Layer[] layers = Array.Empty<Layer>();
    [SerializeField] private float wrapWidth = 1920f;

    private Vector2[] _startPositions;

    public bool IsRunning { get; private set; }

    public void StartParallax()
    {
        if (_startPositions == null)
        {
            _startPositions = new Vector2[layers.Length];
            for (int i = 0; i < layers.Length; i++)
            {
                _startPositions[i] = layers[i]?.rect != null ? layers[i].rect.anchoredPosition : Vector2.zero;
            }
        }

        IsRunning = true;
    }

    /// <summary>
    /// Layers stay where they are, so a restart continues from there.
    /// </summary>
    public void StopParallax()
    {
        IsRunning = false;
    }

    private void Update()
    {
        if (!IsRunning || wrapWidth <= 0f)
        {
            return;
        }

        for (int i = 0; i < layers.Length; i++)
        {
            RectTransform rect = layers[i]?.rect;
            if (rect == null) continue;
            Vector2 position = rect.anchoredPosition;
            position.x -= layers[i].speed * Time.unscaledDeltaTime;
            if (position.x <= _startPositions[i].x - wrapWidth)
            {
                position.x += wrapWidth;
            }

            rect.anchoredPosition = position;
        }
    }
}
