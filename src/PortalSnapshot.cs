/*
 * Holds a list of portal records, either read from the world's ZDOs or decoded from a network
 * package. Write and Read share one layout: format version, count, then id, position, tag and
 * target for each portal. Both ways of building a snapshot end by sorting and hashing, so equal
 * portal sets give equal fingerprints whatever order they arrived in.
 */
using System.Collections.Generic;
using UnityEngine;

namespace PortalSkidmarks;

public struct PortalInfo
{
    public ZDOID Id;
    public Vector3 Position;
    public string Tag;
    public ZDOID Target; // ZDOID.None when unconnected

    public bool IsConnected => !Target.IsNone();
}


public sealed class PortalSnapshot
{
    /// <summary>
    /// Read rejects any other value, so this must change whenever the per portal layout changes.
    /// </summary>
    public const int FormatVersion = 1;

    public readonly List<PortalInfo> Portals = new List<PortalInfo>();
    public int Fingerprint { get; private set; }


    /// <summary>Collects every portal in the ZDO manager's portal list.</summary>
    public static PortalSnapshot FromWorld()
    {
        var snapshot = new PortalSnapshot();
        // Without a ZDO manager the snapshot is empty, with fingerprint 0.
        if (ZDOMan.instance == null)
        {
            return snapshot;
        }
        foreach (var zdo in ZDOMan.instance.GetPortalList())
        {
            if (zdo == null)
            {
                continue;
            }
            snapshot.Portals.Add(new PortalInfo
            {
                Id = zdo.m_uid,
                Position = zdo.GetPosition(),
                Tag = zdo.GetString(ZDOVars.s_tag, "") ?? string.Empty,
                Target = zdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal)
            });
        }
        snapshot.SortAndFingerprint();
        return snapshot;
    }


    public void Write(ZPackage pkg)
    {
        pkg.Write(FormatVersion);
        pkg.Write(Portals.Count);
        foreach (var p in Portals)
        {
            pkg.Write(p.Id);
            pkg.Write(p.Position);
            // A null tag goes out as an empty string, so the reader always gets a string.
            pkg.Write(p.Tag ?? string.Empty);
            pkg.Write(p.Target);
        }
    }


    public static PortalSnapshot Read(ZPackage pkg)
    {
        var snapshot = new PortalSnapshot();
        var version = pkg.ReadInt();
        if (version != FormatVersion)
        {
            Plugin.Log.LogWarning($"Received portal snapshot with format {version}, expected {FormatVersion}. Ignoring.");
            return null;
        }
        var count = pkg.ReadInt();
        // A negative or oversized count is treated as corrupt and rejected before any loop or
        // allocation; unlike a version mismatch, it is not logged.
        if (count < 0 || count > 200000)
        {
            return null;
        }
        for (var i = 0; i < count; i++)
        {
            snapshot.Portals.Add(new PortalInfo
            {
                Id = pkg.ReadZDOID(),
                Position = pkg.ReadVector3(),
                Tag = pkg.ReadString(),
                Target = pkg.ReadZDOID()
            });
        }
        snapshot.SortAndFingerprint();
        return snapshot;
    }


    private void SortAndFingerprint()
    {
        // Orders by UserID, then by ID, so the list order does not depend on the source order.
        Portals.Sort((a, b) =>
        {
            var c = a.Id.UserID.CompareTo(b.Id.UserID);
            return c == 0 ? a.Id.ID.CompareTo(b.Id.ID) : c;
        });
        // unchecked lets the running hash wrap on overflow instead of throwing.
        unchecked
        {
            var h = 17;
            foreach (var p in Portals)
            {
                h = h * 31 + p.Id.GetHashCode();
                h = h * 31 + p.Target.GetHashCode();
                h = h * 31 + (p.Tag?.GetHashCode() ?? 0);
                // Only x and z are hashed, rounded to whole units. Positions 10.2 and 10.4 both
                // give 10, so small or purely vertical moves leave the fingerprint unchanged.
                h = h * 31 + Mathf.RoundToInt(p.Position.x);
                h = h * 31 + Mathf.RoundToInt(p.Position.z);
            }
            Fingerprint = h;
        }
    }
}
