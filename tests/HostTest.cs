using System;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PortalSkidmarks.Tests;

/// <summary>
/// Each test loads the plugin into the example's host, with a config folder of its own, and reads
/// what the game printed.
/// </summary>
public abstract class HostTest : IDisposable
{
    protected readonly StringWriter Output = new StringWriter();
    protected Host Host;

    protected HostTest()
    {
        Paths.ConfigPath = Directory.CreateTempSubdirectory().FullName;
        System.Console.SetOut(Output);
        ZInput.s_held.Clear();
        Input.mousePosition = new Vector3(5000f, 5000f, 0f);
        Host = new Host();
    }

    public void Dispose() => Host?.Dispose();

    protected void Run(float seconds)
    {
        for (var t = 0f; t < seconds; t += 0.5f)
            Host.Frame(0.5f);
    }

    protected void PressHotkey(params KeyCode[] keys)
    {
        ZInput.s_held.UnionWith(keys);
        ZInput.s_pressed.UnionWith(keys);
        Host.Frame();
    }

    /// <summary>The overlay's lines or markers shown on a map image, in the order drawn.</summary>
    protected static Image[] Parts(RawImage image, string name) =>
        image.gameObject.GetComponentsInChildren<Image>().Where(i => i.name == name).ToArray();
}
