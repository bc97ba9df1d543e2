// A stand-in for the Unity engine: objects, game objects, components, behaviours and their messages.
// Nothing is rendered; the frame loop is driven by Engine.Frame(), called by the host and the tests.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum FindObjectsSortMode { None }

    public class Object
    {
        private static int nextId;
        private readonly int id = ++nextId;
        private string objName = "";
        internal bool destroyed;

        public virtual string name { get => objName; set => objName = value; }
        public override string ToString() => name + " (" + GetType().FullName + ")";
        public override int GetHashCode() => id;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool an = ReferenceEquals(a, null) || a.destroyed, bn = ReferenceEquals(b, null) || b.destroyed;
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);

        public static void Destroy(Object o) => Destroy(o, 0f);
        public static void Destroy(Object o, float t)
        {
            if (o == null) return;
            Engine.QueueDestroy(o, Time.time + t);
        }
        public static void DestroyImmediate(Object o)
        {
            if (o != null) o.Dispose();
        }
        /// <summary>
        /// The empty body does nothing in this stub; in Unity the object is kept alive when a new
        /// scene is loaded.
        /// </summary>
        public static void DontDestroyOnLoad(Object o) { }

        // Marks the object destroyed; game objects and components override to tear down.
        internal virtual void Dispose() { destroyed = true; }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode mode) where T : Object
            => Engine.AllComponents(false).OfType<T>().ToArray();

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            GameObject src = original as GameObject ?? (original as Component)?.gameObject;
            var map = new Dictionary<object, object>();
            GameObject copy = GameObject.Clone(src, map);
            copy.transform.SetParent(parent, worldPositionStays);
            return (T)map[original];
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        private bool active = true;

        public GameObject(string name, params Type[] types)
        {
            this.name = name;
            bool rect = types.Any(t => typeof(RectTransform).IsAssignableFrom(t) || NeedsRect(t));
            var tr = rect ? new RectTransform() : new Transform();
            Attach(tr);
            Engine.gameObjects.Add(this);
            foreach (var t in types) if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        public Transform transform => (Transform)components[0];
        /// <summary>
        /// Any int is accepted in this stub; Unity only allows layers 0 to 31 and reports an error
        /// for values outside that range.
        /// </summary>
        public int layer { get; set; }
        /// <summary>
        /// Any string is accepted in this stub; Unity throws when the tag is not defined in the
        /// project's tag list.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public bool activeSelf => active;
        public bool activeInHierarchy => !destroyed && active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (active == value) return;
            var before = Behaviours(true).Where(b => b.isActiveAndEnabled).ToList();
            active = value;
            if (value) Engine.Activate(this);
            else foreach (var b in before) if (!b.isActiveAndEnabled) b.Send("OnDisable");
        }

        // UI components need a RectTransform; Unity swaps the Transform when one is added.
        private static bool NeedsRect(Type t) => t.GetCustomAttributes(typeof(RequireComponent), true)
            .Cast<RequireComponent>().Any(r => r.type == typeof(RectTransform));

        private void Attach(Component c)
        {
            c.go = this;
            components.Add(c);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            if (typeof(Transform).IsAssignableFrom(type))
            {
                if (type == typeof(RectTransform) && !(transform is RectTransform)) SwapToRect();
                return transform;
            }
            // Only a required RectTransform is added in this stub; Unity also adds every other
            // component named by RequireComponent when it is missing.
            if (NeedsRect(type) && !(transform is RectTransform)) SwapToRect();
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            if (c is Behaviour b && activeInHierarchy) b.Wake();
            return c;
        }

        private void SwapToRect()
        {
            var old = transform;
            var rt = new RectTransform { go = this };
            rt.Adopt(old);
            components[0] = rt;
            old.destroyed = true;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => Tree(includeInactive).SelectMany(g => g.components.OfType<T>()).ToArray();
        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (var t = transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy)
                {
                    var c = t.gameObject.GetComponent<T>();
                    if (c != null) return c;
                }
            return default;
        }

        // This object and its descendants, depth first.
        internal IEnumerable<GameObject> Tree(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) yield break;
            yield return this;
            foreach (var child in transform.children.ToList())
                foreach (var g in child.gameObject.Tree(includeInactive)) yield return g;
        }

        internal IEnumerable<Behaviour> Behaviours(bool tree) => (tree ? Tree(true) : new[] { this }).SelectMany(g => g.components.OfType<Behaviour>());

        internal override void Dispose()
        {
            if (destroyed) return;
            foreach (var child in transform.children.ToList()) child.gameObject.Dispose();
            foreach (var c in components.Skip(1).ToList()) c.Dispose();
            transform.SetParent(null, false);
            transform.destroyed = true;
            base.Dispose();
            Engine.gameObjects.Remove(this);
        }

        private static bool IsEvent(Type t) => t != null && (t.Namespace == "UnityEngine.Events" || IsEvent(t.BaseType));

        // A deep copy of a game object and its children; references between the copied objects are
        // pointed at the copies (map: original -> copy).
        internal static GameObject Clone(GameObject src, Dictionary<object, object> map)
        {
            var all = src.Tree(true).ToList();
            foreach (var g in all)
            {
                // The copy keeps the original's name unchanged in this stub; Unity adds "(Clone)"
                // to the name of the top object that Instantiate returns.
                var c = new GameObject(g.name) { layer = g.layer, tag = g.tag, active = g.active };
                map[g] = c;
                c.components.Clear();
                foreach (var comp in g.components)
                {
                    // MemberwiseClone copies every field, including private and non-serialized
                    // ones, so the copy starts with the original's runtime state; Unity's
                    // Instantiate copies only serialized fields.
                    var copy = comp.Copy();
                    copy.go = c;
                    c.components.Add(copy);
                    map[comp] = copy;
                }
                c.transform.children.Clear();
            }
            foreach (var g in all)
            {
                var c = (GameObject)map[g];
                foreach (var comp in c.components)
                    for (var t = comp.GetType(); t != typeof(Component); t = t.BaseType)
                        foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        {
                            // Only fields whose declared type is List<T> get a new list; arrays
                            // and other collections stay shared between the original and the copy
                            // in this stub, while Unity gives the copy its own serialized arrays.
                            var v = f.GetValue(comp);
                            if (v is Object && map.TryGetValue(v, out var nv)) f.SetValue(comp, nv);
                            // Listeners added at run time stay with the original, as in Unity.
                            else if (v != null && IsEvent(v.GetType())) f.SetValue(comp, Activator.CreateInstance(v.GetType()));
                            else if (v is ICollection && !(v is Array) && f.FieldType.IsGenericType && f.FieldType.GetGenericTypeDefinition() == typeof(List<>))
                                f.SetValue(comp, Activator.CreateInstance(f.FieldType, v));
                        }
            }
            foreach (var g in all)
            {
                var c = (GameObject)map[g];
                foreach (var child in g.transform.children) c.transform.children.Add(((GameObject)map[child.gameObject]).transform);
                c.transform.parentT = g == src ? null : (Transform)map[g.transform.parentT];
            }
            var top = (GameObject)map[src];
            foreach (var g in all)
                foreach (var b in ((GameObject)map[g]).components.OfType<Behaviour>()) b.awoken = b.started = false;
            if (top.activeInHierarchy) Engine.Activate(top);
            return top;
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class RequireComponent : Attribute
    {
        public readonly Type type;
        public RequireComponent(Type type) { this.type = type; }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class HideInInspector : Attribute { }

    public class Component : Object
    {
        internal GameObject go;

        public GameObject gameObject => go;
        public Transform transform => go.transform;
        public override string name { get => go.name; set => go.name = value; }

        public T GetComponent<T>() => go.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => go.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => go.GetComponentInParent<T>(includeInactive);

        internal virtual Component Copy() => (Component)MemberwiseClone();

        internal override void Dispose()
        {
            if (destroyed) return;
            go.components.Remove(this);
            base.Dispose();
        }
    }

    public class Behaviour : Component
    {
        internal bool enabledState = true, awoken, started;

        public bool enabled
        {
            get => enabledState;
            set
            {
                if (enabledState == value) return;
                bool was = isActiveAndEnabled;
                enabledState = value;
                if (!awoken) return;
                if (!was && isActiveAndEnabled) Send("OnEnable");
                else if (was && !isActiveAndEnabled) Send("OnDisable");
            }
        }
        public bool isActiveAndEnabled => !destroyed && enabledState && go != null && go.activeInHierarchy;

        // Awake, then OnEnable, as AddComponent or activation does.
        internal void Wake()
        {
            if (!awoken)
            {
                awoken = true;
                Send("Awake");
            }
            if (isActiveAndEnabled) Send("OnEnable");
        }

        private static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

        // Calls a message (a method of this name, of any access, with no parameters) if the class has
        // one, as the engine does. An IEnumerator Start runs as a coroutine.
        internal void Send(string message)
        {
            MethodInfo m;
            lock (messages)
                if (!messages.TryGetValue((GetType(), message), out m))
                {
                    for (var t = GetType(); t != null && m == null; t = t.BaseType)
                        m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                    messages[(GetType(), message)] = m;
                }
            if (m == null) return;
            try
            {
                var r = m.Invoke(this, null);
                if (r is IEnumerator e && this is MonoBehaviour mb) mb.StartCoroutine(e);
            }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }

        internal override void Dispose()
        {
            if (destroyed) return;
            if (awoken && isActiveAndEnabled) Send("OnDisable");
            if (awoken) Send("OnDestroy");
            (this as MonoBehaviour)?.StopAllCoroutines();
            base.Dispose();
        }
    }

    public class MonoBehaviour : Behaviour
    {
        internal List<Coroutine> routines = new List<Coroutine>();
        internal List<(string name, float at, float repeat)> invokes = new List<(string, float, float)>();

        internal override Component Copy()
        {
            var c = (MonoBehaviour)base.Copy();
            c.routines = new List<Coroutine>();
            c.invokes = new List<(string, float, float)>();
            return c;
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var c = new Coroutine(this, routine);
            routines.Add(c);
            c.Step();
            return c;
        }

        public void StopAllCoroutines()
        {
            foreach (var c in routines) c.done = true;
            routines.Clear();
        }

        public void Invoke(string method, float time) => invokes.Add((method, Time.time + time, -1f));

        // Runs the due Invoke calls.
        internal void RunInvokes()
        {
            for (int i = 0; i < invokes.Count; i++)
            {
                var inv = invokes[i];
                if (inv.at > Time.time) continue;
                if (inv.repeat > 0) invokes[i] = (inv.name, inv.at + inv.repeat, inv.repeat);
                else invokes.RemoveAt(i--);
                Send(inv.name);
            }
        }
    }

    public class YieldInstruction { }

    public class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public class WaitForEndOfFrame : YieldInstruction { }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public void Reset() { }
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        private readonly float seconds;
        private float until = -1f;
        public WaitForSecondsRealtime(float time) { seconds = time; }
        public override bool keepWaiting
        {
            get
            {
                if (until < 0f) until = Time.realtimeSinceStartup + seconds;
                if (Time.realtimeSinceStartup < until) return true;
                until = -1f;
                return false;
            }
        }
    }

    public class AsyncOperation : YieldInstruction
    {
        public virtual bool isDone { get; internal set; }
    }

    // A running coroutine: a stack of enumerators (nested routines run inside their parent) and what
    // the top one waits on.
    public sealed class Coroutine : YieldInstruction
    {
        private readonly MonoBehaviour owner;
        private readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        private object wait;
        private float until;
        private int stepped = -1;
        internal bool done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            stack.Push(routine);
        }

        private bool Waiting()
        {
            switch (wait)
            {
                case null: return false;
                case WaitForSeconds _: return Time.time < until;
                case Coroutine c: return !c.done;
                case AsyncOperation op: return !op.isDone;
                // Step has already marked this frame as stepped, so a routine that yields
                // WaitForEndOfFrame resumes on the next frame's step in this stub; Unity resumes
                // it at the end of the same frame.
                case WaitForEndOfFrame _: return false;
                default: return false;
            }
        }

        // Advances the routine unless what it waits on is still pending.
        internal void Step()
        {
            if (done || stepped == Time.frameCount || Waiting()) return;
            stepped = Time.frameCount;
            wait = null;
            while (!done)
            {
                var top = stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    Finish();
                    return;
                }
                if (!more)
                {
                    stack.Pop();
                    if (stack.Count == 0) Finish();
                    continue;
                }
                var y = top.Current;
                if (y is IEnumerator nested)
                {
                    // Nested routines (and custom yield instructions) run inside this one.
                    stack.Push(nested);
                    continue;
                }
                if (y is WaitForSeconds w) until = Time.time + w.seconds;
                wait = y;
                return;
            }
        }

        private void Finish()
        {
            done = true;
            owner.routines.Remove(this);
        }
    }
}
