// Stand-in for the Unity engine (UnityEngine): one global scene with world poses, and Unity's player loop as
// PlayerLoop (the stand-in's own). An inactive original stands for a prefab asset: its clones are active.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;

namespace UnityEngine;

public class Object
{
    internal bool destroyed;
    public string name { get; set; } = "";
    public int GetInstanceID() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);

    // A destroyed object equals null, as in Unity.
    public static implicit operator bool(Object o) => !(o is null) && !o.destroyed;
    public static bool operator ==(Object a, Object b) => a ? ReferenceEquals(a, b) : !b;
    public static bool operator !=(Object a, Object b) => !(a == b);

    /// <summary>
    /// Components are shallow copies, with no children cloned and no references remapped to the
    /// copy, unlike Unity's Instantiate.
    /// </summary>
    public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation, Transform parent = null)
    {
        var copy = new GameObject(original.name + "(Clone)");
        copy.transform.position = position;
        copy.transform.rotation = rotation;
        foreach (var component in original.components.Where(c => !(c is Transform)))
            copy.Attach((Component)component.MemberwiseClone());
        return copy;
    }

    public static void Destroy(Object obj, float t = 0f) => PlayerLoop.doomed.Add((obj, Time.time + t));
    /// <summary>
    /// Only components are searched, so FindObjectsOfType&lt;GameObject&gt; finds nothing here,
    /// unlike Unity.
    /// </summary>
    public static T[] FindObjectsOfType<T>() where T : Object => PlayerLoop.Components.OfType<T>().ToArray();
}

public sealed class GameObject : Object
{
    internal readonly List<Component> components = new List<Component>();
    public Transform transform { get; private set; }
    public bool activeSelf { get; private set; } = true;

    public GameObject(string name)
    {
        this.name = name;
        transform = AddComponent<Transform>();
        PlayerLoop.objects.Add(this);
    }

    public T AddComponent<T>() where T : Component, new()
    {
        var component = new T();
        if (component is Transform t)
        {
            components.Remove(transform);
            transform = t;
        }
        Attach(component);
        return component;
    }

    internal void Attach(Component component)
    {
        component.gameObject = this;
        components.Add(component);
        if (PlayerLoop.running && activeSelf)
            PlayerLoop.Enable(component);
    }

    public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

    public void SetActive(bool value)
    {
        if (activeSelf == value)
            return;
        activeSelf = value;
        if (PlayerLoop.running)
            components.ToList().ForEach(c => { if (value) PlayerLoop.Enable(c); else PlayerLoop.Call(c, "OnDisable"); });
    }

    public static GameObject Find(string name) => PlayerLoop.objects.FirstOrDefault(o => o.activeSelf && o.name == name);
}

public class Component : Object
{
    public GameObject gameObject { get; internal set; }
    public Transform transform => gameObject.transform;
    public T GetComponent<T>() => gameObject.GetComponent<T>();
}

/// <summary>
/// Transforms have no parent or children here, so position and rotation are always world values.
/// </summary>
public class Transform : Component
{
    public Vector3 position { get; set; }
    public Quaternion rotation { get; set; } = Quaternion.identity;
    public Vector3 localScale { get; set; } = Vector3.one;
    public Vector3 forward => rotation * Vector3.forward;
    public Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(localScale, p);
    public Vector3 InverseTransformPoint(Vector3 p)
    {
        var v = Quaternion.Inverse(rotation) * (p - position);
        return new Vector3(v.x / localScale.x, v.y / localScale.y, v.z / localScale.z);
    }
    public void Rotate(float xAngle, float yAngle, float zAngle) => rotation *= Quaternion.Euler(xAngle, yAngle, zAngle);
    public void LookAt(Vector3 worldPosition, Vector3 worldUp) => rotation = Quaternion.LookRotation(worldPosition - position, worldUp);
}

public class Behaviour : Component
{
    /// <summary>
    /// Setting enabled here calls neither OnEnable nor OnDisable, which Unity calls; it only keeps
    /// Start and Update from running.
    /// </summary>
    public bool enabled { get; set; } = true;
}

public class MonoBehaviour : Behaviour
{
    public Coroutine StartCoroutine(IEnumerator routine)
    {
        var coroutine = new Coroutine { routine = routine };
        PlayerLoop.coroutines.Add(coroutine);
        PlayerLoop.Step(coroutine);
        return coroutine;
    }
}

public sealed class Coroutine
{
    internal IEnumerator routine;
    internal object wait;
    internal int frame;
}

public sealed class WaitForEndOfFrame { }

public sealed class WaitForSeconds
{
    internal readonly float seconds;
    public WaitForSeconds(float seconds) { this.seconds = seconds; }
}

[AttributeUsage(AttributeTargets.Field)]
public sealed class SerializeField : Attribute { }

[AttributeUsage(AttributeTargets.Field)]
public sealed class HeaderAttribute : Attribute
{
    public HeaderAttribute(string header) { }
}

public static class PlayerLoop
{
    internal static List<GameObject> objects = new List<GameObject>();
    internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
    internal static readonly List<(Object obj, float at)> doomed = new List<(Object, float)>();
    private static readonly HashSet<Component> awoken = new HashSet<Component>(), started = new HashSet<Component>();
    internal static bool running;
    private static int frameCount;

    internal static List<Component> Components => objects.Where(o => o.activeSelf).SelectMany(o => o.components).ToList();

    internal static void Clear()
    {
        if (running)
            Components.ForEach(c => Call(c, "OnDisable"));
        objects.ForEach(o => { o.destroyed = true; o.components.ForEach(c => c.destroyed = true); });
        objects = new List<GameObject>();
        coroutines.Clear();
        doomed.Clear();
        running = false;
    }

    // Starts the scene once its fields are set.
    public static void Begin()
    {
        running = true;
        Components.ForEach(Enable);
    }

    public static void Frame(float deltaTime)
    {
        frameCount++;
        Time.deltaTime = deltaTime;
        Time.time += deltaTime;
        // Only Start and Update are called each frame, and LateUpdate and FixedUpdate never run.
        // Start comes just before each behaviour's own first Update rather than before all
        // Updates.
        foreach (var c in Components.Where(c => c is MonoBehaviour b && b.enabled))
        {
            if (started.Add(c))
                Call(c, "Start");
            Call(c, "Update");
        }
        // Any yielded object other than a WaitForSeconds or WaitForEndOfFrame, a nested coroutine
        // included, just waits one frame, where Unity waits for the nested coroutine to end.
        Resume(c => c.frame < frameCount && (c.wait is float until ? Time.time >= until : !(c.wait is WaitForEndOfFrame)));
        Resume(c => c.wait is WaitForEndOfFrame);
        foreach (var d in doomed.Where(d => d.at <= Time.time).ToList())
        {
            doomed.Remove(d);
            Remove(d.obj);
        }
    }

    public static void Quit()
    {
        Components.ForEach(c => Call(c, "OnApplicationQuit"));
        Clear();
    }

    internal static void Enable(Component c)
    {
        if (awoken.Add(c))
            Call(c, "Awake");
        Call(c, "OnEnable");
    }

    /// <summary>
    /// OnDestroy is never called here, unlike Unity.
    /// </summary>
    private static void Remove(Object obj)
    {
        if (!obj)
            return;
        if (obj is GameObject go)
        {
            objects.Remove(go);
            go.components.ToList().ForEach(Remove);
        }
        else if (obj is Component c)
        {
            c.gameObject.components.Remove(c);
            if (c.gameObject.activeSelf)
                Call(c, "OnDisable");
        }
        obj.destroyed = true;
    }

    private static void Resume(Func<Coroutine, bool> due) => coroutines.Where(due).ToList().ForEach(Step);

    internal static void Step(Coroutine c)
    {
        try
        {
            if (c.routine.MoveNext())
            {
                // A WaitForSeconds becomes the time when it is over.
                c.wait = c.routine.Current is WaitForSeconds w ? Time.time + w.seconds : c.routine.Current;
                c.frame = frameCount;
                return;
            }
        }
        catch (Exception e)
        {
            Debug.LogError(e.GetType().Name + ": " + e.Message);
        }
        coroutines.Remove(c);
    }

    internal static void Call(Component c, string name)
    {
        MethodInfo method = null;
        for (var t = c.GetType(); method == null && t != null; t = t.BaseType)
            method = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, Type.EmptyTypes);
        try
        {
            method?.Invoke(c, null);
        }
        catch (TargetInvocationException e)
        {
            Debug.LogError(e.InnerException.GetType().Name + ": " + e.InnerException.Message);
        }
    }
}

public static class Time
{
    public static float deltaTime { get; internal set; }
    public static float time { get; internal set; }
}

public static class Input
{
    /// <summary>
    /// Settable here; in Unity it is read-only.
    /// </summary>
    public static Vector3 mousePosition { get; set; }
}

public static class Debug
{
    public static void Log(object message) => Console.WriteLine(message);
    public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
    public static void LogError(object message) => Console.WriteLine("Error: " + message);
}

public static class Application
{
    public static string persistentDataPath => Environment.GetEnvironmentVariable("PLAYER_DATA") ?? Environment.CurrentDirectory;
}

/// <summary>Kept as JSON in PlayerPrefs.json in the player's data folder, written as soon as a value is set.</summary>
public static class PlayerPrefs
{
    private static string FilePath => Path.Combine(Application.persistentDataPath, "PlayerPrefs.json");
    private static Dictionary<string, string> Read() =>
        File.Exists(FilePath) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath)) : new Dictionary<string, string>();

    public static bool HasKey(string key) => Read().ContainsKey(key);
    public static string GetString(string key) => Read().GetValueOrDefault(key, "");
    public static void Save() { }

    public static void SetString(string key, string value)
    {
        var prefs = Read();
        prefs[key] = value;
        Directory.CreateDirectory(Application.persistentDataPath);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(prefs));
    }
}

public static class JsonUtility
{
    /// <summary>
    /// System.Text.Json writes public properties and skips private SerializeField fields, while
    /// Unity's JsonUtility does the reverse.
    /// </summary>
    private static readonly JsonSerializerOptions options = new JsonSerializerOptions { IncludeFields = true };
    public static string ToJson(object obj) => JsonSerializer.Serialize(obj, obj.GetType(), options);
    public static T FromJson<T>(string json) => JsonSerializer.Deserialize<T>(json, options);
}
