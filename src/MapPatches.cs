using HarmonyLib;

namespace PortalSkidmarks;

/// <summary>Runs the plugin's map work in the map's own frame and teardown.</summary>
internal static class MapPatches
{
    [HarmonyPatch(typeof(Minimap), "Update")]
    private static class Minimap_Update_Patch
    {
        /// <summary>The toggle runs first, so a flip made this frame already shows in the overlay and pins.</summary>
        private static void Postfix(Minimap __instance)
        {
            OverlayToggle.Tick(__instance);
            PortalOverlay.Draw(__instance);
            PortalPins.Sync(__instance);
        }
    }


    [HarmonyPatch(typeof(Minimap), "OnDestroy")]
    private static class Minimap_OnDestroy_Patch
    {
        private static void Postfix()
        {
            OverlayToggle.OnMinimapDestroyed();
            MapTooltip.Reset();
            PortalOverlay.Reset();
            PortalPins.Reset();
        }
    }
}
