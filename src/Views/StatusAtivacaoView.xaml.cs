/*
 * Lists the Zentato .sys license files on this machine and shows each one's activation status.
 * LoadAsync finds the files off the UI thread and shows one row per file. It then asks
 * SerialNumberApiClient about every file except Production.sys and merges the answers into the
 * rows. A load starts on the first LoadContext call, on the refresh button, and on each session
 * change after that. Every new load cancels the one before it through the shared _cts, so only the
 * latest load writes to the controls.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using FerramentaSuporte.Models;
using FerramentaSuporte.Services;

namespace FerramentaSuporte.Views;

/// <summary>
/// Vista "Status de ativação": mostra o serial number e a validade de cada
/// <c>.sys</c> do software Zentato, lidos por um endpoint autenticado com a conta Obvitec
/// (ver <see cref="SerialNumberApiClient"/>).
///
/// Corre no momento em que é aberta, e volta a correr sempre que a sessão muda (login ou
/// logout noutra vista).
/// </summary>
public partial class StatusAtivacaoView : UserControl, IMaintenanceView
{
    /// <summary>
    /// Token source of the load currently running; Refresh replaces it after cancelling the old
    /// one.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Set by the first LoadContext; until then session changes do not trigger a load.
    /// </summary>
    private bool _loaded;

    public StatusAtivacaoView()
    {
        InitializeComponent();

        // Uma mudança de sessão só recarrega se a vista já tiver sido aberta.
        ObvitecSession.Changed += (_, _) =>
            Dispatcher.BeginInvoke(() =>
            {
                // Runs through the dispatcher, so Refresh and the control updates it starts happen
                // on the UI thread.
                if (_loaded) Refresh();
            });
    }

    public void LoadContext(ZentatoInstallation install)
    {
        // Only the first call starts a load; later calls leave the current list in place.
        if (_loaded) return;
        _loaded = true;
        Refresh();
    }

    private void Refresh_Click(object sender, RoutedEventArgs e) => Refresh();

    private void Refresh()
    {
        _cts?.Cancel();
        _cts = new CancellationTokenSource();
        // Not awaited; LoadAsync catches its own errors and reports them in the notice bar.
        _ = LoadAsync(_cts.Token);
    }

    private async Task LoadAsync(CancellationToken ct)
    {
        // Clears the previous result and disables the button while this load runs.
        HideNotice();
        ShowState(L10n.T("Ativ.Loading.Title"), string.Empty);
        FileList.ItemsSource = null;
        RefreshButton.IsEnabled = false;

        try
        {
            // A leitura dos ficheiros é em disco — fora da thread da UI.
            var files = await Task.Run(() => SysLicenseLocator.Discover(ZentatoLocator.Discover()), ct);
            // The token passed to Task.Run only stops a task that has not started yet, so
            // cancellation is checked again after Discover returns.
            if (ct.IsCancellationRequested) return;

            if (files.Count == 0)
            {
                ShowState(L10n.T("Ativ.Empty.Title"), L10n.T("Ativ.Empty.Body"));
                return;
            }

            var canQuery = SerialNumberApiClient.IsConfigured && ObvitecSession.IsAuthenticated;

            // Production.sys rows get an empty label and a transparent colour because they are
            // never queried. The other rows show "loading" when a query will follow, or "need
            // login" when it will not.
            var rows = files.Select(f => !IsProduction(f)
                ? SysRow.From(f, canQuery ? L10n.T("Ativ.Status.Loading") : L10n.T("Ativ.Status.NeedLogin"),
                    Brush("TextTertiaryBrush"))
                : SysRow.From(f, string.Empty, Brushes.Transparent))
                .ToList();
            FileList.ItemsSource = rows;
            HideState();

            // Sem configuração não chega a perguntar à API — mas a lista fica visível.
            if (!SerialNumberApiClient.IsConfigured)
            {
                ShowNotice(L10n.T("Serial.Error.NotConfigured"));
                return;
            }

            if (!ObvitecSession.IsAuthenticated)
            {
                ShowNotice(L10n.T("Serial.Error.NotSignedIn"));
                return;
            }

            // Only non-Production files are sent, which matches the rows marked as loading above.
            var result = await SerialNumberApiClient.QueryAsync(files.Where(f => !IsProduction(f)).ToList(), ct);
            if (ct.IsCancellationRequested) return;

            if (!result.Success)
            {
                if (result.Detail is not null)
                    AppLogger.Info($"Status de ativação: {result.ErrorKey} — {result.Detail}");

                ShowNotice(L10n.T(result.ErrorKey));
                // On failure, non-Production rows switch from "loading" to "unknown", so no row is
                // left waiting.
                FileList.ItemsSource = rows.Select(r => !IsProduction(r.FileName)
                    ? r with { StatusLabel = L10n.T("Sol.Field.Unknown") } : r).ToList();
                return;
            }

            // Matching by file name ignores case, so "Production.sys" and "production.sys" are one
            // key. If the API returns the same name twice, the first entry wins instead of
            // ToDictionary throwing. A row with no matching entry keeps its earlier label.
            var byFile = result.Entries
                .GroupBy(e => e.FileName, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

            FileList.ItemsSource = rows.Select(r => byFile.TryGetValue(r.FileName, out var entry)
                ? Describe(r, entry) : r).ToList();
        }
        catch (OperationCanceledException)
        {
            // Cancelado por um refresh a chegar — o próximo já está a correr.
        }
        catch (Exception ex)
        {
            AppLogger.Error($"Status de ativação: falha ao carregar — {ex}");
            ShowNotice(L10n.T("Serial.Error.Unknown"));
        }
        finally
        {
            // A cancelled load leaves the button alone, because the newer load has already
            // disabled it and will enable it when it finishes.
            if (!ct.IsCancellationRequested) RefreshButton.IsEnabled = true;
        }
    }

    private static bool IsProduction(SysLicenseFile file) => IsProduction(file.FileName);

    private static bool IsProduction(string fileName) =>
        string.Equals(fileName, "Production.sys", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Checks run in order: read error, then no serial (not registered), then no date (registered),
    /// then unparseable date (registered, shown as sent), and finally active or expired.
    /// </summary>
    private SysRow Describe(SysRow row, SerialNumberEntry entry)
    {
        if (!entry.Success)
            return row with { StatusLabel = L10n.T("Ativ.Status.ReadError"), StatusColor = Brush("FailBrush"), Detail = entry.Error };

        if (string.IsNullOrWhiteSpace(entry.SerialNumber))
            return row with
            {
                SerialNumber = "—",
                StatusLabel = L10n.T("Ativ.Status.NotRegistered"),
                StatusColor = Brush("WarnBrush"),
                Detail = L10n.T("Serial.NotRegistered"),
            };

        var described = row with { SerialNumber = entry.SerialNumber, Detail = entry.DistributionEdition };

        if (string.IsNullOrWhiteSpace(entry.ExpirationDate))
            return described with { StatusLabel = L10n.T("Ativ.Status.Registered"), StatusColor = Brush("OkBrush") };

        // For example, "05-03-2025" parses and is shown as "05/03/2025". A value such as
        // "2025-03-05" fails to parse and is shown as received.
        if (!DateTime.TryParseExact(entry.ExpirationDate, "dd-MM-yyyy",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var expires))
            return described with { Expiration = entry.ExpirationDate, StatusLabel = L10n.T("Ativ.Status.Registered"), StatusColor = Brush("OkBrush") };

        // Comparing dates only means a licence expiring today still counts as active.
        var isLive = expires.Date >= DateTime.Today;
        return described with
        {
            Expiration = expires.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture),
            StatusLabel = L10n.T(isLive ? "Ativ.Status.Active" : "Ativ.Status.Expired"),
            StatusColor = Brush(isLive ? "OkBrush" : "FailBrush"),
        };
    }

    /// <summary>
    /// FindResource throws if the key is not found in the resource chain.
    /// </summary>
    private Brush Brush(string key) => (Brush)FindResource(key);

    private void ShowNotice(string message)
    {
        NoticeText.Text = message;
        NoticeBar.Visibility = Visibility.Visible;
    }

    private void HideNotice() => NoticeBar.Visibility = Visibility.Collapsed;

    private void ShowState(string title, string body)
    {
        StateTitle.Text = title;
        StateBody.Text = body;
        // An empty body hides the second line, as with the loading title.
        StateBody.Visibility = body.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        StatePanel.Visibility = Visibility.Visible;
    }

    private void HideState() => StatePanel.Visibility = Visibility.Collapsed;

    private sealed record SysRow
    {
        public required string FileName { get; init; }
        public required string Product { get; init; }
        public string SerialNumber { get; init; } = string.Empty;
        public string Expiration { get; init; } = string.Empty;
        public required string StatusLabel { get; init; }
        public required Brush StatusColor { get; init; }
        public string? Detail { get; init; }

        /// <summary>
        /// The product name falls back from the installation name, to a label built from the
        /// product code, to a generic "unknown".
        /// </summary>
        public static SysRow From(SysLicenseFile file, string status, Brush color) => new()
        {
            FileName = file.FileName,
            Product = file.InstallationName ?? (file.ProductCode is { } code
                ? L10n.T("Ativ.Product.Code", code)
                : L10n.T("Ativ.Product.Unknown")),
            StatusLabel = status,
            StatusColor = color,
        };
    }
}
