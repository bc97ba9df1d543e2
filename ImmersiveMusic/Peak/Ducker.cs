using System.Collections.Generic;
using ImmersiveMusic.UnityLayer;
using UnityEngine;
using UnityEngine.Audio;

namespace ImmersiveMusic.Peak;

/// <summary>Lowers game ambience (every AudioSource outputting into the game's Music mixer group)
/// while the plugin's player is playing. Restores exact original volumes when it stops.</summary>
internal class Ducker : MonoBehaviour {
    readonly Dictionary<AudioSource, float> original = new();
    /// <summary>
    /// Volume we last wrote for each source. A mismatch means the game has changed it since.
    /// </summary>
    readonly Dictionary<AudioSource, float> setByUs = new();
    AudioSource[] sources = new AudioSource[0];
    float nextScan;
    float level = 1f;

    internal int Ducked => setByUs.Count;

    void LateUpdate() {
        MusicPlayer player = MusicPlayer.Instance;
        bool should = Plugin.DuckMusic.Value && player != null && player.IsPlaying;
        // Fades at 1.5 per unscaled second, so going from 1 to 0.4 takes 0.4 s. Pausing doesn't
        // stall the fade.
        level = Mathf.MoveTowards(level, should ? Plugin.DuckAmount.Value : 1f, Time.unscaledDeltaTime * 1.5f);

        AudioMixerGroup musicGroup = Plugin.FindMusicGroup();
        // Nothing is left to fade or restore, so skip the scene scan.
        if (!should && level >= 0.999f && setByUs.Count == 0) return;
        // The scene is scanned only every 2.5 s, so a new source can be ducked up to that late.
        if (Time.unscaledTime > nextScan) {
            nextScan = Time.unscaledTime + 2.5f;
            sources = FindObjectsByType<AudioSource>(FindObjectsSortMode.None);
        }
        AudioSource own = player != null ? player.GetComponent<AudioSource>() : null;

        foreach (var src in sources) {
            // The teammates' copies (PartyMusic) are lowered under your own song by their own rule.
            if (src == null || src == own || musicGroup == null || src.name.StartsWith(Plugin.Name + " Teammate")) continue;
            if (src.outputAudioMixerGroup != musicGroup) continue;
            // An untracked source, or one whose volume the game changed, gets its current volume
            // as the new base.
            if (!setByUs.TryGetValue(src, out float ours) || !Mathf.Approximately(ours, src.volume))
                original[src] = src.volume;           // (re)capture the game's value
            if (level >= 0.999f) {                     // fully restored -> let it be
                src.volume = original[src];
                setByUs.Remove(src);
                original.Remove(src);
            } else {
                // Scales from the captured base, so it never compounds: a base of 0.8 at level 0.5
                // gives 0.4 every frame.
                src.volume = original[src] * level;
                setByUs[src] = src.volume;
            }
        }
    }
}
