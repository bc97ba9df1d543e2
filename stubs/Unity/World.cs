// A stand-in for the Unity engine: camera projection math, box-collider physics, and the drawing
// objects (shaders, materials, meshes, renderers, textures), which are stored and never rendered.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public partial class Camera : Behaviour
    {
        public float fieldOfView = 60f;
        public float nearClipPlane = 0.3f;
        public float farClipPlane = 1000f;
        public float depth;
        public CameraClearFlags clearFlags = CameraClearFlags.Skybox;
        public Color backgroundColor = new Color(0.19f, 0.3f, 0.47f, 0f);
        public bool allowHDR = true;
        public bool useOcclusionCulling = true;
        public RenderTexture targetTexture;
        private float aspectSet = -1f;

        public float aspect { get => aspectSet > 0f ? aspectSet : (float)pixelWidth / pixelHeight; set => aspectSet = value; }
        public int pixelWidth => targetTexture != null ? targetTexture.width : Screen.width;
        public int pixelHeight => targetTexture != null ? targetTexture.height : Screen.height;

        private float TanHalf => Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);

        /// <summary>
        /// Projection here is always perspective; this stub camera has no orthographic mode, unlike
        /// Unity's.
        /// </summary>
        public Vector3 WorldToViewportPoint(Vector3 p)
        {
            var t = transform;
            var v = Quaternion.Inverse(t.rotation) * (p - t.position);
            float h = v.z * TanHalf;
            return new Vector3(0.5f + v.x / (h * aspect) * 0.5f, 0.5f + v.y / h * 0.5f, v.z);
        }
        public Vector3 WorldToScreenPoint(Vector3 p)
        {
            var v = WorldToViewportPoint(p);
            return new Vector3(v.x * pixelWidth, v.y * pixelHeight, v.z);
        }
        public Vector3 ViewportToWorldPoint(Vector3 v)
        {
            var d = new Vector3((v.x - 0.5f) * 2f * TanHalf * aspect, (v.y - 0.5f) * 2f * TanHalf, 1f) * v.z;
            return transform.position + transform.rotation * d;
        }

        // A ray from the near plane through the viewport point.
        public Ray ViewportPointToRay(Vector3 v)
        {
            var near = ViewportToWorldPoint(new Vector3(v.x, v.y, nearClipPlane));
            return new Ray(near, near - transform.position);
        }
        public Ray ScreenPointToRay(Vector3 p) => ViewportPointToRay(new Vector3(p.x / pixelWidth, p.y / pixelHeight, 0f));
    }

    public enum CameraClearFlags { Skybox = 1, SolidColor = 2 }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
        public Collider collider { get; internal set; }
    }

    public class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;
    }

    // A box in its object's space (center and size), placed and turned by the transform.
    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;

        // Ray against the box grown by `grow` on each side, in local space (slab test).
        internal bool Cast(Vector3 origin, Vector3 dir, float grow, float max, out RaycastHit hit)
        {
            hit = default;
            var t = transform;
            Vector3 o = t.InverseTransformPoint(origin), d = t.InverseTransformVector(dir);
            var s = t.lossyScale;
            Vector3 ext = size * 0.5f + new Vector3(grow / Mathf.Abs(s.x), grow / Mathf.Abs(s.y), grow / Mathf.Abs(s.z));
            float near = 0f, far = float.MaxValue;
            int axis = -1;
            float sign = 0f;
            for (int i = 0; i < 3; i++)
            {
                float lo = center[i] - ext[i], hi = center[i] + ext[i];
                if (Mathf.Abs(d[i]) < 1e-9f)
                {
                    if (o[i] < lo || o[i] > hi) return false;
                    continue;
                }
                float a = (lo - o[i]) / d[i], b = (hi - o[i]) / d[i];
                float sg = -1f;
                if (a > b) { (a, b) = (b, a); sg = 1f; }
                if (a > near) { near = a; axis = i; sign = sg; }
                far = Mathf.Min(far, b);
                if (near > far) return false;
            }
            if (axis < 0) return false;
            var worldHit = t.TransformPoint(o + d * near);
            var n = Vector3.zero;
            n[axis] = sign;
            hit.normal = t.TransformDirection(new Vector3(n.x / s.x, n.y / s.y, n.z / s.z)).normalized;
            // The sphere is swept against a box grown by the radius, whose edges and corners stay
            // square, so near an edge this stub reports hits that Unity's rounded sweep would
            // miss.
            hit.point = worldHit - hit.normal * grow;
            hit.distance = Vector3.Distance(origin, worldHit);
            hit.collider = this;
            return hit.distance <= max;
        }

        // The eight corners in world space.
        internal Vector3[] Corners()
        {
            var c = new Vector3[8];
            for (int i = 0; i < 8; i++)
                c[i] = transform.TransformPoint(center + Vector3.Scale(size * 0.5f, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1)));
            return c;
        }
    }

    // Queries against the box colliders the host placed; nothing else is solid.
    public static class Physics
    {
        public const int DefaultRaycastLayers = -5;
        public static bool queriesHitTriggers = true;

        private static IEnumerable<BoxCollider> Boxes(int mask, QueryTriggerInteraction q)
            => Object.FindObjectsByType<BoxCollider>(FindObjectsSortMode.None).Where(b => b.enabled
                && (mask & (1 << b.gameObject.layer)) != 0
                && (!b.isTrigger || q == QueryTriggerInteraction.Collide || q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers));

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hit, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            hit = default;
            bool any = false;
            var dir = direction.normalized;
            foreach (var b in Boxes(layerMask, q))
                if (b.Cast(origin, dir, radius, maxDistance, out var h) && (!any || h.distance < hit.distance))
                {
                    hit = h;
                    any = true;
                }
            return any;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => SphereCast(origin, 0f, direction, out hit, maxDistance, layerMask, q);
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Raycast(origin, direction, out _, maxDistance, layerMask, q);
        public static bool Raycast(Ray ray, out RaycastHit hit, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Raycast(ray.origin, ray.direction, out hit, maxDistance, layerMask, q);

        // Whether a turned box overlaps any collider (separating axis test).
        public static bool CheckBox(Vector3 center, Vector3 halfExtents, Quaternion orientation = default, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            if (Quaternion.Dot(orientation, orientation) == 0f) orientation = Quaternion.identity;
            var mine = new Vector3[8];
            for (int i = 0; i < 8; i++)
                mine[i] = center + orientation * Vector3.Scale(halfExtents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
            Vector3[] axesA = { orientation * Vector3.right, orientation * Vector3.up, orientation * Vector3.forward };
            foreach (var b in Boxes(layerMask, q))
            {
                var r = b.transform.rotation;
                Vector3[] axesB = { r * Vector3.right, r * Vector3.up, r * Vector3.forward };
                var axes = axesA.Concat(axesB).Concat(axesA.SelectMany(a => axesB.Select(c => Vector3.Cross(a, c))));
                var theirs = b.Corners();
                if (axes.All(ax => ax.sqrMagnitude < 1e-9f || Overlap(mine, theirs, ax))) return true;
            }
            return false;
        }

        private static bool Overlap(Vector3[] a, Vector3[] b, Vector3 axis)
        {
            float amin = a.Min(p => Vector3.Dot(p, axis)), amax = a.Max(p => Vector3.Dot(p, axis));
            float bmin = b.Min(p => Vector3.Dot(p, axis)), bmax = b.Max(p => Vector3.Dot(p, axis));
            return amax >= bmin && bmax >= amin;
        }
    }

    public class Shader : Object
    {
        private static readonly Dictionary<string, Shader> known = new Dictionary<string, Shader>();
        private static readonly Dictionary<string, int> ids = new Dictionary<string, int>();

        // Every shader the project names exists here.
        public static Shader Find(string name)
        {
            lock (known)
            {
                // An unknown name gets a new shader; Unity returns null for a shader it cannot
                // find.
                if (!known.TryGetValue(name, out var s)) known[name] = s = new Shader { name = name };
                return s;
            }
        }

        public static int PropertyToID(string name)
        {
            lock (ids)
            {
                if (!ids.TryGetValue(name, out var id)) ids[name] = id = ids.Count + 1;
                return id;
            }
        }
    }

    // Holds its shader, keywords and property values; nothing draws with it.
    public class Material : Object
    {
        private Dictionary<int, object> props = new Dictionary<int, object>();
        private HashSet<string> keywords = new HashSet<string>();

        public Shader shader { get; set; }
        public int renderQueue { get; set; } = -1;

        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source)
        {
            name = source.name;
            shader = source.shader;
            renderQueue = source.renderQueue;
            CopyPropertiesFromMaterial(source);
        }

        public void CopyPropertiesFromMaterial(Material m)
        {
            props = new Dictionary<int, object>(m.props);
            keywords = new HashSet<string>(m.keywords);
        }

        public string[] shaderKeywords { get => keywords.ToArray(); set => keywords = new HashSet<string>(value ?? new string[0]); }
        public void EnableKeyword(string k) => keywords.Add(k);
        public void DisableKeyword(string k) => keywords.Remove(k);

        /// <summary>
        /// True only once a value has been set; Unity answers whether the material's shader
        /// declares the property, set or not.
        /// </summary>
        public bool HasProperty(int id) => props.ContainsKey(id);
        private T Get<T>(int id) => props.TryGetValue(id, out var v) && v is T t ? t : default;

        public void SetFloat(int id, float v) => props[id] = v;
        public void SetFloat(string n, float v) => SetFloat(Shader.PropertyToID(n), v);
        public float GetFloat(int id) => Get<float>(id);
        public void SetColor(int id, Color c) => props[id] = c;
        public Color GetColor(int id) => Get<Color>(id);
        public void SetTexture(int id, Texture t) => props[id] = t;
        public Texture GetTexture(int id) => Get<Texture>(id);
    }

    public class Mesh : Object
    {
        private Vector3[] verts = new Vector3[0];
        private readonly Dictionary<int, Vector4[]> uvs = new Dictionary<int, Vector4[]>();

        /// <summary>
        /// The getter hands out the stored array itself, whereas Unity returns a fresh copy on each
        /// call, so edits to the returned array change this mesh at once.
        /// </summary>
        public Vector3[] vertices { get => verts; set => verts = value ?? new Vector3[0]; }
        public Vector3[] normals { get; set; }
        public Color32[] colors32 { get; set; }
        public int[] triangles { get; set; }
        public int vertexCount => verts.Length;
        public Bounds bounds { get; set; }

        public void MarkDynamic() { }
        public void Clear()
        {
            verts = new Vector3[0];
            normals = null; colors32 = null; triangles = null;
            uvs.Clear();
        }
        public void SetUVs(int channel, Vector4[] v) => uvs[channel] = v;
        public void GetUVs(int channel, List<Vector4> into)
        {
            into.Clear();
            if (uvs.TryGetValue(channel, out var v)) into.AddRange(v);
        }
        public void RecalculateBounds()
        {
            if (verts.Length == 0) { bounds = default; return; }
            var b = new Bounds(verts[0], Vector3.zero);
            foreach (var p in verts) b.Encapsulate(p);
            bounds = b;
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public Material[] sharedMaterials { get; set; } = new Material[0];
        public Material sharedMaterial
        {
            get => sharedMaterials.Length > 0 ? sharedMaterials[0] : null;
            set => sharedMaterials = new[] { value };
        }
        public int sortingOrder { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
    }

    public class MeshRenderer : Renderer { }
}

namespace UnityEngine.Rendering
{
    public enum CompareFunction { Disabled, Never, Less, Equal, LessEqual, Greater, NotEqual, GreaterEqual, Always }
    public enum ShadowCastingMode { Off, On }
    public enum LightProbeUsage { Off, BlendProbes }
    public enum ReflectionProbeUsage { Off, BlendProbes }
}
