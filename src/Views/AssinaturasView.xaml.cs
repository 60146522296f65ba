/*
 * Lists the signed-in account's subscription contracts, grouped by product, with a serial filter,
 * status checkboxes and paging. Every trigger (first load, a session change, Refresh, Apply, Enter
 * in the serial box, Prev/Next) goes through Reload. Reload cancels the previous load, checks that
 * the API is configured and a session exists, then starts LoadAsync with a fresh token. LoadAsync
 * builds the filter from the controls and calls the API client, then renders the page, shows an
 * error state, or swaps in an embedded portal browser when access is denied. The fields _skip,
 * _total, _cts and _loading carry paging and in-flight state between these calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using FerramentaSuporte.Models;
using FerramentaSuporte.Services;

namespace FerramentaSuporte.Views;

public partial class AssinaturasView : UserControl, IMaintenanceView
{
    // Página de assinaturas da conta Obvitec: o desktop busca os contratos (filtrando
    // por serial e status) e monta a listagem agrupada por produto, com os chips de
    // status e o paginador.

    /// <summary>Página do portal de assinaturas (contratos do cliente).</summary>
    private const string PortalUrl = "https://portal.zentato.com/Subscriptions/Customer";

    /// <summary>Tamanho da página da listagem.</summary>
    private const int PageSize = 25;

    /// <summary>
    /// Source of the token for the load now running; Reload cancels and replaces it, so a late
    /// answer from an older load is dropped by the check after the await.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Zero-based offset of the first contract on the current page, sent as Skip and moved in steps
    /// of PageSize.
    /// </summary>
    private int _skip;
    /// <summary>
    /// Total contract count from the last successful page; the Next guard and the Next button use
    /// it to stop at the last page.
    /// </summary>
    private int _total;
    /// <summary>
    /// Guards LoadAsync against starting a second load while one that was not cancelled is still
    /// awaiting.
    /// </summary>
    private bool _loading;

    /// <summary>Mini-browser do portal — fallback quando a API nega o acesso.</summary>
    private PortalWebView? _portalFallback;

    /// <summary>
    /// Both subscriptions reset paging. The session handler queues the reload on this control's
    /// dispatcher, so it runs on the UI thread whatever thread raises Changed.
    /// </summary>
    public AssinaturasView()
    {
        InitializeComponent();

        // Login/logout em qualquer janela: recarrega a listagem.
        ObvitecSession.Changed += (_, _) => Dispatcher.BeginInvoke(() => Reload(resetPaging: true));
        Loaded += (_, _) => Reload(resetPaging: true);
    }

    public void LoadContext(ZentatoInstallation install)
    {
        // A ferramenta não parte de uma instalação: a listagem representa a conta inteira.
    }

    /// <summary>
    /// The null-forgiving operator assumes the control is hosted in a window when the diagnostics
    /// button is clicked.
    /// </summary>
    private Window Owner => Window.GetWindow(this)!;

    // ---- Carregamento -----------------------------------------------------

    /// <summary>
    /// Ponto único de (re)carga. Sempre cancela a chamada anterior antes de iniciar outra.
    /// </summary>
    private void Reload(bool resetPaging)
    {
        // Paging is reset when the filter or the session changes, since the old offset could point
        // past the end of the new result set.
        if (resetPaging)
        {
            _skip = 0;
        }

        // Cancelling comes before the checks below, so even when no new load starts, a pending
        // answer is still discarded.
        _cts?.Cancel();
        _cts = null;
        // The cancelled load no longer counts as running, so the new load below is not refused.
        _loading = false;

        // Early exits leave _cts null, show a warning state and hide the notice and pager.
        if (!SubscriptionsApiClient.IsConfigured)
        {
            ShowState(L10n.T("Api.Error.NotConfigured"), L10n.T("Assin.NotConfigured.Body"), ok: false);
            ShowNotice(null);
            PagerBar.Visibility = Visibility.Collapsed;
            return;
        }

        if (!ObvitecSession.IsAuthenticated)
        {
            ShowState(L10n.T("Api.Error.NotSignedIn"), L10n.T("Assin.NeedLogin.Body"), ok: false);
            ShowNotice(null);
            PagerBar.Visibility = Visibility.Collapsed;
            return;
        }

        _cts = new CancellationTokenSource();
        // Fire-and-forget: LoadAsync catches its own exceptions, so the discarded task never
        // carries an unobserved fault.
        _ = LoadAsync(_cts.Token);
    }

    private async Task LoadAsync(CancellationToken ct)
    {
        // At most one load that nobody cancelled runs at a time (Reload clears the flag when it
        // cancels); the flag and the disabled Refresh button are reset in finally on every path.
        if (_loading)
        {
            return;
        }

        _loading = true;
        RefreshButton.IsEnabled = false;
        // Loading state: the empty body hides the body text, and ShowState also hides the portal
        // browser.
        ShowState(L10n.T("Assin.Loading"), string.Empty, ok: true);

        try
        {
            // Example: on the third page _skip is 50, so the request asks for contracts 51 to 75
            // that match the typed serial and the checked statuses.
            var filter = new SubscriptionFilter
            {
                SerialNumber = SerialFilterBox.Text,
                Statuses = SelectedStatuses(),
                Skip = _skip,
                Take = PageSize
            };

            var result = await SubscriptionsApiClient.GetContractsAsync(filter, ct);
            // A later Reload cancelled this token while the call was in flight; returning keeps
            // this stale result from overwriting newer state.
            if (ct.IsCancellationRequested)
            {
                return;
            }

            if (!result.Success)
            {
                // Clears the previous page so old rows are not left behind the error or the portal
                // browser.
                GroupList.ItemsSource = null;
                PagerBar.Visibility = Visibility.Collapsed;

                // Forbidden or Unauthorized switches to the portal browser instead of the error
                // panel.
                if (IsAccessDenied(result.ErrorKey))
                {
                    // Conta sem permissão de API: cai no portal de assinaturas.
                    ShowPortalFallback(L10n.T("Portal.Fallback.Notice", L10n.T(result.ErrorKey)));
                    return;
                }

                ShowState(L10n.T("Assin.Error.Title"), L10n.T(result.ErrorKey), ok: false);
                ShowNotice(result.Detail);
                return;
            }

            // A successful load after a fallback hides the browser again and clears its notice.
            HidePortalFallback();
            ShowNotice(null);
            Render(result.Value!);
        }
        catch (OperationCanceledException)
        {
            // Chamada cancelada por uma recarga posterior.
        }
        catch (Exception ex)
        {
            // The full exception goes to the log, but only its message is shown to the user.
            AppLogger.Error($"Assinaturas: falha ao carregar — {ex}");
            ShowState(L10n.T("Assin.Error.Title"), ex.Message, ok: false);
        }
        finally
        {
            // Runs on every path, including cancellation, so the Refresh button is never left
            // disabled.
            _loading = false;
            RefreshButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Groups are keyed case-insensitively under the current culture, so differently cased product
    /// names share one card. Cards are sorted alphabetically, and rows keep the API's order within
    /// each card.
    /// </summary>
    private void Render(SubscriptionPage page)
    {
        _total = page.Total;

        var groups = page.Contracts
            .GroupBy(c => c.ProductName, StringComparer.CurrentCultureIgnoreCase)
            .OrderBy(g => g.Key, StringComparer.CurrentCultureIgnoreCase)
            .Select(g =>
            {
                var productName = g.Key;
                // The control is passed as host so each row can resolve its brushes through this
                // control's resource lookup.
                IReadOnlyList<ContractRow> rows = g.Select(c => new ContractRow(c, this)).ToList();
                return new ProductGroup(productName, rows);
            })
            .ToList();

        GroupList.ItemsSource = groups;

        // No groups means the page returned no contracts, so the empty state replaces the pager.
        if (groups.Count == 0)
        {
            PagerBar.Visibility = Visibility.Collapsed;
            ShowState(L10n.T("Assin.Empty.Title"), L10n.T("Assin.Empty.Body"), ok: true);
            return;
        }

        StatePanel.Visibility = Visibility.Collapsed;

        ListScroll.ScrollToTop();

        // Example: _skip 25, 25 contracts, total 60 gives the range 26–50 of 60 with both buttons
        // enabled; the next page has 10 contracts, so to is 60 and Next is disabled.
        var from = _skip + 1;
        var to = _skip + page.Contracts.Count;
        PagerText.Text = L10n.T("Assin.Pager.Range", from, to, _total);
        PrevButton.IsEnabled = _skip > 0;
        NextButton.IsEnabled = to < _total;

        PagerBar.Visibility = Visibility.Visible;
    }

    private IReadOnlyList<ContractStatus> SelectedStatuses()
    {
        // Statuses are added in the order Active, Expired, Cancelled; with nothing checked the
        // list is empty.
        var list = new List<ContractStatus>();
        if (StatusActiveBox.IsChecked == true)
        {
            list.Add(ContractStatus.Active);
        }

        if (StatusExpiredBox.IsChecked == true)
        {
            list.Add(ContractStatus.Expired);
        }

        if (StatusCancelledBox.IsChecked == true)
        {
            list.Add(ContractStatus.Cancelled);
        }

        return list;
    }

    // ---- Eventos ----------------------------------------------------------

    private void Refresh_Click(object sender, RoutedEventArgs e) => Reload(resetPaging: false);

    /// <summary>
    /// Applying a filter always goes back to the first page.
    /// </summary>
    private void ApplyFilter_Click(object sender, RoutedEventArgs e) => Reload(resetPaging: true);

    private void SerialFilterBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.Enter)
        {
            Reload(resetPaging: true);
        }
    }

    private void Prev_Click(object sender, RoutedEventArgs e)
    {
        // Already on the first page: nothing to go back to.
        if (_skip == 0)
        {
            return;
        }

        // Math.Max keeps the offset from going negative if it is not a multiple of PageSize.
        _skip = Math.Max(0, _skip - PageSize);
        Reload(resetPaging: false);
    }

    private void Next_Click(object sender, RoutedEventArgs e)
    {
        // Example: with _skip 25 and total 50 the next offset would be 50, past the last contract,
        // so the click is ignored.
        if (_skip + PageSize >= _total)
        {
            return;
        }

        _skip += PageSize;
        Reload(resetPaging: false);
    }

    private void Diagnostics_Click(object sender, RoutedEventArgs e) => ApiDiagnosticsWindow.Show(Owner);

    private void OpenPortal_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // UseShellExecute lets the shell open the URL in the default browser; Process.Start
            // cannot run a URL directly without it.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(PortalUrl)
            {
                UseShellExecute = true
            });
            // Telemetry is recorded only when Process.Start did not throw.
            TelemetryService.Track("Sol", "AbrirAssinaturasNoPortal", Outcome.Success);
        }
        catch (Exception ex)
        {
            Ui.Warn(L10n.T("Ui.BrowserError", ex.Message));
        }
    }

    /// <summary>
    /// Acesso negado (<c>Api.Error.Forbidden</c>/<c>Api.Error.Unauthorized</c>):
    /// cai no portal de assinaturas em vez de erro.
    /// </summary>
    private static bool IsAccessDenied(string errorKey) =>
        errorKey is "Api.Error.Forbidden" or "Api.Error.Unauthorized";

    /// <summary>Aviso no rodapé + browser do portal como corpo da tela.</summary>
    private void ShowPortalFallback(string notice)
    {
        // The browser is created and configured once, then reused by later fallbacks.
        if (_portalFallback is null)
        {
            _portalFallback = new PortalWebView();
            _portalFallback.Configure(L10n.T("Assin.Title"), L10n.T("Assin.Subtitle"), PortalUrl);
            _portalFallback.SetCompact();
            PortalFallbackHost.Content = _portalFallback;
        }

        // The state panel is hidden so the browser takes its place as the page body.
        StatePanel.Visibility = Visibility.Collapsed;
        PortalFallbackHost.Visibility = Visibility.Visible;
        ShowNotice(notice);
    }

    private void HidePortalFallback()
    {
        PortalFallbackHost.Visibility = Visibility.Collapsed;
    }

    // ---- Estado -----------------------------------------------------------

    private void ShowState(string title, string body, bool ok)
    {
        // Every state, loading included, hides the portal browser, so an error or a new load
        // replaces it.
        HidePortalFallback();
        StateTitle.Text = title;
        StateBody.Text = body;
        StateBody.Visibility = string.IsNullOrEmpty(body) ? Visibility.Collapsed : Visibility.Visible;

        // The ok flag picks the accent or warning brush pair; FindResource throws if a key is
        // missing from the resources.
        StateIcon.Foreground = (System.Windows.Media.Brush)FindResource(ok ? "AccentBrush" : "WarnBrush");
        StateIconWrap.Background = (System.Windows.Media.Brush)FindResource(ok ? "AccentSoftBrush" : "WarnSoftBrush");

        StatePanel.Visibility = Visibility.Visible;
    }

    private void ShowNotice(string? message)
    {
        // A null or blank message is how callers clear the notice bar.
        if (string.IsNullOrWhiteSpace(message))
        {
            NoticeBar.Visibility = Visibility.Collapsed;
            return;
        }

        NoticeText.Text = message;
        NoticeBar.Visibility = Visibility.Visible;
    }

    /// <summary>Um grupo de contratos do mesmo produto.</summary>
    private sealed class ProductGroup
    {
        /// <summary>
        /// The count label uses the singular text for exactly one contract and the plural text with
        /// the number otherwise. Groups come from GroupBy, so rows is never empty.
        /// </summary>
        public ProductGroup(string productName, IReadOnlyList<ContractRow> rows)
        {
            ProductName = productName;
            Rows = rows;
            CountLabel = rows.Count == 1
                ? L10n.T("Assin.Group.One")
                : L10n.T("Assin.Group.Many", rows.Count);
        }

        public string ProductName { get; }

        public IReadOnlyList<ContractRow> Rows { get; }

        /// <summary>Rótulo do cartão "N contratos".</summary>
        public string CountLabel { get; }
    }

    /// <summary>Um contrato já traduzido para exibição no cartão de produto.</summary>
    private sealed class ContractRow
    {
        /// <summary>
        /// Each display value is computed once here, and "—" stands in for a missing serial, end
        /// date or computer.
        /// </summary>
        public ContractRow(SubscriptionContract contract, FrameworkElement host)
        {
            SerialNumber = contract.EffectiveSerialNumber ?? "—";

            // Any status not listed falls back to the Unknown label with the neutral brush.
            var (statusKey, statusBrush) = contract.Status switch
            {
                ContractStatus.Active => ("Assin.Status.Active", "OkBrush"),
                ContractStatus.Expired => ("Assin.Status.Expired", "WarnBrush"),
                ContractStatus.Cancelled => ("Assin.Status.Cancelled", "FailBrush"),
                _ => ("Assin.Status.Unknown", "TextTertiaryBrush")
            };

            StatusLabel = L10n.T(statusKey);
            StatusColor = (System.Windows.Media.Brush)host.FindResource(statusBrush);
            // The end date always uses the day/month/year pattern, whatever the current culture.
            Expiration = contract.EndDate?.ToString("dd/MM/yyyy") ?? "—";

            var license = contract.License;
            // The computer description wins over the computer name. Whitespace-only values are
            // skipped, and the chosen value is trimmed.
            Computer = FirstFilled(license?.ComputerDescription, license?.ComputerName) ?? "—";

            // A null license makes the switched value null, which falls to the Unknown activation
            // label.
            var (activationKey, activationBrush) = license?.StatusDescription switch
            {
                LicenseStatusDescription.Active => ("Assin.Activation.Active", "OkBrush"),
                LicenseStatusDescription.FreeForActivation => ("Assin.Activation.Free", "AccentBrush"),
                LicenseStatusDescription.Inactive => ("Assin.Activation.Inactive", "TextTertiaryBrush"),
                LicenseStatusDescription.SuspendedByFactory => ("Assin.Activation.SuspendedFactory", "FailBrush"),
                LicenseStatusDescription.SuspendedPayment => ("Assin.Activation.SuspendedPayment", "FailBrush"),
                LicenseStatusDescription.RequiresAttention => ("Assin.Activation.Attention", "WarnBrush"),
                LicenseStatusDescription.ActiveAndSubscriptionExpired => ("Assin.Activation.ActiveExpired", "WarnBrush"),
                LicenseStatusDescription.SubscriptionPendingRenewal => ("Assin.Activation.PendingRenewal", "WarnBrush"),
                LicenseStatusDescription.CancelledSubscription => ("Assin.Activation.Cancelled", "FailBrush"),
                _ => ("Assin.Activation.Unknown", "TextTertiaryBrush")
            };

            ActivationLabel = L10n.T(activationKey);
            ActivationColor = (System.Windows.Media.Brush)host.FindResource(activationBrush);
        }

        public string SerialNumber { get; }

        public string StatusLabel { get; }

        public System.Windows.Media.Brush StatusColor { get; }

        public string Expiration { get; }

        public string Computer { get; }

        /// <summary>Situação da ativação da licença do contrato.</summary>
        public string ActivationLabel { get; }

        public System.Windows.Media.Brush ActivationColor { get; }

        /// <summary>
        /// Returns null when every value is null or whitespace, which lets the caller substitute
        /// its placeholder.
        /// </summary>
        private static string? FirstFilled(params string?[] values) =>
            values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v))?.Trim();
    }
}
