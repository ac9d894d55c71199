/*
 * Runs the main window: a login view, a cabinet view with account, promo and device sections, and
 * the VPN connect button. On load it attaches to a VPN that is already running, then checks any
 * saved session cookie. A good session, or any finished login, leads to OpenCabinetAsync, which
 * refreshes the cabinet, downloads the subscription to fill the server list, then loads the
 * devices. Telegram and Google logins open a link in the browser and poll every 2 s through
 * PollLoginAsync; _pollCts lets a newer login silence the older poll. _subscriptionUrl, set on
 * each cabinet refresh and cleared on logout, is what the server list and Connect need, and VPN
 * state changes reach the window through ShowVpnState on the UI thread.
 */
using System;
using System.Diagnostics;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using CyviFen.Client.Models;
using CyviFen.Client.Services;

namespace CyviFen.Client
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The constructor reads the session file, so a login from an earlier run shows up in
        /// OnLoaded as a non-empty CookieValue.
        /// </summary>
        private readonly SessionStore _session = new();
        /// <summary>
        /// Assigned in the constructor because a field initializer cannot refer to the instance
        /// field _session.
        /// </summary>
        private readonly CabinetApiClient _api;
        private readonly VpnService _vpn = new();
        /// <summary>
        /// Null means no subscription can be fetched, and DownloadSubscriptionAsync shows a sign-in
        /// prompt instead.
        /// </summary>
        private string? _subscriptionUrl;
        /// <summary>
        /// Only the newest poll is kept here; PollLoginAsync compares against it to tell a poll
        /// replaced by a new login from one that timed out.
        /// </summary>
        private CancellationTokenSource? _pollCts;

        public MainWindow()
        {
            InitializeComponent();
            _api = new CabinetApiClient(_session);
            // StateChanged приходит и из фонового наблюдателя за sing-box.
            _vpn.StateChanged += () => Dispatcher.BeginInvoke(ShowVpnState);
            // Set when the app was started with --tray; BringToFront restores the window later.
            if (App.StartHidden) WindowState = WindowState.Minimized;
            VersionText.Text = "CyviFen " + AppUpdater.Current;
            // Index 0 is always this "auto" entry, which OnConnectClick turns into a null server
            // name; LoadServersAsync keeps it and replaces only the entries after it.
            ServerBox.Items.Add("Авто");
            ServerBox.SelectedIndex = 0;
            // Shows the initial state before OnLoaded attaches to an engine that may already be
            // running.
            ShowVpnState();
        }

        /// <summary>Второй запуск приложения поднимает это окно.</summary>
        public void BringToFront()
        {
            // Show comes first because the window may still be hidden, then it is restored from
            // minimized, then brought to the foreground.
            Show();
            if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
            Activate();
        }

        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Called before the session check, so the VPN state is picked up even when nobody is
            // signed in.
            _vpn.AttachIfRunning();
            // Without a saved cookie no request is made, and the views keep the visibility they
            // start with.
            if (string.IsNullOrWhiteSpace(_session.CookieValue)) return;
            // A rejected saved cookie goes to ShowLogin, which hides the "unauthorized" error, so
            // an expired session just shows an empty login form.
            var (ok, _, error) = await _api.MeAsync();
            if (ok) await OpenCabinetAsync();
            else ShowLogin(error);
        }

        private void OnClosed(object? sender, EventArgs e)
        {
            // Cancelling first stops a pending login poll before the clients it uses are disposed.
            _pollCts?.Cancel();
            _vpn.Dispose();
            _api.Dispose();
        }

        // ── Вход ──

        private void ShowLogin(string? error)
        {
            CabinetView.Visibility = Visibility.Collapsed;
            LoginView.Visibility = Visibility.Visible;
            // Null and "unauthorized" clear the status; for example, the error
            // "invalid_credentials" shows "Ошибка входа: invalid_credentials".
            LoginStatus.Text = error is null or "unauthorized" ? "" : "Ошибка входа: " + error;
        }

        private async void OnLoginClick(object sender, RoutedEventArgs e)
        {
            // The email is trimmed, but the password is sent exactly as typed.
            var (ok, _, error) = await _api.LoginAsync(EmailBox.Text.Trim(), PasswordBox.Password);
            if (ok) await OpenCabinetAsync();
            else ShowLogin(error);
        }

        private async void OnTelegramLoginClick(object sender, RoutedEventArgs e)
        {
            // code and botUrl are read only when ok is true, where the null-forgiving operators
            // rely on the client filling them.
            var (ok, code, botUrl, _, error) = await _api.StartTelegramLoginAsync();
            if (!ok) { ShowLogin(error); return; }
            LoginStatus.Text = "Подтвердите вход в Telegram…";
            // The confirm link opens in the default browser, and polling starts straight after.
            Open(botUrl!);
            await PollLoginAsync(_api.PollTelegramLoginAsync, code!);
        }

        private async void OnGoogleLoginClick(object sender, RoutedEventArgs e)
        {
            var (ok, code, pair, url, error) = await _api.StartGoogleLoginAsync();
            if (!ok) { ShowLogin(error); return; }
            // The pair is shown so the user can match it against the code on the browser page.
            LoginStatus.Text = $"Код для подтверждения в браузере: {pair}";
            Open(url!);
            await PollLoginAsync(_api.PollGoogleLoginAsync, code!);
        }

        /// <summary>Опрашивает мост входа раз в 2 с, пока вход не подтвердят, не придёт ошибка или не пройдёт 5 минут.</summary>
        private async Task PollLoginAsync(
            Func<string, CancellationToken, Task<(bool ok, AccountInfo? account, string? status, string? error)>> poll,
            string code)
        {
            // Cancelling the old source makes its pending Delay or poll throw; by the time its
            // catch runs, _pollCts already holds the new source, so the old poll ends silently.
            _pollCts?.Cancel();
            // The 5-minute timeout cancels this same source, so in that case _pollCts still equals
            // cts and the catch shows the timeout message.
            var cts = _pollCts = new CancellationTokenSource(TimeSpan.FromMinutes(5));
            try
            {
                while (true)
                {
                    // The delay comes before each request, so the first poll is made 2 s after
                    // start, and at most about 150 polls fit in 5 minutes.
                    await Task.Delay(TimeSpan.FromSeconds(2), cts.Token);
                    var (ok, _, _, error) = await poll(code, cts.Token);
                    // Neither ok nor an error means the login is still pending, and the loop waits
                    // again.
                    if (ok) { await OpenCabinetAsync(); return; }
                    if (error is not null) { ShowLogin(error); return; }
                }
            }
            catch (OperationCanceledException)
            {
                // Опрос, отменённый новым входом, молчит; истёкший говорит об этом.
                if (_pollCts == cts) LoginStatus.Text = "Время на подтверждение входа вышло. Попробуйте снова.";
            }
        }

        private async void OnLogoutClick(object sender, RoutedEventArgs e)
        {
            await _api.LogoutAsync();
            // Clearing the URL makes a later Connect ask the user to sign in instead of fetching
            // the old account's subscription.
            _subscriptionUrl = null;
            ShowLogin(null);
        }

        // ── Кабинет ──

        private async Task OpenCabinetAsync()
        {
            // On failure RefreshCabinetAsync has already switched to the login view.
            if (!await RefreshCabinetAsync()) return;
            LoginView.Visibility = Visibility.Collapsed;
            CabinetView.Visibility = Visibility.Visible;
            // The password is cleared only after a successful sign-in.
            PasswordBox.Clear();
            // Подписка скачивается до списка устройств: она регистрирует это устройство.
            await LoadServersAsync();
            // A device error is shown in DevicesStatus and leaves the cabinet view open.
            var (devices, error) = await _api.GetDevicesAsync();
            ShowDevices(devices, error);
        }

        private async Task<bool> RefreshCabinetAsync()
        {
            var (data, error) = await _api.GetCabinetAsync();
            if (data is null)
            {
                ShowLogin(error);
                return false;
            }

            var a = data.Account;
            // The email falls back to the username, and the next-charge part appears only when
            // NextChargeAt is set.
            AccountText.Text = $"{a.Email ?? a.Username}\nДоступ до: {a.ExpiresLabel}   Статус: {a.Badge}\nПодписка: {a.SubStatus}" +
                               (a.NextChargeAt is null ? "" : $", следующее списание {a.NextChargeAt}");
            // The cancel-renewal button is shown only while the subscription is active.
            CancelRenewButton.Visibility = a.SubActive ? Visibility.Visible : Visibility.Collapsed;
            PlansList.ItemsSource = data.Plans;
            ShowReferral(data.Referral);
            // Each refresh replaces the URL, so later downloads use the newest one.
            _subscriptionUrl = a.SubscriptionUrl;
            return true;
        }

        private void ShowReferral(ReferralInfo? r)
        {
            // A null referral leaves the previous text in place.
            if (r is not null)
                ReferralText.Text = $"Ваш промокод: {r.Promo}\nБонус за друга: {r.BonusDays} дн.   Приглашено: {r.Invited}   Награждено: {r.Rewarded}";
        }

        private async void OnApplyPromoClick(object sender, RoutedEventArgs e)
        {
            var (result, referral) = await _api.ApplyPromoAsync(PromoBox.Text.Trim());
            ShowPromoResult(result, referral, "Промокод применён.");
            // Only an applied promo refreshes the cabinet, so a new expiry date becomes visible.
            if (result.Ok) await RefreshCabinetAsync();
        }

        private async void OnSetPromoClick(object sender, RoutedEventArgs e)
        {
            var (result, referral) = await _api.SetMyPromoAsync(PromoBox.Text.Trim());
            ShowPromoResult(result, referral, "Теперь это ваш промокод.");
        }

        private void ShowPromoResult(ActionResult result, ReferralInfo? referral, string done)
        {
            PromoStatus.Text = result.Ok ? done : "Ошибка: " + result.Error;
            ShowReferral(referral);
        }

        private async void OnCancelRenewClick(object sender, RoutedEventArgs e)
        {
            var result = await _api.CancelAutoRenewAsync();
            CabinetStatus.Text = result.Ok ? "Автопродление отменено." : "Ошибка: " + result.Error;
            // A refresh after success hides the cancel button and shows the new subscription
            // status.
            if (result.Ok) await RefreshCabinetAsync();
        }

        // ── Устройства ──

        private void ShowDevices(DevicesData? data, string? error)
        {
            // With no data the list keeps its previous items and only the status changes.
            if (data is null)
            {
                DevicesStatus.Text = "Ошибка: " + error;
                return;
            }
            DevicesList.ItemsSource = data.Devices;
            // For example, two devices with a limit of 3 show "Устройства: 2 из 3".
            DevicesHeader.Text = $"Устройства: {data.Devices.Count} из {data.Limit}";
            DevicesStatus.Text = data.NeedTelegram ? "Привяжите Telegram, чтобы управлять устройствами." : "";
        }

        private async void OnRemoveDeviceClick(object sender, RoutedEventArgs e)
        {
            // Nothing happens if no device is selected in the list.
            if (DevicesList.SelectedItem is not DeviceInfo device) return;
            var (result, data) = await _api.RemoveDeviceAsync(device.Id);
            // On success data is non-null, so result.Error is not shown.
            ShowDevices(data, result.Error);
        }

        private async void OnRemoveAllDevicesClick(object sender, RoutedEventArgs e)
        {
            var (result, data) = await _api.RemoveAllDevicesAsync();
            ShowDevices(data, result.Error);
        }

        // ── VPN ──

        /// <summary>Подписка как это устройство; ошибка HTTP (например, лимит устройств) показывается в окне.</summary>
        private async Task<string?> DownloadSubscriptionAsync()
        {
            if (_subscriptionUrl is null)
            {
                VpnStatus.Text = "Войдите в кабинет, чтобы получить подписку.";
                return null;
            }
            try
            {
                return await _api.FetchSubscriptionBodyAsync(_subscriptionUrl);
            }
            catch (HttpRequestException ex)
            {
                VpnStatus.Text = "Не удалось скачать подписку: " + ex.Message;
                return null;
            }
        }

        private async Task LoadServersAsync()
        {
            var body = await DownloadSubscriptionAsync();
            if (body is null) return;
            while (ServerBox.Items.Count > 1) ServerBox.Items.RemoveAt(1);
            // Endpoints without a remark are left out of the list, because the remark is the name
            // passed to ConnectAsync.
            foreach (var ep in SubscriptionParser.Parse(body).Endpoints)
                if (!string.IsNullOrEmpty(ep.Remark)) ServerBox.Items.Add(ep.Remark);
            // Each reload resets the choice to "auto".
            ServerBox.SelectedIndex = 0;
        }

        private async void OnConnectClick(object sender, RoutedEventArgs e)
        {
            // While connected, the same button disconnects.
            if (_vpn.State == VpnConnectionState.Connected)
            {
                await _vpn.DisconnectAsync();
                return;
            }

            // The subscription is downloaded again on every connect.
            var body = await DownloadSubscriptionAsync();
            if (body is null) return;
            try
            {
                // Index 0 passes null for automatic choice, otherwise the selected remark;
                // IsChecked is a nullable bool, so == true treats an unset box as false.
                await _vpn.ConnectAsync(body, ServerBox.SelectedIndex > 0 ? ServerBox.SelectedItem as string : null,
                    LocalDirectBox.IsChecked == true);
            }
            catch
            {
                // Ошибка уже в State/LastError, её показывает ShowVpnState.
            }
        }

        private void ShowVpnState()
        {
            var state = _vpn.State;
            VpnStatus.Text = state switch
            {
                VpnConnectionState.Connecting => "Подключение…",
                VpnConnectionState.Connected => "Подключено",
                VpnConnectionState.Disconnecting => "Отключение…",
                VpnConnectionState.Error => "Ошибка: " + _vpn.LastError,
                _ => "Отключено",
            };
            ConnectButton.Content = state == VpnConnectionState.Connected ? "Отключить" : "Подключить";
            // The button is disabled during transitions, so a click cannot start a second connect
            // or disconnect.
            ConnectButton.IsEnabled = state is not (VpnConnectionState.Connecting or VpnConnectionState.Disconnecting);
        }

        // ── О приложении ──

        private void OnShowLog(object sender, RoutedEventArgs e) => Open(AppPaths.LogFile);

        /// <summary>
        /// UseShellExecute lets Windows open a URL in the browser or a file in its associated
        /// program; .NET Core defaults it to false.
        /// </summary>
        private static void Open(string target) =>
            Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
    }
}
