/*
 * Shows or hides a gender selection popup by setting a CanvasGroup's alpha and raycast blocking
 * and toggling the two option buttons. When an Animator is assigned, it stays disabled until the
 * popup is first shown, then plays the pop-up state.
 */
using UnityEngine;

public class SelectGenderUIView : ViewBase
{
    [Header("Dependencies")]
    [SerializeField] protected CanvasGroup selectGenderCanvasGroup;
    [SerializeField] protected Animator _animator;

    [Header("Buttons")]
    [SerializeField] protected BaseElementInteractable maleButton;
    [SerializeField] protected BaseElementInteractable femaleButton;

    protected virtual void Awake() 
    {
        // The view starts hidden, and the Animator is only enabled later by ShowSelectGenderView.
        HideSelectGenderView();
        if (_animator == null) return;
        _animator.enabled = false;
    }

    /// <summary>
    /// Nothing to set up; visibility is driven entirely by the show and hide calls.
    /// </summary>
    public override void Initialize()
    {
    }

    public override void Disable()
    {
        HideSelectGenderView();
    }

    public void ShowSelectGenderView()
    {
        if (_animator != null)
        {
            _animator.enabled = true;
            // Plays the state named PopUpGender, which must exist in the assigned controller.
            _animator.Play("PopUpGender");
        }
        selectGenderCanvasGroup.alpha = 1f;
        selectGenderCanvasGroup.blocksRaycasts = true;  
        if (femaleButton != null) femaleButton.SetActive(true);
        if(maleButton != null) maleButton.SetActive(true);
    }

    /// <summary>
    /// Hiding leaves the Animator enabled once it has been shown.
    /// </summary>
    public void HideSelectGenderView()
    {
        selectGenderCanvasGroup.alpha = 0f;
        selectGenderCanvasGroup.blocksRaycasts = false;
        if (femaleButton != null) femaleButton.SetActive(false);
        if (maleButton != null) maleButton.SetActive(false);
    }
}
