/*
 * Turns left-button presses and drags on a horizontal bar into a fraction from 0 to 1. A press
 * jumps to the pointer and starts a drag, each move is reported through Changed, and the release
 * reports the last value through Released.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace ImmersiveMusic.Peak
{
    // Бегунок: перетащить можно по всей полосе, щелчок прыгает под курсор.
    class DragBar : MonoBehaviour, IPointerDownHandler, IDragHandler, IPointerUpHandler
    {
        internal System.Action<float> Changed, Released;
        internal bool Dragging { get; private set; }
        internal float Value { get; private set; }

        private float At(PointerEventData e)
        {
            RectTransform rt = (RectTransform) transform;
            Vector2 local;
            RectTransformUtility.ScreenPointToLocalPointInRectangle(rt, e.position, e.pressEventCamera, out local);
            // On a bar 200 wide, a point 50 past the left edge gives 0.25. The width floors at 1,
            // so a zero width never divides by zero.
            return Mathf.Clamp01((local.x - rt.rect.xMin) / Mathf.Max(1f, rt.rect.width));
        }

        public void OnPointerDown(PointerEventData e)
        {
            if (e.button != PointerEventData.InputButton.Left) return;
            Dragging = true;
            Value = At(e);
            Changed?.Invoke(Value);
        }

        public void OnDrag(PointerEventData e)
        {
            if (!Dragging) return;
            Value = At(e);
            Changed?.Invoke(Value);
        }

        public void OnPointerUp(PointerEventData e)
        {
            if (!Dragging) return;
            Dragging = false;
            Released?.Invoke(Value);
        }

        /// <summary>
        /// Clears the flag so a bar hidden mid-drag does not stay dragging; Released is not raised
        /// here.
        /// </summary>
        private void OnDisable()
        {
            Dragging = false;
        }
    }
}
