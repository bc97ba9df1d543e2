/*
 * Calls the Right action on a right click. Left and middle clicks do nothing, and so does a null
 * action.
 */
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.EventSystems;

namespace ImmersiveMusic.Peak
{
    // Правый клик по строке плеера.
    class RowClick : MonoBehaviour, IPointerClickHandler
    {
        internal System.Action Right;

        public void OnPointerClick(PointerEventData e)
        {
            if (e.button == PointerEventData.InputButton.Right && Right != null) Right();
        }
    }
}
