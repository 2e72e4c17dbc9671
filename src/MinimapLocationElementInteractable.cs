/*
 * Adds no members, so it acts exactly as BaseElementInteractable under its own component type.
 */
using UnityEngine;
using UnityEngine.EventSystems;

public class MinimapLocationElementInteractable : BaseElementInteractable
{

}
