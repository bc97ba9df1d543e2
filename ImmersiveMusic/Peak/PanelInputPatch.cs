using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ImmersiveMusic.Peak;

/// <summary>Postfixes the game's per-frame window status update (GUIManager.UpdateWindowStatus):
/// whenever our panel is open we turn the cursor on and mark input as blocked; while only the
/// wheel is open we just turn the cursor on.</summary>
[HarmonyPatch(typeof(GUIManager), "UpdateWindowStatus")]
internal static class PanelInputPatch {
    /// <summary>
    /// Looked up by name. If one is missing it is null, and every call through it below does
    /// nothing.
    /// </summary>
    static readonly MethodInfo SetCursor = AccessTools.PropertySetter(typeof(GUIManager), "windowShowingCursor");
    static readonly MethodInfo SetBlocking = AccessTools.PropertySetter(typeof(GUIManager), "windowBlockingInput");
    static readonly MethodInfo GetBlocking = AccessTools.PropertyGetter(typeof(GUIManager), "windowBlockingInput");

    /// <summary>
    /// Runs after the game has set both flags for the frame, so these values win.
    /// </summary>
    static void Postfix(GUIManager __instance) {
        if (Plugin.Instance == null || Plugin.Instance.Panel == null) return;
        if (Plugin.Instance.Panel.Open) Set(__instance);
        else if (Plugin.Instance.Panel.WheelOpen) SetCursor?.Invoke(__instance, new object[] { true });
    }

    /// <summary>Applies the cursor/input override right away: cursor only while just the wheel is open,
    /// otherwise cursor and input blocking.</summary>
    internal static void Apply() {
        if (GUIManager.instance == null) return;
        // The wheel alone gets only the cursor. Every other case also blocks input.
        if (Plugin.Instance != null && Plugin.Instance.Panel != null && !Plugin.Instance.Panel.Open && Plugin.Instance.Panel.WheelOpen) {
            SetCursor?.Invoke(GUIManager.instance, new object[] { true });
            return;
        }
        Set(GUIManager.instance);
    }

    static void Set(GUIManager g) {
        SetCursor?.Invoke(g, new object[] { true });     // also drives Cursor.lockState/visible
        SetBlocking?.Invoke(g, new object[] { true });
    }

    /// <summary>True while the game reports its window as blocking input.</summary>
    internal static bool Blocking() =>
        GUIManager.instance != null && GetBlocking != null && (bool)GetBlocking.Invoke(GUIManager.instance, null);
}
