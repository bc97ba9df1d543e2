// A stand-in for BepInEx and the game: the plugin's start. It builds the game's side of the scene out
// of the stubs/Game, stubs/Unity and stubs/Photon stand-ins, loads the plugin as BepInEx does, and
// runs frames in real time. Commands.cs gives the player's hands and eyes.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using BepInEx;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.EventSystems;

namespace Host
{
    public static class Game
    {
        public static Camera Camera;
        public static Transform Wall;
        static Room room;
        static LoadBalancingClient lastMate;
        static Character lastBody;
        static readonly Stopwatch clock = Stopwatch.StartNew();
        // What teammates send, sent on the next frame rather than inside the sender's own call.
        static readonly ConcurrentQueue<Action> outbox = new ConcurrentQueue<Action>();

        /// <summary>
        /// Builds the scene and loads the plugin beside this program, with BepInEx's config folder
        /// and the user's local app data folder under the given folder.
        /// </summary>
        public static List<BaseUnityPlugin> Start(string folder)
        {
            folder = Path.GetFullPath(folder);
            Paths.ConfigPath = Path.Combine(folder, "BepInEx", "config");
            // Where .NET finds the local app data folder off Windows; like the user's, it exists.
            var appData = Directory.CreateDirectory(Path.Combine(folder, "LocalAppData")).FullName;
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", appData);
            Scene();
            // BepInEx's chainloader: every BepInPlugin class in the dll, on one object.
            var manager = new GameObject("BepInEx_Manager");
            var plugins = new List<BaseUnityPlugin>();
            foreach (var t in Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "ImmersiveMusic.dll")).GetTypes())
                if (typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null)
                    plugins.Add((BaseUnityPlugin)manager.AddComponent(t));
            return plugins;
        }

        static void Scene()
        {
            var cam = new GameObject("MainCamera") { tag = "MainCamera" };
            cam.transform.position = new Vector3(0f, 1.6f, 0f);
            Camera = cam.AddComponent<Camera>();
            cam.AddComponent<MainCamera>();
            cam.AddComponent<AudioListener>();

            room = new Room("PEAK");
            PhotonNetwork.NetworkingClient.OpJoinRoom(room);
            Character.localCharacter = Body("Player", PhotonNetwork.LocalPlayer.ActorNumber, new Vector3(0f, 1f, 0f));

            // Open ground, and a rock wall a few metres ahead.
            Box("Ground", new Vector3(0f, -0.5f, 0f), new Vector3(400f, 1f, 400f));
            Wall = Box("Rock wall", new Vector3(0f, 3f, 5f), new Vector3(8f, 6f, 1f));

            var gm = new GameObject("GUIManager").AddComponent<GUIManager>();
            var hud = new GameObject("HUD", typeof(RectTransform));
            hud.AddComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
            gm.bar = Piece(hud, "Bar", 0f, 0f, 40f, 40f, 620f, 70f);
            gm.items = new[] { Piece(hud, "Item", 1f, 0f, -40f, 40f, 100f, 100f), Piece(hud, "Item", 1f, 0f, -150f, 40f, 100f, 100f), Piece(hud, "Item", 1f, 0f, -260f, 40f, 100f, 100f) };
            gm.backpack = Piece(hud, "Backpack", 1f, 0f, -370f, 40f, 100f, 100f);
            gm.temporaryItem = Piece(hud, "TemporaryItem", 1f, 0f, -480f, 40f, 100f, 100f);
            gm.interactName = Piece(hud, "InteractName", 0.5f, 0.5f, 0f, -80f, 400f, 40f);
            new GameObject("EventSystem").AddComponent<EventSystem>();

            var music = new GameObject("Game music").AddComponent<AudioSource>();
            music.clip = AudioClip.Create("Game music", 22050 * 30, 1, 22050, false);
            music.loop = true;
            music.outputAudioMixerGroup = new AudioMixerGroup("Music");
            music.Play();
        }

        static Character Body(string name, int actor, Vector3 at)
        {
            var g = new GameObject(name);
            g.transform.position = at;
            g.AddComponent<PhotonView>().OwnerActorNr = actor;
            return g.AddComponent<Character>();
        }

        static Transform Box(string name, Vector3 at, Vector3 size)
        {
            var g = new GameObject(name);
            g.transform.position = at;
            g.AddComponent<BoxCollider>().size = size;
            return g.transform;
        }

        static GameObject Piece(GameObject hud, string name, float ax, float ay, float x, float y, float w, float h)
        {
            var rt = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
            rt.SetParent(hud.transform, false);
            rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(ax, ay);
            rt.anchoredPosition = new Vector2(x, y);
            rt.sizeDelta = new Vector2(w, h);
            return rt.gameObject;
        }

        /// <summary>A second player joins the room, with a body near yours; it sends back what you send.</summary>
        public static void AddTeammate()
        {
            var mate = new LoadBalancingClient();
            mate.OpJoinRoom(room);
            var me = Character.localCharacter.transform;
            lastMate = mate;
            lastBody = Body("Teammate " + mate.LocalPlayer.ActorNumber, mate.LocalPlayer.ActorNumber, me.position + me.right * 2f);
            mate.EventReceived += e =>
            {
                if (e.Sender == PhotonNetwork.LocalPlayer.ActorNumber)
                    outbox.Enqueue(() => mate.OpRaiseEvent(e.Code, e.CustomData, new RaiseEventOptions { Receivers = ReceiverGroup.Others }, SendOptions.SendReliable));
            };
        }

        /// <summary>The last teammate leaves the room, and its body goes with it.</summary>
        public static void TeammateLeaves()
        {
            if (lastMate == null) return;
            lastMate.OpLeaveRoom();
            UnityEngine.Object.Destroy(lastBody.gameObject);
            lastMate = null;
        }

        /// <summary>The player talks: the microphone hears a steady tone at this level; 0 is silence.</summary>
        public static void Talk(float level)
        {
            var rec = Character.localCharacter.GetComponent<Photon.Voice.Unity.Recorder>();
            long n = 0;
            rec.Microphone = level <= 0f ? null : f => { for (int i = 0; i < f.Length; i++) f[i] = level * Mathf.Sin(n++ * 2f * Mathf.PI * 220f / rec.SamplingRate); };
        }

        /// <summary>One frame, then the rest of its sixtieth of a second.</summary>
        public static void Step()
        {
            var start = clock.Elapsed.TotalMilliseconds;
            while (outbox.TryDequeue(out var send)) send();
            // A locked cursor stays in the middle of the view.
            if (Cursor.lockState == CursorLockMode.Locked) Input.mousePosition = new Vector3(Screen.width / 2f, Screen.height / 2f, 0f);
            Engine.Frame();
            var left = 1000.0 / 60 - (clock.Elapsed.TotalMilliseconds - start);
            if (left > 0) Thread.Sleep((int)left);
        }

        /// <summary>The local player walks ahead on level ground at 3 m/s, the camera with them.</summary>
        public static void Walk(float seconds)
        {
            var me = Character.localCharacter.transform;
            Vector3 from = me.position, eye = Camera.transform.position, ahead = Camera.transform.forward;
            ahead.y = 0f;
            ahead = ahead.normalized;
            var start = clock.Elapsed.TotalSeconds;
            do
            {
                var along = ahead * (3f * (float)(clock.Elapsed.TotalSeconds - start));
                me.position = from + along;
                Camera.transform.position = eye + along;
                Step();
            } while (clock.Elapsed.TotalSeconds < start + seconds);
        }

        public static void Run(float seconds)
        {
            var end = clock.Elapsed.TotalSeconds + seconds;
            do Step(); while (clock.Elapsed.TotalSeconds < end);
        }
    }
}
