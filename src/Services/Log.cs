/*
 * Appends timestamped lines to the client log under one lock, so lines from the UI thread and
 * background threads don't mix within the process; any failure to write is swallowed.
 */
using System.IO;

namespace CyviFen.Client.Services;

/// <summary>Журнал приложения: строка с временем на событие. Никогда не бросает.</summary>
public static class Log
{
    static readonly object Gate = new();

    public static void Info(string message) => Write("INFO  " + message);

    /// <summary>
    /// Exception text starts on the next line; a null exception writes only the message.
    /// </summary>
    public static void Error(string message, Exception? ex) => Write("ERROR " + message + (ex is null ? "" : Environment.NewLine + ex));

    static void Write(string line)
    {
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(AppPaths.LogFile)!);
                File.AppendAllText(AppPaths.LogFile, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {line}{Environment.NewLine}");
            }
        }
        catch { }
    }
}
