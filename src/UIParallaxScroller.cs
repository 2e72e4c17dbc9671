using UnityEngine;
using UnityEngine.UI;

public class UIParallaxScroller : MonoBehaviour
{
    [SerializeField] private RectTransform[] parallaxObjects;   // Elements to move
    [SerializeField] private float scrollSpeed = 100f;           // Speed of movement
    [SerializeField] private float resetPositionX = 1920f;       // X position to reset to
    [SerializeField] private float endPositionX = -1920f;        // X position when object is off-screen
    
    private void Update()
    {
        float moveAmount = scrollSpeed * Time.deltaTime;
        foreach (var obj in parallaxObjects)
        {
            
            if (obj == null) continue;
            
            // Movement is per second through deltaTime, so speed does not depend on frame rate.
            obj.anchoredPosition -= new Vector2(moveAmount, 0);

            // The reset sets x directly instead of adding the overshoot, so spacing between
            // looping elements can drift a little each wrap.
            if (obj.anchoredPosition.x <= endPositionX)
            {
                obj.anchoredPosition = new Vector2(resetPositionX, obj.anchoredPosition.y);
            }
        }
    }
}
