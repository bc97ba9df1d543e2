using System;
using System.Collections;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.Networking;
using ImmersiveMusic.Core;
using ImmersiveMusic.UnityLayer;

namespace ImmersiveMusic.Peak
{
    /// <summary>
    /// Music, shared inside the lobby.
    ///
    /// When a player plays something, they announce the track, its position
    /// and whether it is playing. Everyone else resolves the same track on
    /// their own machine and plays it through a source on that player's
    /// character's head, so the music comes from that place in the world.
    ///
    /// It travels the game's own channel as custom room events. No new network path, and
    /// nobody who doesn't have the plugin hears anything weird.
    ///
    /// If a teammate's track cannot be resolved or downloaded, that character
    /// just stays silent.
    /// </summary>
    internal class PartyMusic : MonoBehaviour
    {
        private const byte EventCode = 177;
        private const string Magic = "IM1";

        internal bool Share = true;
        internal bool Listen = true;
        internal float ListenVolume = 0.7f;
        internal float Range = 45f;

        /// <summary>Diagnostics sink.</summary>
        internal Action<string> Log = s => { };

        private bool sentPlaying;
        private bool sharing;
        private string sentUid = "";
        private long sentPos; private double sentAt;
        private float nextBeat;

        private readonly Dictionary<int, Remote> remotes = new Dictionary<int, Remote>();

        private bool hooked;

        private void OnEnable() { }

        private void Hook()
        {
            // This is retried every frame until the client exists. The flag prevents a second
            // subscription.
            if (hooked || PhotonNetwork.NetworkingClient == null) return;
            PhotonNetwork.NetworkingClient.EventReceived += OnEvent;
            hooked = true;
        }

        private void OnDestroy()
        {
            if (hooked && PhotonNetwork.NetworkingClient != null)
                PhotonNetwork.NetworkingClient.EventReceived -= OnEvent;
            foreach (var r in remotes.Values) r.Drop();
            remotes.Clear();
        }

        private void Update()
        {
            Hook();
            if (!PhotonNetwork.InRoom)
            {
                if (remotes.Count > 0)
                {
                    foreach (var r in remotes.Values) r.Drop();
                    remotes.Clear();
                }
                // Clearing sentUid makes the first state after joining a room go out at once.
                sharing = false; sentUid = "";
                return;
            }
            SendState();
            TickRemotes();
        }

        // ---------------------------------------------------------- sending ---

        // Only while the host is playing something on their own. Not while
        // they're following a shared player, because that would be an echo.

        private void SendState()
        {
            var mp = Plugin.Instance.Player;
            bool any = Share && mp != null && !mp.Following && mp.Current != null && mp.CurrentUrl != null
                       && (mp.State == PlayState.Playing || mp.State == PlayState.Paused);

            if (!any)
            {
                // The stop message is sent only once, on the change from sharing to not sharing.
                if (sharing) { Raise(new object[] { Magic, 0 }); sharing = false; sentUid = ""; }
                return;
            }

            var t = mp.Current;
            bool playing = mp.State == PlayState.Playing;
            long pos = mp.PositionMs;
            // This uses the shared network clock, so receivers can extrapolate from it on their
            // own clocks.
            double now = PhotonNetwork.Time;

            // A new track, a pause, a seek, or 4 seconds of silence: say so.
            // Between those, a device can guess its own position. Nothing is
            // streamed continuously. That costs the host a packet every four seconds.

            long predicted = sentPlaying ? sentPos + (long)((now - sentAt) * 1000) : sentPos;
            // Tolerance for the host's own position. Sent at 10000 ms and playing, 3 s later the
            // prediction is 13000. A reading of 14600 is 1600 off, so it counts as a seek and is
            // sent.
            bool unchanged = t.Uid == sentUid && playing == sentPlaying && Math.Abs(pos - predicted) <= 1500;

            // Unchanged state is still repeated every 4 s. Receivers drop a sender after 13 s of
            // silence, which allows about three lost beats.
            if (unchanged && Time.unscaledTime < nextBeat) return;

            Raise(Payload(mp, now));
            sharing = true;
            sentUid = t.Uid;
            sentPlaying = playing;
            sentPos = pos;
            sentAt = now;
            nextBeat = Time.unscaledTime + 4f;
        }

        internal static object[] Payload(MusicPlayer mp, double now)
        {
            var t = mp.Current;
            return new object[] {
                Magic, 1,
                t.Source, t.Id, t.Key, t.Key2, t.Key3,
                t.Name, t.Artists, t.Album, t.CoverUrl, t.DurationMs,
                "",                       // the track is resolved by each receiver
                (long)0,                  // No native clip map is fetched here; the party sends 0.
                mp.State == PlayState.Playing,
                mp.PositionMs, now
            };
        }

        private static void Raise(object[] data)
        {
            try
            {
                // If this throws, the caller still records the state. The next send then waits for
                // a change or the 4 s beat.
                PhotonNetwork.RaiseEvent(EventCode, data, new RaiseEventOptions { Receivers = ReceiverGroup.Others }, SendOptions.SendReliable);
            }
            catch { }
        }

        // ---------------------------------------------------------- queries ---

        /// <summary>The teammate's own source, so their route follows it.</summary>
        internal AudioSource RemoteSource(int actor)
        {
            remotes.TryGetValue(actor, out var r);
            return r?.Src;
        }

        /// <summary>Whether there is already a remote state for this actor.</summary>
        internal bool HasRemote(int actor) { return remotes.ContainsKey(actor); }
        
        /// <summary>Where a teammate's sound actually is, as we last heard it.</summary>
        internal long RemoteNowMs(int actor)
        {
            if (!remotes.TryGetValue(actor, out var r)) return 0;
            // Example: a trial starting at 30000 ms, with the song at 45000, is 15000 ms into the
            // file.
            return r.Now - r.ClipOffset;   // the clock is the whole song, the file may only hold a trial
        }

        /// <summary>How many teammates' music is currently playing here.</summary>
        internal int Listening
        {
            // Only sources that are actually producing sound are counted. Loading, paused or
            // failed ones are not.
            get { int n = 0; foreach (var r in remotes.Values) if (r.Src != null && r.Src.isPlaying) n++; return n; }
        }
        

        // ---------------------------------------------------------- receiving ---

        private void OnEvent(EventData ev)
        {
            if (ev.Code != EventCode) return;
            if (PhotonNetwork.LocalPlayer != null && ev.Sender == PhotonNetwork.LocalPlayer.ActorNumber) return;
            Handle(ev.Sender, ev.CustomData as object[]);
        }

        internal void Handle(int actor, object[] d)
        {
            if (d == null || d.Length < 2 || d[0] as string != Magic) return;
            try
            {
                // 0 means the sender stopped sharing, and anything else is a play state. Stop
                // messages carry only the two header fields.
                if (Convert.ToInt32(d[1]) == 0)
                {
                    if (remotes.TryGetValue(actor, out var gone)) { gone.Drop(); remotes.Remove(actor); }
                    return;
                }
                // A play message always carries 17 fields, in the order Payload builds them.
                if (d.Length < 17) return;

                var t = new Track
                {
                    Source = (string)d[2], Id = Convert.ToInt64(d[3]), Key = (string)d[4], Key2 = (string)d[5], Key3 = (string)d[6],
                    Name = (string)d[7], Artists = (string)d[8], Album = (string)d[9], CoverUrl = (string)d[10],
                    DurationMs = Convert.ToInt64(d[11])
                };

                if (!remotes.TryGetValue(actor, out var r)) remotes[actor] = r = new Remote { Actor = actor };
                r.LastHeard = Time.unscaledTime;
                r.Playing = (bool)d[14];
                r.Pos = Convert.ToInt64(d[15]);
                r.At = Convert.ToDouble(d[16]);

                // A new track drops the old source and bumps the token, so a download still
                // running is discarded. Go becomes null, which lets TickRemotes load the new one.
                // Failed is cleared so the new track gets its own attempt.
                if (t.Uid != r.Uid)
                {
                    r.Drop();
                    r.Uid = t.Uid; r.Track = t; r.Url = (string)d[12]; r.ClipOffset = Convert.ToInt64(d[13]); r.Failed = false;
                    Log("teammate " + actor + " plays " + t);
                }
            }
            catch (Exception e) { Log("party event: " + e.Message); }
        }

        // ---------------------------------------------------------- hearing ---

        private void TickRemotes()
        {
            // Expired actors are collected and removed after the loop, because the dictionary
            // cannot change while it is enumerated.
            List<int> gone = null;
            var host = Plugin.Instance.Player;
            bool own = host != null && host.IsPlaying;
            
            foreach (var r in remotes.Values)
            {
                if (Time.unscaledTime - r.LastHeard > 13f)
                {   // nothing heard for too long: the teammate is gone
                    (gone ?? (gone = new List<int>())).Add(r.Actor);
                    continue;
                }
                // The remote state is kept while listening is off, so turning it back on reloads
                // the song.
                if (!Listen) { if (r.Go != null) r.Drop(); continue; }

                // Load assigns Go before its first yield, so the next frame does not start a
                // second load. Failed stops endless retries until the track changes.
                if (r.Go == null && !r.Failed)
                {
                    int my = ++r.Token;
                    StartCoroutine(Load(r, my));
                }
                if (r.Src == null) continue;
                
                var ch = Find(r.Actor);
                if (ch != null) r.Go.transform.position = ch.Head;

                // Example: 0.7 × 0.35 = 0.245 while the local player is playing.
                r.Src.volume = ListenVolume * (own ? 0.35f : 1f);   // don't drown your own game
                r.Src.maxDistance = Range;

                if (r.Src.clip == null) continue;
                if (!r.Playing) { if (r.Src.isPlaying) r.Src.Pause(); continue; }

                // Seconds into the clip, not the song. This uses the offset this machine resolved,
                // because the trial window depends on the local account.
                float want = (r.Now - r.ClipOffset) / 1000f;
                // A song that ended is over. It must not start again from the top, nor a trial
                // clip before its window.
                if (want < 0 || want >= r.Src.clip.length - 0.1f)
                {
                    if (r.Src.isPlaying) r.Src.Stop();
                    continue;
                }
                if (!r.Src.isPlaying) { r.Src.time = Mathf.Max(0, want); r.Src.Play(); continue; }
                // Only drift above 0.45 s is corrected, so network jitter does not cause audible
                // jumps.
                if (Mathf.Abs(r.Src.time - want) > 0.45f) r.Src.time = Mathf.Max(0, want);
            }

            if (gone != null)
                foreach (int a in gone) { remotes[a].Drop(); remotes.Remove(a); }
        }

        private static Character Find(int actor)
        {
            foreach (var c in Character.AllCharacters)
            {
                if (c != null && c.photonView != null && c.photonView.OwnerActorNr == actor)
                    return c;
            }
            return null;
        }

        // ---------------------------------------------------------- sound ---

        /// <summary>
        /// Builds the teammate's positional source, resolves the same track on this
        /// machine and downloads it. <c>Drop</c> bumps the token, which makes a
        /// download that is still running throw its result away.
        /// </summary>
        private IEnumerator Load(Remote r, int my)
        {
            // A child of nothing, so scene changes and the character falling over don't kill it.
            r.Go = new GameObject("ImmersiveMusic Teammate " + r.Actor);
            UnityEngine.Object.DontDestroyOnLoad(r.Go);

            var s = r.Go.AddComponent<AudioSource>();
            s.playOnAwake = false;
            s.spatialBlend = 1f;
            s.rolloffMode = AudioRolloffMode.Linear;
            s.minDistance = 4f;
            s.maxDistance = Range;
            s.dopplerLevel = 0f;
            s.spread = 60f;
            s.volume = ListenVolume;
            s.outputAudioMixerGroup = Plugin.Instance.Player.MixerGroup();
            r.Src = s;

            // The same resolution the host used, on this machine.
            SongUrl got = null; bool done = false; var song = r.Track;
            Jobs.Run(
                () => Plugin.Instance.Sources.GetSongUrl(song),
                (u) => { got = u; done = true; },
                (e) => { Log.Invoke("teammate song url failed: " + e.Message); done = true; }
            );
            while (!done) yield return null;

            // Token check: a Drop during the lookup means this result belongs to an older track.
            if (my != r.Token) yield break;
            string url = got != null ? got.Url : null;

            if (got != null) { r.ClipOffset = got.Trial ? got.TrialStartMs : 0; r.Preview = got.Trial; }

            // The body runs at most once. Each continue leaves the loop and falls through to mark
            // the remote Failed.
            for (int attempt = 0; attempt < 1 && !string.IsNullOrEmpty(url); attempt++)
            {
                using (var www = UnityWebRequestMultimedia.GetAudioClip(url, AudioType.MPEG))
                {
                    var h = (DownloadHandlerAudioClip)www.downloadHandler;
                    h.streamAudio = false;
                    h.compressed = true;   // kept compressed in memory
                    www.timeout = 60;
                    yield return www.SendWebRequest();
                    if (my != r.Token) yield break;

                    if (www.result != UnityWebRequest.Result.Success) { Log("teammate song download failed: " + www.error); continue; }
                    var clip = DownloadHandlerAudioClip.GetContent(www);
                    if (clip == null) continue;
                    if (clip.loadState != AudioDataLoadState.Loaded) clip.LoadAudioData();
                    float wait = 0;
                    // Waits at most 10 s of unscaled time for the decode.
                    while (clip.loadState == AudioDataLoadState.Loading && wait < 10f) { wait += Time.unscaledDeltaTime; yield return null; }

                    // Src null means the remote was dropped. The clip is destroyed here because
                    // nothing else holds it.
                    if (my != r.Token || r.Src == null) { UnityEngine.Object.Destroy(clip); yield break; }
                    if (clip.loadState != AudioDataLoadState.Loaded) { UnityEngine.Object.Destroy(clip); continue; }

                    r.Src.clip = clip;
                    Probe.Event("teammate_song", "preview", r.Preview);
                    Log("teammate " + r.Actor + ": playing " + r.Track + " from their character"
                        + (r.Preview ? " (preview only: this account has no VIP for it)" : ""));
                    yield break;
                }
            }

            r.Failed = true;
            Log("teammate " + r.Actor + ": could not play " + r.Track);
        }

        // ---------------------------------------------------------------

        private class Remote
        {
            public int Actor;
            public Track Track;
            public string Uid = "";

            public string Url = "";
            public long ClipOffset;                 // 0 for full songs, trial start for previews
            public long Pos;
            public double At;
            public bool Playing;
            public float LastHeard;
            public int Token;
            public GameObject Go;
            public AudioSource Src;
            public bool Loading;
            public bool Failed;
            public bool Preview;

            /// <summary>
            /// Extrapolates from the sender's timestamp on the shared Photon clock. With Pos 60000,
            /// At 100.0 and the time now 102.5, this gives 62500. While paused it stays at Pos.
            /// </summary>
            public long Now => Playing ? (long)(Pos + (PhotonNetwork.Time - At) * 1000) : Pos;

            public void Drop()
            {
                // Any Load coroutine still running sees the new token and stops.
                Token++;

                // The clip is destroyed on its own. Destroying the GameObject does not free an
                // AudioClip asset.
                if (Src != null && Src.clip != null)
                {
                    var c = Src.clip;
                    Src.clip = null;
                    UnityEngine.Object.Destroy(c);
                }
                if (Go != null) UnityEngine.Object.Destroy(Go);
                Go = null;
                Src = null;
            }
        }
    }
}
