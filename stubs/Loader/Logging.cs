// Stand-in for the mod loader's logging: log levels, named log sources, and one static event that every
// logged line goes through (the host listens to it).
using System;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel
    {
        None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32,
        All = Fatal | Error | Warning | Message | Info | Debug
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
        public void LogFatal(object data) => Log(LogLevel.Fatal, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }
}
