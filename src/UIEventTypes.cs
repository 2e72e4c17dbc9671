/// <summary>
/// Accept is the zero value, so an unset field reads as Accept rather than None, which sits in the
/// middle of the list. Each member's number comes from its position; adding one anywhere but the
/// end shifts every later value, including the puzzle and farm events after None. The summary below
/// stops at None, so ClosePuzzle through CloseFarmTaskButtons carry no description there.
/// </summary>
public enum UIEventTypes
{
    /// <summary>
    /// These are the expected UI event types
    /// 
    /// Accept: When want to confirm something in the UI
    /// Back: When hovering some object in the UI
    /// Buy: When want to buy something in the UI
    /// Cancel: When want to cancel something in the UI
    /// Clear: When want to clear sopme content from ui
    /// Close: When want to close something from the UI
    /// CloseAudio: When want to close the audio player
    /// CloseInvestment: When want to close the investment options from the UI
    /// CloseMinimap: When want to close the minimap from the UI
    /// Contribute: When want to contribute to something in the UI
    /// HoverExit: When want to informa that no longer is on something in the UI
    /// HoverIn: When hovering some object in the UI
    /// HoverInMinimap: When hovering an object in the minimap in the UI
    /// HoverOutMinimap: When hovering off an object in the minimap in the UI
    /// Improve: When want to improve  something in the UI
    /// Mortgage: When want to mortgage  something in the UI
    /// Open: When want to open something in the UI
    /// OpenAudio: When want to open the audio player
    /// OpenMissionsPanel: When want to open the missions panel
    /// Select: Whem something in the ui is selected
    /// SelectFemale: Wehn the female options is selected from the UI
    /// SelectMale: Whem the male option is selected from the UI
    /// Sell: When want to sell something in the UI
    /// SellInvestment: When want to sell an investment
    /// TravelToSun: The sun travel is selected
    /// TravelToWater: The water travel is selected
    /// TravelToFire: The fire travel is selected
    /// TravelToEarth: The earth travel is selected
    /// ConfirmDestination: Confirm to travel to an empire
    /// CloseForge: Close forge window
    /// OpenForge: Open forge window
    /// CloseBank: Close bank window
    /// ShowQuests: Show active quests
    /// OpenMinimap: Open minimap window
    /// None: Not performing anything relevant
    /// </summary>
    Accept, Back, Buy, Cancel, Clear, Close, CloseAudio, CloseInvestment, CloseMinimap, Contribute, HoverExit, HoverIn, HoverInMinimap, HoverOutMinimap, Improve, Mortgage, Open, OpenAudio, OpenMissionsPanel, Select, SelectFemale, SelectMale, Sell, SellInvestment, TravelToSun, TravelToWater, TravelToFire, TravelToEarth, ConfirmDestination, CloseForge, OpenForge, CloseBank, ShowQuests, OpenMinimap, None, ClosePuzzle, CloseGame, MinimapInterestLocation, OpenFarm, CloseFarm, SelectFarmTask, ActivateFarmTask, CancelFarmTask, ConfirmFarmTask, DeclineFarmTask, CloseFarmTaskButtons
}
