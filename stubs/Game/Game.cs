// A stand-in for the game's own classes that the plugin uses: the characters, the HUD manager
// with its window status, the main camera, the layer masks, the language and the pause menu.
// The local character carries the voice chat's recorder, transmitting while its player talks.
// The host builds the scene out of them.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using Photon.Voice.Unity;
using UnityEngine;

public class CharacterData
{
    public bool isClimbing, isRopeClimbing, isVineClimbing, dead;
}

/// <summary>A player's body: its centre is its position, its head a little above.</summary>
public class Character : MonoBehaviour
{
    public static Character localCharacter;
    public static List<Character> AllCharacters = new List<Character>();

    public CharacterData data = new CharacterData();

    public PhotonView photonView { get { return GetComponent<PhotonView>(); } }
    public Vector3 Center { get { return transform.position; } }
    public Vector3 Head { get { return transform.position + Vector3.up * 0.6f; } }

    void Awake() { AllCharacters.Add(this); }

    void Start()
    {
        if (this != localCharacter || GetComponent<Recorder>() != null) return;
        var voice = gameObject.AddComponent<Recorder>();
        voice.TransmitEnabled = true;
        voice.VoiceDetection = true;
    }

    void OnDestroy()
    {
        AllCharacters.Remove(this);
        if (localCharacter == this) localCharacter = null;
    }
}

/// <summary>
/// The HUD: its pieces, and the window status it works out every frame. The game itself has no
/// window open here, so the status is "no cursor, input free" unless something else says so.
/// </summary>
public class GUIManager : MonoBehaviour
{
    public static GUIManager instance;

    public GameObject bar, backpack, temporaryItem, interactName;
    public GameObject[] items;

    bool showingCursor;

    /// <summary>Setting it also shows and frees the cursor, or hides and locks it.</summary>
    public bool windowShowingCursor
    {
        get { return showingCursor; }
        set
        {
            showingCursor = value;
            Cursor.visible = value;
            Cursor.lockState = value ? CursorLockMode.None : CursorLockMode.Locked;
        }
    }

    public bool windowBlockingInput { get; set; }

    void Awake() { instance = this; }

    void Update() { UpdateWindowStatus(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateWindowStatus()
    {
        windowShowingCursor = false;
        windowBlockingInput = false;
    }
}

public class MainCamera : MonoBehaviour
{
    public static MainCamera instance;

    void Awake() { instance = this; }
}

public static class HelperFunctions
{
    public static LayerMask terrainMapMask = LayerMask.GetMask("Terrain", "Map");
    public static LayerMask DefaultMask = LayerMask.GetMask("Default");
}

public class LocalizedText : MonoBehaviour
{
    public enum Language { ENGLISH, CHINESE_SIMPLE, CHINESE_TRADITIONAL }

    public static Language CURRENT_LANGUAGE;
}

public class PauseMenuHandler : MonoBehaviour
{
}
