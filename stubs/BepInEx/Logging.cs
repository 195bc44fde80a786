// Stand-in for BepInEx (BepInEx.Logging): log sources whose lines are kept in Logger.Lines.
using System;
using System.Collections.Generic;

namespace BepInEx.Logging
{
    public enum LogLevel { Error, Warning, Info, Debug }

    public static class Logger
    {
        /// <summary>Every line logged, as "[Level:Source] text".</summary>
        public static List<string> Lines { get; } = new();
        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);
    }

    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        /// <summary>
        /// BepInEx passes entries to log listeners. This stub only appends the formatted line to
        /// Logger.Lines.
        /// </summary>
        public void Log(LogLevel level, object data) { lock (Logger.Lines) Logger.Lines.Add($"[{level}:{SourceName}] {data}"); }
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }
}
