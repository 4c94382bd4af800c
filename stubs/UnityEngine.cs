// Stand-in for the Unity engine (UnityEngine): objects, components and transforms that hold the
// values set on them. Nothing is rendered or laid out, and there is no update loop: the host calls
// the per-frame methods and sets Time, the mouse and the keys itself. AddComponent runs Awake, Destroy runs
// OnDestroy, Instantiate copies a tree with references inside it pointing at the copy, and a RectTransform's
// rect comes from its sizeDelta and pivot, its world position and scale from its parents'.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine;

public enum KeyCode { None, P, LeftShift }

public struct Vector2
{
    public float x, y;
    public Vector2(float x, float y) { this.x = x; this.y = y; }
    public static Vector2 zero => default;
    public float magnitude => MathF.Sqrt(x * x + y * y);
    public static float Dot(Vector2 a, Vector2 b) => a.x * b.x + a.y * b.y;
    public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
    public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
    public static Vector2 operator *(Vector2 a, float d) => new Vector2(a.x * d, a.y * d);
    public static implicit operator Vector2(Vector3 v) => new Vector2(v.x, v.y);
    public static implicit operator Vector3(Vector2 v) => new Vector3(v.x, v.y, 0f);
}

public struct Vector3
{
    public float x, y, z;
    public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
    public static Vector3 zero => default;
    public static Vector3 one => new Vector3(1f, 1f, 1f);
    public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
    public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
}

public struct Quaternion
{
    /// <summary>
    /// Only Euler angles are kept in this stub; a Unity Quaternion holds x, y, z and w, and its
    /// identity has w = 1 rather than being the all-zero default.
    /// </summary>
    public Vector3 eulerAngles;
    public static Quaternion identity => default;
    public static Quaternion Euler(float x, float y, float z) => new Quaternion { eulerAngles = new Vector3(x, y, z) };
}

public struct Color
{
    public float r, g, b, a;
    public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
    public static Color white => new Color(1f, 1f, 1f);

    public static Color HSVToRGB(float h, float s, float v)
    {
        float Channel(float n) => v - v * s * Math.Clamp(Math.Min((n + h * 6f) % 6f, 4f - (n + h * 6f) % 6f), 0f, 1f);
        return new Color(Channel(5f), Channel(3f), Channel(1f));
    }
}

public struct Rect
{
    public float x, y, width, height;
    public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    public static Rect MinMaxRect(float xmin, float ymin, float xmax, float ymax) => new Rect(xmin, ymin, xmax - xmin, ymax - ymin);
    public float xMin => x;
    public float yMin => y;
    public float xMax => x + width;
    public float yMax => y + height;
    public Vector2 size => new Vector2(width, height);
    public Vector2 center => new Vector2(x + width / 2f, y + height / 2f);
}

public static class Mathf
{
    public const float Rad2Deg = 180f / MathF.PI;
    public static float Max(float a, float b) => Math.Max(a, b);
    public static int Min(int a, int b) => Math.Min(a, b);
    public static float Abs(float f) => Math.Abs(f);
    public static float Atan2(float y, float x) => MathF.Atan2(y, x);
    public static float Clamp01(float f) => Math.Clamp(f, 0f, 1f);
    public static int RoundToInt(float f) => (int)MathF.Round(f);
}

public static class Time { public static float time; }
public static class Input { public static Vector3 mousePosition; }

public class RectOffset
{
    public int left, right, top, bottom;
    public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
}

public class Object
{
    public virtual string name { get; set; }
    internal Object Clone() => (Object)MemberwiseClone();

    /// <summary>
    /// Copies made here get no Awake call; Unity runs Awake on the active components of an
    /// instantiated object.
    /// </summary>
    public static GameObject Instantiate(GameObject original, Transform parent)
    {
        var copies = new Dictionary<Object, Object>();
        var copy = original.Copy(copies);
        foreach (var component in copies.Values.OfType<Component>())
            for (var type = component.GetType(); type != typeof(Object); type = type.BaseType)
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (field.GetValue(component) is Object o && copies.TryGetValue(o, out var mapped))
                        field.SetValue(component, mapped);
        copy.transform.SetParent(parent, false);
        return copy;
    }

    /// <summary>
    /// Destruction happens at once here, and a destroyed object still compares unequal to null;
    /// Unity destroys at the end of the frame and overloads == so that destroyed objects equal
    /// null.
    /// </summary>
    public static void Destroy(Object obj)
    {
        if (obj is Component component)
        {
            component.gameObject.m_components.Remove(component);
            component.Call("OnDestroy");
            return;
        }
        var go = (GameObject)obj;
        go.transform.SetParent(null, false);
        foreach (var part in go.Tree(true).ToList())
        {
            GameObject.s_live.Remove(part);
            part.m_components.ToList().ForEach(c => c.Call("OnDestroy"));
        }
    }

    public static void DestroyImmediate(Object obj) => Destroy(obj);

    public static T FindFirstObjectByType<T>() where T : Object =>
        GameObject.s_live.Where(g => g.activeSelf).SelectMany(g => g.m_components).OfType<T>().FirstOrDefault();
}

public sealed class GameObject : Object
{
    internal static readonly List<GameObject> s_live = new List<GameObject>();
    internal List<Component> m_components = new List<Component>();

    public GameObject(string name, params Type[] components)
    {
        this.name = name;
        s_live.Add(this);
        Attach(components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform());
        foreach (var type in components.Where(t => !typeof(Transform).IsAssignableFrom(t)))
            AddComponent(type);
    }

    public Transform transform => (Transform)m_components[0];
    public bool activeSelf { get; private set; } = true;
    /// <summary>
    /// Only the flag changes in this stub; Unity also calls OnEnable or OnDisable on the
    /// components.
    /// </summary>
    public void SetActive(bool value) => activeSelf = value;
    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

    public Component AddComponent(Type type)
    {
        var component = Attach((Component)Activator.CreateInstance(type, true));
        component.Call("Awake");
        return component;
    }

    public T GetComponent<T>() => m_components.OfType<T>().FirstOrDefault();
    public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => Tree(includeInactive).SelectMany(g => g.m_components.OfType<T>()).ToArray();

    private Component Attach(Component component)
    {
        component.gameObject = this;
        m_components.Add(component);
        return component;
    }

    internal IEnumerable<GameObject> Tree(bool includeInactive) => !includeInactive && !activeSelf ? Enumerable.Empty<GameObject>()
        : transform.m_children.SelectMany(c => c.gameObject.Tree(includeInactive)).Prepend(this);

    internal GameObject Copy(Dictionary<Object, Object> copies)
    {
        var copy = new GameObject(name) { activeSelf = activeSelf, m_components = new List<Component>() };
        copies[this] = copy;
        foreach (var component in m_components)
            copies[component] = copy.Attach((Component)component.Clone());
        copy.transform.m_children = new List<Transform>();
        foreach (var child in transform.m_children)
            child.gameObject.Copy(copies).transform.SetParent(copy.transform, false);
        return copy;
    }
}

public class Component : Object
{
    public GameObject gameObject { get; internal set; }
    public Transform transform => gameObject.transform;
    public override string name { get => gameObject.name; set => gameObject.name = value; }
    public T GetComponent<T>() => gameObject.GetComponent<T>();
    public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
    internal void Call(string method) => GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(this, null);
}

public class MonoBehaviour : Component { }
public class Camera : Component { }
public class CanvasRenderer : Component { }
public class Material : Object { }

public class Transform : Component
{
    internal List<Transform> m_children = new List<Transform>();
    public Transform parent { get; private set; }
    public Vector3 localPosition { get; set; }
    public Vector3 localScale { get; set; } = Vector3.one;
    public Quaternion localRotation { get; set; }
    public Vector3 lossyScale => parent == null ? localScale : Vector3.Scale(parent.lossyScale, localScale);
    public Vector3 position
    {
        get => parent == null ? localPosition : parent.position + Vector3.Scale(parent.lossyScale, localPosition);
        set
        {
            var origin = parent?.position ?? Vector3.zero;
            var scale = parent?.lossyScale ?? Vector3.one;
            localPosition = new Vector3((value.x - origin.x) / scale.x, (value.y - origin.y) / scale.y, (value.z - origin.z) / scale.z);
        }
    }
    public int childCount => m_children.Count;
    public Transform GetChild(int index) => m_children[index];

    /// <summary>
    /// worldPositionStays is ignored here, so the local position is kept as it is; Unity, given
    /// true, recomputes it to keep the world position.
    /// </summary>
    public void SetParent(Transform newParent, bool worldPositionStays)
    {
        parent?.m_children.Remove(this);
        parent = newParent;
        newParent?.m_children.Add(this);
    }

    public int GetSiblingIndex() => parent.m_children.IndexOf(this);
    public void SetSiblingIndex(int index)
    {
        parent.m_children.Remove(this);
        parent.m_children.Insert(index, this);
    }
    public void SetAsLastSibling() => SetSiblingIndex(parent.m_children.Count - 1);
    public bool IsChildOf(Transform other) => this == other || (parent != null && parent.IsChildOf(other));
}

public sealed class RectTransform : Transform
{
    public Vector2 anchorMin { get; set; }
    public Vector2 anchorMax { get; set; }
    public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
    public Vector2 sizeDelta { get; set; }
    /// <summary>
    /// This stub takes the size from sizeDelta alone; in Unity the anchors add part of the parent's
    /// size, so sizeDelta equals the size only when both anchors match.
    /// </summary>
    public Rect rect => new Rect(-pivot.x * sizeDelta.x, -pivot.y * sizeDelta.y, sizeDelta.x, sizeDelta.y);

    public void GetWorldCorners(Vector3[] corners)
    {
        var r = rect;
        corners[0] = Corner(r.xMin, r.yMin);
        corners[1] = Corner(r.xMin, r.yMax);
        corners[2] = Corner(r.xMax, r.yMax);
        corners[3] = Corner(r.xMax, r.yMin);
    }

    private Vector3 Corner(float x, float y) => position + Vector3.Scale(lossyScale, new Vector3(x, y, 0f));
}

public static class RectTransformUtility
{
    /// <summary>
    /// Screen space is taken as world space here, the camera is ignored and the result is always
    /// true; Unity projects through the camera and returns false when the ray misses the
    /// rectangle's plane.
    /// </summary>
    public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
    {
        var origin = rect.position;
        var scale = rect.lossyScale;
        localPoint = new Vector2((screenPoint.x - origin.x) / scale.x, (screenPoint.y - origin.y) / scale.y);
        return true;
    }
}
