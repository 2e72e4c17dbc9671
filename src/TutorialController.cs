/*
 * Ties the tutorial view to this controller's lifecycle. On enable it initializes the view and
 * shows or hides it from the serialized flag, and on disable it disables the view.
 */
using UnityEngine;

public class TutorialController : ControllerBase
{
    [SerializeField] TutorialView tutorialView;
    [SerializeField] bool showTutorial;

    public override void OnEnable()
    {
        tutorialView.Initialize();
        SetEnableTutorial(showTutorial);
    }

    /// <summary>
    /// Can also be called at runtime to toggle the view after enabling.
    /// </summary>
    public void SetEnableTutorial(bool enable)
    {
        if (enable)
        {
            tutorialView.Show(true);
        }
        else
        {
            tutorialView.Show(false);
        }
    }

    public override void OnDisable()
    {
        tutorialView.Disable();
    }
}
