/// <summary>
/// Three bridge views, TopDown, Diagonal and SideView, numbered 0 to 2.
/// </summary>
public enum BridgeViewType
{
    TopDown = 0,
    Diagonal = 1,
    SideView = 2,
}
