// A stand-in for the Unity engine: the frame loop (Engine, called by the host and the tests), Time,
// Input (set by the host), Debug, LayerMask, Application, Screen and SystemInfo.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace UnityEngine
{
    public static class Engine
    {
        internal static readonly List<GameObject> gameObjects = new List<GameObject>();
        private static readonly List<(Object obj, float at)> doomed = new List<(Object, float)>();

        internal static IEnumerable<Component> AllComponents(bool includeInactive)
            => gameObjects.Where(g => g.transform.parent == null).ToList().SelectMany(g => g.Tree(includeInactive)).SelectMany(g => g.components).ToList();

        internal static void QueueDestroy(Object o, float at) => doomed.Add((o, at));

        // Awake/OnEnable for the behaviours of a game object that has just become active.
        internal static void Activate(GameObject g)
        {
            foreach (var b in g.Behaviours(true).ToList()) if (b.go.activeInHierarchy && b.enabled) b.Wake();
        }

        // One frame: Start, Update, coroutines, Invoke, LateUpdate, then the destroys that are due.
        public static void Frame()
        {
            Time.Advance();
            var live = AllComponents(false).OfType<Behaviour>().ToList();
            foreach (var b in live)
                if (!b.started && b.isActiveAndEnabled)
                {
                    b.started = true;
                    b.Send("Start");
                }
            foreach (var b in live) if (b.started && b.isActiveAndEnabled) b.Send("Update");
            foreach (var m in live.OfType<MonoBehaviour>())
            {
                foreach (var c in m.routines.ToList()) if (m.isActiveAndEnabled) c.Step();
                if (m.isActiveAndEnabled) m.RunInvokes();
            }
            foreach (var b in live) if (b.started && b.isActiveAndEnabled) b.Send("LateUpdate");
            foreach (var d in doomed.ToList())
                if (d.at <= Time.time)
                {
                    doomed.Remove(d);
                    d.obj.Dispose();
                }
            Input.EndFrame();
        }

        public static void RunFrames(int n)
        {
            for (int i = 0; i < n; i++) Frame();
        }

        // Runs frames about 60 a second, in real time, until the condition holds or the time is up.
        public static bool RunUntil(Func<bool> done, float seconds)
        {
            var sw = Stopwatch.StartNew();
            while (!done())
            {
                if (sw.Elapsed.TotalSeconds > seconds) return false;
                Frame();
                Thread.Sleep(16);
            }
            return true;
        }

        // The application quits: OnApplicationQuit to every behaviour, then everything is destroyed.
        public static void Quit()
        {
            foreach (var b in AllComponents(true).OfType<Behaviour>().ToList()) if (b.awoken) b.Send("OnApplicationQuit");
            Reset();
        }

        // Destroys every object and restarts the clocks (between tests).
        public static void Reset()
        {
            foreach (var g in gameObjects.Where(g => g.transform.parent == null).ToList()) g.Dispose();
            gameObjects.Clear();
            doomed.Clear();
            Time.Restart();
            Input.Clear();
        }
    }

    public static class Time
    {
        private static Stopwatch clock = Stopwatch.StartNew();
        private static double last;

        public static float realtimeSinceStartup => (float)clock.Elapsed.TotalSeconds;
        public static double realtimeSinceStartupAsDouble => clock.Elapsed.TotalSeconds;
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; private set; }

        internal static void Advance()
        {
            double now = clock.Elapsed.TotalSeconds;
            unscaledDeltaTime = frameCount == 0 ? 0f : (float)(now - last);
            last = now;
            unscaledTime = (float)now;
            // deltaTime has no cap here, so 2 s between Frame calls gives a deltaTime of 2 at
            // timeScale 1. Unity limits the step to Time.maximumDeltaTime, which is a third of a
            // second by default.
            deltaTime = unscaledDeltaTime * timeScale;
            time += deltaTime;
            frameCount++;
        }

        internal static void Restart()
        {
            clock = Stopwatch.StartNew();
            last = 0;
            unscaledTime = unscaledDeltaTime = time = deltaTime = 0f;
            timeScale = 1f;
            frameCount = 0;
        }
    }

    // Keys and the mouse, as the host sets them between frames: a key pressed before a frame reads as
    // "down" during that frame.
    public static class Input
    {
        private static readonly HashSet<KeyCode> held = new HashSet<KeyCode>(), down = new HashSet<KeyCode>(), up = new HashSet<KeyCode>();

        public static Vector3 mousePosition { get; set; }
        public static Vector2 mouseScrollDelta { get; set; }
        public static string inputString { get; set; } = "";

        public static void SetKey(KeyCode k, bool pressed)
        {
            if (pressed && held.Add(k)) down.Add(k);
            else if (!pressed && held.Remove(k)) up.Add(k);
        }

        public static bool GetKey(KeyCode k) => held.Contains(k);
        public static bool GetKeyDown(KeyCode k) => down.Contains(k);
        public static bool GetKeyUp(KeyCode k) => up.Contains(k);
        public static bool GetMouseButton(int b) => GetKey(KeyCode.Mouse0 + b);
        public static bool anyKeyDown => down.Count > 0;

        internal static void EndFrame()
        {
            down.Clear();
            up.Clear();
            mouseScrollDelta = Vector2.zero;
            inputString = "";
        }

        internal static void Clear()
        {
            held.Clear();
            EndFrame();
            mousePosition = Vector3.zero;
        }
    }

    // Unity's key numbers (code relies on them: Alpha1 + i, Keypad1 + i, mouse buttons from 323).
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32,
        Exclaim = 33, DoubleQuote = 34, Hash = 35, Dollar = 36, Percent = 37, Ampersand = 38, Quote = 39,
        LeftParen = 40, RightParen = 41, Asterisk = 42, Plus = 43, Comma = 44, Minus = 45, Period = 46, Slash = 47,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Colon = 58, Semicolon = 59, Less = 60, Equals = 61, Greater = 62, Question = 63, At = 64,
        LeftBracket = 91, Backslash = 92, RightBracket = 93, Caret = 94, Underscore = 95, BackQuote = 96,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        LeftCurlyBracket = 123, Pipe = 124, RightCurlyBracket = 125, Tilde = 126, Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadPeriod = 266, KeypadDivide, KeypadMultiply, KeypadMinus, KeypadPlus, KeypadEnter, KeypadEquals,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
        Numlock = 300, CapsLock, ScrollLock, RightShift, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        RightCommand = 309, LeftCommand = 310, LeftWindows = 311, RightWindows = 312, AltGr = 313,
        Help = 315, Print, SysReq, Break, Menu = 319,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6,
    }

    public static class Debug
    {
        // Where log lines go; the host or a test may replace it.
        public static Action<string> Sink = Console.WriteLine;

        public static void Log(object message) => Sink?.Invoke(message?.ToString() ?? "Null");
        /// <summary>
        /// Exceptions go to the same Sink as plain log lines, as their ToString text. Unity logs
        /// them with the exception log type.
        /// </summary>
        public static void LogException(Exception e) => Log(e);
    }

    public struct LayerMask
    {
        // The engine's built-in layers; the host may name more.
        public static readonly string[] Names = new string[32];
        static LayerMask()
        {
            Names[0] = "Default"; Names[1] = "TransparentFX"; Names[2] = "Ignore Raycast"; Names[4] = "Water"; Names[5] = "UI";
        }

        private int mask;
        public int value { get => mask; set => mask = value; }

        /// <summary>
        /// Only int converts implicitly to LayerMask here. Unity also converts a LayerMask back to
        /// int implicitly, so code that passes a mask where an int is expected needs .value with
        /// this stub.
        /// </summary>
        public static implicit operator LayerMask(int i) => new LayerMask { mask = i };

        public static int NameToLayer(string name) => Array.IndexOf(Names, name);
        public static int GetMask(params string[] names)
        {
            int m = 0;
            foreach (var n in names)
            {
                int l = NameToLayer(n);
                if (l >= 0) m |= 1 << l;
            }
            return m;
        }
    }

    public static class Application
    {
        public static string version { get; set; } = "1.0";
        /// <summary>
        /// This is a fixed string whatever actually runs the code. Unity reports the running
        /// engine's version. Also, version above can be set here, but Unity's version is read-only.
        /// </summary>
        public static string unityVersion => "6000.0.0f1";

        // No browser here: the URL is logged.
        public static void OpenURL(string url) => Debug.Log("OpenURL " + url);
    }

    public static class Screen
    {
        /// <summary>
        /// These are settable fixed numbers that no window changes. In Unity they are read-only and
        /// report the current screen or window size.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class SystemInfo
    {
        public static string operatingSystem => Environment.OSVersion.ToString();
    }
}
