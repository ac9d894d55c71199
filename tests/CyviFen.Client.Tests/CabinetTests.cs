/*
 * Drives the cabinet client end to end against a panel web app started in this process on a
 * loopback port: password, Telegram and Google sign-in, logout, the cabinet view, promo codes,
 * auto-renew cancellation and device registration through subscription downloads. xUnit builds a
 * new instance for each test. InitializeAsync therefore starts a new panel and client per test,
 * with the session persisted to this instance's temp file, and DisposeAsync disposes the client,
 * stops the panel and deletes that file. Extra clients and stores open the same file, so a saved
 * cookie carries across instances.
 */
using CyviFen.Client.Services;
using CyviFen.Panel;
using Microsoft.AspNetCore.Builder;

namespace CyviFen.Client.Tests;

/// <summary>Each cabinet job through CabinetApiClient against the panel stand-in, started in-process.</summary>
public sealed class CabinetTests : IAsyncLifetime
{
    WebApplication _panel = null!;
    /// <summary>
    /// The Guid in the name keeps concurrently running test instances from sharing one session
    /// file.
    /// </summary>
    readonly string _sessionFile = Path.Combine(Path.GetTempPath(), $"cyvifen-session-{Guid.NewGuid():N}.json");
    CabinetApiClient _api = null!;

    public async Task InitializeAsync()
    {
        // Port 0 lets the OS pick a free port, and the panel's Urls reports the address it
        // actually bound once started.
        _panel = PanelApp.Build(["--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning"]);
        await _panel.StartAsync();
        // The client is built only after StartAsync, because NewClient reads the bound URL from
        // the running panel.
        _api = NewClient();
    }

    public async Task DisposeAsync()
    {
        _api.Dispose();
        await _panel.DisposeAsync();
        File.Delete(_sessionFile);
    }

    /// <summary>
    /// Each call makes a new SessionStore over the same file, so the new client loads whatever
    /// cookie an earlier client saved there.
    /// </summary>
    CabinetApiClient NewClient() => new(new SessionStore(_sessionFile), _panel.Urls.First());

    /// <summary>
    /// The defaults are the account that the login test sees as Id 1, which most tests act as.
    /// </summary>
    Task SignInAsync(string email = "anna@example.com", string password = "anna-pass-1") => _api.LoginAsync(email, password);

    /// <summary>
    /// A bare HttpClient carries no session cookie; it plays the user's browser opening a confirm
    /// page.
    /// </summary>
    static async Task<string> Browse(string url)
    {
        using var browser = new HttpClient();
        return await browser.GetStringAsync(url);
    }

    [Fact]
    public async Task LoginKeepsTheSessionAndShowsTheServersErrors()
    {
        // Server error codes come back unchanged in the error element of the result tuple.
        Assert.Equal("invalid_credentials", (await _api.LoginAsync("anna@example.com", "wrong")).error);
        Assert.Equal("missing_credentials", (await _api.LoginAsync("", "anna-pass-1")).error);

        var (ok, account, _) = await _api.LoginAsync("anna@example.com", "anna-pass-1");
        Assert.True(ok);
        Assert.Equal(1, account!.Id);

        // A restarted app: a new store reads the saved cookie, a new client sends it.
        using var restarted = NewClient();
        // MeAsync on the fresh client succeeds only if the cookie was written to the file by the
        // first client's login.
        var me = await restarted.MeAsync();
        Assert.True(me.ok);
        Assert.Equal("anna@example.com", me.account!.Email);
    }

    [Fact]
    public async Task LogoutEndsTheSession()
    {
        await SignInAsync();
        await _api.LogoutAsync();

        // A new store reading the file finds no cookie, so logout clears the persisted value as
        // well as the in-memory one.
        Assert.Null(new SessionStore(_sessionFile).CookieValue);
        Assert.Equal("unauthorized", (await _api.MeAsync()).error);
        Assert.Equal("unauthorized", (await _api.GetCabinetAsync()).error);
    }

    [Fact]
    public async Task TelegramSignInWaitsForTheConfirmPage()
    {
        var (ok, code, botUrl, _, _) = await _api.StartTelegramLoginAsync();
        Assert.True(ok);
        // Before anyone opens the bot link, polling reports a pending status.
        Assert.Equal("pending", (await _api.PollTelegramLoginAsync(code!)).status);

        // Opening the bot URL stands for the user confirming in Telegram; the next poll then
        // completes sign-in and stores the session, which MeAsync proves.
        await Browse(botUrl!);
        var poll = await _api.PollTelegramLoginAsync(code!);
        Assert.True(poll.ok);
        Assert.Equal(100500, poll.account!.TelegramId);
        Assert.True((await _api.MeAsync()).ok);
        // The code is single-use: once sign-in has completed, polling it again gives unknown_code.
        Assert.Equal("unknown_code", (await _api.PollTelegramLoginAsync(code!)).error);
    }

    [Fact]
    public async Task GoogleSignInWaitsForTheConfirmPage()
    {
        var (ok, code, pair, url, _) = await _api.StartGoogleLoginAsync();
        Assert.True(ok);
        Assert.Equal("pending", (await _api.PollGoogleLoginAsync(code!)).status);

        // The confirm page takes the email as a query parameter, and its HTML must show the
        // pairing value returned by the start call.
        Assert.Contains(pair!, await Browse(url + "?email=boris@example.com"));
        var poll = await _api.PollGoogleLoginAsync(code!);
        Assert.True(poll.ok);
        Assert.Equal("boris@example.com", poll.account!.Email);
        // Google sign-in also saves the account email in the session file, read back here through
        // a separate store.
        Assert.Equal("boris@example.com", new SessionStore(_sessionFile).Email);
    }

    [Fact]
    public async Task CabinetShowsAccountPlansAndReferral()
    {
        await SignInAsync();
        var (data, error) = await _api.GetCabinetAsync();

        Assert.Null(error);
        Assert.Equal("anna@example.com", data!.Account.Email);
        Assert.True(data.Account.SubActive);
        Assert.False(string.IsNullOrEmpty(data.Account.ExpiresLabel));
        Assert.NotNull(data.Account.NextChargeAt);
        // The subscription URL is built on the panel's own base address.
        Assert.StartsWith(_panel.Urls.First(), data.Account.SubscriptionUrl);
        // Plans arrive month first, then year, and the first costs 199.
        Assert.Equal(["month", "year"], data.Plans.Select(p => p.Code));
        Assert.Equal(199, data.Plans[0].Rub);
        Assert.True(data.CardEnabled);
        Assert.Equal("ANNA2026", data.Referral!.Promo);
    }

    [Fact]
    public async Task PromoCodesApplyOnceAndSetOnlyWhenFree()
    {
        await SignInAsync("boris@example.com", "boris-pass-2");
        Assert.Equal("promo_not_found", (await _api.ApplyPromoAsync("NOSUCH")).result.Error);
        // Boris may not apply his own code.
        Assert.Equal("own_promo", (await _api.ApplyPromoAsync("BORIS")).result.Error);

        // The lower-case spelling still applies Anna's code, so the lookup ignores case.
        var (applied, _) = await _api.ApplyPromoAsync("anna2026");
        Assert.True(applied.Ok);
        Assert.Equal("active", (await _api.GetCabinetAsync()).data!.Account.Badge);
        // A second application is refused even with the exact spelling.
        Assert.Equal("promo_already_applied", (await _api.ApplyPromoAsync("ANNA2026")).result.Error);

        // Setting a personal code fails when another account holds it or when it has characters
        // the server rejects.
        Assert.Equal("promo_taken", (await _api.SetMyPromoAsync("ANNA2026")).result.Error);
        Assert.Equal("invalid_promo", (await _api.SetMyPromoAsync("no!")).result.Error);
        var (set, referral) = await _api.SetMyPromoAsync("Boris77");
        Assert.True(set.Ok);
        // The new code is returned with the casing as typed.
        Assert.Equal("Boris77", referral!.Promo);

        await _api.LogoutAsync();
        await SignInAsync();
        // Back as Anna, Boris's use of her code counts as one invitation.
        Assert.Equal(1, (await _api.GetCabinetAsync()).data!.Referral!.Invited);
    }

    [Fact]
    public async Task CancelAutoRenewTurnsTheSubscriptionOff()
    {
        await SignInAsync();
        Assert.True((await _api.CancelAutoRenewAsync()).Ok);

        var account = (await _api.GetCabinetAsync()).data!.Account;
        Assert.False(account.SubActive);
        Assert.Null(account.NextChargeAt);
        // Cancelling again fails, because the subscription is no longer active.
        Assert.Equal("no_active_subscription", (await _api.CancelAutoRenewAsync()).Error);
    }

    [Fact]
    public async Task SubscriptionRegistersThisDeviceWhichCanBeRemoved()
    {
        await SignInAsync();
        var url = (await _api.GetCabinetAsync()).data!.Account.SubscriptionUrl!;

        // Downloading the body through the client returns the servers and also registers this
        // machine as a device, as the list right after shows.
        var sub = SubscriptionParser.Parse(await _api.FetchSubscriptionBodyAsync(url));
        Assert.Equal(2, sub.Endpoints.Count);
        Assert.Equal("6f1c2a3e-1b2c-4d5e-8f90-a1b2c3d4e5f6", sub.Endpoints[0].Uuid);
        Assert.Equal("Германия", sub.Endpoints[0].Remark);

        var (devices, _) = await _api.GetDevicesAsync();
        var device = Assert.Single(devices!.Devices);
        Assert.Equal("windows", device.Platform);
        // This account may have three devices and needs no Telegram link.
        Assert.Equal(3, devices.Limit);
        Assert.False(devices.NeedTelegram);

        // Adding 100 to the only id gives an id no device has.
        Assert.Equal("device_not_found", (await _api.RemoveDeviceAsync(device.Id + 100)).result.Error);
        var (removed, left) = await _api.RemoveDeviceAsync(device.Id);
        Assert.True(removed.Ok);
        Assert.Empty(left!.Devices);

        // The same device id on every download: one device, not two.
        await _api.FetchSubscriptionBodyAsync(url);
        await _api.FetchSubscriptionBodyAsync(url);
        // Removal does not block the device; the next download registers it again.
        Assert.Single((await _api.GetDevicesAsync()).data!.Devices);
        var (all, none) = await _api.RemoveAllDevicesAsync();
        Assert.True(all.Ok);
        Assert.Empty(none!.Devices);
    }
}
