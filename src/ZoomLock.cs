using HarmonyLib;

namespace BuildStats;

/// <summary>
/// Keeps the camera distance unchanged while the stats window is open, so scrolling the
/// mouse wheel in the window doesn't zoom the camera.
/// </summary>
[HarmonyPatch]
internal static class ZoomLock
{
    private static readonly AccessTools.FieldRef<GameCamera, float> CameraDistance =
        AccessTools.FieldRefAccess<GameCamera, float>("m_distance");

    [HarmonyPatch(typeof(GameCamera), "UpdateCamera")]
    [HarmonyPrefix]
    private static void RememberZoom(GameCamera __instance, out float __state)
    {
        // Harmony hands this value to the postfix of the same call.
        __state = CameraDistance(__instance);
    }

    [HarmonyPatch(typeof(GameCamera), "UpdateCamera")]
    [HarmonyPostfix]
    private static void KeepZoom(GameCamera __instance, float __state)
    {
        // Anything UpdateCamera did to the distance during this frame is undone while the window
        // is open.
        if (StatsWindow.IsOpen) CameraDistance(__instance) = __state;
    }
}
