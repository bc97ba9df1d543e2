/*
 * Shows a row's action group at full opacity when the pointer enters and hides it on exit unless
 * Picked returns true. A null Acts makes both events do nothing.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace ImmersiveMusic.Peak
{
    // Действия видны только под указателем.
    class RowHover : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        internal CanvasGroup Acts;
        internal System.Func<bool> Picked; // под выбранной строкой действия видны всегда

        public void OnPointerEnter(PointerEventData e)
        {
            if (Acts != null) Acts.alpha = 1;
        }

        public void OnPointerExit(PointerEventData e)
        {
            if (Acts != null && (Picked == null || !Picked())) Acts.alpha = 0f;
        }
    }
}
