// Stand-in for the mod loader's logging: log levels, named log sources, and one static event that every
// logged line goes through (the host listens to it).
using System;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel
    {
        Error = 2, Warning = 4, Info = 16
    }

    public static class Logger
    {
        /// <summary>Every logged line: level, source name, text.</summary>
        public static event Action<LogLevel, string, string> MessageLogged;

        internal static void Log(LogLevel level, string source, string text) => MessageLogged?.Invoke(level, source, text);
    }

    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public string SourceName { get; }

        public void Log(LogLevel level, object data) => Logger.Log(level, SourceName, data?.ToString() ?? "");
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
    }
}
