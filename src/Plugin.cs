/*
 * Entry point for the mod under BepInEx. Awake stores the instance and logger in statics, binds
 * every setting into static ConfigEntry fields, then applies all Harmony patches in the assembly.
 * Other classes read their settings through these static fields. Binding happens before PatchAll,
 * so patched code that reads these fields never finds them null. OnDestroy removes the patches
 * again.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace PortalSkidmarks;

/// <summary>
/// GUID is also used as the Harmony id, so UnpatchSelf removes only the patches made under that id.
/// </summary>
[BepInPlugin(GUID, NAME, VERSION)]
public class Plugin : BaseUnityPlugin
{
    public const string GUID = "com.draravo.portalskidmarks";
    public const string NAME = "PortalSkidmarks";
    public const string VERSION = "0.4.0";

    /// <summary>
    /// Both are static so static classes and patches can log without holding the plugin object;
    /// they stay null until Awake runs.
    /// </summary>
    internal static ManualLogSource Log;
    internal static Plugin Instance;

    /// <summary>
    /// Each entry is bound once in Awake and read through .Value elsewhere, for example ShowOverlay
    /// by OverlayToggle.Visible.
    /// </summary>
    internal static ConfigEntry<bool> Enabled;
    internal static ConfigEntry<float> BroadcastInterval;
    internal static ConfigEntry<float> LineThickness;
    internal static ConfigEntry<float> IdleOpacity;
    internal static ConfigEntry<float> HoverOpacity;
    internal static ConfigEntry<bool> ShowTooltip;
    internal static ConfigEntry<ColorMode> LineColorMode;
    internal static ConfigEntry<Color> SingleLineColor;
    internal static ConfigEntry<bool> ShowPortalPins;
    internal static ConfigEntry<bool> ShowUnconnectedPins;
    internal static ConfigEntry<bool> MarkUnconnected;
    internal static ConfigEntry<bool> ShowOnMinimap;
    /// <summary>
    /// OverlayToggle.Set is the writer here; it assigns only when the value differs.
    /// </summary>
    internal static ConfigEntry<bool> ShowOverlay;
    internal static ConfigEntry<KeyboardShortcut> ToggleKey;
    /// <summary>
    /// OverlayToggle sets this to false when cloning the map row fails, so the clone is not retried
    /// on later ticks.
    /// </summary>
    internal static ConfigEntry<bool> ShowMapToggle;
    /// <summary>
    /// PositionMapRow multiplies this by the row's lossyScale before adding it. At scale 1, a value
    /// of (0, 10) lifts the row 10 world units above its computed spot.
    /// </summary>
    internal static ConfigEntry<Vector2> MapToggleOffset;

    /// <summary>
    /// Kept so OnDestroy can undo exactly these patches.
    /// </summary>
    private Harmony _harmony;


    private void Awake()
    {
        Instance = this;
        Log = Logger;

        Enabled = Config.Bind("1 - General", "Enabled", true, "Master switch. When off, nothing is drawn and the server sends nothing.");
        // AcceptableValueRange keeps values set through the config inside 1 to 60 seconds.
        BroadcastInterval = Config.Bind("1 - General", "BroadcastInterval", 5f, new ConfigDescription("Server only. Seconds between checks for portal changes to broadcast to clients.", new AcceptableValueRange<float>(1f, 60f)));
        LineThickness = Config.Bind("2 - Display", "LineThickness", 3f, new ConfigDescription("Thickness of connection lines on the large map, in UI pixels.", new AcceptableValueRange<float>(1f, 12f)));
        IdleOpacity = Config.Bind("2 - Display", "IdleOpacity", 0.2f, new ConfigDescription("Opacity of portal markers and connection lines when the mouse is not over them.", new AcceptableValueRange<float>(0.05f, 1f)));
        HoverOpacity = Config.Bind("2 - Display", "HoverOpacity", 1f, new ConfigDescription("Opacity of a portal pair (both markers and their line) while the mouse is over any part of it.", new AcceptableValueRange<float>(0.05f, 1f)));
        ShowTooltip = Config.Bind("2 - Display", "ShowTooltip", true, "Show the portal name next to the mouse while hovering a portal marker or connection line on the large map.");
        LineColorMode = Config.Bind("2 - Display", "LineColorMode", ColorMode.PerTag, "PerTag gives every portal tag its own colour so linked pairs are easy to tell apart. Single uses SingleLineColor for everything.");
        SingleLineColor = Config.Bind("2 - Display", "SingleLineColor", new Color(0.35f, 0.85f, 1f), "Line colour used when LineColorMode is Single.");
        ShowPortalPins = Config.Bind("2 - Display", "ShowPortalPins", true, "Add a portal pin (with its tag as the name) for every known portal.");
        ShowUnconnectedPins = Config.Bind("2 - Display", "ShowUnconnectedPins", true, "Also add pins for portals that currently have no partner.");
        MarkUnconnected = Config.Bind("2 - Display", "MarkUnconnected", true, "Append ' (no link)' to the pin name of unconnected portals.");
        ShowOnMinimap = Config.Bind("2 - Display", "ShowOnMinimap", false, "Also draw connection lines on the small corner minimap.");

        ShowOverlay = Config.Bind("3 - Toggle", "ShowOverlay", true, "Whether the portal overlay is shown. The hotkey, the map checkbox and the 'portals' console command all flip this, and the last state is remembered between sessions.");
        // Main key P with LeftShift as modifier. HandleHotkey fires only when P goes down this
        // frame while every modifier is held; a main key of KeyCode.None turns the hotkey off.
        ToggleKey = Config.Bind("3 - Toggle", "ToggleKey", new KeyboardShortcut(KeyCode.P, KeyCode.LeftShift), "Hotkey that toggles the overlay. Works anywhere in game except while typing in chat, the console or a text box. Set to None to disable.");
        ShowMapToggle = Config.Bind("3 - Toggle", "ShowMapToggle", true, "Add a 'Portals' row to the large map, above the 'Cartography Table' row if shown, otherwise above 'Visible to other players'.");
        MapToggleOffset = Config.Bind("3 - Toggle", "MapToggleOffset", Vector2.zero, "Extra offset in UI pixels for the map 'Portals' row, if it overlaps something in your UI layout.");

        _harmony = new Harmony(GUID);
        // Scans the whole assembly for HarmonyPatch classes, including the nested console command
        // patch in OverlayToggle.
        _harmony.PatchAll(typeof(Plugin).Assembly);
        Log.LogInfo($"{NAME} {VERSION} loaded");
    }


    private void OnDestroy()
    {
        // The null check covers an Awake that stopped before the Harmony instance was created.
        _harmony?.UnpatchSelf();
    }


    public enum ColorMode
    {
        PerTag,
        Single
    }
}
