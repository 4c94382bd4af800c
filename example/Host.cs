// The host's part, as the plugin loader and the game do it, and no more: the loader adds the
// plugin, the game starts a session as the server of a small world with the local player, the
// console and the map, and runs frames.
using System;
using PortalSkidmarks;
using UnityEngine;

public sealed class Host : IDisposable
{
    public readonly GameObject Loader = new GameObject("BepInEx_Manager");
    public readonly GameObject Game = new GameObject("_GameMain");
    public readonly ZNet Net;
    public readonly Minimap Map;

    public Host()
    {
        Loader.AddComponent<Plugin>();
        Net = Game.AddComponent<ZNet>();
        Net.m_isServer = true;
        new ZRoutedRpc(true);
        new ZDOMan();
        Player.m_localPlayer = Game.AddComponent<Player>();
        Game.AddComponent<Chat>();
        Game.AddComponent<Console>();
        Map = Game.AddComponent<Minimap>();
        Map.m_mode = Minimap.MapMode.Large;
    }

    /// <summary>Two portals linked under "home" (ids 1 and 2) and an unlinked one, "mine".</summary>
    public ZDO[] AddWorld() => new[] { AddPortal(1, -2000f, 1000f, "home", 2), AddPortal(2, 3000f, -1500f, "home", 1), AddPortal(3, 500f, 2500f, "mine") };

    private static ZDO AddPortal(uint id, float x, float z, string tag, uint target = 0u)
    {
        var zdo = new ZDO(new ZDOID(1L, id), new Vector3(x, 0f, z));
        zdo.Set(ZDOVars.s_tag, tag);
        zdo.SetConnection(ZDOExtraData.ConnectionType.Portal, target == 0u ? ZDOID.None : new ZDOID(1L, target));
        ZDOMan.instance.m_portals.Add(zdo);
        return zdo;
    }

    /// <summary>The keys pressed this frame are let go after it.</summary>
    public void Frame(float seconds = 0.1f)
    {
        Net.Update();
        Map.Update();
        ZInput.s_pressed.Clear();
        Time.time += seconds;
    }

    public void Dispose()
    {
        UnityEngine.Object.Destroy(Game);
        UnityEngine.Object.Destroy(Loader);
    }
}
