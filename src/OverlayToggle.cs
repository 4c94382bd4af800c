using System;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace PortalSkidmarks;

/// <summary>
/// The overlay's user facing switch. Three ways to flip it:
/// 1. The hotkey.
/// 2. A checkbox on the large map, cloned from the game's own 'visible to other
///    players' row so it matches the UI.
/// 3. 'portals' on the in game console.
/// </summary>
public static class OverlayToggle
{
    /// <summary>
    /// Name given to the cloned row object.
    /// </summary>
    private const string ToggleName = "PortalSkidmarks_Toggle";
    /// <summary>
    /// Corner buffer reused by every WorldRect call instead of allocating a new array each frame.
    /// </summary>
    private static readonly Vector3[] _corners = new Vector3[4];

    private static Toggle _mapToggle;
    private static RectTransform _mapRow;
    private static RectTransform _publicRow;
    private static RectTransform _sharedRow;

    /// <summary>
    /// Hotkey, checkbox and console command all read and write this one persisted setting.
    /// </summary>
    public static bool Visible => Plugin.ShowOverlay.Value;


    /// <summary>
    /// The setting is written only when it differs from the current value.
    /// </summary>
    public static void Set(bool visible, bool announce)
    {
        if (Plugin.ShowOverlay.Value != visible)
        {
            Plugin.ShowOverlay.Value = visible;
        }
        if (announce && Player.m_localPlayer != null)
        {
            Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, visible ? "Portal overlay: on" : "Portal overlay: off");
        }
    }


    /// <summary>
    /// The hotkey runs first so a toggle made this frame is reflected in the checkbox in the same
    /// frame.
    /// </summary>
    internal static void Tick(Minimap map)
    {
        HandleHotkey();
        SyncMapToggle(map);
    }


    /// <summary>Drops the checkbox references of a destroyed map.</summary>
    internal static void OnMinimapDestroyed()
    {
        _mapToggle = null;
        _mapRow = null;
        _publicRow = null;
        _sharedRow = null;
    }


    private static void HandleHotkey()
    {
        var key = Plugin.ToggleKey.Value;
        // A main key of None turns the hotkey off.
        if (key.MainKey == KeyCode.None)
        {
            return;
        }
        if (!ZInput.GetKeyDown(key.MainKey, false))
        {
            return;
        }
        // Modifiers only need to be held while the main key goes down. Extra keys held beyond the
        // configured ones do not block the toggle.
        foreach (var modifier in key.Modifiers)
        {
            if (!ZInput.GetKey(modifier, false))
            {
                return;
            }
        }
        // Checked only on the frame the full combination is pressed.
        if (IsTyping())
        {
            return;
        }
        Set(!Visible, announce: true);
    }


    /// <summary>
    /// Covers the cases where the hotkey character would otherwise also be typed
    /// somewhere: Minimap.InTextInput checks the map's own text fields, the rest
    /// catch chat, the console, text dialogs and the menu.
    /// </summary>
    private static bool IsTyping()
    {
        if (Minimap.InTextInput())
        {
            return true;
        }
        if (Chat.instance != null && Chat.instance.HasFocus())
        {
            return true;
        }
        if (Console.IsVisible())
        {
            return true;
        }
        if (TextInput.IsVisible())
        {
            return true;
        }
        return Menu.IsVisible();
    }


    /// <summary>
    /// The row is cloned once, then kept simple: shown and hidden with the setting,
    /// checked state synced.
    /// </summary>
    private static void SyncMapToggle(Minimap map)
    {
        if (map == null || map.m_publicPosition == null)
        {
            return;
        }
        // The row is built only while the setting is on. Once built it is kept and only shown or
        // hidden.
        if (_mapToggle == null)
        {
            if (!Plugin.ShowMapToggle.Value)
            {
                return;
            }
            if (!CreateMapRow(map))
            {
                // On failure CreateMapRow turns ShowMapToggle off, so the check above returns
                // early from then on.
                return;
            }
        }
        var visible = Plugin.ShowMapToggle.Value;
        if (_mapRow.gameObject.activeSelf != visible)
        {
            _mapRow.gameObject.SetActive(visible);
        }
        if (_mapToggle.isOn != Visible)
        {
            // Without notify, so syncing after a hotkey or command change doesn't fire the
            // listener and call Set again.
            _mapToggle.SetIsOnWithoutNotify(Visible);
        }
        if (visible && map.m_mode == Minimap.MapMode.Large)
        {
            PositionMapRow();
        }
    }


    private static bool CreateMapRow(Minimap map)
    {
        try
        {
            // RowOf never climbs past the large map root.
            var stop = map.m_largeRoot != null ? map.m_largeRoot.transform : null;
            _publicRow = RowOf((RectTransform)map.m_publicPosition.transform, stop);
            _sharedRow = null;
            if (map.m_sharedMapHint != null && map.m_sharedMapHint.transform is RectTransform hintRect)
            {
                var row = RowOf(hintRect, stop);
                // The cartography row is kept only when it is separate from the public row,
                // neither the same nor nested inside it, so one row isn't counted twice.
                if (row != _publicRow && !row.IsChildOf(_publicRow) && !_publicRow.IsChildOf(row))
                {
                    _sharedRow = row;
                }
            }
            // The 'visible to other players' row is cloned as the template, with
            // localising components and the gamepad hint stripped since there is no
            // gamepad action behind this one.
            var clone = UnityEngine.Object.Instantiate(_publicRow.gameObject, _publicRow.parent);
            clone.name = ToggleName;
            // DestroyImmediate rather than Destroy, so removed components are already gone before
            // the searches that follow; Destroy would leave them in place until the end of the
            // frame.
            foreach (var gamepad in clone.GetComponentsInChildren<UIGamePad>(true))
            {
                if (gamepad.m_hint != null)
                {
                    UnityEngine.Object.DestroyImmediate(gamepad.m_hint);
                }
                UnityEngine.Object.DestroyImmediate(gamepad);
            }
            foreach (var behaviour in clone.GetComponentsInChildren<MonoBehaviour>(true))
            {
                // Any component whose type name contains "Locali" is removed so it cannot rewrite
                // the label set below.
                if (behaviour != null && behaviour.GetType().Name.Contains("Locali"))
                {
                    UnityEngine.Object.DestroyImmediate(behaviour);
                }
            }
            var toggle = clone.GetComponentInChildren<Toggle>(true);
            if (toggle == null)
            {
                throw new InvalidOperationException("copied row has no Toggle");
            }
            // A fresh event drops listeners carried over from the cloned row, so ticking this box
            // drives only the overlay.
            toggle.onValueChanged = new Toggle.ToggleEvent();
            // Left in the original's toggle group, the two checkboxes would switch each other off.
            toggle.group = null;
            toggle.SetIsOnWithoutNotify(Visible);
            toggle.onValueChanged.AddListener((v) => Set(v, announce: false));
            SetLabel(clone, "Portals");

            _mapRow = clone.transform as RectTransform;
            _mapToggle = toggle;
            // If the content area has a layout group, it manages the row's position,
            // so put it next to the original and let the layout do the rest.
            if (_mapRow.parent.GetComponent<LayoutGroup>() != null)
            {
                var index = _publicRow.GetSiblingIndex();
                // Inserting at the lower of the two indices places the new row before both rows
                // when they share a parent.
                if (_sharedRow != null && _sharedRow.parent == _publicRow.parent)
                {
                    index = Mathf.Min(index, _sharedRow.GetSiblingIndex());
                }
                _mapRow.SetSiblingIndex(index);
            }
            clone.SetActive(Plugin.ShowMapToggle.Value);
            Plugin.Log.LogInfo($"Added 'Portals' row to the large map (copied '{PathOf(_publicRow)}', cartography row '{PathOf(_sharedRow)}')");
            return true;
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"Could not add the map checkbox, use the hotkey or 'portals' command instead: {e}");
            _mapToggle = null;
            _mapRow = null;
            // Turning the setting off also hides the row option and stops further attempts.
            Plugin.ShowMapToggle.Value = false;
            return false;
        }
    }


    /// <summary>
    /// Climbs from the widget to the outermost parent that is not much taller than
    /// the widget itself, stopping at stopAt, so a panel is never mistaken for the row.
    /// </summary>
    private static RectTransform RowOf(RectTransform start, Transform stopAt)
    {
        // A 24-high widget gives a limit of max(42, 44) = 44, so a 40-high wrapper joins the row
        // and a 120-high panel stops the climb.
        var size = start.rect.height;
        var limit = Mathf.Max(size * 1.75f, size + 20f);
        var row = start;
        for (var t = start.parent; t != null && t != stopAt; t = t.parent)
        {
            // A parent without a RectTransform also ends the climb.
            if (!(t is RectTransform rt) || rt.rect.height > limit)
            {
                break;
            }
            row = rt;
        }
        return row;
    }


    /// <summary>
    /// Moves the row next to the public row (and the cartography row when shown),
    /// unless a layout group manages the row's position.
    /// </summary>
    private static void PositionMapRow()
    {
        if (_mapRow == null || _publicRow == null)
        {
            return;
        }
        if (_mapRow.parent != null && _mapRow.parent.GetComponent<LayoutGroup>() != null)
        {
            return; // the layout is in charge
        }
        var pub = WorldRect(_publicRow);
        // World y grows upward, so yMax is the top edge of a row.
        var bottom = pub.yMax;
        if (_sharedRow != null && IsShown(_sharedRow))
        {
            bottom = Mathf.Max(bottom, WorldRect(_sharedRow).yMax);
        }
        var offset = Plugin.MapToggleOffset.Value;
        var scale = _mapRow.lossyScale;
        var rect = WorldRect(_mapRow);
        var gap = RowGap(pub);
        // Brings the row's bottom edge to a gap above the higher top edge. The offset is scaled
        // from UI pixels to world units. Example: top 300, gap 4, no offset, row bottom 250 gives
        // +54.
        var deltaY = bottom + gap + offset.y * scale.y - rect.yMin;
        var deltaX = pub.center.x + offset.x * scale.x - rect.center.x;
        // Skips the write when the row is already in place, so the transform isn't touched every
        // frame.
        if (Mathf.Abs(deltaX) > 0.01f || Mathf.Abs(deltaY) > 0.01f)
        {
            _mapRow.position += new Vector3(deltaX, deltaY, 0f);
        }
    }


    /// <summary>
    /// Uses the spacing between the public and cartography rows when it can be read;
    /// otherwise a fifth of a row height.
    /// </summary>
    private static float RowGap(Rect pub)
    {
        if (_sharedRow != null)
        {
            var shared = WorldRect(_sharedRow);
            // Measured on whichever side the cartography row lies. Overlaps (negative) or gaps of
            // a full row height or more fall back; a 30-high row then gets 6.
            var gap = shared.yMin >= pub.yMax ? shared.yMin - pub.yMax : pub.yMin - shared.yMax;
            if (gap >= 0f && gap < pub.height)
            {
                return gap;
            }
        }
        return pub.height * 0.2f;
    }


    private static bool IsShown(RectTransform row)
    {
        // Only objects below the public row's parent are checked; ancestors higher up are ignored.
        for (Transform t = row; t != null && t != _publicRow.parent; t = t.parent)
        {
            if (!t.gameObject.activeSelf)
            {
                return false;
            }
        }
        return true;
    }


    private static Rect WorldRect(RectTransform rt)
    {
        rt.GetWorldCorners(_corners);
        // Corner 0 is bottom-left and corner 2 is top-right.
        return Rect.MinMaxRect(_corners[0].x, _corners[0].y, _corners[2].x, _corners[2].y);
    }


    private static string PathOf(Transform t)
    {
        if (t == null)
        {
            return "none";
        }
        var path = t.name;
        // The scene root's own name is left out, so Root/A/B logs as "A/B".
        for (var p = t.parent; p != null && p.parent != null; p = p.parent)
        {
            path = p.name + "/" + path;
        }
        return path;
    }


    private static void SetLabel(GameObject go, string text)
    {
        // TextMeshPro text is preferred with legacy Text as fallback; with neither, the label
        // stays as cloned.
        if (go.GetComponentInChildren<TMP_Text>(true) is TMP_Text tmp)
        {
            tmp.text = text;
        }
        else if (go.GetComponentInChildren<Text>(true) is Text legacy)
        {
            legacy.text = text;
        }
    }


    [HarmonyPatch(typeof(Terminal), nameof(Terminal.InitTerminal))]
    private static class Terminal_InitTerminal_Patch
    {
        private static void Postfix()
        {
            new Terminal.ConsoleCommand("portals", "[on|off] Show or hide the PortalSkidmarks portal overlay on the map", (args) =>
            {
                // args[0] is the command name itself, so a bare "portals" flips the current state.
                var arg = args.Length > 1 ? args[1].ToLowerInvariant() : "";
                bool? target = arg switch
                {
                    "on" or "true" or "show" or "1" => true,
                    "off" or "false" or "hide" or "0" => false,
                    "" => !OverlayToggle.Visible,
                    _ => null,
                };
                if (target == null)
                {
                    // Context may be null, in which case the usage line is simply not printed.
                    args.Context?.AddString("Usage: portals [on|off]");
                    return;
                }
                // No announcement, since the console prints the result itself.
                OverlayToggle.Set(target.Value, announce: false);
                args.Context?.AddString(target.Value ? "Portal overlay: on" : "Portal overlay: off");
            });
        }
    }
}
