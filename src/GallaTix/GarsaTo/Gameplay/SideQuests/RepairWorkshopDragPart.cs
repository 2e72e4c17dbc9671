/*
 * Lets the player drag a workshop part across a UI surface and reports what was done with it.
 * Configure must run first: it stores the bin, the trash area and three callbacks, and takes the
 * bin's parent as the drag surface. While dragged, the part is lifted onto that surface. On
 * release it either fires discard over the trash or drops back into the bin and reports its
 * clamped position, while a plain click fires inspect.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace GallaTix.GarsaTo.Gameplay.SideQuests
{
    public sealed class RepairWorkshopDragPart : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler, IPointerClickHandler, IPointerDownHandler
    {
        RectTransform _bin;
        RectTransform _rect;
        RectTransform _surface;
        RectTransform _trash;
        Vector2 _offset;
        System.Action<Vector2> _moved;
        System.Action _inspect;
        System.Action _discard;
        /// <summary>
        /// Set when a drag begins and cleared on the next pointer down or by the click that follows
        /// a drag, so that click does not also count as an inspect.
        /// </summary>
        bool _dragging;

        public void Configure(RectTransform bin, RectTransform trash, System.Action<Vector2> moved, System.Action inspect, System.Action discard)
        {
            _bin = bin;
            _trash = trash;
            _surface = (RectTransform)bin.parent;
            _rect = (RectTransform)transform;
            _moved = moved;
            _inspect = inspect;
            _discard = discard;
        }

        public void OnBeginDrag(PointerEventData e)
        {
            _dragging = true;
            // Reparenting to the surface with world position kept lets the part leave the bin's
            // bounds and draw above its siblings.
            transform.SetParent(_surface, true);
            transform.SetAsLastSibling();
            Vector2 point;
            RectTransformUtility.ScreenPointToLocalPointInRectangle(_surface, e.position, e.pressEventCamera, out point);
            // Offset between the part and the grab point, so the part does not jump under the
            // pointer.
            _offset = _rect.anchoredPosition - point;
            transform.localScale = Vector3.one * 1.08f;
        }

        public void OnDrag(PointerEventData e)
        {
            if (!_dragging)
            {
                return;
            }

            Vector2 point;
            RectTransformUtility.ScreenPointToLocalPointInRectangle(_surface, e.position, e.pressEventCamera, out point);
            point += _offset;
            // Clamped in surface space to x from -640 to 640 and y from -280 to 110.
            _rect.anchoredPosition = new Vector2(Mathf.Clamp(point.x, -640f, 640f), Mathf.Clamp(point.y, -280f, 110f));
        }

        public void OnEndDrag(PointerEventData e)
        {
            // Over the trash, only the discard callback runs; the part stays on the surface at its
            // enlarged drag scale.
            if (_trash && RectTransformUtility.RectangleContainsScreenPoint(_trash, e.position, e.pressEventCamera))
            {
                _discard?.Invoke();
                return;
            }

            var local = (Vector2)_bin.InverseTransformPoint(transform.position);
            // Position is converted to bin space before reparenting without keeping world
            // position, then set explicitly and clamped to ±320 by ±95.
            transform.SetParent(_bin, false);
            transform.localScale = Vector3.one;
            _rect.anchoredPosition = new Vector2(Mathf.Clamp(local.x, -320f, 320f), Mathf.Clamp(local.y, -95f, 95f));
            _moved?.Invoke(_rect.anchoredPosition);
        }

        public void OnPointerClick(PointerEventData e)
        {
            if (_dragging)
            {
                _dragging = false;
                return;
            }

            _inspect?.Invoke();
        }

        public void OnPointerDown(PointerEventData e)
        {
            _dragging = false;
        }
    }
}
