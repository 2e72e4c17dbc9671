/// <summary>
/// Tutorial steps that show or hide panels, instructions, popups and the pause button.
/// </summary>
public enum MinigameTutorialType
{
    ShowPanel,
    ShowInstructions,
    HidePanel,
    HideInstructions,
    ShowPanelPopUp,
    HidePauseButton,
    ShowPauseButton
}
