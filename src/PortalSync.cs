using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace PortalSkidmarks;

/// <summary>
/// The server checks the world's portals every BroadcastInterval seconds and sends the list to
/// everybody when it changed or a peer joined. Every peer, the server's own player too, keeps the
/// last list it received in Current, which the overlay and the pins read.
/// </summary>
internal static class PortalSync
{
    private const string RpcName = "PortalSkidmarks_Snapshot";

    internal static PortalSnapshot Current;

    private static float _nextCheck;
    private static int? _sentFingerprint;
    /// <summary>
    /// Peers that were connected at the last check, so one that joins since gets the list even
    /// when the portals have not changed.
    /// </summary>
    private static HashSet<long> _peers = new HashSet<long>();


    /// <summary>A new routed RPC is a new session, so nothing of the last one is kept.</summary>
    internal static void Register(ZRoutedRpc rpc)
    {
        Current = null;
        _nextCheck = 0f;
        _sentFingerprint = null;
        _peers.Clear();
        rpc.Register<ZPackage>(RpcName, OnSnapshot);
    }


    /// <summary>
    /// A package that Read rejects (another format version, a bad count) is ignored, and the last
    /// good list stays.
    /// </summary>
    private static void OnSnapshot(long sender, ZPackage pkg)
    {
        var snapshot = PortalSnapshot.Read(pkg);
        if (snapshot != null)
        {
            Current = snapshot;
        }
    }


    internal static void Tick()
    {
        if (!Plugin.Enabled.Value || ZNet.instance == null || !ZNet.instance.IsServer() || ZRoutedRpc.instance == null || Time.time < _nextCheck)
        {
            return;
        }
        _nextCheck = Time.time + Plugin.BroadcastInterval.Value;
        var snapshot = PortalSnapshot.FromWorld();
        var peers = ZNet.instance.GetPeers().Select(p => p.m_uid).ToHashSet();
        var joined = !peers.IsSubsetOf(_peers);
        _peers = peers;
        if (!joined && snapshot.Fingerprint == _sentFingerprint)
        {
            return;
        }
        _sentFingerprint = snapshot.Fingerprint;
        var pkg = new ZPackage();
        snapshot.Write(pkg);
        Plugin.Log.LogInfo($"Sending {snapshot.Portals.Count} portals to everybody");
        ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, RpcName, pkg);
    }


    [HarmonyPatch(typeof(ZRoutedRpc), MethodType.Constructor, typeof(bool))]
    private static class ZRoutedRpc_Constructor_Patch
    {
        private static void Postfix(ZRoutedRpc __instance)
        {
            Register(__instance);
        }
    }


    [HarmonyPatch(typeof(ZNet), "Update")]
    private static class ZNet_Update_Patch
    {
        private static void Postfix()
        {
            Tick();
        }
    }
}
