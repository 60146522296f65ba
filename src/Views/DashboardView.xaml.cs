using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using FerramentaSuporte.Models;
using FerramentaSuporte.Services;

namespace FerramentaSuporte.Views;

public partial class DashboardView : UserControl, IMaintenanceView
{
    private CancellationTokenSource? _backfillCts;

    public DashboardView()
    {
        InitializeComponent();
        // Refresca o resumo sempre que a tela entra no visual tree — assim voltar do Suporte
        // de uma pasta nova mostra que o Zentato já foi encontrado lá, sem botão manual.
        Loaded += (_, _) => RefreshSummary();
        // Leaving the view stops any pending lookups. Loaded starts a new backfill on return.
        Unloaded += (_, _) => _backfillCts?.Cancel();
        // A aba Início pode estar montada quando a sessão restaurada termina; o banner precisa
        // rodar na fila normal de UI, fora do handler assíncrono do login.
        ObvitecSession.Changed += (_, _) => _ = Dispatcher.BeginInvoke(RefreshSignInWarning);
        RefreshSignInWarning();
    }

    public void LoadContext(ZentatoInstallation install)
    {
        RefreshSummary();
    }

    private void RefreshSignInWarning()
    {
        // The banner is hidden while a restored session is still loading, so it doesn't flash
        // before sign-in completes.
        NotSignedInWarning.Visibility = ObvitecSession.IsAuthenticated || ObvitecSession.IsRestoring
            ? Visibility.Collapsed : Visibility.Visible;
    }

    private void GoLogin_Click(object sender, RoutedEventArgs e)
    {
        if (Window.GetWindow(this) is MainWindow window) window.NavigateTo("elevada");
    }

    private void RefreshSummary()
    {
        var found = ZentatoLocator.Discover();
        Render(found);

        // O código que falta é buscado na API, que pode falhar offline — a lista aparece na
        // hora e o id é completado depois, em segundo plano e sem spinner.
        _backfillCts?.Cancel();
        _backfillCts = new CancellationTokenSource();
        _ = BackfillMissingLibrariesAsync(found, _backfillCts.Token);
    }

    private void Render(IReadOnlyList<ZentatoInstallation> found)
    {
        InstallSummary.Text = found.Count == 0
            ? L10n.T("Dashboard.NoInstalls")
            : string.Join("\n", found.Select(FormatLine));
    }

    private static string FormatLine(ZentatoInstallation i)
        => i.ProductCode is { } code && !i.Name.TrimEnd().EndsWith(')')
            ? $"•  {i.Name} ({code})"
            : $"•  {i.Name}";

    private async Task BackfillMissingLibrariesAsync(IReadOnlyList<ZentatoInstallation> found, CancellationToken ct)
    {
        // Names already ending in ")" are skipped, just as FormatLine skips them, so a code isn't
        // looked up that would never be shown.
        var missing = found.Where(i => i.ProductCode is null && !i.Name.TrimEnd().EndsWith(')')).ToList();
        if (missing.Count == 0) return;

        var changed = false;
        foreach (var install in missing)
        {
            if (ct.IsCancellationRequested) return;
            var id = await ZentatoLibraryApi.GetLibraryAsync(install.Name, ct);
            if (id.HasValue)
            {
                // The install object is updated in place. The later Render(found) reads the same
                // list and shows the new codes.
                install.ProductCode = id;
                changed = true;
            }
        }

        // Nothing is redrawn when no id was found or the view was unloaded or refreshed in the
        // meantime.
        if (!changed || ct.IsCancellationRequested) return;

        await Dispatcher.InvokeAsync(() =>
        {
            // The token is checked again on the UI thread, because cancellation can happen between
            // the lookups and this queued render.
            if (!ct.IsCancellationRequested) Render(found);
        });
    }

    private void GoCliente_Click(object sender, RoutedEventArgs e)
    {
        if (Window.GetWindow(this) is MainWindow w) w.NavigateTo("cliente");
    }

    private void GoSuporte_Click(object sender, RoutedEventArgs e)
    {
        if (Window.GetWindow(this) is MainWindow w) w.NavigateTo("suporte");
    }

    private void Ajuda_Click(object sender, RoutedEventArgs e) => HelpWindow.ForDashboard(Window.GetWindow(this));
}
