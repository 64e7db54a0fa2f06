/*
 * The example host: the part of the game and its mod loader that starts the plug-in. It sets up the
 * stand-in world, loads the plug-in the way the loader does (every BaseUnityPlugin with a BepInPlugin
 * attribute in its assembly, added to a manager object), runs frames, and takes host events, one a
 * line (see shared/PROJECT.md). It prints the plug-in's log, the console's replies, the HUD's
 * messages and what the tome shows. At the end of input the plug-in is destroyed, as when the game quits.
 */
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using StandIn;
using TMPro;
using UnityEngine;
using Logger = BepInEx.Logging.Logger;
using Object = UnityEngine.Object;

namespace Example
{
    public sealed class Host : IDisposable
    {
        private readonly TextWriter _out;
        private GameObject _manager;
        public BaseUnityPlugin Plugin { get; private set; }

        /// <summary>Sets up the world in a fresh engine and loads the plug-in; the loader's config folder lies under root.</summary>
        public Host(TextWriter output, string root)
        {
            _out = output;
            Paths.ConfigPath = Path.Combine(root, "BepInEx", "config");
            Logger.MessageLogged += OnLog;
            EngineHost.Reset();
            World.Load();
            _manager = new GameObject("BepInEx_Manager");
            foreach (Type type in typeof(TomeOfArms.TomeOfArmsMod).Assembly.GetTypes())
            {
                if (typeof(BaseUnityPlugin).IsAssignableFrom(type) && type.GetCustomAttribute<BepInPlugin>() != null)
                    Plugin = (BaseUnityPlugin)_manager.AddComponent(type);
            }
            EngineHost.Frame();
        }

        private void OnLog(LogLevel level, string source, string text)
        {
            _out.WriteLine("[" + level + ": " + source + "] " + text);
        }

        /// <summary>Runs every line of the input, then destroys the plug-in.</summary>
        public void Run(TextReader input)
        {
            string line;
            while ((line = input.ReadLine()) != null)
            {
                try { Exec(line); }
                catch (Exception ex) { _out.WriteLine("! " + line.Trim() + ": " + ex.Message); }
            }
            Dispose();
        }

        /// <summary>Destroys the plug-in, as when the game quits.</summary>
        public void Dispose()
        {
            if (_manager == null) return;
            Object.Destroy(_manager);
            _manager = null;
            EngineHost.Frame();
            Logger.MessageLogged -= OnLog;
        }

        /// <summary>Runs one host event; # starts a comment.</summary>
        public void Exec(string line)
        {
            int hash = line.IndexOf('#');
            if (hash >= 0) line = line.Substring(0, hash);
            line = line.Trim();
            if (line.Length == 0) return;
            string[] w = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            string rest = line.Substring(w[0].Length).Trim();
            switch (w[0])
            {
                case "give": World.Give(w[1], w.Length > 2 ? Int(w[2]) : 1); break;
                case "equip": World.Equip(w[1]); break;
                case "chest": World.Chest(w[1], w.Length > 2 ? Int(w[2]) : 1); break;
                case "spawn": World.Spawn(w[1]); break;
                case "skill": World.Skill(w[1], Num(w[2])); break;
                case "key": EngineHost.PressKey((KeyCode)Enum.Parse(typeof(KeyCode), w[1], true)); break;
                case "console":
                    foreach (string reply in World.Console(rest)) _out.WriteLine("> " + reply);
                    break;
                case "click": EngineHost.Click(Find(w[1]), w.Length > 2 && w[2] == "right" ? 1 : 0); break;
                case "clickat": EngineHost.ClickAt(new Vector2(Num(w[1]), Num(w[2]))); break;
                case "hover": EngineHost.Hover(Find(w[1])); break;
                case "drag": EngineHost.Drag(Find(w[1]), new Vector2(Num(w[2]), Num(w[3]))); break;
                case "type": EngineHost.Type(Find(w[1]), rest.Substring(w[1].Length).Trim()); break;
                case "submit": EngineHost.Submit(Find(w[1])); break;
                case "attack": World.Attack(w[1], w.Length > 2 && w[2] == "secondary"); break;
                case "set":
                    int eq = rest.IndexOf('=');
                    string name = rest.Substring(0, eq).Trim();
                    int slash = name.IndexOf('/');
                    Plugin.Config[name.Substring(0, slash), name.Substring(slash + 1)].SetSerializedValue(rest.Substring(eq + 1).Trim());
                    break;
                case "frames": EngineHost.Frames(Int(w[1])); return;
                case "logout": World.Logout(); break;
                case "show": Show(w.Length > 1 ? Find(w[1]) : Find("TomeOfArms_Panel")); return;
                default: throw new ArgumentException("unknown event " + w[0]);
            }
            EngineHost.Frame();
            foreach (string message in World.TakeMessages()) _out.WriteLine("[hud] " + message);
        }

        private static int Int(string s) => int.Parse(s, CultureInfo.InvariantCulture);
        private static float Num(string s) => float.Parse(s, CultureInfo.InvariantCulture);

        /// <summary>The first active object whose name, or the end of whose path, is path.</summary>
        public static GameObject Find(string path)
        {
            foreach (GameObject go in Object.FindObjectsByType<GameObject>(FindObjectsSortMode.None))
            {
                if (!go.activeInHierarchy) continue;
                string full = PathOf(go.transform);
                if (full == path || full.EndsWith("/" + path, StringComparison.Ordinal)) return go;
            }
            throw new ArgumentException("no active object " + path);
        }

        private static string PathOf(Transform t) => t.parent == null ? t.name : PathOf(t.parent) + "/" + t.name;

        /// <summary>The active objects under root, one a line, indented, with their text; then a visible tooltip.</summary>
        public void Show(GameObject root)
        {
            Print(root.transform, 0);
            foreach (GameObject go in Object.FindObjectsByType<GameObject>(FindObjectsSortMode.None))
            {
                if (go.activeInHierarchy && go.GetComponent<TMP_Text>() != null && go.transform.parent != null
                    && go.transform.parent.name.Contains("Tip") && !PathOf(go.transform).Contains(root.name))
                    _out.WriteLine("tooltip: " + go.GetComponent<TMP_Text>().text);
            }
        }

        private void Print(Transform t, int depth)
        {
            if (!t.gameObject.activeSelf) return;
            TMP_Text text = t.GetComponent<TMP_Text>();
            _out.WriteLine(new string(' ', depth * 2) + t.name + (text != null && !string.IsNullOrEmpty(text.text) ? ": " + text.text : ""));
            for (int i = 0; i < t.childCount; i++) Print(t.GetChild(i), depth + 1);
        }
    }

    public static class Program
    {
        public static void Main()
        {
            new Host(System.Console.Out, Directory.GetCurrentDirectory()).Run(System.Console.In);
        }
    }
}
