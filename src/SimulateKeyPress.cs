/*
 * Turns a pointer click on this UI object into a FishingButtonPressed callback carrying the
 * configured ButtonReferenceSO, fired 0.1 s after the click. Further clicks are ignored until
 * another 0.1 s has passed.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using System.Collections;
using System;

public class SimulateKeyPress : MonoBehaviour, IPointerClickHandler
{
    public Action<ButtonReferenceSO> FishingButtonPressed;
    [Header("Settings")]
    [SerializeField] private ButtonReferenceSO keyToSimulate;
        
    /// <summary>
    /// Guards against overlapping presses; it is set on click and cleared 0.1 s after the callback
    /// fires, or when the object is disabled.
    /// </summary>
    private bool _buttonPressed = false;

    public void OnPointerClick(PointerEventData eventData)
    {
        OnButtonPressed(); // Simular la tecla al hacer clic
    }

    private void OnButtonPressed()
    {
        if (!_buttonPressed)
        {
            _buttonPressed = true;
            StartCoroutine(SimulateKeyPressCoroutine());
        }
    }

    IEnumerator SimulateKeyPressCoroutine()
    {
        // The callback fires 0.1 s after the click, so clicks are locked out for about 0.2 s in
        // total.
        yield return new WaitForSeconds(0.1f);
        FishingButtonPressedMethod();
        yield return new WaitForSeconds(0.1f);
        // If the object is disabled mid-press the coroutine stops and OnDisable clears this flag.
        _buttonPressed = false;
    }

    private void OnDisable()
    {
        _buttonPressed = false;
    }

    private void FishingButtonPressedMethod()
    {
        FishingButtonPressed?.Invoke(keyToSimulate);
    }
}
