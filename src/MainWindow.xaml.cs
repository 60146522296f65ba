using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using FerramentaSuporte.Dialogs;
using FerramentaSuporte.Models;
using FerramentaSuporte.Services;
using FerramentaSuporte.Views;

namespace FerramentaSuporte;

/// <summary>
/// Shell da ferramenta: barra lateral de navegação + painel de conteúdo.
/// Cada área é um UserControl separado para facilitar a evolução das features.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// The page currently in the content host; InstallSelector_SelectionChanged only reloads this
    /// one.
    /// </summary>
    private UserControl _current;
    /// <summary>
    /// Set while the code itself changes LangPicker.SelectedItem, so LangPicker_SelectionChanged
    /// ignores those changes.
    /// </summary>
    private bool _initializingLang;

    /// <summary>
    /// The views are created once and reused, so each keeps its state when the user switches
    /// between areas.
    /// </summary>
    private readonly DashboardView _dashboard = new();
    private readonly AutoatendimentoView _cliente = new();
    private readonly StatusAtivacaoView _statusAtivacao = new();
    private readonly AssinaturasView _assinaturas = new();
    private readonly UsuariosView _usuarios = new();
    private readonly SuporteView _suporte = new();
    private readonly InfoSistemaView _sistema = new();
    private readonly AreaElevadaView _elevada = new();

    public MainWindow()
    {
        InitializeComponent();

        var version = Assembly.GetExecutingAssembly().GetName().Version;
        VersionText.Text = L10n.T("App.Version", version?.ToString(3) ?? "1.0.0");
        // Set before ShowPage so that a selection change raised by LoadInstallations reaches a
        // non-null current page.
        _current = _dashboard;
        PopulateLangPicker();
        // Must run before ShowPage, which passes SelectedInstallation to the first page.
        LoadInstallations();
        ShowPage(_dashboard, L10n.T("App.Eyebrow.Dashboard"), L10n.T("App.Nav.Dashboard"));
        AppLogger.Info("Ferramenta de Manutenção iniciada.");

        // Changed may fire off the UI thread, so the refresh is marshalled through the Dispatcher.
        ObvitecSession.Changed += (_, _) => Dispatcher.BeginInvoke(() =>
        {
            RefreshUserChip();
            // Com alguém conectado, o portal já responde: busca os códigos que ainda faltam.
            if (ObvitecSession.IsAuthenticated && InstallSelector.ItemsSource is IReadOnlyList<ZentatoInstallation> found)
                _ = ResolveProductCodesAsync(found);
        });
        RefreshUserChip();
        // The restore runs unawaited; its result comes back through the Changed event.
        _ = ObvitecSession.TryRestoreAsync();

        // Waits for ContentRendered so the update check doesn't delay the first paint and the
        // dialog has a visible owner.
        ContentRendered += (_, _) => _ = CheckForUpdatesAsync();
    }

    /// <summary>
    /// Consulta em segundo plano por uma versão mais recente, logo após a janela
    /// aparecer. Versão nova → pergunta ao usuário; aceitando, baixa, instala e fecha a
    /// aplicação para o instalador substituir os arquivos. Uma falha na instalação é
    /// registrada no log e informada ao usuário.
    /// </summary>
    private async Task CheckForUpdatesAsync()
    {
        UpdateInfo? info = await UpdateService.CheckAsync();
        // A null result means there is nothing to offer.
        if (info is null) return;

        bool accepted = AppDialog.Confirm(
            L10n.T("Update.Title"),
            L10n.T("Update.Body", info.CurrentVersion.ToString(3), info.NewVersionRaw),
            MessageBoxResult.Yes, this);
        if (!accepted) return;

        string previousFooter = StatusFooter.Text;
        StatusFooter.Text = L10n.T("Update.Downloading");
        try
        {
            await UpdateService.DownloadAndInstallAsync(info);
            // O instalador assume a partir daqui — fecha para que ele substitua os arquivos,
            // que não podem ser reescritos com o executável ainda em execução.
            Application.Current.Shutdown();
        }
        catch (Exception ex)
        {
            AppLogger.Error($"Atualização: falha — {ex}");
            // Restores the footer that was showing before the download message.
            StatusFooter.Text = previousFooter;
            AppDialog.Error(L10n.T("Update.Title"), L10n.T("Update.Failed"), owner: this);
        }
    }

    /// <summary>
    /// Lista as traduções disponíveis. A lista vem de <see cref="L10n.Supported"/>.
    /// </summary>
    private void PopulateLangPicker()
    {
        // Setting ItemsSource and SelectedItem raises SelectionChanged, and the handler must not
        // treat that as a user choice.
        _initializingLang = true;
        var items = L10n.Supported
            .Select(x => new LangItem { Code = x.Code, Label = x.Label })
            .ToList();
        LangPicker.ItemsSource = items;
        LangPicker.DisplayMemberPath = nameof(LangItem.Label);
        // If the current code is not in Supported, nothing is selected.
        LangPicker.SelectedItem = items.FirstOrDefault(x => x.Code == L10n.Current);
        _initializingLang = false;
    }

    private void LangPicker_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_initializingLang) return;
        if (LangPicker.SelectedItem is not LangItem item) return;
        // Choosing the language already active needs no override and no restart prompt.
        if (item.Code == L10n.Current) return;

        // The override is saved before the prompt, so declining the restart does not undo it.
        L10n.SetOverride(item.Code);
        string body = L10n.T("Lang.Restart.Body", item.Label);
        string title = L10n.T("Lang.Restart.Title");
        bool restart = AppDialog.Confirm(title, body, MessageBoxResult.Yes, this);
        if (restart)
        {
            // The app closes here and does not restart itself; the new language applies on the
            // next launch.
            Application.Current.Shutdown();
            return;
        }
        // O usuário escolheu manter o idioma atual; desfaz visualmente a seleção.
        _initializingLang = true;
        // L10n.Current is read again after SetOverride, so which item comes back depends on how
        // L10n reports the current language.
        LangPicker.SelectedItem = ((IEnumerable<LangItem>)LangPicker.ItemsSource)
            .FirstOrDefault(x => x.Code == L10n.Current);
        _initializingLang = false;
    }

    /// <summary>Item do seletor de idioma.</summary>
    private sealed class LangItem
    {
        public required string Code { get; init; }
        public required string Label { get; init; }
    }

    /// <summary>Instalação do Zentato selecionada no cabeçalho.</summary>
    public ZentatoInstallation? SelectedInstallation => InstallSelector.SelectedItem as ZentatoInstallation;

    private void LoadInstallations()
    {
        IReadOnlyList<ZentatoInstallation> found = ZentatoLocator.Discover();
        InstallSelector.ItemsSource = found;
        if (found.Count > 0)
        {
            // The first install found is the default, and this raises
            // InstallSelector_SelectionChanged.
            InstallSelector.SelectedIndex = 0;
            StatusFooter.Text = found.Count == 1
                ? L10n.T("App.Status.OneInstall")
                : L10n.T("App.Status.ManyInstalls", found.Count);
            // Descobre em segundo plano o código de cada instalação, sem bloquear a UI.
            _ = ResolveProductCodesAsync(found);
        }
        else
        {
            InstallSelector.IsEnabled = false;
            StatusFooter.Text = L10n.T("App.Status.NoInstall");
        }
    }

    /// <summary>
    /// Preenche o <see cref="ZentatoInstallation.ProductCode"/> das instalações que ainda não
    /// o têm e, havendo mudança, força o seletor a reapresentar os itens, preservando a
    /// seleção atual.
    /// </summary>
    private async Task ResolveProductCodesAsync(IReadOnlyList<ZentatoInstallation> found)
    {
        bool changed;
        try
        {
            changed = await ZentatoLocator.ResolveMissingProductCodesAsync(found, CancellationToken.None);
        }
        catch (Exception ex)
        {
            // Logged as Info and not Error: the installs are still listed, just without codes.
            AppLogger.Info($"Instalações: não foi possível resolver os códigos ({ex.Message}).");
            return;
        }
        if (!changed) return;

        var selected = InstallSelector.SelectedItem;
        // Clearing ItemsSource forces the ComboBox to regenerate item text, since the same list
        // instance would not refresh.
        InstallSelector.ItemsSource = null;
        InstallSelector.ItemsSource = found;
        // Putting the item back raises SelectionChanged again, so the current page reloads its
        // context.
        InstallSelector.SelectedItem = selected;
    }

    private void Nav_Checked(object sender, RoutedEventArgs e)
    {
        // Checked fires during InitializeComponent for NavDashboard's IsChecked="True", before the
        // fields it uses are ready.
        if (!IsLoaded) return;
        if (sender == NavDashboard)
            ShowPage(_dashboard, L10n.T("App.Eyebrow.Dashboard"), L10n.T("App.Nav.Dashboard"));
        else if (sender == NavCliente)
            ShowPage(_cliente, L10n.T("App.Eyebrow.Autoatendimento"), L10n.T("App.Nav.Autoatendimento"));
        else if (sender == NavStatusAtivacao)
            ShowPage(_statusAtivacao, L10n.T("App.Eyebrow.StatusAtivacao"), L10n.T("App.Nav.StatusAtivacao"));
        else if (sender == NavAssinaturas)
            ShowPage(_assinaturas, L10n.T("App.Eyebrow.Assinaturas"), L10n.T("App.Nav.Assinaturas"));
        else if (sender == NavUsuarios)
            ShowPage(_usuarios, L10n.T("App.Eyebrow.Usuarios"), L10n.T("App.Nav.Usuarios"));
        else if (sender == NavSuporte)
            ShowPage(_suporte, L10n.T("App.Eyebrow.Suporte"), L10n.T("App.Nav.Suporte"));
        else if (sender == NavSistema)
            ShowPage(_sistema, L10n.T("App.Eyebrow.Sistema"), L10n.T("App.Nav.Sistema"));
        else if (sender == NavElevada)
            ShowPage(_elevada, L10n.T("App.Eyebrow.Elevada"), L10n.T("App.Nav.Elevada"));
    }

    /// <summary>Mantém o chip do usuário logado sincronizado com a sessão.</summary>
    private void RefreshUserChip()
    {
        var user = ObvitecSession.CurrentUser;
        if (user == null)
        {
            UserChip.Visibility = Visibility.Collapsed;
            return;
        }

        UserChipName.Text = user.DisplayName;
        UserChipInitials.Text = user.Initials;
        // Without an email, the tooltip uses the localized generic text.
        UserChip.ToolTip = user.Email ?? L10n.T("App.User.Tooltip");
        UserChip.Visibility = Visibility.Visible;
    }

    /// <summary>Atalho: clicar no chip abre a área Elevada.</summary>
    private void UserChip_Click(object sender, RoutedEventArgs e)
    {
        // Checking the radio button runs Nav_Checked, so navigation goes through one path only.
        NavElevada.IsChecked = true;
    }

    private void ShowPage(UserControl page, string eyebrow, string title)
    {
        _current = page;
        // The eyebrow line is shown in capitals whatever the translation's case.
        HeaderEyebrow.Text = eyebrow.ToUpperInvariant();
        HeaderTitle.Text = title;
        PageHost.Content = page;
        (page as IMaintenanceView)?.LoadContext(SelectedInstallation);
    }

    private void InstallSelector_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        (_current as IMaintenanceView)?.LoadContext(SelectedInstallation);
    }

    // ── Ferramentas de tela ───────────────────────────────────────────────────

    private async void CaptureScreen_Click(object sender, RoutedEventArgs e)
    {
        // A janela sai do caminho para não aparecer na imagem; um pequeno atraso dá
        // tempo da animação de fechamento terminar antes da captura.
        Hide();
        OperationResult result;
        try
        {
            // 350 ms for the window's hide animation to finish before the capture.
            await Task.Delay(350);
            result = ScreenCaptureService.CaptureToDesktop();
        }
        catch (Exception ex)
        {
            result = new OperationResult();
            result.AddError(ex.Message);
            AppLogger.Error($"Captura de tela falhou: {ex}");
        }
        finally
        {
            // Runs in finally, so the window comes back even if the capture throws.
            Show();
            Activate();
        }

        // Telemetry and the result window show failures as well, using the error result built in
        // the catch.
        TelemetryService.Track("Atalho", "CapturarTela", result);
        ResultWindow.Show(this, L10n.T("Capture.Operation"), result);
    }

    private void RecordScreen_Click(object sender, RoutedEventArgs e)
    {
        OperationResult result;
        try
        {
            result = ScreenRecordingService.OpenVideoRecorder();
        }
        catch (Exception ex)
        {
            result = new OperationResult();
            result.AddError(ex.Message);
            AppLogger.Error($"Gravar tela falhou: {ex}");
        }
        TelemetryService.Track("Atalho", "GravarTela", result);
        ResultWindow.Show(this, L10n.T("Record.Operation"), result);
    }

    /// <summary>Abre a tela de informações do sistema (acesso rápido a partir de outra área).</summary>
    public void NavigateToSystemInfo()
    {
        NavSistema.IsChecked = true;
    }

    /// <summary>
    /// Acesso rápido às demais áreas a partir de outra tela. O parâmetro é o nome da área
    /// (cliente, status-ativacao, suporte, sistema ou elevada); qualquer outro abre o painel.
    /// </summary>
    public void NavigateTo(string page)
    {
        // An unknown or misspelled name silently falls back to the dashboard.
        switch (page)
        {
            case "cliente": NavCliente.IsChecked = true; break;
            case "status-ativacao": NavStatusAtivacao.IsChecked = true; break;
            case "suporte": NavSuporte.IsChecked = true; break;
            case "sistema": NavSistema.IsChecked = true; break;
            case "elevada": NavElevada.IsChecked = true; break;
            default: NavDashboard.IsChecked = true; break;
        }
    }
}
