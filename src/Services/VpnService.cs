/*
 * Starts, adopts, watches and stops a sing-box process on Windows. ConnectAsync parses the
 * subscription, writes a config, stops any running instance, checks runtime integrity again, then
 * launches sing-box elevated through runas. It then polls until the process appears and starts a
 * background watcher. State and LastError change under _gate, and each change is announced through
 * StateChanged outside the lock. A sing-box process counts as this client's only when its full
 * image path equals AppPaths.SingBoxExe, and only those PIDs are passed to the elevated taskkill.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using CyviFen.Client.Models;

namespace CyviFen.Client.Services;

public sealed class VpnService : IDisposable
{
    /// <summary>
    /// Moves Disconnected → Connecting → Connected or Error, and Disconnecting → Disconnected. The
    /// watcher can also move Connected to Error.
    /// </summary>
    public VpnConnectionState State { get; private set; } = VpnConnectionState.Disconnected;
    public string? LastError { get; private set; }

    /// <summary>
    /// Raised on whatever thread made the change, including thread-pool threads from the watcher,
    /// so UI handlers must marshal to their own thread.
    /// </summary>
    public event Action? StateChanged;

    private readonly object _gate = new();
    /// <summary>
    /// Cancels the running watcher loop. Each new watcher cancels the previous token before
    /// replacing it.
    /// </summary>
    private CancellationTokenSource? _watchCts;

    /// <summary>
    /// The limited-information access right is enough to query an image name, including for the
    /// elevated sing-box.
    /// </summary>
    private const uint ProcessQueryLimitedInformation = 0x1000;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr OpenProcess(uint access, bool inherit, int pid);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool QueryFullProcessImageName(
        IntPtr process, uint flags, StringBuilder name, ref int size);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(IntPtr handle);

    /// <summary>
    /// Returns the full executable path, or null if the process cannot be opened or queried. The
    /// handle is always closed in the finally.
    /// </summary>
    private static string? ImagePath(int pid)
    {
        var h = OpenProcess(ProcessQueryLimitedInformation, false, pid);
        if (h == IntPtr.Zero) return null;
        try
        {
            var sb = new StringBuilder(1024);
            var size = sb.Capacity;
            // size goes in as the buffer capacity and comes back as the number of characters
            // written, so only that part of the buffer is returned.
            return QueryFullProcessImageName(h, 0, sb, ref size) ? sb.ToString(0, size) : null;
        }
        finally { CloseHandle(h); }
    }

    /// <summary>PID-ы наших sing-box (по пути exe, не по «хорошему» имени).</summary>
    private static List<int> OurSingBoxPids()
    {
        var pids = new List<int>();
        // Both sides go through GetFullPath and compare case-insensitively, so differently written
        // forms of the same path still match.
        var expected = Path.GetFullPath(AppPaths.SingBoxExe);
        foreach (var p in Process.GetProcessesByName("sing-box"))
        {
            try
            {
                // A process can exit between enumeration and this query. Its exception is ignored,
                // and each Process object is disposed either way.
                var path = ImagePath(p.Id);
                if (path is not null &&
                    string.Equals(Path.GetFullPath(path), expected, StringComparison.OrdinalIgnoreCase))
                    pids.Add(p.Id);
            }
            catch { }
            finally { p.Dispose(); }
        }
        return pids;
    }

    /// <summary>Запущен ли наш sing-box (CyviFen Client), не другой VPN.</summary>
    private static bool OurSingBoxRunning() => OurSingBoxPids().Count > 0;

    /// <summary>
    /// Если наш sing-box уже работает (например, остался от прошлой сессии),
    /// подхватывает его как подключение и начинает следить за процессом.
    /// </summary>
    public void AttachIfRunning()
    {
        // Only a Disconnected service adopts a running instance. Connecting, Connected or Error
        // states are left as they are.
        lock (_gate)
        {
            if (State != VpnConnectionState.Disconnected)
                return;
        }

        if (!OurSingBoxRunning())
            return;

        lock (_gate)
            State = VpnConnectionState.Connected;
        Log.Info("attached to a running sing-box");
        Raise();

        // Any earlier watcher is cancelled so that only one loop polls the process.
        _watchCts?.Cancel();
        _watchCts = new CancellationTokenSource();
        _ = Task.Run(() => WatchByNameAsync(_watchCts.Token));
    }

    /// <summary>
    /// Checks run in order: the sing-box executable, then wintun.dll, then RuntimeIntegrity.Verify.
    /// The first failure's message is returned; success returns "ok".
    /// </summary>
    public bool IsRuntimeReady(out string message)
    {
        if (!File.Exists(AppPaths.SingBoxExe))
        {
            message = "Не найден sing-box.exe.\n" +
                      "Запустите tools\\fetch-singbox.ps1\n" +
                      $"Ожидается: {AppPaths.SingBoxExe}";
            return false;
        }

        if (!File.Exists(AppPaths.WintunDll))
        {
            message = "Не найден wintun.dll рядом с sing-box.\nЗапустите tools\\fetch-singbox.ps1";
            return false;
        }

        if (!RuntimeIntegrity.Verify(out var why))
        {
            message = why;
            return false;
        }

        message = "ok";
        return true;
    }

    public async Task ConnectAsync(string subscriptionBody, string? preferredCountry = null,
        bool localDirect = true, CancellationToken ct = default)
    {
        // Check and transition share one lock, so of two concurrent calls only one moves to
        // Connecting; the other returns at once.
        lock (_gate)
        {
            if (State is VpnConnectionState.Connected or VpnConnectionState.Connecting)
                return;
            State = VpnConnectionState.Connecting;
            LastError = null;
        }

        Raise();

        try
        {
            if (!IsRuntimeReady(out var prep))
                throw new InvalidOperationException(prep);

            var sub = SubscriptionParser.Parse(subscriptionBody);
            // Deleting the old log means a failed start reports only this run's output through
            // ReadLogTail. A failed delete is ignored.
            try { if (File.Exists(AppPaths.SingBoxLogFile)) File.Delete(AppPaths.SingBoxLogFile); } catch { }
            var json = SingBoxConfigBuilder.Build(sub, AppPaths.SingBoxLogFile, preferredCountry, localDirect);
            // UTF8Encoding(false) writes the config without a byte-order mark.
            await File.WriteAllTextAsync(AppPaths.RuntimeConfigFile, json, new UTF8Encoding(false), ct);

            // Any instance of this client's binary still running is stopped before the new one
            // starts, after the new config is already on disk.
            await StopInternalAsync();

            // перепроверить ДО поднятия прав: ни один другой процесс с правами
            // администратора не должен успеть подменить исполняемый VPN-движок
            if (!RuntimeIntegrity.Verify(out var integrity))
                throw new InvalidOperationException(integrity);

            // sing-box создаёт wintun и чинит DNS — нужны права администратора.
            var psi = new ProcessStartInfo
            {
                FileName = AppPaths.SingBoxExe,
                Arguments = $"run -c \"{AppPaths.RuntimeConfigFile}\"",
                WorkingDirectory = AppPaths.RuntimeDir,
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden
            };
            // With UseShellExecute, Start may return null, which is turned into an exception. The
            // Process object is disposed when the method ends; tracking is done by path instead.
            using var proc = Process.Start(psi)
                       ?? throw new InvalidOperationException("Не удалось запустить sing-box (отмена UAC?).");

            // Процесс скрыт — если упадёт, пользователь не увидит почему.
            // Причина пишется в лог sing-box, читаем оттуда.
            if (!await WaitForSingBoxAsync(TimeSpan.FromSeconds(4), ct))
            {
                var tail = ReadLogTail();
                throw new InvalidOperationException(
                    string.IsNullOrWhiteSpace(tail)
                        ? "sing-box не запустился. Если отменил UAC — подтверди. " +
                          "Если открыт другой VPN (WireGuard) — отключи его и попробуй снова."
                        : $"sing-box не запустился:\n{tail}");
            }

            lock (_gate)
            {
                State = VpnConnectionState.Connected;
                LastError = null;
            }
            Raise();

            _watchCts?.Cancel();
            _watchCts = new CancellationTokenSource();
            // ПО ИМЕНИ процесса, не через наш Process: тот стартовал с
            // UseShellExecute=true&Verb=runas, и исходный объект не даёт
            // надёжно следить за повышенным процессом.
            _ = Task.Run(() => WatchByNameAsync(_watchCts.Token));
        }
        catch (Exception ex)
        {
            // Any failure, including cancellation through ct, leaves State as Error with the
            // message in LastError. The exception is then rethrown, so the caller sees it as well.
            lock (_gate)
            {
                State = VpnConnectionState.Error;
                LastError = ex.Message;
                Log.Error("connect failed", ex);
            }

            Raise();
            throw;
        }
    }

    /// <summary>
    /// Error and Connecting states also go through the stop, so a failed or half-started connection
    /// can be torn down.
    /// </summary>
    public async Task DisconnectAsync()
    {
        lock (_gate)
        {
            if (State is VpnConnectionState.Disconnected or VpnConnectionState.Disconnecting)
                return;
            State = VpnConnectionState.Disconnecting;
        }

        Raise();
        await StopInternalAsync();

        // The state ends as Disconnected even if taskkill failed, because that failure is only
        // logged.
        lock (_gate)
        {
            State = VpnConnectionState.Disconnected;
            LastError = null;
        }

        Raise();
    }

    private async Task StopInternalAsync()
    {
        // The watcher is cancelled before the kill, so the old loop ends instead of reporting the
        // exit caused here.
        _watchCts?.Cancel();
        _watchCts = null;

        // Только наш sing-box. Остальные процессы не трогаем.
        if (OurSingBoxRunning())
            await KillOurSingBoxElevatedAsync();
    }

    /// <summary>
    /// With a 4-second timeout this makes about 20 checks, plus one final check after the deadline.
    /// Cancellation through ct throws instead of returning false.
    /// </summary>
    private static async Task<bool> WaitForSingBoxAsync(TimeSpan timeout, CancellationToken ct)
    {
        var deadline = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < deadline)
        {
            ct.ThrowIfCancellationRequested();
            if (OurSingBoxRunning())
                return true;
            await Task.Delay(200, ct);
        }

        return OurSingBoxRunning();
    }

    /// <summary>Следит за процессом по имени, не за хэндл: тот может быть недоступен
    /// после старта с Verb=runas.</summary>
    private async Task WatchByNameAsync(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                // Checks once per second. Cancellation interrupts the delay with
                // OperationCanceledException, which the catch below swallows.
                await Task.Delay(1000, ct);
                if (OurSingBoxRunning())
                    continue;

                lock (_gate)
                {
                    // An exit seen while not Connected, such as during Disconnecting, is ignored,
                    // and the watcher ends without changing state.
                    if (State != VpnConnectionState.Connected)
                        return;

                    State = VpnConnectionState.Error;
                    LastError = $"VPN процесс остановился.\n{ReadLogTail()}";
                }

                Raise();
                return;
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Returns the last maxChars characters of the trimmed log. A 5000-character log gives
    /// characters 3800 to 4999. A missing or unreadable file gives "".
    /// </summary>
    private static string ReadLogTail(int maxChars = 1200)
    {
        try
        {
            if (!File.Exists(AppPaths.SingBoxLogFile))
                return "";
            var text = File.ReadAllText(AppPaths.SingBoxLogFile).Trim();
            return text.Length <= maxChars ? text : text[^maxChars..];
        }
        catch
        {
            return "";
        }
    }

    private static async Task KillOurSingBoxElevatedAsync()
    {
        // ТОЛЬКО наши PID: чужие процессы sing-box не трогаем никогда.
        var pids = OurSingBoxPids();
        if (pids.Count == 0)
            return;
        // PIDs 1200 and 3400 give "/PID 1200 /PID 3400 /F /T". /F forces termination and /T also
        // ends child processes.
        var args = string.Join(" ", pids.Select(id => $"/PID {id}")) + " /F /T";

        try
        {
            var killer = new ProcessStartInfo
            {
                FileName = "taskkill",
                Arguments = args,
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden
            };
            // Runs elevated through runas and waits for taskkill to exit. Its exit code is not
            // checked, so the caller learns of a failure only through the log.
            using var p = Process.Start(killer);
            if (p is not null)
                await p.WaitForExitAsync();
        }
        catch (Exception ex)
        {
            // taskkill не смог остановить наш процесс — фиксируем в логе.
            Log.Error("could not stop sing-box (UAC cancelled?)", ex);
        }
    }

    /// <summary>
    /// Callers invoke this after leaving _gate, so handlers can read State without running inside
    /// the lock.
    /// </summary>
    private void Raise() => StateChanged?.Invoke();

    public void Dispose()
    {
        // Blocks until disconnect finishes, which may include the elevated taskkill. Any error is
        // swallowed. Task.Run keeps the awaits off the caller's UI thread, which this call blocks.
        try { Task.Run(DisconnectAsync).GetAwaiter().GetResult(); }
        catch { }
    }
}
