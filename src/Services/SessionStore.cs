/*
 * Keeps the cabinet session cookie and account fields in memory and mirrors them to a JSON file.
 * The constructor loads the file once, Save writes all three fields, and Clear resets them and
 * deletes the file. Setting a property does not write anything until Save is called.
 */
using System.IO;
using System.Text.Json;

namespace CyviFen.Client.Services;

/// <summary>Cookie кабинета и аккаунт; хранится в файле, чтобы вход переживал перезапуск.</summary>
public sealed class SessionStore
{
    readonly string _path;

    public string? CookieValue { get; set; }
    public string? Email { get; set; }
    public long AccountId { get; set; }

    public SessionStore(string? path = null)
    {
        _path = path ?? AppPaths.SessionFile;
        try
        {
            if (!File.Exists(_path)) return;
            // A malformed file is logged and leaves the defaults, so the window shows the login
            // form.
            var saved = JsonSerializer.Deserialize<Saved>(File.ReadAllText(_path));
            CookieValue = saved?.CookieValue;
            Email = saved?.Email;
            // AccountId becomes 0 when the file holds JSON null.
            AccountId = saved?.AccountId ?? 0;
        }
        catch (Exception ex) { Log.Error("session file unreadable", ex); }
    }

    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        File.WriteAllText(_path, JsonSerializer.Serialize(new Saved(CookieValue, Email, AccountId)));
    }

    public void Clear()
    {
        CookieValue = null;
        Email = null;
        AccountId = 0;
        File.Delete(_path);
    }

    sealed record Saved(string? CookieValue, string? Email, long AccountId);
}
