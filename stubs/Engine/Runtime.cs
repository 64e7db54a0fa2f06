// Stand-in for the engine (Unity): its runtime services. Time (advanced by EngineHost.Frame), Cursor, Debug (to
// the console), Application (its log event), and SceneManager (empty).
using System;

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

    public enum CursorLockMode { None, Locked }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; }
    }

    public enum LogType { Log, Exception }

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
        public static void LogException(Exception e) => Application.Log(LogType.Exception, e.GetType().Name + ": " + e.Message, e.StackTrace);
    }
}

namespace UnityEngine.SceneManagement
{
    /// <summary>Empty: the plug-in names this namespace in usings but calls nothing in it.</summary>
    public static class SceneManager
    {
    }
}
