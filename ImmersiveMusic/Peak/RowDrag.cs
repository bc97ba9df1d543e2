/*
 * Reports the pointer's vertical screen position while a row is dragged. The start and each move
 * go to Moved, and the release goes to Dropped. Only the y coordinate in screen pixels is passed
 * on, and null callbacks are skipped.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace ImmersiveMusic.Peak
{
    // Перетаскивание строки.
    class RowDrag : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        internal int From;
        internal System.Action<float> Moved, Dropped;

        public void OnBeginDrag(PointerEventData e)
        {
            if (Moved != null) Moved(e.position.y);
        }

        public void OnDrag(PointerEventData e)
        {
            if (Moved != null) Moved(e.position.y);
        }

        public void OnEndDrag(PointerEventData e)
        {
            if (Dropped != null) Dropped(e.position.y);
        }
    }
}
