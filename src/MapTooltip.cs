using System;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PortalSkidmarks;

/// <summary>
/// Screen space label that follows the mouse, parented to the large map window so it
/// draws above the map contents, using the same font as the map's own biome name
/// label.
/// </summary>
internal static class MapTooltip
{
    /// <summary>
    /// The label's top-left corner sits this far right of and below the pointer, in parent-local
    /// units where y grows upward.
    /// </summary>
    private const float OffsetX = 18f;
    private const float OffsetY = 18f;

    private static RectTransform _root;
    private static TextMeshProUGUI _text;
    /// <summary>
    /// Last text given to the label, so the text and its layout are rebuilt only when the label
    /// actually changes.
    /// </summary>
    private static string _shown;


    /// <summary>Drops the references to the label of a destroyed map window.</summary>
    internal static void Reset()
    {
        _root = null;
        _text = null;
        _shown = null;
    }


    /// <summary>
    /// A null or empty label hides the tooltip. Without a large map root nothing is shown, and the
    /// label is created on first use, including again after Reset.
    /// </summary>
    internal static void Show(Minimap map, string label, Vector2 screenPoint)
    {
        if (string.IsNullOrEmpty(label))
        {
            Hide();
            return;
        }
        var parent = map.m_largeRoot != null ? map.m_largeRoot.transform as RectTransform : null;
        if (parent == null)
        {
            return;
        }
        if (_root == null && !Create(map, parent))
        {
            return;
        }
        if (!_root.gameObject.activeSelf)
        {
            _root.gameObject.SetActive(true);
        }
        // Moved to the end of the parent's children on every call so it draws above anything added
        // to the map after it was created.
        _root.SetAsLastSibling();
        if (_shown != label)
        {
            _shown = label;
            _text.text = label;
            // Rebuilds the layout now so the size read below matches the new text; otherwise the
            // edge flip would use the previous label's size.
            LayoutRebuilder.ForceRebuildLayoutImmediate(_root);
        }
        // The null camera treats the map canvas as a screen-space overlay.
        if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(parent, screenPoint, null, out var local))
        {
            return;
        }
        var size = _root.rect.size;
        var bounds = parent.rect;
        float x = local.x + OffsetX;
        // Minus because local y grows upward: pointer at (100, 50) puts the top-left corner at
        // (118, 32).
        float y = local.y - OffsetY;
        // Flip to the mouse's other side near the edges so the whole label stays inside the map panel.
        if (x + size.x > bounds.xMax)
        {
            x = local.x - OffsetX - size.x;
        }
        if (y - size.y < bounds.yMin)
        {
            // Moves the label above the pointer: its bottom edge ends 18 units above the pointer.
            y = local.y + OffsetY + size.y;
        }
        _root.localPosition = new Vector3(x, y, 0f);
    }


    internal static void Hide()
    {
        if (_root != null && _root.gameObject.activeSelf)
        {
            _root.gameObject.SetActive(false);
        }
    }


    private static bool Create(Minimap map, RectTransform parent)
    {
        var go = new GameObject("PortalSkidmarks_Tooltip", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(HorizontalLayoutGroup), typeof(ContentSizeFitter));
        _root = go.GetComponent<RectTransform>();
        _root.SetParent(parent, false);
        _root.anchorMin = _root.anchorMax = new Vector2(0.5f, 0.5f);
        // The panel's top left corner sits at the placed point.
        _root.pivot = new Vector2(0f, 1f);
        _root.localScale = Vector3.one;
        var image = go.GetComponent<Image>();
        image.color = new Color(0f, 0f, 0f, 0.8f);
        // Never takes pointer events, so the label cannot block hovering what lies beneath it.
        image.raycastTarget = false;
        var layout = go.GetComponent<HorizontalLayoutGroup>();
        layout.padding = new RectOffset(10, 10, 5, 5);
        layout.childControlWidth = true;
        layout.childControlHeight = true;
        layout.childForceExpandWidth = false;
        layout.childForceExpandHeight = false;
        var fitter = go.GetComponent<ContentSizeFitter>();
        fitter.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
        fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

        var textGo = new GameObject("Text", typeof(RectTransform), typeof(CanvasRenderer), typeof(TextMeshProUGUI));
        textGo.GetComponent<RectTransform>().SetParent(_root, false);
        _text = textGo.GetComponent<TextMeshProUGUI>();
        // The large map's biome name label renders with the game font; match it.
        // Falling back to any TMP text in the scene and then leaving
        // TextMeshProUGUI's own default font in place if nothing is available yet.
        var template = map.m_biomeNameLarge;
        if (template == null || template.font == null)
        {
            template = UnityEngine.Object.FindFirstObjectByType<TMP_Text>();
        }
        if (template != null && template.font != null)
        {
            _text.font = template.font;
            _text.fontSharedMaterial = template.fontSharedMaterial;
        }
        _text.fontSize = 20f;
        _text.color = Color.white;
        _text.alignment = TextAlignmentOptions.Left;
        // Portal names are shown literally, so tags containing angle brackets don't become markup.
        _text.richText = false;
        _text.raycastTarget = false;
        _shown = null;
        // Created hidden; Show activates it.
        go.SetActive(false);
        return true;
    }
}
