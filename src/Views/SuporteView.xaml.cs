/*
 * Locks a grid of maintenance actions behind a support code and passes each button click to a
 * shared operation runner. The view keeps the installation handed over by LoadContext and an
 * unlocked flag that only a valid code sets. Every action handler returns silently until that flag
 * is true. Most buttons go through Run, which looks up the localized title and confirmation and
 * appends the backup warning before passing the delegate to Ui.RunOperation. A few handlers call
 * Ui.RunOperation directly, either to drop that warning or to offer a follow-up that opens the
 * update launcher. Two handlers open external remote-support resources and record the outcome in
 * telemetry.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using FerramentaSuporte.Models;
using FerramentaSuporte.Services;

namespace FerramentaSuporte.Views;

/// <summary>
/// Sessão "Suporte" — operações de tecnologia para usuários experientes. Toda a bateria
/// fica trancada por um código; ao desbloquear vem uma grade de ações rápidas, cada uma
/// executada por <see cref="Ui.RunOperation"/>.
///
/// A lógica de cada operação vive no <see cref="MaintenanceService"/> compartilhado;
/// esta sessão é só a senha, os botões e a chamada de execução.
/// </summary>
public partial class SuporteView : UserControl, IMaintenanceView
{
    /// <summary>
    /// Stays null until LoadContext runs, and is passed unchecked to every operation and to the
    /// update launcher.
    /// </summary>
    private ZentatoInstallation? _install;
    /// <summary>
    /// A valid code sets this once and nothing here clears it, so the session stays open for the
    /// life of the view. Each action handler checks it, so the actions do nothing while locked,
    /// even if a button is reached.
    /// </summary>
    private bool _unlocked;

    public SuporteView()
    {
        InitializeComponent();
    }

    /// <inheritdoc/>
    public void LoadContext(ZentatoInstallation install)
    {
        _install = install;
    }

    /// <summary>Janela da ferramenta — âncora dos diálogos.</summary>
    private Window? Owner => Window.GetWindow(this);

    // ===== Trava =====

    private void Unlock_Click(object sender, RoutedEventArgs e)
    {
        TryUnlock();
    }

    /// <summary>
    /// Pressing Enter in the code box submits it like the unlock button does; other keys pass
    /// through untouched.
    /// </summary>
    private void PwdBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            TryUnlock();
        }
    }

    private void TryUnlock()
    {
        // Only the result of the code check decides which branch runs; the code typed in is not
        // stored in this view.
        if (SupportCodeService.Validate(PwdBox.Password))
        {
            _unlocked = true;
            // Hides any error left from an earlier failed attempt, then swaps the lock panel for
            // the action grid.
            PwdError.Visibility = Visibility.Collapsed;
            LockPanel.Visibility = Visibility.Collapsed;
            SupportPanel.Visibility = Visibility.Visible;
            AppLogger.Info("Sessão Suporte desbloqueada.");
            TelemetryService.Track("Sup", "Unlock", Outcome.Success);
        }
        else
        {
            // A wrong code shows the error, empties the box and puts focus back so the user can
            // retype at once. The panels stay as they were.
            PwdError.Visibility = Visibility.Visible;
            PwdBox.Clear();
            PwdBox.Focus();
            AppLogger.Info("Tentativa de desbloqueio do Suporte com código inválido.");
            TelemetryService.Track("Sup", "Unlock", Outcome.Failure);
        }
    }

    private void Ajuda_Click(object sender, RoutedEventArgs e)
    {
        TelemetryService.Track("Sup", "Ajuda", Outcome.Success);
        HelpWindow.ForSuporte(Owner);
    }

    // ----- Ações disparadas pelos botões da grade -----
    // Operação, confirmação e relatório passam por Ui.RunOperation.

    /// <summary>
    /// Executa uma operação da sessão Suporte, somando o aviso de backup à confirmação.
    /// </summary>
    private void Run(string telemetryAction, string opKey, string confirmKey,
        Func<MaintenanceService, OperationResult> action)
    {
        // A locked view returns without a dialog or a telemetry event.
        if (!_unlocked)
        {
            return;
        }

        // The confirmation is the operation's own text followed by the shared backup suffix, for
        // example the text for "Sup.Op.Margens.Confirm" plus "Sup.BackupSuffix". The telemetry
        // area is "Sup" for every action.
        Ui.RunOperation(Owner, _install, "Sup", telemetryAction,
            L10n.T(opKey),
            L10n.T(confirmKey) + L10n.T("Sup.BackupSuffix"),
            action);
    }

    /// <summary>
    /// Each grid handler maps one button to a telemetry action name, a pair of localization keys
    /// and one service method.
    /// </summary>
    private void Margens_Click(object sender, RoutedEventArgs e) =>
        Run("RedefinirSenhaMargens", "Sup.Op.Margens", "Sup.Op.Margens.Confirm",
            s => s.RedefinirSenhaMargens());

    private void Orcamento_Click(object sender, RoutedEventArgs e) =>
        Run("RedefinirSenhaOrcamento", "Sup.Op.Orcamento", "Sup.Op.Orcamento.Confirm",
            s => s.RedefinirSenhaOrcamento());

    private void Config_Click(object sender, RoutedEventArgs e) =>
        Run("RedefinirConfig", "Sup.Op.Config", "Sup.Op.Config.Confirm",
            s => s.RedefinirConfig());

    private void Render_Click(object sender, RoutedEventArgs e) =>
        Run("Redefinir3DERender", "Sup.Op.Render", "Sup.Op.Render.Confirm",
            s => s.Redefinir3DERender());

    private void Catalog3D_Click(object sender, RoutedEventArgs e) =>
        Run("RedefinirCatalog3D", "Sup.Op.Catalog3D", "Sup.Op.Catalog3D.Confirm",
            s => s.RedefinirCatalog3D());

    private void MaterialCache_Click(object sender, RoutedEventArgs e) =>
        Run("RedefinirMaterialCache", "Sup.Op.Material", "Sup.Op.Material.Confirm",
            s => s.RedefinirMaterialCache());

    // Depois da operação, oferece abrir o Zentato Update com um clique.
    private void Addins_Click(object sender, RoutedEventArgs e)
    {
        // Matches Run, backup suffix included, but also passes a follow-up pair of label and
        // action. That action reads Owner and _install when it is invoked, not when the button is
        // clicked.
        if (!_unlocked)
        {
            return;
        }

        Ui.RunOperation(Owner, _install, "Sup", "RedefinirAddinsPlugins",
            L10n.T("Sup.Op.Addins"),
            L10n.T("Sup.Op.Addins.Confirm") + L10n.T("Sup.BackupSuffix"),
            s => s.RedefinirAddinsPlugins(),
            (L10n.T("Sup.FollowUp.OpenUpdate"),
                () => ZentatoUpdateLauncher.LaunchInteractive(Owner, _install)));
    }

    private void Dimensions_Click(object sender, RoutedEventArgs e) =>
        Run("RedefinirDimensionsConfig", "Sup.Op.Dimensions", "Sup.Op.Dimensions.Confirm",
            s => s.RedefinirDimensionsConfig());

    private void Preferencias_Click(object sender, RoutedEventArgs e) =>
        Run("RedefinirPreferencias", "Sup.Op.Preferencias", "Sup.Op.Preferencias.Confirm",
            s => s.RedefinirPreferencias());

    private void RedefinirUpdate_Click(object sender, RoutedEventArgs e)
    {
        if (!_unlocked)
        {
            return;
        }

        // Unlike Run, this confirmation has no backup suffix, but it still offers the update
        // launcher as a follow-up.
        Ui.RunOperation(Owner, _install, "Sup", "RedefinirUpdate",
            L10n.T("Sup.Op.RedefUpdate"),
            L10n.T("Sup.Op.RedefUpdate.Confirm"),
            s => s.RedefinirUpdate(),
            (L10n.T("Sup.FollowUp.OpenUpdate"),
                () => ZentatoUpdateLauncher.LaunchInteractive(Owner, _install)));
    }

    private void RestaurarCache_Click(object sender, RoutedEventArgs e)
    {
        if (!_unlocked)
        {
            return;
        }

        // This one has neither the backup suffix nor a follow-up.
        Ui.RunOperation(Owner, _install, "Sup", "RestaurarZentatoCache",
            L10n.T("Sup.Op.Cache"),
            L10n.T("Sup.Op.Cache.Confirm"),
            s => s.RestaurarZentatoCache());
    }

    private void Permissoes_Click(object sender, RoutedEventArgs e) =>
        Run("AplicarPermissoes", "Sup.Op.Permissoes", "Sup.Op.Permissoes.Confirm",
            s => s.AplicarPermissoes());

    // ===== Compactar =====

    private void ZipBibliotecas_Click(object sender, RoutedEventArgs e) =>
        Run("CompactarBibliotecas", "Sup.Op.Bibliotecas", "Sup.Op.Bibliotecas.Confirm",
            s => s.CompactarBibliotecas());

    private void ZipFavorites_Click(object sender, RoutedEventArgs e) =>
        Run("CompactarFavorites", "Sup.Op.Favorites", "Sup.Op.Favorites.Confirm",
            s => s.CompactarFavorites());

    private void ZipConnectDb_Click(object sender, RoutedEventArgs e) =>
        Run("CompactarConnectDb", "Sup.Op.ConnectDb", "Sup.Op.ConnectDb.Confirm",
            s => s.CompactarConnectDb());

    private void ZipAttributes_Click(object sender, RoutedEventArgs e) =>
        Run("CompactarAttributes", "Sup.Op.Attributes", "Sup.Op.Attributes.Confirm",
            s => s.CompactarAttributes());

    /// <summary>
    /// The telemetry action name here differs from the service method it calls, CompactarLogsTemp.
    /// </summary>
    private void ZipLogs_Click(object sender, RoutedEventArgs e) =>
        Run("CompactarLogs", "Sup.Op.Logs", "Sup.Op.Logs.Confirm",
            s => s.CompactarLogsTemp());

    // ----- Abrir sites externos de suporte remoto -----

    private void AbrirTransfernow_Click(object sender, RoutedEventArgs e)
    {
        if (!_unlocked)
        {
            return;
        }

        try
        {
            // UseShellExecute hands the address to the shell's default handler. Without it,
            // Process.Start would treat the address as an executable and throw.
            Process.Start(new ProcessStartInfo("https://www.transfernow.net/pt") { UseShellExecute = true });
            TelemetryService.Track("Sup", "AbrirTransfernow", Outcome.Success);
        }
        catch (Exception ex)
        {
            // A failed launch is tracked and shown as a warning with the exception message instead
            // of being rethrown.
            TelemetryService.Track("Sup", "AbrirTransfernow", Outcome.Failure);
            Ui.Warn(L10n.T("Ui.BrowserError", ex.Message));
        }
    }

    private void AbrirTeamviewer_Click(object sender, RoutedEventArgs e)
    {
        if (!_unlocked)
        {
            return;
        }

        var operation = L10n.T("Sup.Teamviewer.Operation");

        // If the remote-support tool is not found, the user may choose to open its download page.
        // That result is tracked and shown, and the tool itself is not opened by this click.
        if (!TeamViewerService.Found)
        {
            // Não instalado: pergunta se quer baixar.
            if (!Ui.Confirm(operation, L10n.T("Sup.Teamviewer.NotFound")))
            {
                return;
            }

            var dl = TeamViewerService.OpenDownloadPage();
            TelemetryService.Track("Sup", "BaixarTeamviewer", dl);
            ResultWindow.Show(Window.GetWindow(this), operation, dl);
            return;
        }

        OperationResult result;
        // Exceptions from Open become an OperationResult holding the message, so tracking and the
        // result window behave the same for thrown and returned failures.
        try
        {
            result = TeamViewerService.Open();
        }
        catch (Exception ex)
        {
            AppLogger.Error($"{operation} falhou: {ex}");
            result = new OperationResult();
            result.AddError(ex.Message);
        }

        TelemetryService.Track("Sup", "AbrirTeamviewer", result);
        ResultWindow.Show(Window.GetWindow(this), operation, result);
    }
}
