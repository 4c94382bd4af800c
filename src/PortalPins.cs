using System.Collections.Generic;

namespace PortalSkidmarks;

/// <summary>
/// A map pin, named with its tag, for each portal of the kept list. The pins are not saved with the
/// player's own, which are never touched, and are replaced only when the portals or the pin
/// settings change.
/// </summary>
internal static class PortalPins
{
    private const string NoLinkSuffix = " (no link)";

    private static readonly List<Minimap.PinData> _pins = new List<Minimap.PinData>();
    /// <summary>The portals' fingerprint and the settings that the current pins were made from; null when there are none.</summary>
    private static (int Fingerprint, bool Unconnected, bool Mark)? _madeFrom;


    /// <summary>Forgets the pins of a destroyed map, which went with it.</summary>
    internal static void Reset()
    {
        _pins.Clear();
        _madeFrom = null;
    }


    internal static void Sync(Minimap map)
    {
        var snapshot = PortalSync.Current;
        (int, bool, bool)? wanted = null;
        if (snapshot != null && Plugin.Enabled.Value && OverlayToggle.Visible && Plugin.ShowPortalPins.Value)
        {
            wanted = (snapshot.Fingerprint, Plugin.ShowUnconnectedPins.Value, Plugin.MarkUnconnected.Value);
        }
        if (Equals(wanted, _madeFrom))
        {
            return;
        }
        _madeFrom = wanted;
        foreach (var pin in _pins)
        {
            map.RemovePin(pin);
        }
        _pins.Clear();
        if (wanted == null)
        {
            return;
        }
        foreach (var portal in snapshot.Portals)
        {
            if (!portal.IsConnected && !Plugin.ShowUnconnectedPins.Value)
            {
                continue;
            }
            var name = !portal.IsConnected && Plugin.MarkUnconnected.Value ? portal.Tag + NoLinkSuffix : portal.Tag;
            _pins.Add(map.AddPin(portal.Position, Minimap.PinType.Icon4, name, false, false));
        }
    }
}
