using System.IO;

namespace CyviFen.Client.Services;

public static class DeviceIdentity
{
    /// <summary>Id этого устройства для x-hwid: GUID, созданный один раз и сохранённый в файле.</summary>
    public static string GetHwid()
    {
        var path = AppPaths.DeviceIdFile;
        if (File.Exists(path) && File.ReadAllText(path).Trim() is { Length: > 0 } saved)
            return saved;
        var id = Guid.NewGuid().ToString("N");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, id);
        return id;
    }
}
