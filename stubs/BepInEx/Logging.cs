// Stand-in for the loader's logging: a named log source that prints to the console and keeps a history.
using System;
using System.Collections.Generic;

namespace BepInEx.Logging;

public sealed class ManualLogSource
{
    // Every line logged by any source, oldest first, so the host and tests can read the log back.
    public static readonly List<string> History = new();
    // Set by tests to keep the console quiet; History still fills.
    public static bool Quiet;

    public ManualLogSource(string sourceName) => SourceName = sourceName;

    public string SourceName { get; }

    public void LogError(object data) => Write("Error", data);
    public void LogWarning(object data) => Write("Warning", data);
    public void LogInfo(object data) => Write("Info", data);
    public void LogDebug(object data) => Write("Debug", data);

    void Write(string level, object data)
    {
        var line = $"[{level,-7}:{SourceName}] {data}";
        lock (History) History.Add(line);
        if (!Quiet) Console.Out.WriteLine(line);
    }
}
