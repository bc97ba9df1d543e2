using System;
using System.IO;
using System.Linq;
using BepInEx;
using ImmersiveMusic.Core;
using ImmersiveMusic.Peak;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.EventSystems;
using UnityEngine.UI;

// The game's side of the scene and the plugin loaded on it as BepInEx does, in a folder of its
// own (BepInEx's config and the user's app data): a camera with MainCamera at head height
// looking north, the local character, the HUD with its pieces, an event system, and the game's
// music playing in the mixer group "Music".
static class PeakScene
{
    static readonly AudioMixerGroup Music = new AudioMixerGroup("Music");

    internal static AudioSource GameMusic;
    internal static Camera Cam;

    internal static string NewFolder() { return Directory.CreateTempSubdirectory("im-peak").FullName; }

    internal static Plugin Start(string folder)
    {
        UnityEngine.Engine.Reset();
        Paths.ConfigPath = Path.Combine(folder, "config");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(folder, "data"));

        var cam = new GameObject("Main Camera");
        Cam = cam.AddComponent<Camera>();
        cam.AddComponent<MainCamera>();
        cam.transform.position = new Vector3(0f, 1.6f, 0f);
        var me = new GameObject("Player");
        me.transform.position = new Vector3(0f, 1f, 0f);
        Character.localCharacter = me.AddComponent<Character>();

        var hud = new GameObject("GAME UI", typeof(RectTransform));
        hud.AddComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
        var gm = hud.AddComponent<GUIManager>();
        gm.bar = Piece(hud, "Bar", new Vector2(0.5f, 0f), new Vector2(0f, 60f), new Vector2(600f, 40f));
        gm.backpack = Piece(hud, "Backpack", new Vector2(1f, 0f), new Vector2(-100f, 100f), new Vector2(120f, 120f));
        gm.items = new[] { Piece(hud, "Item", new Vector2(0.5f, 0f), new Vector2(-100f, 140f), new Vector2(80f, 80f)) };
        new GameObject("EventSystem").AddComponent<EventSystem>();

        GameMusic = new GameObject("Game Music").AddComponent<AudioSource>();
        GameMusic.outputAudioMixerGroup = Plugin.FindMusicGroup() ?? Music;   // the plugin keeps the first group it found
        GameMusic.volume = 0.8f;

        return new GameObject("BepInEx_Manager").AddComponent<Plugin>();
    }

    static GameObject Piece(GameObject hud, string name, Vector2 anchor, Vector2 pos, Vector2 size)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(hud.transform, false);
        var rt = (RectTransform)go.transform;
        rt.anchorMin = rt.anchorMax = anchor;
        rt.anchoredPosition = pos;
        rt.sizeDelta = size;
        go.AddComponent<Image>();
        return go;
    }

    internal static void Tap(KeyCode k)
    {
        Input.SetKey(k, true);
        UnityEngine.Engine.Frame();
        Input.SetKey(k, false);
        UnityEngine.Engine.RunFrames(2);
    }

    internal static bool Until(Func<bool> done, float seconds = 15f) { return UnityEngine.Engine.RunUntil(done, seconds); }

    /// <summary>KuGou signed in through the stand-in phone.</summary>
    internal static KugouClient LogIn(Plugin p)
    {
        var kg = p.Sources.Kugou;
        if (kg.LoggedIn) return kg;
        var t = kg.QrStart();
        Http.Get("https://phone/confirm?key=" + t.Key, null);
        kg.QrPoll(t);
        return kg;
    }

    /// <summary>A catalogue song playing through the plugin's own player, KuGou signed in.</summary>
    internal static Track Play(Plugin p, string query)
    {
        var song = LogIn(p).Search(query).First();
        p.Player.PlayList(new System.Collections.Generic.List<Track> { song }, 0);
        if (!Until(() => p.Player.State == ImmersiveMusic.UnityLayer.PlayState.Playing, 20f)) throw new Exception("not playing: " + p.Player.State);
        return song;
    }
}
