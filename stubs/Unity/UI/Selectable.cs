// A stand-in for the Unity engine: UI controls. A button runs its onClick on a left click, a
// slider takes its value from where it is pressed and dragged, and a scroll rect moves its
// content with the wheel, kept inside the viewport. Colour tints are stored, not shown.
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public struct ColorBlock
    {
        public Color normalColor, highlightedColor, pressedColor, selectedColor, disabledColor;
        public float colorMultiplier, fadeDuration;

        public static ColorBlock defaultColorBlock => new ColorBlock
        {
            normalColor = Color.white, highlightedColor = new Color(0.96f, 0.96f, 0.96f), pressedColor = new Color(0.78f, 0.78f, 0.78f),
            selectedColor = new Color(0.96f, 0.96f, 0.96f), disabledColor = new Color(0.78f, 0.78f, 0.78f, 0.5f),
            colorMultiplier = 1f, fadeDuration = 0.1f,
        };
    }

    public struct Navigation
    {
        public enum Mode { None = 0, Automatic = 3 }

        public Mode mode;
    }

    public class Selectable : MonoBehaviour, IPointerDownHandler, ISelectHandler
    {
        public bool interactable { get; set; } = true;
        public Graphic targetGraphic { get; set; }
        public ColorBlock colors { get; set; } = ColorBlock.defaultColorBlock;
        public Navigation navigation { get; set; } = new Navigation { mode = Navigation.Mode.Automatic };

        internal bool Usable
        {
            get
            {
                if (!interactable || !isActiveAndEnabled) return false;
                for (var t = transform; t != null; t = t.parent)
                {
                    var g = t.GetComponent<CanvasGroup>();
                    if (g != null && !g.interactable) return false;
                }
                return true;
            }
        }

        /// <summary>
        /// Empty here; in Unity a left press on an interactable control selects it through the
        /// event system and changes its tint, which never happens in this stub.
        /// </summary>
        public virtual void OnPointerDown(PointerEventData eventData) { }
        public virtual void OnSelect(BaseEventData eventData) { }
    }

    public class Button : Selectable, IPointerClickHandler
    {
        public class ButtonClickedEvent : UnityEvent { }

        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left && Usable) onClick.Invoke();
        }
    }

    public class Slider : Selectable, IDragHandler
    {
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }
        public class SliderEvent : UnityEvent<float> { }

        float current;

        public RectTransform fillRect { get; set; }
        public RectTransform handleRect { get; set; }
        public Direction direction { get; set; }
        public float minValue { get; set; }
        public float maxValue { get; set; } = 1f;
        public bool wholeNumbers { get; set; }
        public SliderEvent onValueChanged { get; set; } = new SliderEvent();

        public float value { get => current; set => Set(value, true); }
        public float normalizedValue => Mathf.Approximately(minValue, maxValue) ? 0f : Mathf.InverseLerp(minValue, maxValue, current);

        public void SetValueWithoutNotify(float input) => Set(input, false);

        void Set(float input, bool notify)
        {
            var v = Mathf.Clamp(input, Mathf.Min(minValue, maxValue), Mathf.Max(minValue, maxValue));
            if (wholeNumbers) v = Mathf.Round(v);
            if (v == current) return;
            current = v;
            // The fill grows and the handle moves along the track.
            float n = direction == Direction.RightToLeft || direction == Direction.TopToBottom ? 1f - normalizedValue : normalizedValue;
            // Fill and handle move only along x, and reversed directions flip the value instead;
            // Unity moves them along y for vertical sliders and sets the fill's anchorMin when
            // reversed.
            if (fillRect != null) fillRect.anchorMax = new Vector2(n, fillRect.anchorMax.y);
            if (handleRect != null) handleRect.anchorMin = handleRect.anchorMax = new Vector2(n, handleRect.anchorMin.y);
            if (notify) onValueChanged.Invoke(v);
        }

        public override void OnPointerDown(PointerEventData eventData) { Follow(eventData); }
        public void OnDrag(PointerEventData eventData) { Follow(eventData); }

        void Follow(PointerEventData e)
        {
            if (e.button != PointerEventData.InputButton.Left || !Usable) return;
            var area = handleRect != null && handleRect.parent is RectTransform h ? h
                : fillRect != null && fillRect.parent is RectTransform f ? f : (RectTransform)transform;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(area, e.position, e.pressEventCamera, out var p)) return;
            var r = area.rect;
            // Only the pointer's x is read and only RightToLeft is flipped, so vertical sliders
            // follow horizontal movement here; Unity reads y for them.
            float t = Mathf.Clamp01((p.x - r.xMin) / Mathf.Max(1f, r.width));
            if (direction == Direction.RightToLeft) t = 1f - t;
            value = Mathf.Lerp(minValue, maxValue, t);
        }
    }

    public class ScrollRect : MonoBehaviour, IScrollHandler
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }

        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        public MovementType movementType { get; set; } = MovementType.Elastic;
        public float scrollSensitivity { get; set; } = 1f;
        public RectTransform viewport { get; set; }
        public RectTransform content { get; set; }

        public void StopMovement() { }

        public void OnScroll(PointerEventData data)
        {
            if (content == null || !vertical || !isActiveAndEnabled) return;
            // Wheel down (negative) brings later content into view: the content moves up.
            var p = content.anchoredPosition;
            p.y -= data.scrollDelta.y * scrollSensitivity;
            // Elastic clamps here just like Clamped; Unity lets elastic content overshoot and
            // spring back.
            if (movementType != MovementType.Unrestricted)
            {
                var view = viewport != null ? viewport : (RectTransform)transform;
                p.y = Mathf.Clamp(p.y, 0f, Mathf.Max(0f, content.rect.height - view.rect.height));
            }
            content.anchoredPosition = p;
        }
    }
}
