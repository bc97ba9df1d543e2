// A stand-in for the game's player: the typed commands are the hands (keys, mouse, typing) and the
// eyes (what the screen and the world show). Main reads them from stdin, one a line, and runs
// frames between them.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using ImmersiveMusic.Core;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Host
{
    public static class Commands
    {
        static void Main(string[] args)
        {
            if (args.Length == 0) { Console.WriteLine("usage: Host <folder> [game arguments]"); return; }
            Probe.Sink = (name, data) => Console.WriteLine("[probe] " + name + (data == null ? "" : " " + string.Join(" ", data.Select(kv => kv.Key + "=" + kv.Value))));
            Game.Start(args[0]);
            var lines = new BlockingCollection<string>();
            new Thread(() =>
            {
                string l;
                while ((l = Console.ReadLine()) != null) lines.Add(l);
                lines.CompleteAdding();
            }) { IsBackground = true }.Start();
            while (!lines.IsCompleted)
            {
                if (!lines.TryTake(out var line)) { Game.Step(); continue; }
                if (line.Trim() == "quit") break;
                Console.WriteLine("> " + line.Trim());
                try { Do(line); }
                catch (Exception e) { Console.WriteLine("! " + e.Message); }
            }
            Engine.Quit();
            Environment.Exit(0);
        }

        public static void Do(string line)
        {
            var words = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return;
            var arg = words.Length > 1 ? words[1].Trim() : "";
            switch (words[0].ToLowerInvariant())
            {
                case "tap": Key(arg, 0f); break;
                case "hold":
                    // hold KEY SECONDS; without seconds the key stays down until "release KEY".
                    var k = arg.Split(' ');
                    if (k.Length > 1) Key(k[0], Num(k[1]));
                    else { Input.SetKey(KeyOf(k[0]), true); Game.Step(); }
                    break;
                case "release": Input.SetKey(KeyOf(arg), false); Game.Step(); break;
                case "click": Click(arg, KeyCode.Mouse0); break;
                case "rclick": Click(arg, KeyCode.Mouse1); break;
                case "drag": Drag(arg); break;
                case "type": Input.inputString = arg; Game.Step(); break;
                case "clip":
                    if (arg.Length > 0) GUIUtility.systemCopyBuffer = arg;
                    else Console.WriteLine("clipboard: " + GUIUtility.systemCopyBuffer);
                    break;
                case "wait": Game.Run(Num(arg)); break;
                case "walk": Game.Walk(Num(arg)); break;
                case "turn": Game.Camera.transform.rotation = Quaternion.AngleAxis(Num(arg), Vector3.up) * Game.Camera.transform.rotation; break;
                case "wall": Game.Wall.rotation = Quaternion.AngleAxis(Num(arg), Vector3.up); break;
                case "talk": Game.Talk(Num(arg)); break;
                case "teammate": if (arg == "leaves") Game.TeammateLeaves(); else Game.AddTeammate(); break;
                case "screen": foreach (var s in ScreenText()) Console.WriteLine(s); break;
                case "world": foreach (var s in WorldText()) Console.WriteLine(s); break;
                case "status": Console.WriteLine("status: " + string.Join(" ", Probe.StatusNow().Select(kv => kv.Key + "=" + kv.Value))); break;
                case "notice":
                    // notice [url] text
                    var n = arg.Split(' ', 2);
                    bool link = n[0].StartsWith("http", StringComparison.OrdinalIgnoreCase);
                    Probe.NoticeUrl = link ? n[0] : null;
                    Probe.Notice = link ? (n.Length > 1 ? n[1] : n[0]) : arg;
                    break;
                default: Console.WriteLine("? " + line); break;
            }
        }

        static float Num(string s) => float.Parse(s, CultureInfo.InvariantCulture);

        static KeyCode KeyOf(string name)
        {
            switch (name.ToLowerInvariant())
            {
                case "esc": return KeyCode.Escape;
                case "enter": return KeyCode.Return;
            }
            if (name.Length == 1 && char.IsDigit(name[0])) return KeyCode.Alpha0 + (name[0] - '0');
            return Enum.Parse<KeyCode>(name, true);
        }

        /// <summary>Presses a key for a frame (a tap) or for some seconds, then lets go.</summary>
        static void Key(string name, float seconds)
        {
            var k = KeyOf(name);
            Input.SetKey(k, true);
            Game.Run(seconds);
            Input.SetKey(k, false);
            Game.Step();
        }

        static void Click(string what, KeyCode button)
        {
            var at = Find(what);
            // A label that takes no clicks (a setting's name): the control nearest to it on its line.
            if (!Up<IPointerClickHandler>(at) && !Up<IPointerDownHandler>(at))
                at = Shown<Graphic>().Where(g => g.raycastTarget && Up<IPointerClickHandler>(g.transform) && Mathf.Abs(Center(g.rectTransform).y - Center(at).y) < 30f)
                    .OrderBy(g => (Center(g.rectTransform) - Center(at)).magnitude).Select(g => g.rectTransform).FirstOrDefault() ?? at;
            Input.mousePosition = Center(at);
            Game.Step();
            Input.SetKey(button, true);
            Game.Step();
            Input.SetKey(button, false);
            Game.Step();
        }

        /// <summary>
        /// drag WHAT FRACTION: the bar nearest to WHAT, to that fraction of its width;
        /// drag WHAT onto OTHER: the drag handle nearest to WHAT (a row's grip), onto OTHER.
        /// </summary>
        static void Drag(string arg)
        {
            int onto = arg.IndexOf(" onto ", StringComparison.Ordinal);
            var words = arg.Split(' ');
            var from = Find(onto >= 0 ? arg.Substring(0, onto) : string.Join(" ", words.Take(words.Length - 1)));
            Vector2 near = Center(from);
            var handle = Shown<Graphic>(true).Where(g => g.raycastTarget && Up<IDragHandler>(g.transform))
                .OrderBy(g => (Center(Holder(g.rectTransform)) - near).magnitude).First().rectTransform;
            Vector2 start = Center(handle), end;
            if (onto >= 0) end = Center(Find(arg.Substring(onto + 6)));
            else
            {
                var c = Corners(Holder(handle));   // the whole bar or slider, not its fill or knob
                end = new Vector2(Mathf.Lerp(c[0].x, c[2].x, Num(words[words.Length - 1])), start.y);
            }
            Input.mousePosition = start;
            Game.Step();
            Input.SetKey(KeyCode.Mouse0, true);
            Game.Step();
            for (int i = 1; i <= 10; i++)
            {
                Input.mousePosition = Vector2.Lerp(start, end, i / 10f);
                Game.Step();
            }
            Input.SetKey(KeyCode.Mouse0, false);
            Game.Step();
        }

        /// <summary>The bar or slider that takes the drag of this graphic.</summary>
        static RectTransform Holder(RectTransform t)
        {
            while (t.GetComponent<IDragHandler>() == null) t = (RectTransform)t.parent;
            return t;
        }

        static bool Up<T>(Transform t)
        {
            for (; t != null; t = t.parent) if (t.GetComponent<T>() != null) return true;
            return false;
        }

        /// <summary>The shown element whose text or icon name is WHAT, else the first that contains it, top to bottom.</summary>
        static RectTransform Find(string what)
        {
            var texts = Shown<TMP_Text>().OrderBy(Order).ToList();
            var icons = Shown<Image>().Where(i => i.sprite != null && i.sprite.name != null).OrderBy(Order).ToList();
            Graphic g = texts.FirstOrDefault(t => string.Equals(t.text.Trim(), what, StringComparison.OrdinalIgnoreCase))
                ?? icons.FirstOrDefault(i => string.Equals(i.sprite.name, what, StringComparison.OrdinalIgnoreCase))
                ?? texts.FirstOrDefault(t => t.text.IndexOf(what, StringComparison.OrdinalIgnoreCase) >= 0)
                ?? (Graphic)icons.FirstOrDefault(i => i.sprite.name.IndexOf(what, StringComparison.OrdinalIgnoreCase) >= 0);
            if (g == null) throw new InvalidOperationException("nothing on screen reads \"" + what + "\"");
            return g.rectTransform;
        }

        static float Order(Graphic g) { var c = Center(g.rectTransform); return -c.y * 10000f + c.x; }

        static Vector3[] Corners(RectTransform rt)
        {
            var c = new Vector3[4];
            rt.GetWorldCorners(c);
            return c;
        }

        // On an overlay canvas, world units are screen pixels.
        static Vector2 Center(RectTransform rt)
        {
            var c = Corners(rt);
            return (c[0] + c[2]) / 2f;
        }

        /// <summary>The graphics on screen: active, inside the screen and their masks, and not see-through
        /// (unless faint ones are asked for: the hit areas of bars and grips).</summary>
        static IEnumerable<T> Shown<T>(bool faint = false) where T : Graphic
        {
            foreach (var g in UnityEngine.Object.FindObjectsByType<T>(FindObjectsSortMode.None))
            {
                var canvas = g.canvas;
                if (!g.isActiveAndEnabled || (!faint && g.color.a < 0.01f) || canvas == null || !canvas.isActiveAndEnabled
                    || canvas.rootCanvas.renderMode != RenderMode.ScreenSpaceOverlay) continue;
                var c = Center(g.rectTransform);
                if (c.x < 0 || c.y < 0 || c.x > Screen.width || c.y > Screen.height) continue;
                bool seen = true;
                for (var t = g.transform; t != null && seen; t = t.parent)
                {
                    var grp = t.GetComponent<CanvasGroup>();
                    if (grp != null && grp.alpha < 0.01f) seen = false;
                    if (t != g.transform && (t.GetComponent<RectMask2D>() != null || t.GetComponent<Mask>() != null)
                        && !RectTransformUtility.RectangleContainsScreenPoint((RectTransform)t, c, null)) seen = false;
                }
                if (seen) yield return g;
            }
        }

        /// <summary>
        /// The visible UI texts, top to bottom, each with its screen point; first the open page,
        /// the lit entry of the panel's side list.
        /// </summary>
        public static List<string> ScreenText()
        {
            var texts = Shown<TMP_Text>().Where(t => t.text.Trim().Length > 0).OrderBy(Order).ToList();
            var page = texts.Where(t => t.transform.parent != null && t.transform.parent.name == "Nav")
                .OrderByDescending(t => (t.color.r + t.color.g + t.color.b) * t.color.a).FirstOrDefault();
            var lines = new List<string> { "page: " + (page == null ? "-" : page.text) };
            foreach (var t in texts)
            {
                var c = Center(t.rectTransform);
                lines.Add("  " + (int)c.x + "," + (int)c.y + "  " + t.text.Trim().Replace("\n", " / "));
            }
            return lines;
        }

        /// <summary>Each lyric line's text, place and scale; each audio source's clip, time, state, volume and place; what the voice chat sent.</summary>
        public static List<string> WorldText()
        {
            var lines = new List<string>();
            foreach (var t in UnityEngine.Object.FindObjectsByType<TextMeshPro>(FindObjectsSortMode.None))
                if (t.isActiveAndEnabled && t.text.Length > 0)
                    lines.Add("lyric \"" + t.text.Replace("\n", " / ") + "\" at " + t.transform.position.ToString("F2") + " scale " + t.transform.lossyScale.x.ToString("F3", CultureInfo.InvariantCulture)
                        + (t.textInfo.meshInfo[0].colors32.Length > 0 ? " colour #" + ColorUtility.ToHtmlStringRGB(t.textInfo.meshInfo[0].colors32[0]) : "")
                        + (t.GetComponentInParent<ImmersiveMusic.UnityLayer.LyricText>() is { Scatter: > 0.01f } lt ? " smoke " + lt.Scatter.ToString("F2", CultureInfo.InvariantCulture) : ""));
            foreach (var a in UnityEngine.Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None))
                lines.Add("audio " + a.gameObject.name + ": clip " + (a.clip == null ? "-" : a.clip.name) + " time " + a.time.ToString("F1", CultureInfo.InvariantCulture)
                    + (a.isPlaying ? " playing" : " stopped") + " volume " + a.volume.ToString("F2", CultureInfo.InvariantCulture) + " at " + a.transform.position.ToString("F2"));
            var rec = Character.localCharacter == null ? null : Character.localCharacter.GetComponent<Photon.Voice.Unity.Recorder>();
            if (rec != null)
            {
                // What the voice chat sent since the last look (at most its last five seconds).
                float peak = rec.Sent.SelectMany(f => f).Select(Mathf.Abs).DefaultIfEmpty(0f).Max();
                lines.Add("voice: " + rec.Sent.Count + " frames sent, peak " + peak.ToString("F2", CultureInfo.InvariantCulture));
                rec.Sent.Clear();
            }
            return lines;
        }
    }
}
