/*
 * Gives every path the client uses, all under one per-user local app data folder. AppDir is
 * computed once, while the others are built anew on each read. Nothing here creates folders; Log
 * and SessionStore create theirs before writing.
 */
using System.IO;

namespace CyviFen.Client.Services;

/// <summary>Папки и файлы приложения в %LOCALAPPDATA%\CyviFen.</summary>
public static class AppPaths
{
    public static string AppDir { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CyviFen");

    /// <summary>sing-box.exe и wintun.dll кладёт сюда tools\fetch-singbox.ps1.</summary>
    public static string RuntimeDir => Path.Combine(AppDir, "runtime");
    public static string SingBoxExe => Path.Combine(RuntimeDir, "sing-box.exe");
    public static string WintunDll => Path.Combine(RuntimeDir, "wintun.dll");
    /// <summary>
    /// The generated engine config is placed next to sing-box.exe in the runtime folder.
    /// </summary>
    public static string RuntimeConfigFile => Path.Combine(RuntimeDir, "config.json");
    public static string SingBoxLogFile => Path.Combine(RuntimeDir, "sing-box.log");

    public static string LogFile => Path.Combine(AppDir, "client.log");
    public static string SessionFile => Path.Combine(AppDir, "session.json");
    public static string DeviceIdFile => Path.Combine(AppDir, "device-id");
}
