// A stand-in for the Unity engine: the event system and its pointer input. Each frame it reads
// the mouse as the host set it (Input.mousePosition, Mouse0/Mouse1, the scroll wheel), finds the
// topmost UI graphic under it on the overlay canvases, and delivers enter/exit, down/up/click,
// begin drag/drag/end drag and scroll to the first handler up the hierarchy, as Unity's input
// module does. A press selects the object, which gives an input field its focus.
using System.Collections.Generic;
using System.Linq;
using UnityEngine.UI;

namespace UnityEngine.EventSystems
{
    public class BaseEventData { }

    public class PointerEventData : BaseEventData
    {
        public enum InputButton { Left = 0, Right = 1 }

        public InputButton button;
        public Vector2 position;
        public Vector2 pressPosition;
        public Vector2 delta;
        public Vector2 scrollDelta;
        public bool dragging;
        public Camera pressEventCamera => null;   // overlay canvases only
        public GameObject pointerEnter, pointerPress, pointerDrag;
    }

    public interface IEventSystemHandler { }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerUpHandler : IEventSystemHandler { void OnPointerUp(PointerEventData eventData); }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IBeginDragHandler : IEventSystemHandler { void OnBeginDrag(PointerEventData eventData); }
    public interface IDragHandler : IEventSystemHandler { void OnDrag(PointerEventData eventData); }
    public interface IEndDragHandler : IEventSystemHandler { void OnEndDrag(PointerEventData eventData); }
    public interface IScrollHandler : IEventSystemHandler { void OnScroll(PointerEventData eventData); }
    public interface ISelectHandler : IEventSystemHandler { void OnSelect(BaseEventData eventData); }
    public interface IDeselectHandler : IEventSystemHandler { void OnDeselect(BaseEventData eventData); }

    public class EventSystem : MonoBehaviour
    {
        public static EventSystem current { get; set; }

        public GameObject currentSelectedGameObject { get; private set; }

        readonly PointerEventData[] pointers = { new PointerEventData { button = PointerEventData.InputButton.Left }, new PointerEventData { button = PointerEventData.InputButton.Right } };
        GameObject hovered;
        Vector2 last;

        void Awake() { current = this; }
        void OnEnable() { current = this; }

        public void SetSelectedGameObject(GameObject selected)
        {
            if (selected == currentSelectedGameObject) return;
            var old = currentSelectedGameObject;
            currentSelectedGameObject = selected;
            if (old != null) Execute<IDeselectHandler>(old, h => h.OnDeselect(new BaseEventData()));
            if (selected != null) Execute<ISelectHandler>(selected, h => h.OnSelect(new BaseEventData()));
        }

        /// <summary>The topmost raycast target under a screen point, or null.</summary>
        public GameObject RaycastTop(Vector2 screen)
        {
            // Every canvas is hit-tested with no camera, whatever its render mode, so camera and
            // world-space canvases are read as if world units were pixels; Unity's raycaster uses
            // the canvas's camera for those.
            var canvases = Engine.AllComponents(false).OfType<Canvas>()
                .Where(c => c.isActiveAndEnabled && c.rootCanvas == c && c.GetComponent<GraphicRaycaster>() != null)
                .OrderByDescending(c => c.sortingOrder);
            foreach (var c in canvases)
            {
                GameObject top = null;
                foreach (var g in c.GetComponentsInChildren<Graphic>())
                    if (g.isActiveAndEnabled && g.raycastTarget && Hits(g, screen)) top = g.gameObject;
                if (top != null) return top;
            }
            return null;
        }

        static bool Hits(Graphic g, Vector2 screen)
        {
            if (!RectTransformUtility.RectangleContainsScreenPoint(g.rectTransform, screen, null)) return false;
            for (var t = g.transform.parent; t != null; t = t.parent)
            {
                var grp = t.GetComponent<CanvasGroup>();
                if (grp != null && !grp.blocksRaycasts) return false;
                if ((t.GetComponent<RectMask2D>() != null || t.GetComponent<Mask>() != null)
                    && !RectTransformUtility.RectangleContainsScreenPoint((RectTransform)t, screen, null)) return false;
            }
            var own = g.GetComponent<CanvasGroup>();
            return own == null || own.blocksRaycasts;
        }

        void Update()
        {
            Vector2 pos = Input.mousePosition;
            var under = RaycastTop(pos);
            if (under != hovered)
            {
                // Exit for what the pointer left, enter for what it came into; the shared parents get neither.
                var e = new PointerEventData { position = pos };
                List<GameObject> was = Chain(hovered), now = Chain(under);
                foreach (var g in was.Except(now)) foreach (var h in g.GetComponents<IPointerExitHandler>()) h.OnPointerExit(e);
                foreach (var g in now.Except(was)) foreach (var h in g.GetComponents<IPointerEnterHandler>()) h.OnPointerEnter(e);
                hovered = under;
            }
            var scroll = Input.mouseScrollDelta;
            if (scroll != Vector2.zero && under != null)
                Execute<IScrollHandler>(under, h => h.OnScroll(new PointerEventData { position = pos, scrollDelta = scroll }));
            for (int b = 0; b < pointers.Length; b++) Button(pointers[b], KeyCode.Mouse0 + b, pos, under);
            last = pos;
        }

        void Button(PointerEventData e, KeyCode key, Vector2 pos, GameObject under)
        {
            e.delta = pos - last;
            e.position = pos;
            if (Input.GetKeyDown(key))
            {
                e.pressPosition = pos;
                e.pointerEnter = under;
                e.pointerPress = under == null ? null : Execute<IPointerDownHandler>(under, h => h.OnPointerDown(e)) ?? Handler<IPointerClickHandler>(under);
                // Falls back to a begin-drag handler when no drag handler is found; Unity's input
                // module takes only the drag handler as the drag target.
                e.pointerDrag = under == null ? null : Handler<IDragHandler>(under) ?? Handler<IBeginDragHandler>(under);
                e.dragging = false;
                SetSelectedGameObject(under == null ? null : Handler<ISelectHandler>(under));
            }
            else if (Input.GetKey(key) && e.pointerDrag != null)
            {
                if (!e.dragging && (pos - e.pressPosition).magnitude >= 10f)
                {
                    e.dragging = true;
                    Execute<IBeginDragHandler>(e.pointerDrag, h => h.OnBeginDrag(e));
                }
                if (e.dragging && e.delta != Vector2.zero) Execute<IDragHandler>(e.pointerDrag, h => h.OnDrag(e));
            }
            if (Input.GetKeyUp(key))
            {
                if (e.pointerPress != null) Execute<IPointerUpHandler>(e.pointerPress, h => h.OnPointerUp(e));
                var click = under == null ? null : Handler<IPointerClickHandler>(under);
                // Any drag cancels the click here; Unity's input module cancels it, and sends the
                // pointer-up when the drag starts, only when the press and drag targets differ.
                if (click != null && click == e.pointerPress && !e.dragging) Execute<IPointerClickHandler>(click, h => h.OnPointerClick(e));
                // No drop event is sent; Unity's input module calls the drop handler under the
                // pointer before ending the drag.
                if (e.dragging && e.pointerDrag != null) Execute<IEndDragHandler>(e.pointerDrag, h => h.OnEndDrag(e));
                e.pointerPress = e.pointerDrag = null;
                e.dragging = false;
            }
        }

        /// <summary>The first object up the hierarchy with an active handler of this kind.</summary>
        static GameObject Handler<T>(GameObject g) where T : class, IEventSystemHandler
        {
            for (var t = g.transform; t != null; t = t.parent)
                if (t.gameObject.GetComponents<T>().Any(h => !(h is Behaviour b) || b.isActiveAndEnabled)) return t.gameObject;
            return null;
        }

        /// <summary>Calls the handlers of the first object up the hierarchy that has one; returns it.</summary>
        static GameObject Execute<T>(GameObject g, System.Action<T> call) where T : class, IEventSystemHandler
        {
            var at = Handler<T>(g);
            if (at == null) return null;
            foreach (var h in at.GetComponents<T>())
                if (!(h is Behaviour b) || b.isActiveAndEnabled) call(h);
            return at;
        }

        static List<GameObject> Chain(GameObject g)
        {
            var all = new List<GameObject>();
            for (var t = g == null ? null : g.transform; t != null; t = t.parent) all.Add(t.gameObject);
            return all;
        }
    }
}
