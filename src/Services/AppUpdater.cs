namespace CyviFen.Client.Services;

public static class AppUpdater
{
    /// <summary>Версия приложения из его сборки.</summary>
    public static Version Current { get; } = typeof(AppUpdater).Assembly.GetName().Version ?? new Version(0, 0);
}
