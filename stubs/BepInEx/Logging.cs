// Stand-in for BepInEx.Logging: log sources writing BepInEx's console format to standard output.
using System;
namespace BepInEx.Logging
{
[Flags] public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }
public class ManualLogSource
{
    static readonly object Gate = new object();
    public ManualLogSource(string sourceName) { SourceName = sourceName; }
    public string SourceName { get; }
    public void Log(LogLevel level, object data)
    {
        // Prints directly, whereas BepInEx raises a log event for listeners.
        lock (Gate) Console.Out.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
    }
    public void LogError(object data) => Log(LogLevel.Error, data);
    public void LogWarning(object data) => Log(LogLevel.Warning, data);
    public void LogMessage(object data) => Log(LogLevel.Message, data);
    public void LogInfo(object data) => Log(LogLevel.Info, data);
}
}
