// Stand-in for the Unity engine, which can't be had here: objects with the engine's null rule,
// components, maths, sphere-collider physics, scenes, and the host's frame step that sends the
// engine's messages. Nothing is rendered.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
public class Object
{
    private static int lastId;
    private readonly int id = ++lastId;
    internal bool destroyed;
    public string name = "";
    public int GetInstanceID() => id;
    private static bool Alive(Object o) => !(o is null) && !o.destroyed;
    // As in the engine, a destroyed object equals null.
    public static bool operator ==(Object a, Object b) => Alive(a) ? ReferenceEquals(a, b) : !Alive(b);
    public static bool operator !=(Object a, Object b) => !(a == b);
    /// <summary>
    /// Only a GameObject is kept here; Unity also accepts a component and keeps its whole object.
    /// </summary>
    public static void DontDestroyOnLoad(Object target) { if (target is GameObject go) go.kept = true; }
    /// <summary>
    /// Destruction takes effect at once here, while Unity delays it until the end of the current
    /// frame.
    /// </summary>
    public static void Destroy(Object obj)
    {
        if (obj is GameObject go) { go.components.ForEach(c => c.destroyed = true); GameObject.All.Remove(go); }
        else if (obj is Component c) c.gameObject.components.Remove(c);
        obj.destroyed = true;
    }
    public static T[] FindObjectsOfType<T>() =>
        GameObject.All.Where(g => g.activeInHierarchy).SelectMany(g => g.components.OfType<T>()).ToArray();
}

public enum PrimitiveType { Quad }

public class GameObject : Object
{
    internal static readonly List<GameObject> All = new();
    internal readonly List<Component> components = new();
    internal bool kept;
    public bool activeSelf { get; private set; } = true;
    public bool activeInHierarchy => activeSelf && !destroyed;
    public Transform transform => (Transform)components[0];
    public GameObject(string name = "") { this.name = name; All.Add(this); AddComponent<Transform>(); }
    /// <summary>
    /// Only the flag changes here; Unity also sends OnEnable or OnDisable to the object's enabled
    /// behaviours.
    /// </summary>
    public void SetActive(bool value) => activeSelf = value;
    public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
    /// <summary>Adds the component and sends it Awake, as the engine does.</summary>
    public T AddComponent<T>() where T : Component, new()
    {
        var c = new T { gameObject = this };
        components.Add(c);
        // Awake is sent here even on an inactive object, and OnEnable never is. Unity sends Awake
        // and then OnEnable, and only once the object is active.
        Send(c, "Awake");
        return c;
    }
    public static GameObject CreatePrimitive(PrimitiveType type)
    {
        var go = new GameObject(type.ToString());
        go.AddComponent<MeshRenderer>();
        go.AddComponent<Collider>();
        return go;
    }
    // The engine finds its messages by name, whatever their access, so Harmony's patches run.
    internal static void Send(Component c, string message) =>
        c.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(c, null);
}

public class Component : Object
{
    public GameObject gameObject;
    // The engine throws when a destroyed component is used.
    public Transform transform => destroyed ? throw new NullReferenceException(GetType().Name + " has been destroyed") : gameObject.transform;
}
public class Behaviour : Component { public bool enabled = true; }
public class MonoBehaviour : Behaviour { internal bool started; }
public class Collider : Component { }
public class Camera : Behaviour { }
public class Canvas : Behaviour { }
public class Rigidbody : Component
{
    private bool sleeping;
    /// <summary>
    /// A body put to sleep here stays asleep; Unity wakes it again when a force, a contact or a
    /// move reaches it.
    /// </summary>
    public void Sleep() => sleeping = true;
    public bool IsSleeping() => sleeping;
}

public enum LightType { Spot, Directional, Point }
public class Light : Behaviour
{
    public LightType type = LightType.Point;
    public float intensity = 1f, range = 10f;
    public Color color = Color.white;
}

public class Renderer : Behaviour
{
    public Material[] sharedMaterials = new Material[0];
    public Material sharedMaterial { get => sharedMaterials.FirstOrDefault(); set => sharedMaterials = new[] { value }; }
    public Rendering.ShadowCastingMode shadowCastingMode;
    public bool receiveShadows = true;
}
public class MeshRenderer : Renderer { }

/// <summary>Position, scale and a rotation kept as its forward direction, which is all src/ reads.</summary>
public class Transform : Component
{
    public Vector3 position, localScale = new(1f, 1f, 1f);
    public Quaternion rotation = new() { forward = new Vector3(0f, 0f, 1f) };
    public Vector3 forward { get => rotation.forward; set => rotation.forward = value.normalized; }
    public void LookAt(Vector3 target) => forward = target - position;
    /// <summary>Turns about the local up axis by y degrees; the x and z turns are not used.</summary>
    public void Rotate(float x, float y, float z)
    {
        Vector3 right = Vector3.Cross(new Vector3(0f, 1f, 0f), forward).normalized;
        float a = y * Mathf.Deg2Rad;
        forward = forward * Mathf.Cos(a) + right * Mathf.Sin(a);
    }
    public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
}

public struct Quaternion { public Vector3 forward; }

public struct Vector3
{
    public float x, y, z;
    public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
    public float sqrMagnitude => x * x + y * y + z * z;
    public float magnitude => Mathf.Sqrt(sqrMagnitude);
    public Vector3 normalized => magnitude > 1e-5f ? this / magnitude : default;
    public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
    public static Vector3 operator -(Vector3 a) => new(-a.x, -a.y, -a.z);
    public static Vector3 operator *(Vector3 a, float k) => new(a.x * k, a.y * k, a.z * k);
    public static Vector3 operator /(Vector3 a, float k) => new(a.x / k, a.y / k, a.z / k);
    public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
    public static Vector3 Cross(Vector3 a, Vector3 b) => new(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
    public override string ToString() => $"({x:0.00}, {y:0.00}, {z:0.00})";
}

public struct Color
{
    public float r, g, b, a;
    public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    public static Color white => new(1f, 1f, 1f, 1f);
    public static Color clear => new(0f, 0f, 0f, 0f);
    public static Color operator *(Color x, Color y) => new(x.r * y.r, x.g * y.g, x.b * y.b, x.a * y.a);
    public static Color operator *(Color x, float k) => new(x.r * k, x.g * k, x.b * k, x.a * k);
    public static Color Lerp(Color x, Color y, float t)
    {
        t = Mathf.Clamp01(t);
        return new(x.r + (y.r - x.r) * t, x.g + (y.g - x.g) * t, x.b + (y.b - x.b) * t, x.a + (y.a - x.a) * t);
    }
    public override string ToString() => $"RGBA({r:0.000}, {g:0.000}, {b:0.000}, {a:0.000})";
}

public static class Mathf
{
    public const float PI = MathF.PI, Deg2Rad = MathF.PI / 180f;
    public static float Abs(float v) => MathF.Abs(v);
    public static float Pow(float v, float p) => MathF.Pow(v, p);
    public static float Sqrt(float v) => MathF.Sqrt(v);
    public static float Sin(float v) => MathF.Sin(v);
    public static float Cos(float v) => MathF.Cos(v);
    public static float Max(params float[] values) => values.Max();
    public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
    public static float Clamp01(float v) => Clamp(v, 0f, 1f);
    public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
}

public static class Time { public static float time { get; internal set; } }

/// <summary>The host's side of the engine loop, which the game would run.</summary>
public static class EngineLoop
{
    /// <summary>One frame of the given length: Start once, then LateUpdate, to each enabled MonoBehaviour of an active object.</summary>
    public static void RunFrame(float seconds)
    {
        Time.time += seconds;
        var live = Object.FindObjectsOfType<MonoBehaviour>().Where(b => b.enabled).ToList();
        foreach (var b in live.Where(b => !b.started)) { b.started = true; GameObject.Send(b, "Start"); }
        foreach (var b in live.Where(b => !b.destroyed)) GameObject.Send(b, "LateUpdate");
    }
}

public class ScriptableObject : Object { public static T CreateInstance<T>() where T : ScriptableObject, new() => new T(); }

/// <summary>
/// Any name gives a new shader here; Unity returns null for a shader it can't find.
/// </summary>
public class Shader : Object { public static Shader Find(string name) => new() { name = name }; }

/// <summary>A bag of named shader properties.</summary>
public class Material : Object
{
    private readonly Dictionary<string, object> properties = new();
    public Shader shader;
    public int renderQueue;
    public Material(Shader shader) => this.shader = shader;
    public bool HasProperty(string name) => properties.ContainsKey(name);
    public void SetFloat(string name, float value) => properties[name] = value;
    public float GetFloat(string name) => properties.TryGetValue(name, out var v) ? (float)v : 0f;
    public void SetColor(string name, Color value) => properties[name] = value;
    public Color GetColor(string name) => properties.TryGetValue(name, out var v) ? (Color)v : Color.clear;
    public void SetTexture(string name, Texture value) => properties[name] = value;
}

public enum TextureFormat { RGBA32 }
public enum TextureWrapMode { Clamp }
public enum FilterMode { Bilinear }
public class Texture : Object { public TextureWrapMode wrapMode; public FilterMode filterMode; }
public class Texture2D : Texture
{
    private readonly Color[] pixels;
    private readonly int width;
    public Texture2D(int width, int height, TextureFormat format, bool mipChain) { this.width = width; pixels = new Color[width * height]; }
    public void SetPixel(int x, int y, Color c) => pixels[y * width + x] = c;
    /// <summary>
    /// Apply does nothing here; in Unity it uploads the set pixels to the graphics card.
    /// </summary>
    public void Apply() { }
}

/// <summary>Each collider of an active object is a sphere around its object's position, with radius
/// half its largest scale; layer masks are not modelled.</summary>
public static class Physics
{
    public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask)
    {
        Vector3 d = direction.normalized;
        foreach (var c in Object.FindObjectsOfType<Collider>())
        {
            Vector3 s = c.transform.localScale, toCentre = c.transform.position - origin;
            float radius = Mathf.Max(s.x, s.y, s.z) * 0.5f;
            float along = Mathf.Clamp(Vector3.Dot(toCentre, d), 0f, maxDistance);
            if ((toCentre - d * along).sqrMagnitude <= radius * radius) return true;
        }
        return false;
    }
    public static bool Linecast(Vector3 start, Vector3 end, int layerMask) => Raycast(start, end - start, (end - start).magnitude, layerMask);
}
}

namespace UnityEngine.SceneManagement
{
public struct Scene { public string name; }
public static class SceneManager
{
    private static Scene active = new() { name = "" };
    public static Scene GetActiveScene() => active;
    /// <summary>Destroys every object not kept with DontDestroyOnLoad.</summary>
    public static void LoadScene(string sceneName)
    {
        // Objects are destroyed and the scene renamed at once here; Unity finishes loading the
        // scene on the next frame.
        GameObject.All.Where(g => !g.kept).ToList().ForEach(Object.Destroy);
        active = new Scene { name = sceneName };
    }
}
}
