/*
 * On Start, shows the Image on this GameObject only when Application.isMobilePlatform is true and
 * hides it otherwise, warning and stopping if there is no Image.
 */
using UnityEngine;
using UnityEngine.UI;

public class PlatformImageToggle : MonoBehaviour
{
    [SerializeField] private bool forceMobileInEditor;
    private Image targetImage;

    private void Start()
    {
        targetImage = GetComponent<Image>();
        
        if (targetImage == null)
        {
            Debug.LogWarning("No image founded");
            return;
        }
        
        bool isMobile = Application.isMobilePlatform;
        
        targetImage.enabled = isMobile;
    }
}
