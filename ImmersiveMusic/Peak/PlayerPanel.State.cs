/*
 * Holds the shared state of the player panel, a partial MonoBehaviour whose other parts do the
 * work. Fixed-size arrays bind UI elements by index, so arrays of equal size must be written and
 * read with the same index. Several indices start at -1, which is below any valid position. The
 * string fields start empty, so they can be compared without null checks.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using ImmersiveMusic.Core;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ImmersiveMusic.Peak
{
    partial class PlayerPanel : MonoBehaviour
    {
        internal long CardDemoPos = 97000,
            CardDemoDur = 269000; // ручное тест-окно плашки: #demo

        private float cardK = 1f;
        private string cardTitleWas = "";

        // ---- Карточка: волна-эквалайзер ----
        private readonly Image[] cEqBars = new Image[4];

        private readonly Button[] chipBtn = new Button[4]; // источники поиска

        private List<Track> shown = new List<Track>();

        /// <summary>
        /// Each string key maps to its own playlist list. The Dictionary indexer throws for an
        /// absent key, so reads need TryGetValue or ContainsKey.
        /// </summary>
        private readonly Dictionary<string, List<Playlist>> homeCache = new Dictionary<string, List<Playlist>>(),
            mineCache = new Dictionary<string, List<Playlist>>();
        private readonly List<RowRef> rows = new List<RowRef>();
        /// <summary>
        /// Adding a key that is already present returns false and leaves the set unchanged.
        /// </summary>
        private readonly HashSet<string> expiredTold = new HashSet<string>();

        private string loginSource = "", source = "";
        private readonly Button[] loginTabs = new Button[3];

        /// <summary>
        /// Both maps are keyed by Button instance, so a destroyed and rebuilt button counts as a
        /// new key.
        /// </summary>
        private readonly Dictionary<Button, string> labels = new Dictionary<Button, string>();
        private readonly Dictionary<Button, TextMeshProUGUI> labelTexts = new Dictionary<Button, TextMeshProUGUI>();
        private string searchWas = "", placeholderWas = "";
        private string listenSeen = "";

        private readonly Button[] lookModeBtn = new Button[3];

        private int liveVersion = -1;
        /// <summary>
        /// Removing a RenderTexture from this map does not free it; it must be released separately.
        /// </summary>
        private readonly Dictionary<string, RenderTexture> thumbs = new Dictionary<string, RenderTexture>();

        private readonly Dictionary<string, string> thumbSig = new Dictionary<string, string>();
        private readonly Dictionary<string, RawImage> chipThumb = new Dictionary<string, RawImage>();

        private float RowStep = 70f;

        // ---- "Сейчас" ----
        private readonly List<TextMeshProUGUI> nowLines = new List<TextMeshProUGUI>();
        private int nowLine = -1;
        private string nowStamp = "";
        private int selRow = -1; // отмеченная строка панели
        private string setQuery = "", songQuery = ""; // фильтры настроек и песен

        /// <summary>
        /// These are parallel arrays of six, one slot per navigation index.
        /// </summary>
        private readonly Image[] navBg = new Image[Tabs], navIcon = new Image[Tabs];
        private readonly TextMeshProUGUI[] navText = new TextMeshProUGUI[Tabs];

        private string curGroup = "";

        private readonly Image[] acctDot = new Image[3];
        private readonly TextMeshProUGUI[] acctName = new TextMeshProUGUI[3], acctState = new TextMeshProUGUI[3];

        private string searchSrc = "all";

        private string trialTold = "";

        private readonly Image[] wheelSeg = new Image[6];
        private int wheelPickIdx = -1;

        /// <summary>
        /// Bundles the parts of one built row: its button, its index label with its saved text, its
        /// action group and its id. Id starts empty rather than null.
        /// </summary>
        private class RowRef
        {
            public Button B;
            public TextMeshProUGUI Idx;
            public string IdxText;
            public CanvasGroup Acts;
            public string Id = "";
        }

        /// <summary>
        /// Describes one settings row through delegates, so each read calls State, GetI or GetF
        /// again instead of holding a copy. Key is a BepInEx ConfigEntry, whose Value reads and
        /// writes the bound config setting.
        /// </summary>
        private class Setting
        {
            public string Name;
            public string Hint;
            public string Group;
            public int Kind;
            public Func<string> State;
            public Action Click;
            public Action Right;
            public string[] Labels;
            public Func<int> GetI;
            public Action<int> SetI;
            public Func<float> GetF;
            public Action<float> SetF;
            public float Min;
            public float Max;
            public float Step;
            public Func<float, string> Show;
            public string ButtonText;
            public ConfigEntry<KeyCode> Key;
        }
    }
}
