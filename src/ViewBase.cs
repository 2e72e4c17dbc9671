/*
 * Base for UI views, requiring each to implement Initialize and Disable.
 */
using UnityEngine;

public abstract class ViewBase : MonoBehaviour
{
    public abstract void Initialize();
    public abstract void Disable();
}
