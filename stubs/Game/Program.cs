// Stand-in for the game with BepInEx's loader: adds each [BepInPlugin] type of the plug-in to a new GameObject and
// runs frames until the plug-in's objects are gone, printing the screen when it changes. README tells its stdin lines,
// each run once its object is shown.
using System.Collections.Concurrent;
using System.Reflection;
using System.Text;
using BepInEx;
using UnityEngine;
using UnityEngine.UI;

var plugins = Assembly.LoadFrom(Path.GetFullPath(args[0])).GetTypes().Where(t => t.GetCustomAttribute<BepInPlugin>() != null).ToList();
var hosts = plugins.Select(type => new GameObject(type.Name)).ToList();
Engine.Roots.AddRange(hosts.Select(host => host.transform));
for (var i = 0; i < hosts.Count; i++) hosts[i].AddComponent(plugins[i]);

var lines = new ConcurrentQueue<string>();
new Thread(() => { for (string line; (line = Console.ReadLine()) != null;) lines.Enqueue(line); }) { IsBackground = true }.Start();
var shown = "";
while (Engine.Roots.Count > hosts.Count)
{
    if (lines.TryPeek(out var line) && GameObject.Find(line.Split(' ')[0]) is GameObject target && lines.TryDequeue(out _))
    {
        var value = line.Contains(' ') ? line.Substring(line.IndexOf(' ') + 1) : null;
        if (value == null) target.GetComponent<Button>().onClick.Invoke();
        else if (target.GetComponent<Dropdown>() is Dropdown dropdown) dropdown.value = int.Parse(value);
        else target.GetComponent<InputField>().onEndEdit.Invoke(target.GetComponent<InputField>().text = value);
    }
    Engine.Frame(1 / 60f);
    var screen = new StringBuilder();
    foreach (var root in Engine.Roots) Show(root, root.gameObject.name, screen);
    if (screen.ToString() != shown) Console.Write("----\n" + (shown = screen.ToString()));
    Thread.Sleep(16);
}

static void Show(Transform t, string path, StringBuilder screen)
{
    var go = t.gameObject;
    if (!go.activeSelf) return;
    if (go.GetComponent<Text>() is Text text) screen.AppendLine(path + ": " + text.text);
    if (go.GetComponent<Button>() != null) screen.AppendLine($"[{path}]");
    if (go.GetComponent<Dropdown>() is Dropdown dropdown) screen.AppendLine($"[{path}] {dropdown.value}");
    if (go.GetComponent<InputField>() is InputField field) screen.AppendLine($"[{path}] {field.text}" + (field.interactable ? "" : " (locked)"));
    for (var i = 0; i < t.childCount; i++) Show(t.GetChild(i), path + "/" + t.GetChild(i).gameObject.name, screen);
}
