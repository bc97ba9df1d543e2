// A stand-in for the Unity engine: canvases. A root overlay canvas spans the screen in pixels
// (world units are screen pixels), scaled by its CanvasScaler, so the RectTransform math gives
// every UI element's place on screen.
using UnityEngine.UI;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
        public Camera worldCamera { get; set; }
        public float scaleFactor { get; set; } = 1f;

        public Canvas rootCanvas
        {
            get
            {
                var root = this;
                for (var t = transform.parent; t != null; t = t.parent)
                {
                    var c = t.GetComponent<Canvas>();
                    if (c != null) root = c;
                }
                return root;
            }
        }

        void Awake() { Fit(); }
        void Update() { Fit(); }

        /// <summary>A root overlay canvas takes the screen's size and middle.</summary>
        internal void Fit()
        {
            // Only root overlay canvases are sized here; a screen-space-camera canvas keeps
            // whatever rect it has, while Unity sizes it to its camera's view.
            if (rootCanvas != this || renderMode != RenderMode.ScreenSpaceOverlay) return;
            var scaler = GetComponent<CanvasScaler>();
            float s = scaler != null ? scaler.Scale() : scaleFactor;
            scaleFactor = s;
            var rt = (RectTransform)transform;
            rt.rotation = Quaternion.identity;
            rt.localScale = new Vector3(s, s, 1f);
            rt.sizeDelta = new Vector2(Screen.width / s, Screen.height / s);
            rt.position = new Vector3(Screen.width / 2f, Screen.height / 2f, 0f);
        }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
    }

    public static class RectTransformUtility
    {
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint)
        {
            return cam == null ? new Vector2(worldPoint.x, worldPoint.y) : (Vector2)cam.WorldToScreenPoint(worldPoint);
        }

        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            Vector3 world = screenPoint;
            if (cam != null)
            {
                // The point where the camera's ray through the pixel meets the rect's plane.
                var ray = cam.ScreenPointToRay(screenPoint);
                var n = rect.rotation * Vector3.forward;
                float d = Vector3.Dot(ray.direction, n);
                if (Mathf.Abs(d) < 1e-6f) { localPoint = Vector2.zero; return false; }
                world = ray.origin + ray.direction * (Vector3.Dot(rect.position - ray.origin, n) / d);
            }
            localPoint = rect.InverseTransformPoint(world);
            return true;
        }

        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
        {
            return ScreenPointToLocalPointInRectangle(rect, screenPoint, cam, out var p) && rect.rect.Contains(p);
        }
    }
}

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public class CanvasScaler : MonoBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize }
        public enum ScreenMatchMode { MatchWidthOrHeight, Expand, Shrink }

        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; } = new Vector2(800f, 600f);
        public ScreenMatchMode screenMatchMode { get; set; }
        public float matchWidthOrHeight { get; set; }
        public float scaleFactor { get; set; } = 1f;

        internal float Scale()
        {
            if (uiScaleMode != ScaleMode.ScaleWithScreenSize) return scaleFactor;
            float w = Screen.width / referenceResolution.x, h = Screen.height / referenceResolution.y;
            switch (screenMatchMode)
            {
                case ScreenMatchMode.Expand: return Mathf.Min(w, h);
                case ScreenMatchMode.Shrink: return Mathf.Max(w, h);
                // Blends the two in log space, as Unity does: 0 follows the width, 1 the height.
                default: return Mathf.Exp(Mathf.Lerp(Mathf.Log(w), Mathf.Log(h), matchWidthOrHeight));
            }
        }

        void Update() { GetComponent<Canvas>()?.Fit(); }
    }

    /// <summary>Lets the event system find this canvas's graphics under the pointer.</summary>
    public class GraphicRaycaster : MonoBehaviour { }
}
