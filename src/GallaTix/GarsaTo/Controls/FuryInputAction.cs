namespace GallaTix.GarsaTo.Controls
{
    /// <summary>
    /// Stable logical actions consumed by gameplay, UI, dialogue, fishing and questionnaire systems.
    /// They are not bound to hardware; the native Input System asset owns device bindings.
    /// </summary>
    public enum FuryInputAction
    {
        /// <summary>
        /// Numbers come from declaration order, so add new actions at the end to keep existing
        /// values.
        /// </summary>
        Interact,
        Submit,
        Cancel,
        Pause,
        Shoot,
        SecondaryShoot,
        SwitchWeapon,
        SwitchCharacter,
        InventoryToggle,
        MapToggle,
        Carriel,
        SpecialWeapon,
        ResetPuzzle,
        NavigateLeft,
        NavigateRight,
        NavigateUp,
        NavigateDown,
        AdvanceNarrative,
        QuestionnaireAnswerA,
        QuestionnaireAnswerB,
        QuestionnaireAnswerC,
        QuestionnaireAnswerD,
        QuestionnaireAnswerYes,
        QuestionnaireAnswerNo,
        /// <summary>
        /// Debug actions share this enum with gameplay and UI actions.
        /// </summary>
        DebugToggle,
        DebugCameraDump,
        DebugGodMode,
        DebugQuestState,
        FishingSequence,
        MinimapZoomIn,
        MinimapZoomOut
    }
}
