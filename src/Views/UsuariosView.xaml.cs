/*
 * Shows a read-only list of the current account's contacts, with an account header and the
 * signed-in user's access profile. Reload checks configuration, sign-in and a selected account in
 * that order, and shows a state panel for the first one missing. Otherwise it cancels any earlier
 * load and starts LoadAsync with a fresh token. LoadAsync fetches the account overview and hands a
 * success to Render. An access-denied error swaps the list for an embedded portal page, and other
 * errors show the state panel plus a notice. ShowState, ShowPortalFallback and ShowNotice share
 * control of which panels are visible, and ShowState always hides the embedded page.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using FerramentaSuporte.Models;
using FerramentaSuporte.Services;

namespace FerramentaSuporte.Views;

/// <summary>Visão somente-leitura dos usuários/contatos da conta Zentato.</summary>
public partial class UsuariosView : UserControl, IMaintenanceView
{
    /// <summary>Página de usuários/contatos da conta no portal Zentato (modo de contingência e diagnóstico).</summary>
    private const string PortalUrl = "https://portal.zentato.com/Users/Customer#/list";

    /// <summary>
    /// Token of the current load; Reload cancels and replaces it so that a stale response is
    /// dropped.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Set while LoadAsync runs and checked at its start to refuse an overlapping load.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// Created on the first access-denied result and reused afterwards, so the embedded page is
    /// built once.
    /// </summary>
    private PortalWebView? _portalFallback;

    /// <summary>Linha de contato já tratada para exibição na lista.</summary>
    private sealed class ContactRow(AccountContact contact)
    {
        /// <summary>
        /// Each blank or whitespace-only email, function or phone becomes an em dash; for example,
        /// an email of "  " shows "—". Name is used as given.
        /// </summary>
        public string Name { get; } = contact.DisplayName;
        public string Email { get; } = contact.Email?.Trim() is { Length: > 0 } email ? email : "—";
        public string Function { get; } = contact.Function?.Trim() is { Length: > 0 } function ? function : "—";
        public string Phone { get; } = contact.BestPhone?.Trim() is { Length: > 0 } phone ? phone : "—";
    }

    public UsuariosView()
    {
        InitializeComponent();
        // Reload is queued on the Dispatcher rather than called directly, so it runs on the UI
        // thread whatever thread raises the session change.
        ObvitecSession.Changed += (_, _) => Dispatcher.BeginInvoke(Reload);
        // Every Loaded event, such as the view being shown again, starts a fresh reload.
        Loaded += (_, _) => Reload();
    }

    public void LoadContext(ZentatoInstallation install)
    {
    }

    private void Reload()
    {
        // Cancelling first makes the previous request's response fail the IsCancellationRequested
        // check in LoadAsync.
        _cts?.Cancel();
        _cts = null;
        // The cancelled load no longer counts as running, so the new load below is not refused.
        _loading = false;
        // Header and notice are cleared before any check, so a failed check does not leave the
        // previous account's cards on screen.
        HeaderCards.Visibility = Visibility.Collapsed;
        ShowNotice(null);

        if (!AccountsApiClient.IsConfigured)
        {
            ShowState(L10n.T("Api.Error.NotConfigured"), L10n.T("Users.NotConfigured.Body"), ok: false);
            return;
        }

        if (!ObvitecSession.IsAuthenticated)
        {
            ShowState(L10n.T("Api.Error.NotSignedIn"), L10n.T("Users.NeedLogin.Body"), ok: false);
            return;
        }

        if (ZentatoApi.CurrentAccountId is not { } accountId)
        {
            ShowState(L10n.T("Users.NoAccount.Title"), L10n.T("Users.NoAccount.Body"), ok: false);
            return;
        }

        _cts = new CancellationTokenSource();
        // The task is not awaited; LoadAsync catches its own exceptions and reports them in the
        // state panel.
        _ = LoadAsync(accountId, _cts.Token);
    }

    private async Task LoadAsync(int accountId, CancellationToken ct)
    {
        // If a load that nobody cancelled is still running, this call returns at once; Reload
        // clears the flag when it cancels one.
        if (_loading)
        {
            return;
        }

        _loading = true;
        // The button stays disabled until the finally block, so a click cannot start a second
        // request mid-load.
        RefreshButton.IsEnabled = false;
        ShowState(L10n.T("Users.Loading"), string.Empty, ok: true);

        try
        {
            var result = await AccountsApiClient.GetOverviewAsync(accountId, ct);
            // A request that completes after being cancelled is ignored, leaving the newer load's
            // screen untouched.
            if (ct.IsCancellationRequested)
            {
                return;
            }

            if (!result.Success)
            {
                // Clearing the list keeps old contacts from showing beside the error or the portal
                // page.
                ContactList.ItemsSource = null;

                // A API bloqueia a leitura dos contatos. A página de usuários do portal é a visão canônica dessa lista,
                // então o técnico continua enxergando os usuários reais do cliente.
                if (IsAccessDenied(result.ErrorKey))
                {
                    ShowPortalFallback(L10n.T("Portal.Fallback.Notice", L10n.T(result.ErrorKey)));
                    return;
                }

                ShowState(L10n.T("Users.Error.Title"), L10n.T(result.ErrorKey), ok: false);
                // The API detail goes in the notice bar; ShowNotice keeps the bar hidden when
                // Detail is blank.
                ShowNotice(result.Detail);
                return;
            }

            HidePortalFallback();
            // Value is assumed non-null whenever Success is true.
            Render(result.Value!);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // The full exception is logged, but the user sees only its message.
            AppLogger.Error($"Usuários: falha ao carregar — {ex}");
            ShowState(L10n.T("Users.Error.Title"), ex.Message, ok: false);
        }
        finally
        {
            // Runs on every exit, including the early returns and cancellation, so the button is
            // re-enabled.
            _loading = false;
            RefreshButton.IsEnabled = true;
        }
    }

    private void Render(AccountOverview overview)
    {
        var account = overview.Account;
        AccountNameText.Text = account.DisplayName;
        AccountDetailText.Text = BuildAccountDetail(account);

        RenderProfile(overview.CurrentUserProfile, overview.ProfileError);

        HeaderCards.Visibility = Visibility.Visible;

        // Sorting uses the current culture and ignores case; for example, "bruno", "Ana", "carla"
        // become Ana, bruno, carla.
        var rows = overview.Contacts
            .Select(contact => new ContactRow(contact))
            .OrderBy(r => r.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

        ContactList.ItemsSource = rows;

        // An empty list is not an error, so the panel keeps the neutral accent icon.
        if (rows.Count == 0)
        {
            ShowState(L10n.T("Users.Empty.Title"), L10n.T("Users.Empty.Body"), ok: true);
            return;
        }

        // The state panel still shows the loading title, so it is hidden only once there are rows.
        StatePanel.Visibility = Visibility.Collapsed;
    }

    private static string BuildAccountDetail(AccountInfo account)
    {
        var lines = new List<string>();

        if (!string.IsNullOrWhiteSpace(account.Identification))
        {
            lines.Add(L10n.T("Users.Account.Identification", account.Identification.Trim()));
        }

        // Name and email are joined with a middle dot, skipping blanks. A blank name and an email
        // of " ops@x " give "ops@x"; both blank give "", and the responsible line is dropped.
        var responsible = string.Join(
            " · ",
            new[] { account.ContactName, account.ContactEmail }
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Select(x => x!.Trim()));

        if (responsible.Length > 0)
        {
            lines.Add(L10n.T("Users.Account.Responsible", responsible));
        }

        // The active or inactive line is always added, last; the lines are joined with newlines.
        lines.Add(L10n.T(account.Active ? "Users.Account.Active" : "Users.Account.Inactive"));

        return string.Join("\n", lines);
    }

    private void RenderProfile(AccessProfile? profile, string? error)
    {
        // With no profile, the hint carries the error text or the generic unknown error, trimmed
        // with trailing periods removed, so "Timeout." becomes "Timeout".
        if (profile is null)
        {
            ProfileText.Text = L10n.T("Users.Profile.Unknown");
            ProfileChip.Background = (System.Windows.Media.Brush)FindResource("WarnSoftBrush");
            ProfileText.Foreground = (System.Windows.Media.Brush)FindResource("WarnBrush");
            PermissionText.Text = L10n.T("Users.Profile.UnknownHint", (string.IsNullOrWhiteSpace(error) ? L10n.T("Api.Error.Unknown") : error!).Trim().TrimEnd('.'));
            return;
        }

        ProfileText.Text = profile.DisplayName;
        // A profile with neither a description nor a key is treated as unnamed, and the hint
        // quotes its Id.
        if (string.IsNullOrWhiteSpace(profile.Description) && string.IsNullOrWhiteSpace(profile.ProfileKey))
        {
            ProfileChip.Background = (System.Windows.Media.Brush)FindResource("WarnSoftBrush");
            ProfileText.Foreground = (System.Windows.Media.Brush)FindResource("WarnBrush");
            PermissionText.Text = L10n.T("Users.Profile.UnnamedHint", profile.Id);
            return;
        }

        // CanManage selects the ok brushes and the manage text; otherwise the accent brushes and
        // the read-only text.
        var manage = profile.CanManage;
        ProfileChip.Background = (System.Windows.Media.Brush)FindResource(manage ? "OkSoftBrush" : "AccentSoftBrush");
        ProfileText.Foreground = (System.Windows.Media.Brush)FindResource(manage ? "OkBrush" : "AccentBrush");
        PermissionText.Text = L10n.T(manage ? "Users.Profile.CanManage" : "Users.Profile.ReadOnly");
    }

    private void Refresh_Click(object sender, RoutedEventArgs e) => Reload();

    private void Diagnostics_Click(object sender, RoutedEventArgs e) =>
        ApiDiagnosticsWindow.Show(Window.GetWindow(this));

    private void OpenPortal_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Shell execution opens the address in the default browser. Telemetry is sent only
            // when starting it succeeds, and a failure becomes a warning instead of an exception.
            Process.Start(new ProcessStartInfo(PortalUrl) { UseShellExecute = true });
            TelemetryService.Track("Sol", "AbrirUsuariosNoPortal", Outcome.Success);
        }
        catch (Exception ex)
        {
            Ui.Warn(L10n.T("Ui.BrowserError", ex.Message));
        }
    }

    /// <summary>
    /// Only these two keys count as access denied; any other key goes to the normal error panel.
    /// </summary>
    private static bool IsAccessDenied(string? errorKey) =>
        errorKey == "Api.Error.Forbidden" || errorKey == "Api.Error.Unauthorized";

    /// <summary>Mostra a página de usuários do portal embutida, com um aviso do motivo de não estar via API.</summary>
    private void ShowPortalFallback(string notice)
    {
        if (_portalFallback is null)
        {
            _portalFallback = new PortalWebView();
            _portalFallback.Configure(L10n.T("Users.Title"), L10n.T("Users.Subtitle"), PortalUrl);
            _portalFallback.SetCompact();
            PortalFallbackHost.Content = _portalFallback;
        }

        // Header and state panel are hidden so that only the embedded page and its notice show.
        HeaderCards.Visibility = Visibility.Collapsed;
        StatePanel.Visibility = Visibility.Collapsed;
        PortalFallbackHost.Visibility = Visibility.Visible;
        ShowNotice(notice);
    }

    private void HidePortalFallback() => PortalFallbackHost.Visibility = Visibility.Collapsed;

    private void ShowState(string title, string body, bool ok)
    {
        // Showing any state replaces the embedded portal page.
        HidePortalFallback();
        StateTitle.Text = title;
        StateBody.Text = body;
        // An empty body, as in the loading state, hides the body text.
        StateBody.Visibility = string.IsNullOrEmpty(body) ? Visibility.Collapsed : Visibility.Visible;
        StateIcon.Foreground = (System.Windows.Media.Brush)FindResource(ok ? "AccentBrush" : "WarnBrush");
        StateIconWrap.Background = (System.Windows.Media.Brush)FindResource(ok ? "AccentSoftBrush" : "WarnSoftBrush");
        StatePanel.Visibility = Visibility.Visible;
    }

    private void ShowNotice(string? message)
    {
        if (string.IsNullOrWhiteSpace(message))
        {
            NoticeBar.Visibility = Visibility.Collapsed;
            return;
        }

        NoticeText.Text = message;
        NoticeBar.Visibility = Visibility.Visible;
    }
}
