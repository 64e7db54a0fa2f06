// Stand-in for the engine (Unity): its runtime services. Time (advanced by EngineHost.Frame), Screen (fixed at
// 1920x1080), Cursor, Debug (to the console), Application (its log event), SceneManager (one scene holding every
// root object).
using System;
using System.Linq;

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float fixedDeltaTime { get; internal set; } = 0.02f;
        public static int frameCount { get; internal set; }
        public static float timeScale { get; set; } = 1;

        internal const float Step = 0.02f;

        internal static void Advance()
        {
            frameCount++;
            deltaTime = fixedDeltaTime = Step * timeScale;
            unscaledTime += Step;
            time += deltaTime;
        }

        // The clocks run on: the plug-in's statics outlive a host and hold frames and times from before.
        internal static void Reset()
        {
            deltaTime = 0;
            timeScale = 1;
            fixedDeltaTime = Step;
        }
    }

    public static class Screen
    {
        public static int width => (int)EngineHost.ScreenSize.x;
        public static int height => (int)EngineHost.ScreenSize.y;
    }

    public enum CursorLockMode { None, Locked, Confined }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; }
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        /// <summary>Every Debug line, as the engine reports it.</summary>
        public static event LogCallback logMessageReceived;

        internal static void Log(LogType type, string text, string stack)
        {
            (type == LogType.Log ? System.Console.Out : System.Console.Error).WriteLine(text);
            logMessageReceived?.Invoke(text, stack ?? "", type);
        }
    }

    public static class Debug
    {
        public static void Log(object message) => Application.Log(LogType.Log, message?.ToString(), null);
        public static void LogWarning(object message) => Application.Log(LogType.Warning, message?.ToString(), null);
        public static void LogError(object message) => Application.Log(LogType.Error, message?.ToString(), null);
        public static void LogException(Exception e) => Application.Log(LogType.Exception, e.GetType().Name + ": " + e.Message, e.StackTrace);
    }
}

namespace UnityEngine.SceneManagement
{
    /// <summary>The one scene: every object lives in it.</summary>
    public struct Scene
    {
        public string name => "Main";
        public GameObject[] GetRootGameObjects() => GameObject.s_all.Where(g => g.transform.parent == null).ToArray();
    }

    public static class SceneManager
    {
        public static Scene GetActiveScene() => new Scene();
    }
}
