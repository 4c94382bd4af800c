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
    private const string Rpc = "PortalSkidmarks_Snapshot";

    private RawImage Large => Host.Map.m_mapImageLarge;
    private string[] Texts => Host.Map.m_largeRoot.GetComponentsInChildren<TMP_Text>().Select(t => t.text).ToArray();

    [Fact]
    public void LoadTakesTheCfgFileAndUnloadRemovesThePatches()
    {
        Host.Dispose();
        var path = Path.Combine(Paths.ConfigPath, Plugin.GUID + ".cfg");
        File.WriteAllText(path, File.ReadAllText(path).Replace("IdleOpacity = 0.2", "IdleOpacity = 0.5"));
        Host = new Host();
        Assert.Equal(0.5f, Plugin.IdleOpacity.Value);
        Assert.Contains("PortalSkidmarks 0.4.0 loaded", Output.ToString());
        Assert.True(Harmony.HasAnyPatches(Plugin.GUID));
        Host.Dispose();
        Host = null;
        Assert.False(Harmony.HasAnyPatches(Plugin.GUID));
    }
}
