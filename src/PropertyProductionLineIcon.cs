using UnityEngine.UI;

/// <summary>
/// The large item icon of a production line button; PropertyProductionPanel adds it instead of a
/// plain Image when the line's product should stand out.
/// </summary>
public class PropertyProductionLineIcon : Image
{
}
