// Stand-in for the provider's panel, which can't be had here: the cabinet API that
// CabinetApiClient calls, the subscription it downloads, and plain confirm pages in place of
// the Telegram bot and Google sign-in. State lives in memory; every answer is made from it.
// Start: dotnet run --project stubs/Panel -- --urls http://127.0.0.1:5080
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

CyviFen.Panel.PanelApp.Build(args).Run();

namespace CyviFen.Panel
{
    public sealed class Account
    {
        public long Id;
        public string Email = "", Password = "", Token = "", Uuid = "", Promo = "";
        public string? Username;
        public long? TelegramId;
        public DateTime Expires;
        public bool SubActive, PromoApplied;
        public string SubStatus = "none";
        public DateTime? NextCharge;
        public int DeviceLimit = 3, Invited, Rewarded, CardSumRub;
        public List<Device> Devices = new();
    }

    public sealed class Device
    {
        public long Id;
        public string Hwid = "", Platform = "", Model = "", OsVersion = "";
        public DateTime LastSeen;
    }

    /// <summary>A sign-in started in the app and waiting for its confirm page.</summary>
    sealed record PendingLogin(string Kind, string Pair, DateTime Expires)
    {
        public long? AccountId { get; set; }
    }

    sealed record Credentials(string? Email, string? Password);

    public static class PanelApp
    {
        const string Cookie = "zet_sess";
        const int BonusDays = 7;

        static readonly object[] Plans =
        {
            new { code = "month", title = "Месяц", days = 30, rub = 199, description = "Доступ на 30 дней", save_payment_method = true, recurring_rub = 199 },
            new { code = "year", title = "Год", days = 365, rub = 1790, description = "Доступ на год со скидкой", save_payment_method = false, recurring_rub = 0 },
        };

        static readonly (string Country, string Host, string PublicKey, string ShortId)[] Servers =
        {
            ("Германия", "de.vpn.example", "kN3uRRwFPmE2rFqL7N5qWq0oV1Y8c0eYk4tXhH9cG2s", "a1b2c3d4"),
            ("Нидерланды", "nl.vpn.example", "Zq8m0Xv5bT1cW3yL9pR2nK6dF4gH7jS0uE1aQ5oI3Mk", "0f1e2d3c"),
        };

        public static WebApplication Build(string[] args)
        {
            var app = WebApplication.CreateBuilder(args).Build();
            var gate = new object();
            var now = DateTime.UtcNow;
            var accounts = new List<Account>
            {
                new() { Id = 1, Email = "anna@example.com", Password = "anna-pass-1", Username = "anna", TelegramId = 100500,
                        Expires = now.AddDays(30), SubActive = true, SubStatus = "active", NextCharge = now.AddDays(30),
                        Token = "tok-anna", Uuid = "6f1c2a3e-1b2c-4d5e-8f90-a1b2c3d4e5f6", Promo = "ANNA2026" },
                new() { Id = 2, Email = "boris@example.com", Password = "boris-pass-2", Expires = now.AddDays(-1),
                        Token = "tok-boris", Uuid = "0c9d8e7f-6a5b-4c3d-9e2f-102938475601", Promo = "BORIS", DeviceLimit = 2 },
            };
            var sessions = new Dictionary<string, long>();
            var logins = new Dictionary<string, PendingLogin>();
            long nextDeviceId = 1;

            string Origin(HttpContext ctx) => $"{ctx.Request.Scheme}://{ctx.Request.Host}";
            IResult Fail(string error, int status = 400) => Results.Json(new { ok = false, error }, statusCode: status);
            Account? Me(HttpContext ctx) =>
                ctx.Request.Cookies.TryGetValue(Cookie, out var sid) && sid is not null && sessions.TryGetValue(sid, out var id)
                    ? accounts.Find(a => a.Id == id) : null;

            object AccountJson(Account a, HttpContext ctx) => new
            {
                id = a.Id, email = a.Email, telegram_id = a.TelegramId, username = a.Username,
                is_active = a.Expires > DateTime.UtcNow, is_banned = false, telegram_linked = a.TelegramId is not null,
                expires_at = a.Expires.ToString("o"), expires_label = a.Expires.ToLocalTime().ToString("dd.MM.yyyy"),
                badge = a.Expires <= DateTime.UtcNow ? "inactive" : a.SubActive ? "subscription" : "active",
                sub_active = a.SubActive, sub_status = a.SubStatus,
                subscription_url = $"{Origin(ctx)}/sub/{a.Token}", support_url = $"{Origin(ctx)}/support",
                next_charge_at = a.NextCharge?.ToString("o"),
            };
            object Referral(Account a) => new
            {
                promo = a.Promo, bonus_days = BonusDays, invited = a.Invited, rewarded = a.Rewarded, card_sum_rub = a.CardSumRub,
            };
            IResult Devices(Account a, HttpContext ctx) => Results.Json(new
            {
                ok = true,
                hwid_devices = a.Devices.Select(d => new
                {
                    id = d.Id, name = d.Model, platform = d.Platform,
                    platform_label = d.Platform.Length > 0 ? char.ToUpper(d.Platform[0]) + d.Platform[1..] : "",
                    model = d.Model, os_version = d.OsVersion, online = DateTime.UtcNow - d.LastSeen < TimeSpan.FromMinutes(5),
                    last_label = d.LastSeen.ToLocalTime().ToString("dd.MM.yyyy HH:mm"),
                }),
                device_limit = a.DeviceLimit, subscription_url = $"{Origin(ctx)}/sub/{a.Token}", need_telegram = a.TelegramId is null,
            });
            IResult SignIn(Account a, HttpContext ctx)
            {
                var sid = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
                sessions[sid] = a.Id;
                ctx.Response.Cookies.Append(Cookie, sid, new CookieOptions { HttpOnly = true, Path = "/" });
                return Results.Json(new { ok = true, account = AccountJson(a, ctx) });
            }
            // Cabinet endpoints answer 401 without a session.
            void Cabinet(string method, string path, Func<Account, HttpContext, JsonElement?, IResult> handle) =>
                app.MapMethods(path, new[] { method }, async (HttpContext ctx) =>
                {
                    JsonElement? body = ctx.Request.ContentLength > 0 ? await ctx.Request.ReadFromJsonAsync<JsonElement>() : null;
                    lock (gate)
                        return Me(ctx) is { } me ? handle(me, ctx, body) : Fail("unauthorized", 401);
                });

            app.MapPost("/api/web/login", (Credentials c, HttpContext ctx) =>
            {
                lock (gate)
                {
                    if (string.IsNullOrWhiteSpace(c.Email) || string.IsNullOrEmpty(c.Password))
                        return Fail("missing_credentials");
                    var a = accounts.Find(x => x.Email.Equals(c.Email.Trim(), StringComparison.OrdinalIgnoreCase));
                    return a is not null && a.Password == c.Password ? SignIn(a, ctx) : Fail("invalid_credentials", 401);
                }
            });
            app.MapPost("/api/web/logout", (HttpContext ctx) =>
            {
                lock (gate)
                    if (ctx.Request.Cookies.TryGetValue(Cookie, out var sid) && sid is not null)
                        sessions.Remove(sid);
                ctx.Response.Cookies.Delete(Cookie);
                return Results.Json(new { ok = true });
            });

            // Telegram and Google: the app starts, opens the confirm page, and polls.
            IResult Start(string kind, HttpContext ctx)
            {
                var code = Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant();
                var pair = RandomNumberGenerator.GetInt32(100000, 1000000).ToString();
                lock (gate)
                    logins[code] = new PendingLogin(kind, pair, DateTime.UtcNow.AddMinutes(5));
                var confirm = $"{Origin(ctx)}/confirm/{code}";
                return kind == "telegram"
                    ? Results.Json(new { ok = true, code, bot_url = confirm, expires_in = 300, poll_url = $"{Origin(ctx)}/api/web/oauth/telegram/poll?code={code}" })
                    : Results.Json(new { ok = true, code, pair, url = confirm, expires_in = 300 });
            }
            IResult Poll(string kind, string? code, HttpContext ctx)
            {
                lock (gate)
                {
                    if (code is null || !logins.TryGetValue(code, out var login) || login.Kind != kind)
                        return Fail("unknown_code", 404);
                    if (login.Expires < DateTime.UtcNow)
                    {
                        logins.Remove(code);
                        return Fail("expired", 410);
                    }
                    if (login.AccountId is not { } id)
                        return Results.Json(new { pending = true, status = "pending" });
                    logins.Remove(code);
                    return SignIn(accounts.Find(a => a.Id == id)!, ctx);
                }
            }
            app.MapPost("/api/web/oauth/telegram/start", (HttpContext ctx) => Start("telegram", ctx));
            app.MapPost("/api/web/oauth/desktop/start", (HttpContext ctx) => Start("google", ctx));
            app.MapGet("/api/web/oauth/telegram/poll", (string? code, HttpContext ctx) => Poll("telegram", code, ctx));
            app.MapGet("/api/web/oauth/desktop/poll", (string? code, HttpContext ctx) => Poll("google", code, ctx));
            // The plain stand-in for the Telegram bot and the Google consent page.
            app.MapGet("/confirm/{code}", (string code, string? email) =>
            {
                lock (gate)
                {
                    if (!logins.TryGetValue(code, out var login))
                        return Results.NotFound();
                    var a = login.Kind == "telegram"
                        ? accounts.Find(x => x.TelegramId is not null)!
                        : accounts.Find(x => x.Email.Equals(email, StringComparison.OrdinalIgnoreCase)) ?? accounts[0];
                    login.AccountId = a.Id;
                    return Results.Content($"Вход подтверждён ({login.Kind}, код {login.Pair}): {a.Email}. Вернитесь в приложение.");
                }
            });

            Cabinet("GET", "/api/web/me", (me, ctx, _) => Results.Json(new
            {
                ok = true, account = AccountJson(me, ctx), plans = Plans, card_enabled = true, referral = Referral(me),
            }));
            Cabinet("POST", "/api/web/promo/apply", (me, ctx, body) =>
            {
                var code = body?.GetProperty("code").GetString()?.Trim() ?? "";
                var owner = accounts.Find(a => a.Promo.Equals(code, StringComparison.OrdinalIgnoreCase));
                if (owner is null) return Fail("promo_not_found");
                if (owner == me) return Fail("own_promo");
                if (me.PromoApplied) return Fail("promo_already_applied");
                me.PromoApplied = true;
                owner.Invited++;
                me.Expires = (me.Expires > DateTime.UtcNow ? me.Expires : DateTime.UtcNow).AddDays(BonusDays);
                return Results.Json(new { ok = true, referral = Referral(me) });
            });
            Cabinet("POST", "/api/web/promo/set", (me, ctx, body) =>
            {
                var code = body?.GetProperty("code").GetString()?.Trim() ?? "";
                if (!Regex.IsMatch(code, "^[A-Za-z0-9]{4,16}$")) return Fail("invalid_promo");
                if (accounts.Any(a => a != me && a.Promo.Equals(code, StringComparison.OrdinalIgnoreCase))) return Fail("promo_taken");
                me.Promo = code;
                return Results.Json(new { ok = true, referral = Referral(me) });
            });
            Cabinet("POST", "/api/web/sub/cancel", (me, ctx, _) =>
            {
                if (!me.SubActive) return Fail("no_active_subscription");
                me.SubActive = false;
                me.SubStatus = "canceled";
                me.NextCharge = null;
                return Results.Json(new { ok = true });
            });
            Cabinet("GET", "/api/web/devices", (me, ctx, _) => Devices(me, ctx));
            Cabinet("POST", "/api/web/hwid/remove", (me, ctx, body) =>
                me.Devices.RemoveAll(d => d.Id == body?.GetProperty("id").GetInt64()) > 0 ? Devices(me, ctx) : Fail("device_not_found"));
            Cabinet("POST", "/api/web/hwid/remove_all", (me, ctx, _) =>
            {
                me.Devices.Clear();
                return Devices(me, ctx);
            });

            // The subscription: the token names the account, x-hwid names the device.
            app.MapGet("/sub/{token}", (string token, HttpContext ctx) =>
            {
                var h = ctx.Request.Headers;
                string hwid = h["x-hwid"].ToString();
                lock (gate)
                {
                    var a = accounts.Find(x => x.Token == token);
                    if (a is null) return Results.NotFound();
                    if (hwid.Length == 0) return Results.BadRequest("x-hwid required");
                    var device = a.Devices.Find(d => d.Hwid == hwid);
                    if (device is null)
                    {
                        if (a.Devices.Count >= a.DeviceLimit) return Results.Text("device limit reached", statusCode: 403);
                        a.Devices.Add(device = new Device { Id = nextDeviceId++, Hwid = hwid });
                    }
                    device.Platform = h["x-device-os"].ToString();
                    device.OsVersion = h["x-ver-os"].ToString();
                    device.Model = h["x-device-model"].ToString();
                    device.LastSeen = DateTime.UtcNow;

                    var body = new StringBuilder($"#profile-title: CyviFen\n#support-url: {Origin(ctx)}/support\n");
                    foreach (var s in Servers)
                        body.Append($"vless://{a.Uuid}@{s.Host}:443?security=reality&sni=www.{s.Host}&fp=chrome&pbk={s.PublicKey}" +
                                    $"&sid={s.ShortId}&flow=xtls-rprx-vision&type=tcp#{Uri.EscapeDataString(s.Country)}\n");
                    // The panel itself stays reachable past the VPN.
                    var routing = JsonSerializer.Serialize(new { DirectSites = new[] { "domain:" + ctx.Request.Host.Host } });
                    body.Append("incy://routing/onadd/" + Convert.ToBase64String(Encoding.UTF8.GetBytes(routing)) + "\n");
                    return Results.Text(body.ToString());
                }
            });
            return app;
        }
    }
}
