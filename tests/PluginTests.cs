/*
 * Runs the plugin inside the stub host and checks it through what the host exposes: config values,
 * console output, the large and small map images, the map's toggle row, the pins and the routed
 * snapshot RPC. Each test drives the host by hand, setting keys, the mouse and the map mode, then
 * calling Host.Frame or Run before it asserts. Tests that need a fresh load dispose the current
 * Host before making another, so the plugin loads from the config file the previous one wrote.
 */
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace PortalSkidmarks.Tests;

public class PluginTests : HostTest
{
    /// <summary>
    /// Name of the routed RPC the tests listen on and send to; a handler registered on it counts
    /// each snapshot sent.
    /// </summary>
    private const string Rpc = "PortalSkidmarks_Snapshot";

    private RawImage Large => Host.Map.m_mapImageLarge;
    /// <summary>
    /// GetComponentsInChildren skips inactive objects by default, so text on a hidden tooltip is
    /// not in this list.
    /// </summary>
    private string[] Texts => Host.Map.m_largeRoot.GetComponentsInChildren<TMP_Text>().Select(t => t.text).ToArray();

    [Fact]
    public void LoadTakesTheCfgFileAndUnloadRemovesThePatches()
    {
        Host.Dispose();
        var path = Path.Combine(Paths.ConfigPath, Plugin.GUID + ".cfg");
        // Save writes each entry as "Key = value" with floats in round-trip invariant form, so the
        // default 0.2 appears exactly as "IdleOpacity = 0.2" and the replace finds it.
        File.WriteAllText(path, File.ReadAllText(path).Replace("IdleOpacity = 0.2", "IdleOpacity = 0.5"));
        Host = new Host();
        Assert.Equal(0.5f, Plugin.IdleOpacity.Value);
        Assert.Contains("PortalSkidmarks 0.4.0 loaded", Output.ToString());
        Assert.True(Harmony.HasAnyPatches(Plugin.GUID));
        // Disposing the host must remove every Harmony patch made under the plugin's GUID.
        Host.Dispose();
        Host = null;
        Assert.False(Harmony.HasAnyPatches(Plugin.GUID));
    }

    [Fact]
    public void HotkeyNeedsItsModifierAndIsIgnoredWhileTypingOrSetToNone()
    {
        // P without LeftShift, and then the full shortcut while chat has focus, must both leave
        // the overlay on, as the assert after them checks.
        PressHotkey(KeyCode.P);
        Chat.instance.m_hasFocus = true;
        PressHotkey(KeyCode.LeftShift, KeyCode.P);
        Assert.True(Plugin.ShowOverlay.Value);
        Chat.instance.m_hasFocus = false;
        PressHotkey(KeyCode.LeftShift, KeyCode.P);
        Assert.False(Plugin.ShowOverlay.Value);
        Assert.Contains("Portal overlay: off", Output.ToString());
        // A main key of None switches the hotkey off, so the shortcut no longer toggles.
        Plugin.ToggleKey.Value = new KeyboardShortcut(KeyCode.None);
        PressHotkey(KeyCode.LeftShift, KeyCode.P);
        Assert.False(Plugin.ShowOverlay.Value);
    }

    [Fact]
    public void MapRowSitsAboveThePublicRowAndFollowsTheOverlay()
    {
        Host.Frame();
        // Single also fails if the row was added more than once.
        var row = Host.Map.m_largeRoot.GetComponentsInChildren<RectTransform>().Single(t => t.name == "PortalSkidmarks_Toggle");
        var publicRow = (RectTransform)Host.Map.m_publicPosition.transform.parent;
        Assert.Equal("Portals", row.GetComponentInChildren<TMP_Text>().text);
        // Compares the row's bottom edge with the public row's top edge in world space; with the
        // stub's centred pivot, the public row, 30 high at y = -400, spans -415 to -385.
        Assert.True(row.position.y + row.rect.yMin > publicRow.position.y + publicRow.rect.yMax);
        var toggle = row.GetComponentInChildren<Toggle>();
        // The stub toggle raises onValueChanged only when the value really changes, so this must
        // differ from the current true.
        toggle.isOn = false;
        Assert.False(Plugin.ShowOverlay.Value);
        // The hotkey must drive the toggle back on as well.
        PressHotkey(KeyCode.LeftShift, KeyCode.P);
        Assert.True(toggle.isOn);
        var y = row.position.y;
        Plugin.MapToggleOffset.Value = new Vector2(0f, 20f);
        Host.Frame();
        // A MapToggleOffset of (0, 20) must lift the row by exactly 20 units after the next frame,
        // checked to three decimals.
        Assert.Equal(y + 20f, row.position.y, 3);
    }

    [Fact]
    public void ConsoleCommandSetsTheOverlayAndExplainsAWrongWord()
    {
        Console.instance.TryRunCommand("portals off");
        Assert.False(Plugin.ShowOverlay.Value);
        // The bare command must turn the overlay back on and the unknown word must only print the
        // usage, so the overlay ends on.
        Console.instance.TryRunCommand("portals");
        Console.instance.TryRunCommand("portals maybe");
        Assert.True(Plugin.ShowOverlay.Value);
        Assert.Contains("Usage: portals [on|off]", Output.ToString());
    }

    [Fact]
    public void OverlayStateSurvivesARestart()
    {
        // The console setting must reach the config file, since the next host reads its values
        // from there.
        Console.instance.TryRunCommand("portals off");
        Host.Dispose();
        Host = new Host();
        Assert.False(Plugin.ShowOverlay.Value);
    }

    [Fact]
    public void ServerSendsThePortalsWhenTheyChangeOrAPeerJoins()
    {
        var sends = 0;
        // The stub RPC calls every registered handler, so this counter sees each snapshot the
        // server sends.
        ZRoutedRpc.instance.Register<ZPackage>(Rpc, (sender, pkg) => sends++);
        var portals = Host.AddWorld();
        // Each 6 second step must add exactly one send: first for the new world, then for the
        // changed tag, then for the joining peer.
        Run(6f);
        Assert.Equal(1, sends);
        Assert.Equal(new[] { "home", "home", "mine" }, PortalSync.Current.Portals.Select(p => p.Tag));
        portals[2].Set(ZDOVars.s_tag, "cave");
        Run(6f);
        Assert.Equal(2, sends);
        Host.Net.m_peers.Add(new ZNetPeer { m_uid = 7L });
        Run(6f);
        Assert.Equal(3, sends);
    }

    [Fact]
    public void PackageOfAnotherFormatIsIgnored()
    {
        Host.AddWorld();
        Host.Frame();
        var pkg = new ZPackage();
        // A format one past the current one, followed by 0, must be dropped, so the three portals
        // taken from the world stay.
        pkg.Write(PortalSnapshot.FormatVersion + 1);
        pkg.Write(0);
        ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, Rpc, pkg);
        Assert.Equal(3, PortalSync.Current.Portals.Count);
    }

    [Fact]
    public void FingerprintDoesNotDependOnTheListOrder()
    {
        Host.AddWorld();
        var fingerprint = PortalSnapshot.FromWorld().Fingerprint;
        // Reversing the world's list in place must leave the fingerprint unchanged.
        ZDOMan.instance.m_portals.Reverse();
        Assert.Equal(fingerprint, PortalSnapshot.FromWorld().Fingerprint);
    }

    [Fact]
    public void DrawsALinePerPairAndAMarkerPerPortalAtTheMapsZoom()
    {
        Host.AddWorld();
        Plugin.LineThickness.Value = 5f;
        Host.Frame();
        var line = Assert.Single(Parts(Large, "Line"));
        var markers = Parts(Large, "Marker");
        Assert.Equal(3, markers.Length);
        // 5000 by 2500 world units apart, on a 1000 wide image of the 16384 unit texture.
        Assert.Equal(341.2f, line.rectTransform.sizeDelta.x, 1);
        Assert.Equal(5f, line.rectTransform.sizeDelta.y);
        // Idle lines use IdleOpacity, which is 0.2 by default.
        Assert.Equal(0.2f, line.color.a);
        // Both home portals share a hue with their line; the unlinked mine marker gets another.
        Assert.Equal((line.color.r, line.color.g), (markers[0].color.r, markers[0].color.g));
        Assert.NotEqual((line.color.r, line.color.g), (markers[2].color.r, markers[2].color.g));
        // A uvRect half as wide shows half the map, which doubles the line to 682.4.
        Large.uvRect = new Rect(0.25f, 0.25f, 0.5f, 0.5f);
        Plugin.LineColorMode.Value = Plugin.ColorMode.Single;
        Host.Frame();
        Assert.Equal(682.4f, line.rectTransform.sizeDelta.x, 1);
        Assert.Equal(new Color(0.35f, 0.85f, 1f, 0.2f), line.color);
        // On the small map with ShowOnMinimap set, the line moves from the large image to the
        // small one.
        Host.Map.m_mode = Minimap.MapMode.Small;
        Plugin.ShowOnMinimap.Value = true;
        Host.Frame();
        Assert.Empty(Parts(Large, "Line"));
        Assert.Single(Parts(Host.Map.m_mapImageSmall, "Line"));
    }

    [Fact]
    public void HoverLightsThePairAndNamesIt()
    {
        Host.AddWorld();
        Host.Frame();
        var line = Parts(Large, "Line")[0];
        var markers = Parts(Large, "Marker");
        // The stub reads screen points as world coordinates, so a part's world position serves as
        // the mouse position.
        Input.mousePosition = markers[2].rectTransform.position;
        Host.Frame();
        // Only the hovered marker is drawn at full alpha.
        Assert.Equal(new[] { 0.2f, 0.2f, 1f }, markers.Select(m => m.color.a));
        Assert.Contains("mine", Texts);
        Input.mousePosition = line.rectTransform.position;
        Host.Frame();
        // Hovering the line lights it and both its markers, leaving the unlinked marker idle.
        Assert.Equal(new[] { 1f, 1f, 0.2f, 1f }, markers.Append(line).Select(m => m.color.a));
        Assert.Contains("home", Texts);
        // A point far from every part clears the hover and the tooltip.
        Input.mousePosition = new Vector3(5000f, 5000f, 0f);
        Host.Frame();
        Assert.DoesNotContain("home", Texts);
        Assert.Equal(0.2f, line.color.a);
        // With tooltips off, hovering must not show the name.
        Plugin.ShowTooltip.Value = false;
        Input.mousePosition = line.rectTransform.position;
        Host.Frame();
        Assert.DoesNotContain("home", Texts);
    }

    [Fact]
    public void PinsFollowThePortalsAndSettingsAndLeaveThePlayersOwn()
    {
        Host.Map.AddPin(Vector3.zero, Minimap.PinType.Icon4, "my base", true, false);
        Host.AddWorld();
        Host.Frame();
        Host.Frame();
        // Plugin pins follow the player's own, the unlinked portal is marked as having no link,
        // and none of them is saved.
        Assert.Equal(new[] { "my base", "home", "home", "mine (no link)" }, Host.Map.m_pins.Select(p => p.m_name));
        Assert.DoesNotContain(Host.Map.m_pins.Skip(1), p => p.m_save);
        Plugin.ShowUnconnectedPins.Value = false;
        Host.Frame();
        Assert.Equal(new[] { "my base", "home", "home" }, Host.Map.m_pins.Select(p => p.m_name));
        // Hiding the overlay removes every plugin pin but keeps the player's.
        Plugin.ShowOverlay.Value = false;
        Host.Frame();
        Assert.Equal(new[] { "my base" }, Host.Map.m_pins.Select(p => p.m_name));
        Plugin.ShowOverlay.Value = true;
        // ShowPortalPins off removes them even while the overlay is on.
        Plugin.ShowPortalPins.Value = false;
        Host.Frame();
        Assert.Single(Host.Map.m_pins);
    }

    [Fact]
    public void SwitchesOffHideTheOverlayAndStopSending()
    {
        var sends = 0;
        ZRoutedRpc.instance.Register<ZPackage>(Rpc, (sender, pkg) => sends++);
        var portals = Host.AddWorld();
        Host.Frame();
        // The mouse is put on a marker so that the hover tooltip shows before the overlay is
        // hidden.
        Input.mousePosition = Parts(Large, "Marker")[0].rectTransform.position;
        Plugin.ShowOverlay.Value = false;
        Host.Frame();
        Assert.Empty(Parts(Large, "Marker"));
        Assert.DoesNotContain("home", Texts);
        Plugin.ShowOverlay.Value = true;
        // With Enabled off, the tag change after the first send must cause no further send, and
        // the markers stay gone.
        Plugin.Enabled.Value = false;
        portals[0].Set(ZDOVars.s_tag, "away");
        Run(6f);
        Assert.Empty(Parts(Large, "Marker"));
        Assert.Equal(1, sends);
    }
}
