/*
 * Loads the plugin into a fresh temp folder with PeakScene and checks its work in the host game.
 * It covers settings binding and migration, style reapplication, the panel blocking game input,
 * lowering of the game's music, the screen areas lyrics avoid, lyric placement in the air and on
 * walls, a teammate's shared song played at their character, the events sent while sharing, and
 * voice chat carrying the music. A teammate is a second LoadBalancingClient in the same room that
 * sends or receives event 177. Dispose resets the engine, leaves the room, restores MusicPlayer.T
 * and deletes the folder, so the tests don't share state.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using ImmersiveMusic.Core;
using ImmersiveMusic.Peak;
using ImmersiveMusic.UnityLayer;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Xunit;

// The Peak folder through Plugin as BepInEx loads it on the stand-ins (PeakScene).
[Collection("services")]
public class PeakTests : IDisposable
{
    readonly string folder = PeakScene.NewFolder();
    readonly Func<string, string, string> texts = MusicPlayer.T;   // the plugin points the player's texts at its own

    public PeakTests(ServicesFixture f) { }

    public void Dispose()
    {
        UnityEngine.Engine.Reset();
        PhotonNetwork.NetworkingClient.OpLeaveRoom();
        MusicPlayer.T = texts;
        Directory.Delete(folder, true);
    }

    /// <summary>
    /// Reads the config file named after Plugin.Guid fresh on each use, so checks see what is on
    /// disk at that moment.
    /// </summary>
    string Cfg { get { return File.ReadAllText(Path.Combine(folder, "config", Plugin.Guid + ".cfg")); } }

    [Fact]
    public void SettingsAreBoundIntoTheFileAndReadBackOnTheNextStart()
    {
        var p = PeakScene.Start(folder);
        Assert.Contains("[3. 声音 / Audio]", Cfg);
        Assert.Contains("音量 / Volume = 0.8", Cfg);
        Plugin.Volume.Value = 0.5f;
        Plugin.CardStyle.Value = CardLook.Vinyl;
        // Three frames run before the restart; the second Start must then read 0.5 and Vinyl back
        // from the same folder.
        UnityEngine.Engine.RunFrames(3);

        p = PeakScene.Start(folder);
        Assert.Equal(0.5f, Plugin.Volume.Value);
        // The volume read from the config also reaches the player at start.
        Assert.Equal(0.5f, p.Player.Volume);
        Assert.Equal(CardLook.Vinyl, Plugin.CardStyle.Value);
    }

    [Fact]
    public void AChangedSettingReappliesAndTheSameValueDoesNot()
    {
        var p = PeakScene.Start(folder);
        int v = p.Director.Style.Version;
        Plugin.ShowLyrics.Value = false;
        Assert.False(p.Director.Show);
        // A real change raises Style.Version by one; setting the same value again leaves it alone.
        Assert.Equal(v + 1, p.Director.Style.Version);
        Plugin.ShowLyrics.Value = false;
        Assert.Equal(v + 1, p.Director.Style.Version);
        // Picking the style already active applies directly; another one through the change.
        p.SelectStyle("@default");
        // Selecting the style already active reapplies it directly, with one bump; selecting
        // another goes through ActiveStyle with one bump and stores the name.
        Assert.Equal(v + 2, p.Director.Style.Version);
        p.SelectStyle("@neon");
        Assert.Equal(v + 3, p.Director.Style.Version);
        Assert.Equal("@neon", Plugin.ActiveStyle.Value);
    }

    [Fact]
    public void OldLookSettingsBecomeAStyleOnce()
    {
        Directory.CreateDirectory(Path.Combine(folder, "config"));
        // A config in the old layout: lyric look keys that are migrated into a user style.
        File.WriteAllText(Path.Combine(folder, "config", Plugin.Guid + ".cfg"),
            "[2. 歌词 / Lyrics]\n立体字 / 3D Letters = false\n发光 / Glow = true\n显示翻译 / Translation = false\n\n" +
            "[6. 歌词样式 / Lyric Style]\n描边 / Outline = High\n粗体 / Bold = true\n");
        var p = PeakScene.Start(folder);
        var mine = Assert.Single(p.Styles.User);
        Assert.Equal("My old look", mine.Name);
        Assert.Equal("My old look", Plugin.ActiveStyle.Value);
        // Traced from the old keys: 3D letters false gives Depth 0, Outline High gives 0.25, and
        // Bold true gives Bold.
        Assert.Equal(0, mine.Depth);
        Assert.Equal(0.25f, mine.Outline);
        Assert.True(mine.Bold);
        Assert.True(p.Director.Style.Bold);
        Assert.False(Plugin.Translation.Value);          // a key still bound keeps its value
        // The old key is removed from the file and schema 2 is written, so the next start does not
        // migrate again.
        Assert.DoesNotContain("立体字", Cfg);
        Assert.Contains("样式存档版本 / Style Schema = 2", Cfg);

        p = PeakScene.Start(folder);
        // The restart still finds exactly one user style.
        Assert.Single(p.Styles.User);
    }

    [Fact]
    public void TheOpenPanelShowsTheCursorAndBlocksGameInput()
    {
        var p = PeakScene.Start(folder);
        PeakScene.LogIn(p);
        UnityEngine.Engine.RunFrames(2);
        // Before the panel opens, game input is not blocked and the cursor is locked.
        Assert.False(GUIManager.instance.windowBlockingInput);
        Assert.Equal(CursorLockMode.Locked, Cursor.lockState);

        PeakScene.Tap(KeyCode.M);
        Assert.True(p.Panel.Open);
        Assert.True(GUIManager.instance.windowBlockingInput);
        Assert.True(Cursor.visible);
        Assert.Equal(CursorLockMode.None, Cursor.lockState);

        PeakScene.Tap(KeyCode.M);
        // Closing the panel undoes all three: input unblocked, cursor hidden.
        Assert.False(p.Panel.Open);
        Assert.False(GUIManager.instance.windowBlockingInput);
        Assert.False(Cursor.visible);
    }

    [Fact]
    public void TheGameMusicIsLoweredWhileThePlayerPlaysAndRestoredAfter()
    {
        var p = PeakScene.Start(folder);
        PeakScene.Play(p, "two roads");
        // The game music must settle at 0.8 × 0.15 = 0.12 within 3 s.
        Assert.True(PeakScene.Until(() => Mathf.Approximately(PeakScene.GameMusic.volume, 0.8f * 0.15f), 3f));
        Assert.Equal(1, p.Host.GetComponent<Ducker>().Ducked);
        // The player's own volume of 0.8 is left alone.
        Assert.Equal(0.8f, p.Player.GetComponent<AudioSource>().volume);   // its own source is not ducked

        p.Player.TogglePause();
        // Pausing brings the game music back to exactly 0.8 and the count of lowered sources to 0.
        Assert.True(PeakScene.Until(() => PeakScene.GameMusic.volume == 0.8f, 3f));
        Assert.Equal(0, p.Host.GetComponent<Ducker>().Ducked);
    }

    static bool Near(Rect r, float xMin, float yMin, float xMax, float yMax)
    {
        // The tolerance is 0.005 in viewport units on each edge.
        return Mathf.Abs(r.xMin - xMin) < 0.005f && Mathf.Abs(r.yMin - yMin) < 0.005f && Mathf.Abs(r.xMax - xMax) < 0.005f && Mathf.Abs(r.yMax - yMax) < 0.005f;
    }

    [Fact]
    public void TheHudTheCardAndTeammatesAreAreasToAvoid()
    {
        var p = PeakScene.Start(folder);
        var mate = new GameObject("Teammate");
        mate.transform.position = new Vector3(1f, 1f, 6f);
        mate.AddComponent<Character>();
        PeakScene.Play(p, "two roads");
        Assert.True(PeakScene.Until(() => PeakWorld.NowPlayingCard != null, 3f));

        var hud = new System.Collections.Generic.List<Rect>();
        var people = new System.Collections.Generic.List<Rect>();
        p.World.CollectAvoid(hud, people);
        // The bar: 600 x 40 centred 60 px above the bottom of a 1920 x 1080 screen, padded by 1%.
        Assert.Contains(hud, r => Near(r, 660f / 1920 - 0.01f, 40f / 1080 - 0.01f, 1260f / 1920 + 0.01f, 80f / 1080 + 0.01f));
        Assert.Contains(hud, r => r.xMin < 0.05f && r.yMax > 0.95f);          // the card in the top left
        var body = Assert.Single(people);
        // The teammate stands 1 to the right and 6 ahead of a camera facing north, so their box
        // lies right of centre and spans the middle height.
        Assert.True(body.xMin > 0.5f && body.yMin < 0.5f && body.yMax > 0.5f, body.ToString());
    }

    static LyricText Shown(Plugin p)
    {
        // Finds a shown LyricText whose line belongs to the current lyrics; it is null while no
        // lyrics are loaded.
        if (p.Player.CurrentLyrics == null) return null;
        var lines = p.Player.CurrentLyrics.Lines.Select(l => l.Text).ToList();
        return UnityEngine.Object.FindObjectsByType<LyricText>(FindObjectsSortMode.None)
            .FirstOrDefault(t => t.isActiveAndEnabled && t.Line != null && lines.Contains(t.Line.Text));
    }

    [Fact]
    public void TheLyricsOfAPlayingSongFloatInFrontOfTheCamera()
    {
        var p = PeakScene.Start(folder);
        PeakScene.Play(p, "two roads");
        Assert.True(PeakScene.Until(() => Shown(p) != null, 10f));
        var v = PeakScene.Cam.WorldToViewportPoint(Shown(p).transform.position);
        // Viewport z is the distance in front of the camera; the text must be more than 2 away and
        // inside 0 to 1 on both axes.
        Assert.True(v.z > 2f && v.x > 0f && v.x < 1f && v.y > 0f && v.y < 1f, v.ToString());
        // With no collider in front, the lyrics are placed in the air, not on a surface.
        Assert.False(p.Director.LastPlacement.Surface);
    }

    [Fact]
    public void TheLyricsGoOnTheRockWallInFrontWhileLyricsOnRockIsOn()
    {
        var p = PeakScene.Start(folder);
        var wall = new GameObject("Rock Wall");
        wall.transform.position = new Vector3(0f, 1.6f, 4f);
        // The box is 1 thick and centred 4 ahead, so its near face is at z = 4 − 0.5 = 3.5, inside
        // the 3.3 to 3.6 checked below.
        wall.AddComponent<BoxCollider>().size = new Vector3(12f, 8f, 1f);
        PeakScene.Play(p, "two roads");
        Assert.True(PeakScene.Until(() => p.Director.Spawned > 0, 10f));
        Assert.True(p.Director.LastPlacement.Surface);
        Assert.InRange(p.Director.LastPlacement.Position.z, 3.3f, 3.6f);

        Plugin.SurfaceLyrics.Value = false;
        int spawned = p.Director.Spawned;
        // With the setting off, the test waits for the next spawn, which must be placed in the
        // air.
        Assert.True(PeakScene.Until(() => p.Director.Spawned > spawned, 10f));
        Assert.False(p.Director.LastPlacement.Surface);
    }

    /// <summary>This player and a teammate in one room; the teammate's body stands at the given place.</summary>
    static LoadBalancingClient Teammate(Vector3 at)
    {
        var room = new Room("test");
        PhotonNetwork.NetworkingClient.OpJoinRoom(room);
        var mate = new LoadBalancingClient();
        mate.OpJoinRoom(room);
        var body = new GameObject("Teammate");
        body.transform.position = at;
        // The body's PhotonView owner is the teammate's actor number, which ties this body to that
        // player.
        body.AddComponent<PhotonView>().OwnerActorNr = mate.LocalPlayer.ActorNumber;
        body.AddComponent<Character>();
        return mate;
    }

    [Fact]
    public void ATeammatesSongPlaysFromTheirHeadInTimeWithTheirs()
    {
        var p = PeakScene.Start(folder);
        var mate = Teammate(new Vector3(3f, 1f, 2f));
        Plugin.TeammateVolume.Value = 0.5f;
        UnityEngine.Engine.RunFrames(2);
        var t = PeakScene.LogIn(p).Search("two roads").First();
        double at = PhotonNetwork.Time;
        // Event 177 carries "IM1", 1, the track's fields, two further values, the playing flag at
        // index 14, the position in ms and the send time. Each send also stores that time in at,
        // so later timings count from the last send.
        Action<Track, long> send = (s, pos) => mate.OpRaiseEvent(177, new object[] { "IM1", 1, s.Source, s.Id, s.Key, s.Key2, s.Key3, s.Name, s.Artists, s.Album,
            s.CoverUrl, s.DurationMs, "", 0L, true, pos, at = PhotonNetwork.Time }, new RaiseEventOptions(), ExitGames.Client.Photon.SendOptions.SendReliable);
        send(t, 3000L);
        AudioSource copy = null;
        // The copy is the playing AudioSource whose name ends with "Teammate " and the sender's
        // actor number.
        Assert.True(PeakScene.Until(() => (copy = UnityEngine.Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None)
            .FirstOrDefault(a => a.name.EndsWith("Teammate " + mate.LocalPlayer.ActorNumber) && a.isPlaying)) != null, 20f));
        // The clip covers the whole song: DurationMs in seconds, compared to whole seconds.
        Assert.Equal(t.DurationMs / 1000f, copy.clip.length, 0);
        // It sits at the body's place raised to head height: 1 + 0.6 = 1.6.
        Assert.Equal(new Vector3(3f, 1.6f, 2f), copy.transform.position);
        UnityEngine.Engine.Frame();
        // The playing time is the 3 s sent plus the time since the send, within 0.3 s.
        Assert.Equal(3f + (float)(PhotonNetwork.Time - at), copy.time, 0.3f);
        Assert.Equal(0.5f, copy.volume);                // nothing of your own playing
        PeakScene.Play(p, "blue harbor");
        UnityEngine.Engine.RunFrames(2);
        Assert.Equal(0.5f * 0.35f, copy.volume, 3);     // lower under your own song, by that much only
        // A preview (Golden Hour's, from 4 s of the song) stays silent until their song reaches it.
        var g = p.Sources.Search("", "golden hour", 10).First();
        send(g, 1000L);
        UnityEngine.Engine.Frame();
        Assert.True(PeakScene.Until(() => (copy = UnityEngine.Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None)
            .FirstOrDefault(a => a.name.EndsWith("Teammate " + mate.LocalPlayer.ActorNumber) && a.clip != null)) != null, 20f));
        // The preview clip is 6 s long, matching the trial from 4000 to 10000 ms.
        Assert.Equal(6f, copy.clip.length, 0);
        send(g, 1000L);
        UnityEngine.Engine.RunFrames(3);
        // The teammate is 1 s into the song and the preview starts at 4 s, so the copy stays
        // silent for about 3 s and then starts near its own beginning.
        Assert.False(copy.isPlaying);
        Assert.True(PeakScene.Until(() => copy.isPlaying, 5f));
        Assert.InRange(copy.time, 0f, 0.3f);
        Assert.InRange(PhotonNetwork.Time - at, 2.8, 3.3);
    }

    [Fact]
    public void TheSongsStateGoesOutOnChangesAndEveryFourSecondsAndAStopWhenSharingEnds()
    {
        var p = PeakScene.Start(folder);
        var mate = Teammate(Vector3.zero);
        var got = new System.Collections.Generic.List<(float at, object[] d)>();
        mate.EventReceived += e => { if (e.Code == 177) got.Add((Time.realtimeSinceStartup, (object[])e.CustomData)); };
        var t = PeakScene.Play(p, "two roads");
        UnityEngine.Engine.RunUntil(() => false, 4.5f);
        // 4.5 s cover the event sent at the start and one four seconds later.
        Assert.Equal(2, got.Count);
        // Indices 2 to 4 hold the track's source, id and key.
        Assert.Equal(new object[] { t.Source, t.Id, t.Key }, got[0].d.Skip(2).Take(3));
        Assert.Equal(4f, got[1].at - got[0].at, 0.3f);
        p.Player.TogglePause();
        UnityEngine.Engine.Frame();
        Assert.Equal(3, got.Count);
        Assert.False((bool)got[2].d[14]);               // a pause goes out at once
        Plugin.ShareMusic.Value = false;
        UnityEngine.Engine.RunUntil(() => false, 0.5f);
        // Ending sharing sends a bare stop event, "IM1" and 0.
        Assert.Equal(new object[] { "IM1", 0 }, got.Last().d);
        Assert.Equal(4, got.Count);                     // once
    }

    [Fact]
    public void VoiceChatCarriesTheMusicWhileOnAndOnlyTheTalkingMicrophoneWhileOff()
    {
        var p = PeakScene.Start(folder);
        UnityEngine.Engine.RunFrames(2);
        var rec = Character.localCharacter.GetComponent<Photon.Voice.Unity.Recorder>();
        Plugin.VoiceShare.Value = true;
        Plugin.VoiceShareVolume.Value = 1.2f;
        Assert.False(p.Party.Share);                   // teammates with the mod would hear it twice
        PeakScene.Play(p, "two roads");
        UnityEngine.Engine.RunUntil(() => false, 1f);
        // While it shares, the recorder transmits all the time with voice detection off.
        Assert.True(rec.TransmitEnabled && !rec.VoiceDetection);
        var clip = p.Player.GetComponent<AudioSource>().clip;
        var all = new float[clip.samples * clip.channels];
        clip.GetData(all, 0);
        Assert.Equal(1.2f * all.Max(Mathf.Abs), rec.Sent.SelectMany(f => f).Max(Mathf.Abs), 0.03f);   // the silent microphone carries the music, at the set volume

        Plugin.VoiceShare.Value = false;
        UnityEngine.Engine.Frame();
        Assert.True(rec.TransmitEnabled && rec.VoiceDetection);             // as the game left it
        rec.Sent.Clear();
        UnityEngine.Engine.RunUntil(() => false, 0.5f);
        Assert.Empty(rec.Sent);                                             // not talking: nothing goes out
        // A microphone that fills every frame with 0.2; these frames must go out unchanged.
        rec.Microphone = f => { for (int i = 0; i < f.Length; i++) f[i] = 0.2f; };
        UnityEngine.Engine.RunUntil(() => false, 0.5f);
        Assert.NotEmpty(rec.Sent);
        Assert.All(rec.Sent, f => Assert.All(f, x => Assert.Equal(0.2f, x)));
    }
}
