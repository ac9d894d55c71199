/*
 * Wraps the panel's cabinet HTTP API for the desktop client: email/password login, Telegram and
 * Google login by starting a browser bridge and polling it, reading account, plan, referral and
 * device data, and downloading the subscription body. One HttpClient shares one CookieContainer
 * with the SessionStore. The store's saved cookie seeds the jar on construction, and after login,
 * poll, /me and cabinet calls PersistCookieFromJar copies the session cookie back and saves it.
 * Successful logins and /me checks also write the account email and id into the store. Server-side
 * failures come back as string codes ("bad_response", "http_<status>" or the server's own "error")
 * inside tuples or ActionResult. FetchSubscriptionBodyAsync instead throws on a non-success
 * status.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using CyviFen.Client.Models;

namespace CyviFen.Client.Services;

/// <summary>
/// One instance holds a single HttpClient and cookie jar for one Origin, and every request path
/// below is relative and resolves against that origin.
/// </summary>
public sealed class CabinetApiClient : IDisposable
{
    public const string DefaultOrigin = "https://panel.example";
    /// <summary>
    /// Name of the session cookie that is read from and written to the jar; the server must set a
    /// cookie with exactly this name for PersistCookieFromJar to pick it up.
    /// </summary>
    public const string CookieName = "zet_sess";

    readonly HttpClient _http;
    /// <summary>
    /// This is the same container the handler uses, so cookies set by any response land here and
    /// can be read back or expired by LogoutAsync.
    /// </summary>
    readonly CookieContainer _cookies;
    /// <summary>
    /// Shared with the caller: this class writes CookieValue, Email and AccountId into it and calls
    /// Save after each change.
    /// </summary>
    readonly SessionStore _session;
    readonly JsonSerializerOptions _json = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
    };

    /// <summary>
    /// Origin without a trailing slash; it serves both as the base address and as the URI key for
    /// cookie lookups, so both always agree.
    /// </summary>
    public string Origin { get; }

    public CabinetApiClient(SessionStore session, string? origin = null)
    {
        _session = session;
        Origin = (origin ?? LocalTestOrigin() ?? DefaultOrigin).TrimEnd('/');
        _cookies = new CookieContainer();
        // A saved cookie value is re-seeded into the jar so requests resume the previous session
        // without logging in again; a blank value starts with an empty jar.
        if (!string.IsNullOrWhiteSpace(session.CookieValue))
            _cookies.Add(new Uri(Origin), new Cookie(CookieName, session.CookieValue));

        var handler = new HttpClientHandler
        {
            CookieContainer = _cookies,
            UseCookies = true,
            AutomaticDecompression = DecompressionMethods.All,
        };
        // BaseAddress gets exactly one trailing slash so relative paths such as "api/web/me"
        // append to the origin rather than replacing its last segment. The 60-second timeout
        // covers every request; SendJsonAsync narrows it further.
        _http = new HttpClient(handler)
        {
            BaseAddress = new Uri(Origin + "/"),
            Timeout = TimeSpan.FromSeconds(60),
        };
        _http.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", "CyviFen-Windows/0.1");
        _http.DefaultRequestHeaders.TryAddWithoutValidation("Accept", "application/json, text/plain, */*");
    }

    static string? LocalTestOrigin()
    {
        // Only loopback http origins are accepted from the environment variable; any other value,
        // including https or a remote host, yields null so the constructor falls through to
        // DefaultOrigin.
        var v = Environment.GetEnvironmentVariable("CYVIFEN_API");
        return v is not null && (v.StartsWith("http://127.0.0.1:") || v.StartsWith("http://localhost:")) ? v : null;
    }

    public void Dispose() => _http.Dispose();

    /// <summary>POST /api/web/login — session cookie stored; account cached.</summary>
    public async Task<(bool ok, AccountInfo? account, string? error)> LoginAsync(
        string email,
        string password,
        CancellationToken ct = default)
    {
        var body = JsonSerializer.Serialize(new { email, password });
        using var content = new StringContent(body, Encoding.UTF8, "application/json");
        using var resp = await _http.PostAsync("api/web/login", content, ct);
        var json = await resp.Content.ReadAsStringAsync(ct);

        // The cookie is persisted before the body is inspected, so a session cookie set on the
        // response is saved even when the body is unreadable or reports failure.
        PersistCookieFromJar();

        using var doc = ParseOrNull(json);
        // Non-JSON bodies map to "bad_response" on a 2xx status and to "http_<code>" otherwise,
        // e.g. an HTML 502 page yields "http_502".
        if (doc is null) return (false, null, resp.IsSuccessStatusCode ? "bad_response" : $"http_{(int)resp.StatusCode}");
        var root = doc.RootElement;
        // Success needs both a 2xx status and an "ok" property that is true; when the body has no
        // "error", the status code string is used instead.
        if (!resp.IsSuccessStatusCode || !root.TryGetProperty("ok", out var okEl) || !okEl.GetBoolean())
        {
            var err = root.TryGetProperty("error", out var errEl) ? errEl.GetString() : $"http_{(int)resp.StatusCode}";
            return (false, null, err);
        }

        // The account object is required here, and GetProperty throws KeyNotFoundException when a
        // reply says ok without one. Email and id are cached in the session so later runs know who
        // is signed in.
        var account = ParseAccount(root.GetProperty("account"));
        _session.Email = account.Email;
        _session.AccountId = account.Id;
        _session.Save();
        return (true, account, null);
    }

    /// <summary>GET /api/web/me — validates cookie.</summary>
    public async Task<(bool ok, AccountInfo? account, string? error)> MeAsync(CancellationToken ct = default)
    {
        using var resp = await _http.GetAsync("api/web/me", ct);
        var json = await resp.Content.ReadAsStringAsync(ct);
        PersistCookieFromJar();

        // A 401 returns "unauthorized" before the body is parsed, which lets callers tell a
        // rejected cookie apart from other errors.
        if (resp.StatusCode == HttpStatusCode.Unauthorized)
            return (false, null, "unauthorized");

        using var doc = ParseOrNull(json);
        if (doc is null) return (false, null, resp.IsSuccessStatusCode ? "bad_response" : $"http_{(int)resp.StatusCode}");
        var root = doc.RootElement;
        if (!resp.IsSuccessStatusCode || !root.TryGetProperty("ok", out var okEl) || !okEl.GetBoolean())
        {
            var err = root.TryGetProperty("error", out var errEl) ? errEl.GetString() : $"http_{(int)resp.StatusCode}";
            return (false, null, err);
        }

        var account = ParseAccount(root.GetProperty("account"));
        _session.Email = account.Email;
        _session.AccountId = account.Id;
        _session.Save();
        return (true, account, null);
    }

    public async Task LogoutAsync(CancellationToken ct = default)
    {
        // The server call is best effort: any exception, including cancellation, is caught, and
        // the response status is ignored.
        try
        {
            // Tell the panel to drop the cabinet session.
            using var resp = await _http.PostAsync("api/web/logout", content: null, ct);
        }
        catch { /* network down — still clear locally */ }
        finally
        {
            // Clearing runs in finally so the local sign-out happens whether or not the server was
            // reached.
            _session.Clear();
            // Expire our cookie jar copy so the next run doesn't resend it.
            foreach (Cookie c in _cookies.GetCookies(new Uri(Origin)))
                c.Expired = true;
        }
    }

    // ── Telegram OAuth bridge ──

    /// POST /api/web/oauth/telegram/start → { code, bot_url, expires_in, poll_url }.
    public async Task<(bool ok, string? code, string? botUrl, string? pollUrl, string? error)> StartTelegramLoginAsync(CancellationToken ct = default)
    {
        // Unlike the login and poll methods, the start calls do not persist the cookie jar; the
        // later poll does.
        using var resp = await _http.PostAsync("api/web/oauth/telegram/start", content: null, ct);
        using var doc = ParseOrNull(await resp.Content.ReadAsStringAsync(ct));
        if (doc is null) return (false, null, null, null, resp.IsSuccessStatusCode ? "bad_response" : $"http_{(int)resp.StatusCode}");
        var root = doc.RootElement;
        if (!resp.IsSuccessStatusCode || !root.TryGetProperty("ok", out var okEl) || !okEl.GetBoolean())
        {
            var err = root.TryGetProperty("error", out var e) ? e.GetString() : $"http_{(int)resp.StatusCode}";
            return (false, null, null, null, err);
        }
        // code and bot_url are required once ok is true; poll_url is optional and comes back null
        // when absent.
        return (true, root.GetProperty("code").GetString(), root.GetProperty("bot_url").GetString(),
                root.TryGetProperty("poll_url", out var pu) ? pu.GetString() : null, null);
    }

    /// POST /api/web/oauth/desktop/start → { code, pair, url, expires_in }.
    public async Task<(bool ok, string? code, string? pair, string? authorizeUrl, string? error)>
        StartGoogleLoginAsync(CancellationToken ct = default)
    {
        using var resp = await _http.PostAsync("api/web/oauth/desktop/start", content: null, ct);
        var raw = await resp.Content.ReadAsStringAsync(ct);
        JsonDocument doc;
        // Parsed inline rather than through ParseOrNull, with the same outcome: a non-JSON body
        // becomes "bad_response" or "http_<code>".
        try { doc = JsonDocument.Parse(raw); }
        catch (JsonException) { return (false, null, null, null, resp.IsSuccessStatusCode ? "bad_response" : $"http_{(int)resp.StatusCode}"); }
        using (doc)
        {
            var root = doc.RootElement;
            if (!resp.IsSuccessStatusCode || !root.TryGetProperty("ok", out var okEl) || !okEl.GetBoolean())
            {
                var err = root.TryGetProperty("error", out var e) ? e.GetString() : $"http_{(int)resp.StatusCode}";
                return (false, null, null, null, err);
            }
            // code, pair and url are all required on success; a missing one throws
            // KeyNotFoundException rather than returning an error tuple.
            return (true, root.GetProperty("code").GetString(), root.GetProperty("pair").GetString(),
                    root.GetProperty("url").GetString(), null);
        }
    }

    /// GET /api/web/oauth/desktop/poll?code= until the bridge returns an account.
    public Task<(bool ok, AccountInfo? account, string? status, string? error)> PollGoogleLoginAsync(
        string code, CancellationToken ct = default)
        => PollLoginAsync("api/web/oauth/desktop/poll", code, ct);

    /// GET /api/web/oauth/telegram/poll?code= until the bridge returns an account.
    public Task<(bool ok, AccountInfo? account, string? status, string? error)> PollTelegramLoginAsync(string code, CancellationToken ct = default)
        => PollLoginAsync("api/web/oauth/telegram/poll", code, ct);

    /// <summary>
    /// Shared by both poll wrappers. Each call makes a single request, so the caller repeats it
    /// until ok is true or a non-pending error arrives.
    /// </summary>
    async Task<(bool ok, AccountInfo? account, string? status, string? error)> PollLoginAsync(string path, string code, CancellationToken ct)
    {
        // The code is percent-escaped so characters such as '+' or '&' survive in the query
        // string.
        using var resp = await _http.GetAsync(path + "?code=" + Uri.EscapeDataString(code), ct);
        var json = await resp.Content.ReadAsStringAsync(ct);
        PersistCookieFromJar();
        using var doc = ParseOrNull(json);
        if (doc is null) return (false, null, null, resp.IsSuccessStatusCode ? "bad_response" : $"http_{(int)resp.StatusCode}");
        var root = doc.RootElement;
        var status = root.TryGetProperty("status", out var st) ? st.GetString() : null;
        // The pending flag is checked before ok, and the HTTP status is never consulted once the
        // body parses; a pending reply returns no error, with status defaulting to "pending".
        if (root.TryGetProperty("pending", out var pd) && pd.GetBoolean())
            return (false, null, status ?? "pending", null);
        if (!root.TryGetProperty("ok", out var okEl) || !okEl.GetBoolean())
        {
            // Error precedence is the server's "error", then its "status", then "oauth"; e.g.
            // {"ok":false,"status":"expired"} returns error "expired".
            var err = root.TryGetProperty("error", out var e) ? e.GetString() : status ?? "oauth";
            return (false, null, status, err);
        }
        if (!root.TryGetProperty("account", out var accEl))
            return (false, null, status, "no_account");
        var account = ParseAccount(accEl);
        _session.Email = account.Email;
        _session.AccountId = account.Id;
        _session.Save();
        // Status is reported as "ok" whatever the server's own status field said.
        return (true, account, "ok", null);
    }

    /// Downloads the subscription body, always sending this device's
    /// identity headers along with the request.
    public async Task<string> FetchSubscriptionBodyAsync(string subscriptionUrl, CancellationToken ct = default)
    {
        // An absolute URL is used as given and BaseAddress is ignored; a relative one resolves
        // against Origin.
        using var req = new HttpRequestMessage(HttpMethod.Get, subscriptionUrl);
        var hwid = DeviceIdentity.GetHwid();
        // The same hardware id goes out under both x-hwid and X-Device-ID. TryAddWithoutValidation
        // skips header-format checks, and its result is discarded.
        _ = req.Headers.TryAddWithoutValidation("x-hwid", hwid);
        _ = req.Headers.TryAddWithoutValidation("X-Device-ID", hwid);
        _ = req.Headers.TryAddWithoutValidation("x-device-os", "windows");
        _ = req.Headers.TryAddWithoutValidation("x-ver-os", Environment.OSVersion.Version.ToString());
        _ = req.Headers.TryAddWithoutValidation("x-device-model", "CyviFen-Windows");
        using var resp = await _http.SendAsync(req, ct);
        // Unlike the other calls, a non-2xx status throws HttpRequestException instead of
        // returning an error value.
        resp.EnsureSuccessStatusCode();
        return await resp.Content.ReadAsStringAsync(ct);
    }

    // ── Cabinet ──────────────────────────────────────────────

    async Task<(JsonElement root, int status)> SendJsonAsync(
        HttpMethod method, string path, object? body, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(method, path);
        // GET requests carry no body; every other method sends JSON, and a null body is serialized
        // as an empty object {}.
        if (method != HttpMethod.Get)
            req.Content = new StringContent(JsonSerializer.Serialize(body ?? new { }), Encoding.UTF8,
                                            "application/json");
        // Ограничиваем ожидание ответа: при долгом/неответившем панели запрос
        // не должен вешать диалог навечно — через 25 с "не отвечает"
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The linked source also follows the caller's token, so either the caller's cancellation
        // or the 25-second limit aborts the send.
        linked.CancelAfter(TimeSpan.FromSeconds(25));
        using var resp = await _http.SendAsync(req, linked.Token);
        // The body is read with the caller's token only. The 25-second limit covers SendAsync,
        // which with default options already buffers the body.
        var raw = await resp.Content.ReadAsStringAsync(ct);

        PersistCookieFromJar();
        JsonDocument doc;
        try
        {
            doc = JsonDocument.Parse(raw);
        }
        catch (JsonException)
        {
            // Non-JSON replies are replaced by a synthetic failure so callers always get an object
            // root. For example, an empty 503 body becomes {"ok":false,"error":"http_503"}, and a
            // 200 with a non-JSON body gives "http_200".
            doc = JsonDocument.Parse($"{{\"ok\":false,\"error\":\"http_{(int)resp.StatusCode}\"}}");
        }
        using (doc)
            return (doc.RootElement.Clone(), (int)resp.StatusCode);
    }

    static ActionResult ToResult(JsonElement root)
    {
        // Only a literal JSON true counts as ok, so the string "true" or the number 1 is failure.
        // A failure with no string error becomes "error", and success always carries a null error.
        var ok = root.TryGetProperty("ok", out var okEl) && okEl.ValueKind == JsonValueKind.True;
        string? err = root.TryGetProperty("error", out var errEl) && errEl.ValueKind == JsonValueKind.String
            ? errEl.GetString() : null;
        return new ActionResult(ok, ok ? null : (err ?? "error"));
    }

    static ReferralInfo? ParseReferral(JsonElement root)
    {
        // Returns null when the reply has no referral object, so callers can tell an absent block
        // from one with zero counts.
        if (!root.TryGetProperty("referral", out var r) || r.ValueKind != JsonValueKind.Object)
            return null;
        // Missing or non-numeric counters read as 0; GetInt32 still throws on numbers with a
        // fraction or outside the int range.
        int IntOrZero(string n) => r.TryGetProperty(n, out var e) && e.ValueKind == JsonValueKind.Number ? e.GetInt32() : 0;
        return new ReferralInfo
        {
            Promo = r.TryGetProperty("promo", out var pr) ? pr.GetString() ?? "" : "",
            BonusDays = IntOrZero("bonus_days"),
            Invited = IntOrZero("invited"),
            Rewarded = IntOrZero("rewarded"),
            CardSumRub = IntOrZero("card_sum_rub"),
        };
    }

    /// GET /api/web/me — account + tariffs + card flag + referral.
    public async Task<(CabinetData? data, string? error)> GetCabinetAsync(CancellationToken ct = default)
    {
        var (root, status) = await SendJsonAsync(HttpMethod.Get, "api/web/me", null, ct);
        var r = ToResult(root);
        // A 401 is reported as "unauthorized" whatever the body says; other failures pass the
        // server's error through.
        if (!r.Ok)
            return (null, status == (int)HttpStatusCode.Unauthorized ? "unauthorized" : r.Error);

        var plans = new List<PlanInfo>();
        // A missing or non-array plans field yields an empty list. Within each plan only code is
        // required: title, days and rub default to empty or 0, and save_payment_method counts only
        // when literally true.
        if (root.TryGetProperty("plans", out var plansEl) && plansEl.ValueKind == JsonValueKind.Array)
            foreach (var p in plansEl.EnumerateArray())
                plans.Add(new PlanInfo(
                    p.GetProperty("code").GetString() ?? "",
                    p.TryGetProperty("title", out var t) ? t.GetString() ?? "" : "",
                    p.TryGetProperty("days", out var d) ? d.GetInt32() : 0,
                    p.TryGetProperty("rub", out var rb) ? rb.GetInt32() : 0,
                    // свойства CabinetPlan панели: описание + способ оплат + цена автопродления
                    p.TryGetProperty("description", out var pd) ? pd.GetString() : null,
                    p.TryGetProperty("save_payment_method", out var sp) && sp.ValueKind == JsonValueKind.True,
                    p.TryGetProperty("recurring_rub", out var rc) && rc.ValueKind == JsonValueKind.Number ? rc.GetInt32() : 0));

        // account is required here as in LoginAsync; card_enabled counts only when literally true,
        // and Referral may be null.
        return (new CabinetData
        {
            Account = ParseAccount(root.GetProperty("account")),
            Plans = plans,
            CardEnabled = root.TryGetProperty("card_enabled", out var ce) && ce.ValueKind == JsonValueKind.True,
            Referral = ParseReferral(root),
        }, null);
    }

    /// POST /api/web/promo/apply — activate a promo code.
    public async Task<(ActionResult result, ReferralInfo? referral)> ApplyPromoAsync(string code, CancellationToken ct = default)
    {
        var (root, _) = await SendJsonAsync(HttpMethod.Post, "api/web/promo/apply", new { code }, ct);
        // The referral block is parsed even on failure, so a rejected code still returns referral
        // data if the server included it.
        return (ToResult(root), ParseReferral(root));
    }

    /// POST /api/web/promo/set — set my own promo code.
    public async Task<(ActionResult result, ReferralInfo? referral)> SetMyPromoAsync(string code, CancellationToken ct = default)
    {
        var (root, _) = await SendJsonAsync(HttpMethod.Post, "api/web/promo/set", new { code }, ct);
        return (ToResult(root), ParseReferral(root));
    }

    /// POST /api/web/sub/cancel — cancel auto-renewal.
    public async Task<ActionResult> CancelAutoRenewAsync(CancellationToken ct = default)
    {
        var (root, _) = await SendJsonAsync(HttpMethod.Post, "api/web/sub/cancel", new { }, ct);
        return ToResult(root);
    }

    /// GET /api/web/devices — connected devices and the device limit.
    public async Task<(DevicesData? data, string? error)> GetDevicesAsync(CancellationToken ct = default)
    {
        var (root, _) = await SendJsonAsync(HttpMethod.Get, "api/web/devices", null, ct);
        var r = ToResult(root);
        if (!r.Ok) return (null, r.Error);
        return (ParseDevices(root), null);
    }

    static DevicesData ParseDevices(JsonElement root)
    {
        var list = new List<DeviceInfo>();
        // A missing or non-array hwid_devices gives an empty list. A device with no id gets 0, and
        // string fields that are missing or not strings become empty.
        if (root.TryGetProperty("hwid_devices", out var devs) && devs.ValueKind == JsonValueKind.Array)
            foreach (var d in devs.EnumerateArray())
            {
                string StringOrEmpty(string n) => d.TryGetProperty(n, out var e) && e.ValueKind == JsonValueKind.String
                    ? e.GetString() ?? "" : "";
                list.Add(new DeviceInfo(
                    d.TryGetProperty("id", out var id) ? id.GetInt64() : 0,
                    StringOrEmpty("name"), StringOrEmpty("platform"), StringOrEmpty("platform_label"), StringOrEmpty("model"),
                    StringOrEmpty("os_version"),
                    d.TryGetProperty("online", out var on) && on.ValueKind == JsonValueKind.True,
                    StringOrEmpty("last_label")));
            }
        // device_limit falls back to 5 when absent or not a number; need_telegram counts only when
        // literally true.
        return new DevicesData
        {
            Limit = root.TryGetProperty("device_limit", out var lim) && lim.ValueKind == JsonValueKind.Number
                ? lim.GetInt32() : 5,
            Devices = list,
            SubscriptionUrl = root.TryGetProperty("subscription_url", out var su) ? su.GetString() : null,
            NeedTelegram = root.TryGetProperty("need_telegram", out var nt)
                && nt.ValueKind == JsonValueKind.True,
        };
    }

    /// POST /api/web/hwid/remove — drop one device (frees a slot).
    public async Task<(ActionResult result, DevicesData? data)> RemoveDeviceAsync(long id, CancellationToken ct = default)
    {
        var (root, _) = await SendJsonAsync(HttpMethod.Post, "api/web/hwid/remove", new { id }, ct);
        var r = ToResult(root);
        // The refreshed device list is parsed only on success; a failed removal returns null data
        // alongside the error.
        return (r, r.Ok ? ParseDevices(root) : null);
    }

    /// POST /api/web/hwid/remove_all — drop every device.
    public async Task<(ActionResult result, DevicesData? data)> RemoveAllDevicesAsync(CancellationToken ct = default)
    {
        var (root, _) = await SendJsonAsync(HttpMethod.Post, "api/web/hwid/remove_all", new { }, ct);
        var r = ToResult(root);
        return (r, r.Ok ? ParseDevices(root) : null);
    }

    /// <summary>
    /// Looks the cookie up by Origin, so it finds the session cookie only if the server scoped it
    /// to that host and path. GetCookies skips expired cookies, and a blank or absent cookie leaves
    /// the stored value untouched; Save runs only when a value is copied.
    /// </summary>
    void PersistCookieFromJar()
    {
        var cookie = _cookies.GetCookies(new Uri(Origin))[CookieName];
        if (cookie is not null && !string.IsNullOrWhiteSpace(cookie.Value))
        {
            _session.CookieValue = cookie.Value;
            _session.Save();
        }
    }

    /// <summary>null, если тело не JSON (страница ошибки прокси, пустой 5xx).</summary>
    static JsonDocument? ParseOrNull(string raw)
    {
        try { return JsonDocument.Parse(raw); }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Every field is optional: a missing id gives 0, telegram_id may be JSON null, badge defaults
    /// to "inactive", and missing booleans read as false. next_charge_at is read only when it is a
    /// string, while the other string fields throw if present with a value that is neither a string
    /// nor null.
    /// </summary>
    static AccountInfo ParseAccount(JsonElement el) => new()
    {
        Id = el.TryGetProperty("id", out var id) ? id.GetInt64() : 0,
        Email = el.TryGetProperty("email", out var email) ? email.GetString() : null,
        TelegramId = el.TryGetProperty("telegram_id", out var tg) && tg.ValueKind != JsonValueKind.Null
            ? tg.GetInt64()
            : null,
        Username = el.TryGetProperty("username", out var un) ? un.GetString() : null,
        Badge = el.TryGetProperty("badge", out var b) ? b.GetString() ?? "inactive" : "inactive",
        IsActive = el.TryGetProperty("is_active", out var ia) && ia.GetBoolean(),
        IsBanned = el.TryGetProperty("is_banned", out var ib) && ib.GetBoolean(),
        TelegramLinked = el.TryGetProperty("telegram_linked", out var tl) && tl.GetBoolean(),
        ExpiresAt = el.TryGetProperty("expires_at", out var exp) ? exp.GetString() : null,
        ExpiresLabel = el.TryGetProperty("expires_label", out var lbl) ? lbl.GetString() : null,
        SubActive = el.TryGetProperty("sub_active", out var sa) && sa.GetBoolean(),
        SubStatus = el.TryGetProperty("sub_status", out var sst) ? sst.GetString() : null,
        SubscriptionUrl = el.TryGetProperty("subscription_url", out var su) ? su.GetString() : null,
        SupportUrl = el.TryGetProperty("support_url", out var sup) ? sup.GetString() : null,
        NextChargeAt = el.TryGetProperty("next_charge_at", out var nc) && nc.ValueKind == JsonValueKind.String
            ? nc.GetString() : null,
    };
}
