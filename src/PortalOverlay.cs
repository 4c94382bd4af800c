using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace PortalSkidmarks;

/// <summary>
/// Draws the kept portal list on the map images: a line between the two portals of each connected
/// pair and a marker on every portal. On the large map the pair under the mouse is lit and named in
/// the tooltip.
/// </summary>
internal static class PortalOverlay
{
    /// <summary>Holds the lines and markers under each map image.</summary>
    private const string LayerName = "PortalSkidmarks_Overlay";
    private const float MarkerSize = 12f;
    /// <summary>How far beyond a line's edge, in UI pixels, the mouse still counts as over it.</summary>
    private const float LineReach = 4f;

    private static RectTransform _largeLayer;
    private static RectTransform _smallLayer;


    /// <summary>Drops the layers of a destroyed map.</summary>
    internal static void Reset()
    {
        _largeLayer = null;
        _smallLayer = null;
    }


    /// <summary>
    /// Nothing is drawn and the tooltip is hidden while the overlay or the plugin is off, before
    /// the first list arrives, or with the map closed; the small map is drawn only with
    /// ShowOnMinimap, and never hovered.
    /// </summary>
    internal static void Draw(Minimap map)
    {
        var snapshot = Plugin.Enabled.Value && OverlayToggle.Visible ? PortalSync.Current : null;
        var onLarge = snapshot != null && map.m_mode == Minimap.MapMode.Large;
        var onSmall = snapshot != null && map.m_mode == Minimap.MapMode.Small && Plugin.ShowOnMinimap.Value;
        _largeLayer?.gameObject.SetActive(onLarge);
        _smallLayer?.gameObject.SetActive(onSmall);
        string label = null;
        if (onLarge)
        {
            label = DrawOn(map, map.m_mapImageLarge, ref _largeLayer, snapshot, hover: true);
        }
        if (onSmall)
        {
            DrawOn(map, map.m_mapImageSmall, ref _smallLayer, snapshot, hover: false);
        }
        if (label != null && Plugin.ShowTooltip.Value)
        {
            MapTooltip.Show(map, label, Input.mousePosition);
        }
        else
        {
            MapTooltip.Hide();
        }
    }


    /// <summary>Returns the tag of the portal under the mouse, or null.</summary>
    private static string DrawOn(Minimap map, RawImage image, ref RectTransform layer, PortalSnapshot snapshot, bool hover)
    {
        if (layer == null)
        {
            layer = (RectTransform)new GameObject(LayerName, typeof(RectTransform)).transform;
            layer.SetParent(image.rectTransform, false);
        }
        var portals = snapshot.Portals;
        var points = new Vector2[portals.Count];
        var index = new Dictionary<ZDOID, int>();
        for (var i = 0; i < portals.Count; i++)
        {
            points[i] = MapPoint(map, image, portals[i].Position);
            index[portals[i].Id] = i;
        }
        // partner[i] is the index of the portal that i links to, or -1 when its target is not in
        // the list.
        var partner = new int[portals.Count];
        for (var i = 0; i < portals.Count; i++)
        {
            partner[i] = portals[i].IsConnected && index.TryGetValue(portals[i].Target, out var j) ? j : -1;
        }
        var thickness = Plugin.LineThickness.Value;
        var hovered = -1;
        if (hover && RectTransformUtility.ScreenPointToLocalPointInRectangle(image.rectTransform, Input.mousePosition, null, out var mouse))
        {
            hovered = Hovered(points, partner, mouse, thickness);
        }
        var used = 0;
        for (var i = 0; i < portals.Count; i++)
        {
            var j = partner[i];
            // A pair that links both ways is drawn once, from its lower index.
            if (j < 0 || (partner[j] == i && j < i))
            {
                continue;
            }
            var delta = points[j] - points[i];
            var line = Part(layer, used++, "Line");
            line.rectTransform.sizeDelta = new Vector2(delta.magnitude, thickness);
            line.rectTransform.localPosition = (points[i] + points[j]) * 0.5f;
            line.rectTransform.localRotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(delta.y, delta.x) * Mathf.Rad2Deg);
            line.color = Tint(portals[i].Tag, InPair(i, hovered, partner));
        }
        for (var i = 0; i < portals.Count; i++)
        {
            var marker = Part(layer, used++, "Marker");
            marker.rectTransform.sizeDelta = new Vector2(MarkerSize, MarkerSize);
            marker.rectTransform.localPosition = points[i];
            marker.rectTransform.localRotation = Quaternion.identity;
            marker.color = Tint(portals[i].Tag, InPair(i, hovered, partner));
        }
        for (var k = used; k < layer.childCount; k++)
        {
            layer.GetChild(k).gameObject.SetActive(false);
        }
        return hovered < 0 ? null : portals[hovered].Tag;
    }


    /// <summary>
    /// The map texture is m_textureSize pixels of m_pixelSize world units centred on the world's
    /// origin, and uvRect is the part of it that the image shows at its zoom and pan. Example:
    /// 256 pixels of 64 units and uvRect (0.5, 0.5, 0.5, 0.5) put world x 4096, three quarters
    /// across the texture, at the middle of a 1000 wide image: local x 0.
    /// </summary>
    private static Vector2 MapPoint(Minimap map, RawImage image, Vector3 world)
    {
        var extent = map.m_textureSize * map.m_pixelSize;
        var view = image.uvRect;
        var rect = image.rectTransform.rect;
        var u = (world.x / extent + 0.5f - view.xMin) / view.width;
        var v = (world.z / extent + 0.5f - view.yMin) / view.height;
        return new Vector2(rect.xMin + u * rect.width, rect.yMin + v * rect.height);
    }


    /// <summary>A marker under the mouse wins over a line near it; -1 when neither is.</summary>
    private static int Hovered(Vector2[] points, int[] partner, Vector2 mouse, float thickness)
    {
        for (var i = 0; i < points.Length; i++)
        {
            if ((points[i] - mouse).magnitude <= MarkerSize / 2f)
            {
                return i;
            }
        }
        for (var i = 0; i < points.Length; i++)
        {
            if (partner[i] < 0)
            {
                continue;
            }
            // Distance to the nearest point of the segment, not of the endless line through it.
            var a = points[i];
            var ab = points[partner[i]] - a;
            var t = Mathf.Clamp01(Vector2.Dot(mouse - a, ab) / Mathf.Max(Vector2.Dot(ab, ab), 0.0001f));
            if ((a + ab * t - mouse).magnitude <= thickness / 2f + LineReach)
            {
                return i;
            }
        }
        return -1;
    }


    /// <summary>The hovered portal, the one it links to and any that link to it.</summary>
    private static bool InPair(int i, int hovered, int[] partner)
    {
        return hovered >= 0 && (i == hovered || partner[hovered] == i || partner[i] == hovered);
    }


    private static Color Tint(string tag, bool hovered)
    {
        var color = Plugin.LineColorMode.Value == Plugin.ColorMode.Single ? Plugin.SingleLineColor.Value : TagColor(tag);
        color.a = hovered ? Plugin.HoverOpacity.Value : Plugin.IdleOpacity.Value;
        return color;
    }


    /// <summary>
    /// Hue from the tag's characters, so a tag keeps its colour in every frame and session
    /// (string.GetHashCode may change between runs).
    /// </summary>
    private static Color TagColor(string tag)
    {
        var hash = 17u;
        foreach (var c in tag ?? string.Empty)
        {
            hash = unchecked(hash * 31u + c);
        }
        return Color.HSVToRGB(hash % 360u / 360f, 0.75f, 1f);
    }


    /// <summary>Reuses the layer's child at index, so the same objects serve frame after frame.</summary>
    private static Image Part(RectTransform layer, int index, string name)
    {
        GameObject go;
        if (index < layer.childCount)
        {
            go = layer.GetChild(index).gameObject;
        }
        else
        {
            go = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            go.transform.SetParent(layer, false);
            // Never takes pointer events, so the map beneath still gets its clicks.
            go.GetComponent<Image>().raycastTarget = false;
        }
        go.name = name;
        go.SetActive(true);
        return go.GetComponent<Image>();
    }
}
