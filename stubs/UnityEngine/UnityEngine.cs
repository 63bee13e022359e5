// Stand-in for the Unity engine: only what src/, stubs/Game and tests/ call.
// Engine.Frame is this stand-in's own frame driver; the host and the tests run the scene with it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Newtonsoft.Json.Linq;

namespace UnityEngine;

public class Object
{
    public string name;
    internal bool destroyed;

    static bool Gone(Object o) => ReferenceEquals(o, null) || o.destroyed || o is Component c && c.gameObject.destroyed;
    public static bool operator ==(Object a, Object b) => ReferenceEquals(a, b) || Gone(a) && Gone(b);
    public static bool operator !=(Object a, Object b) => !(a == b);

    public static T Instantiate<T>(T original, Transform parent = null) where T : Object
    {
        var map = new Dictionary<Object, Object>();
        var clone = Clone(original as GameObject ?? (original as Component).gameObject, parent, map);
        clone.name += "(Clone)";
        if (parent == null) Engine.Roots.Add(clone.transform);
        foreach (var pair in map)
            for (var type = pair.Key.GetType(); pair.Key is MonoBehaviour && type != typeof(MonoBehaviour); type = type.BaseType)
                foreach (var field in type.GetFields(Engine.Members | BindingFlags.DeclaredOnly))
                {
                    var value = field.GetValue(pair.Key);
                    if (value is Object o && map.ContainsKey(o)) value = map[o];
                    if (value is UnityEvent e) value = new UnityEvent { listeners = e.listeners.Select(l => (map.TryGetValue(l.target, out var t) ? t : l.target, l.method)).ToList() };
                    field.SetValue(pair.Value, value);
                }
        return (T)map[original];
    }

    static GameObject Clone(GameObject source, Transform parent, Dictionary<Object, Object> map)
    {
        var go = new GameObject(source.name, parent) { active = source.active };
        map[source] = go;
        map[source.transform] = go.transform;
        foreach (var c in source.components) map[c] = go.Add(c.GetType());
        source.transform.children.ForEach(child => Clone(child.gameObject, go.transform, map));
        return go;
    }

    /// <summary>
    /// Takes effect at once and accepts only a GameObject; Unity delays destruction to the end of
    /// the frame and can also destroy a single component.
    /// </summary>
    public static void Destroy(Object obj)
    {
        var go = (GameObject)obj;
        (go.transform.parent?.children ?? Engine.Roots).Remove(go.transform);
        Kill(go.transform);
    }

    static void Kill(Transform t)
    {
        t.gameObject.destroyed = true;
        t.children.ForEach(Kill);
    }
}

public class GameObject : Object
{
    public Transform transform;
    internal bool active = true;
    internal List<Component> components = new List<Component>();

    public GameObject(string name) : this(name, null) { }

    internal GameObject(string name, Transform parent)
    {
        this.name = name;
        transform = new Transform { gameObject = this, parent = parent };
        parent?.children.Add(transform);
    }

    public bool activeSelf => active;
    public bool activeInHierarchy => active && !destroyed && (transform.parent?.gameObject.activeInHierarchy ?? Engine.Roots.Contains(transform));
    /// <summary>
    /// Sets the flag only; Unity would also call OnEnable or OnDisable on its behaviours.
    /// </summary>
    public void SetActive(bool value) => active = value;

    internal Component Add(Type type)
    {
        var c = (Component)Activator.CreateInstance(type);
        c.gameObject = this;
        components.Add(c);
        return c;
    }

    public Component AddComponent(Type type)
    {
        var c = Add(type);
        // Awake runs here even when the object is inactive, whereas Unity calls it only once the
        // object is active.
        Engine.Call(c, "Awake");
        return c;
    }

    public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

    // An active object by its path from a scene root, as "Root/Child/Grandchild".
    public static GameObject Find(string path)
    {
        GameObject found = null;
        foreach (var part in path.Split('/'))
        {
            found = (found?.transform.children ?? Engine.Roots).LastOrDefault(t => t.gameObject.name == part && t.gameObject.activeInHierarchy)?.gameObject;
            if (found == null) return null;
        }
        return found;
    }
}

public class Component : Object
{
    public GameObject gameObject;
    public Transform transform => gameObject.transform;
}

public class Transform : Component
{
    public Transform parent;
    internal List<Transform> children = new List<Transform>();

    public int childCount => children.Count;
    public Transform GetChild(int index) => children[index];

    public void SetAsLastSibling()
    {
        var siblings = parent?.children ?? Engine.Roots;
        if (siblings.Remove(this)) siblings.Add(this);
    }
}

public class MonoBehaviour : Component
{
    internal bool started;
    List<(Stack<IEnumerator> stack, Func<bool> ready)> routines = new List<(Stack<IEnumerator>, Func<bool>)>();

    public void StartCoroutine(IEnumerator routine) => Resume(new Stack<IEnumerator>(new[] { routine }));

    public void StopAllCoroutines() => routines.Clear();

    internal void StepCoroutines()
    {
        foreach (var routine in routines.ToList())
            if (routine.ready() && routines.Remove(routine)) Resume(routine.stack);
    }

    // Runs a coroutine to its next yield (a nested IEnumerator first to its end) and keeps it until it is ready.
    void Resume(Stack<IEnumerator> stack)
    {
        try
        {
            while (stack.Count > 0)
            {
                var top = stack.Peek();
                if (!top.MoveNext()) stack.Pop();
                else if (top.Current is IEnumerator nested) stack.Push(nested);
                else
                {
                    var frame = Time.frameCount;
                    var end = Time.time + ((top.Current as WaitForSeconds)?.seconds ?? 0);
                    Func<bool> ready = top.Current is AsyncOperation operation ? () => operation.isDone : () => Time.frameCount > frame && Time.time >= end;
                    routines.Add((stack, ready));
                    return;
                }
            }
        }
        catch (Exception e)
        {
            Console.WriteLine(e);
        }
    }
}

public static class Engine
{
    internal const BindingFlags Members = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
    public static List<Transform> Roots = new List<Transform>();

    // One frame: Start where due, then Update, then the coroutines, of each behaviour active in the scene.
    public static void Frame(float deltaTime)
    {
        Time.deltaTime = deltaTime;
        Time.time += deltaTime;
        Time.frameCount++;
        var behaviours = Roots.ToList().SelectMany(Behaviours).ToList();
        foreach (var b in behaviours.Where(b => !b.started && b.gameObject.activeInHierarchy))
        {
            b.started = true;
            if (Call(b, "Start") is IEnumerator routine) b.StartCoroutine(routine);
        }
        foreach (var b in behaviours.Where(b => b.gameObject.activeInHierarchy)) Call(b, "Update");
        foreach (var b in behaviours.Where(b => b.gameObject.activeInHierarchy)) b.StepCoroutines();
    }

    static IEnumerable<MonoBehaviour> Behaviours(Transform t) =>
        t.gameObject.components.OfType<MonoBehaviour>().Concat(t.children.SelectMany(Behaviours));

    internal static object Call(object target, string method, params object[] args)
    {
        try
        {
            return target.GetType().GetMethod(method, Members)?.Invoke(target, args);
        }
        catch (TargetInvocationException e)
        {
            Console.WriteLine(e.InnerException);
            return null;
        }
    }
}

// Listeners as (target, method name), so that a clone's events can point at the clone.
public class UnityEvent
{
    internal List<(Object target, string method)> listeners = new List<(Object, string)>();

    public void Invoke(params object[] args) => listeners.ForEach(l => Engine.Call(l.target, l.method, args));
}

public static class Time
{
    public static float time;
    public static float deltaTime;
    public static int frameCount;
}

public class WaitForSeconds
{
    public float seconds;
    public WaitForSeconds(float seconds) => this.seconds = seconds;
}

public class AsyncOperation
{
    internal System.Threading.Tasks.Task task;
    public float progress;
    public bool isDone => task.IsCompleted;
}

public class HeaderAttribute : Attribute
{
    public HeaderAttribute(string header) { }
}

public static class Mathf
{
    public static float Round(float f) => (float)Math.Round(f);
}

public static class Application
{
    /// <summary>
    /// A Game_Data folder under the current folder, created on each read, stands for the game's
    /// data folder.
    /// </summary>
    public static string dataPath => Directory.CreateDirectory("Game_Data").FullName;
}

// Kept in PlayerPrefs.json in the current folder, written at each Set.
public static class PlayerPrefs
{
    const string FileName = "PlayerPrefs.json";

    static JObject Load() => File.Exists(FileName) ? JObject.Parse(File.ReadAllText(FileName)) : new JObject();

    static void Set(string key, JToken value)
    {
        var prefs = Load();
        prefs[key] = value;
        File.WriteAllText(FileName, prefs.ToString());
    }

    public static string GetString(string key, string defaultValue) => (string)Load()[key] ?? defaultValue;
    public static int GetInt(string key, int defaultValue) => (int?)Load()[key] ?? defaultValue;
    public static void SetString(string key, string value) => Set(key, value);
    public static void SetInt(string key, int value) => Set(key, value);
    /// <summary>
    /// Does nothing because each Set already writes the file; Unity keeps changes in memory until
    /// Save or quit.
    /// </summary>
    public static void Save() { }
}

// Reads the layout: a node is name, active, components (type -> field -> value) and children.
// A reference is a path from the root ("" the root); an event is "path:Method".
public class AssetBundle : Object
{
    GameObject root;

    /// <summary>
    /// Parses a JSON layout rather than Unity's binary bundle format.
    /// </summary>
    public static AssetBundle LoadFromMemory(byte[] binary)
    {
        var values = new List<(Component, JObject)>();
        var root = Build(JObject.Parse(Encoding.UTF8.GetString(binary)), null, values);
        foreach (var (component, fields) in values)
            foreach (var p in fields.Properties())
            {
                var field = component.GetType().GetField(p.Name);
                field.SetValue(component, Value(root, field.FieldType, p.Value));
            }
        return new AssetBundle { root = root };
    }

    static GameObject Build(JObject node, Transform parent, List<(Component, JObject)> values)
    {
        var go = new GameObject((string)node["name"], parent) { active = (bool?)node["active"] ?? true };
        foreach (var p in ((JObject)node["components"]).Properties())
            values.Add((go.Add(AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(p.Name)).First(t => t != null)), (JObject)p.Value));
        foreach (JObject child in (JArray)node["children"] ?? new JArray()) Build(child, go.transform, values);
        return go;
    }

    static object Value(GameObject root, Type type, JToken token)
    {
        if (type != typeof(UnityEvent) && !typeof(Object).IsAssignableFrom(type)) return token.ToObject(type);
        var path = ((string)token).Split(':');
        var go = path[0].Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries)
            .Aggregate(root, (parent, name) => parent.transform.children.First(t => t.gameObject.name == name).gameObject);
        if (type == typeof(UnityEvent))
            return new UnityEvent { listeners = { (go.components.First(c => c.GetType().GetMethod(path[1]) != null), path[1]) } };
        return type == typeof(GameObject) ? go : (object)go.components.First(type.IsInstanceOfType);
    }

    public Object LoadAsset(string name) => root?.name == name ? root : null;

    /// <summary>
    /// The argument is ignored and nothing is destroyed, whereas Unity's Unload(true) destroys the
    /// objects loaded from the bundle.
    /// </summary>
    public void Unload(bool unloadAllLoadedObjects) => root = null;
}
