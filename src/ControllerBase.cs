/*
 * Makes subclasses implement Unity's enable and disable callbacks as public overrides.
 */
using UnityEngine;

public abstract class ControllerBase : MonoBehaviour
{
	public abstract void OnEnable();
	public abstract void OnDisable();
}
