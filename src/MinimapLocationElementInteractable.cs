using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UIElements;

/// <summary>
/// Adds no behaviour of its own beyond BaseElementInteractable.
/// </summary>
public class MinimapLocationElementInteractable : BaseElementInteractable
{

}
