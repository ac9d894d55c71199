using System.IO;
using System.Security.Cryptography;

namespace CyviFen.Client.Services;

/// <summary>
/// Хэши sing-box.exe и wintun.dll, увиденные первыми в этом запуске приложения: движок,
/// подменённый между проверкой и стартом с правами администратора, не запускается.
/// </summary>
public static class RuntimeIntegrity
{
    static readonly object Gate = new();
    static string? _first;

    public static bool Verify(out string why)
    {
        string hashes;
        try
        {
            hashes = Hash(AppPaths.SingBoxExe) + ":" + Hash(AppPaths.WintunDll);
        }
        catch (Exception ex)
        {
            why = $"Не удалось прочитать файлы VPN-движка: {ex.Message}";
            return false;
        }

        lock (Gate)
        {
            _first ??= hashes;
            if (_first != hashes)
            {
                why = "Файлы VPN-движка (sing-box.exe, wintun.dll) изменились после проверки.\n" +
                      "Перезапустите приложение.";
                return false;
            }
        }

        why = "ok";
        return true;
    }

    static string Hash(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream));
    }
}
