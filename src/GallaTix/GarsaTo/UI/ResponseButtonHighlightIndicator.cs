/*
 * Shows an indicator child while its button is selected or hovered, using EventSystem selection so
 * that, with hover-selects enabled, hovering moves selection and deselection hides the previous
 * indicator.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace GallaTix.GarsaTo.UI
{
    // Toggles an indicator child while this button is selected or hovered.
    [DisallowMultipleComponent]
    public class ResponseButtonHighlightIndicator : MonoBehaviour, ISelectHandler, IDeselectHandler, IPointerEnterHandler, IPointerExitHandler
    {
        [Tooltip("Child indicator GameObject to show when this button is active.")]
        [SerializeField] private GameObject indicator;

        [Tooltip("If true, hovering with the pointer also moves EventSystem selection to this button so only one indicator is ever visible at a time.")]
        [SerializeField] private bool pointerHoverSelectsButton=true;

        private void OnEnable()
        {
            // Starts hidden on every enable, even if the button was selected when it was disabled.
            SetIndicatorActive(false);
        }

        public void OnSelect(BaseEventData eventData)
        {
            SetIndicatorActive(true);
        }

        public void OnDeselect(BaseEventData eventData)
        {
            SetIndicatorActive(false);
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            // Moving the selection onto this button reuses the OnSelect/OnDeselect path, so the previously
            // selected button hides its indicator and only one stays visible.
            if (pointerHoverSelectsButton && EventSystem.current!=null)
            {
                EventSystem.current.SetSelectedGameObject(gameObject);
                // Returns here because the selection change has already called OnSelect.
                return;
            }

            SetIndicatorActive(true);
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            // A selected button keeps its indicator when the pointer leaves.
            if (EventSystem.current!=null && EventSystem.current.currentSelectedGameObject==gameObject) { return; }
            SetIndicatorActive(false);
        }

        private void SetIndicatorActive(bool active)
        {
            // Only calls SetActive when the state actually changes.
            if (indicator!=null && indicator.activeSelf!=active) { indicator.SetActive(active); }
        }
    }
}
