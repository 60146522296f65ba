/*
 * Offers self-service actions on an optional selected installation. LoadContext stores that
 * installation and turns on or off the buttons that need it. Each click handler then opens a
 * browser page or helper window, or runs a maintenance operation. Most operations run in the same
 * order: check a prerequisite, confirm with the user, check that the application is not running
 * where required, run the action with exceptions turned into an OperationResult error, record
 * telemetry, then show the result. The stored installation is the only shared state. The
 * update-replacement and shortcut handlers can run without it by picking a discovered product and
 * building a minimal installation record.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using FerramentaSuporte.Dialogs;
using FerramentaSuporte.Models;
using FerramentaSuporte.Services;
using Microsoft.Win32;

namespace FerramentaSuporte.Views
{
    /// <summary>
    /// Em que o cliente pode se auto attender: ações comuns, sem diagnóstico.
    /// </summary>
    public partial class AutoatendimentoView : UserControl, IMaintenanceView
    {
        /// <summary>
        /// These addresses are only ever opened through AbrirUrl, so a bad address surfaces as the
        /// browser warning rather than an exception.
        /// </summary>
        private const string PortalResetUrl = "https://identity.vendor-portal.example/credentials/recover?uic=pt-BR&appRealmID=APP_REALM_ID";
        private const string SuporteOnlineUrl = "https://suporte.vendor-portal.example/hc/pt-br";
        private const string DotNet6DownloadUrl = "https://dotnet.microsoft.com/pt-br/download/dotnet/6.0/runtime?cid=getdotnetcore";
        private const string SubstituirUpdateKbUrl = "https://suporte.vendor-portal.example/hc/pt-br/articles/substituir-versao-update";

        /// <summary>
        /// Written only by LoadContext. Null means no installation is selected, and each handler
        /// that needs one either checks it or passes it on to Ui.RunOperation.
        /// </summary>
        private ZentatoInstallation? _install;

        public AutoatendimentoView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Can be called any number of times, because each call recomputes every button state from
        /// the new value. Passing null shows the warning and disables the four buttons that act on
        /// the installation's data folder.
        /// </summary>
        public void LoadContext(ZentatoInstallation? install)
        {
            _install = install;
            bool has = install != null;
            NoInstallWarning.Visibility = has ? Visibility.Collapsed : Visibility.Visible;

            // limpar arquivos de login, update db e backup de plug-ins mexem no ProgramData do Zentato
            BtnLogin.IsEnabled = has;
            BtnSincronizacao.IsEnabled = has;
            BtnSubstituirDb.IsEnabled = has;
            BtnBackupPlugins.IsEnabled = has;

            // Atualização do Zentato funciona sem uma instalação selecionada: abre o Zentato Update.
            BtnUpdate.IsEnabled = true;
        }

        /// <summary>
        /// Looked up again on every access and null while the control is not hosted in a window,
        /// which is why handlers check it before assigning a dialog's Owner.
        /// </summary>
        private Window? Owner => Window.GetWindow(this);

        private void LimparLogin_Click(object sender, RoutedEventArgs e)
        {
            // The pre-check runs only when an installation exists. With none, the call falls
            // through to Ui.RunOperation with a null installation. When no session files exist,
            // telemetry records NothingToDo instead of a failure, and no confirmation is asked.
            if (_install != null && !TemArquivosDeLogin(_install))
            {
                TelemetryService.Track("Auto", "LimparLogin", Outcome.NothingToDo);
                Ui.Warn(L10n.T("Auto.LimparLogin.NotLoggedIn"));
                return;
            }

            Ui.RunOperation(Owner, _install, "Auto", "LimparLogin",
                L10n.T("Auto.LimparLogin.Operation"), L10n.T("Auto.LimparLogin.Confirm"),
                svc => svc.LimparArquivosDeLogin());
        }

        /// <summary>Os arquivos de sessão (.prlic / .0) existem na pasta de licença do Zentato?</summary>
        private static bool TemArquivosDeLogin(ZentatoInstallation install)
        {
            try
            {
                // A new MaintenanceService is built just for this check. Its answer is returned
                // unchanged unless it throws.
                return new MaintenanceService(install).TemArquivosDeLogin();
            }
            catch (Exception ex)
            {
                // melhor pedir confirmação do que sumir com a ação por causa de um erro de permissão
                AppLogger.Error($"[{install.Name}] Falha ao verificar arquivos de login: {ex}");
                return true;
            }
        }

        private void AbrirUpdate_Click(object sender, RoutedEventArgs e)
        {
            // Telemetry is recorded as Success before the launch, so it counts the click, not
            // whether the launch worked. _install may be null here.
            TelemetryService.Track("Auto", "AbrirZentatoUpdate", Outcome.Success);
            ZentatoUpdateLauncher.LaunchInteractive(Owner, _install);
        }

        private void RedefinirSenha_Click(object sender, RoutedEventArgs e) =>
            AbrirUrl("RedefinirSenhaPortal", PortalResetUrl);

        private void AbrirSuporteOnline_Click(object sender, RoutedEventArgs e) =>
            AbrirUrl("AbrirSuporteOnline", SuporteOnlineUrl);

        /// <summary>
        /// UseShellExecute must be true so the operating system hands the address to the default
        /// browser, because .NET Core defaults it to false. Success is tracked only after
        /// Process.Start returns. Any exception is tracked as Failure and shown with its message in
        /// the localized browser error.
        /// </summary>
        private static void AbrirUrl(string telemetryAction, string url)
        {
            try
            {
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
                TelemetryService.Track("Auto", telemetryAction, Outcome.Success);
            }
            catch (Exception ex)
            {
                TelemetryService.Track("Auto", telemetryAction, Outcome.Failure);
                Ui.Warn(L10n.T("Ui.BrowserError", ex.Message));
            }
        }

        private void Requisitos_Click(object sender, RoutedEventArgs e)
        {
            TelemetryService.Track("Auto", "VerificarRequisitos", Outcome.Success);
            // Navigation happens only when the hosting window is a MainWindow. Otherwise the click
            // just records telemetry.
            if (Owner is MainWindow mw)
                mw.NavigateToSystemInfo();
        }

        private void Ajuda_Click(object sender, RoutedEventArgs e)
        {
            TelemetryService.Track("Auto", "Ajuda", Outcome.Success);
            HelpWindow.ForAutoatendimento(Owner);
        }

        private void InstalarDotNet6_Click(object sender, RoutedEventArgs e)
        {
            // Declining closes the flow before AbrirUrl, so no telemetry is recorded for a
            // refusal.
            if (!Ui.Confirm(L10n.T("Auto.DotNet6.Operation"), L10n.T("Auto.DotNet6.Confirm")))
                return;

            AbrirUrl("InstalarDotNet6", DotNet6DownloadUrl);
        }

        private void ProjetosNaoSincronizam_Click(object sender, RoutedEventArgs e)
        {
            var op = L10n.T("Auto.Sync.Operation");
            // The operation name is looked up first because it titles both confirmations and the
            // final result window.
            if (_install == null)
            {
                Ui.Warn(L10n.T("Ui.NoInstall"));
                return;
            }

            if (!Ui.Confirm(op, L10n.T("Auto.Sync.Confirm")))
                return;

            if (!Ui.ConfirmZentatoNotRunning(op)) return;

            // The steps add into one result in order: clear login files, then restore browser
            // defaults, then add a closing note. A thrown exception skips every later step and the
            // note, and only its message is added as an error.
            var result = new OperationResult();
            try
            {
                var logins = new MaintenanceService(_install).LimparArquivosDeLogin();
                result.Merge(logins, L10n.T("Auto.Sync.Step1"));

                var ie = SystemShortcuts.RestaurarIEPadrao();
                result.Merge(ie, L10n.T("Auto.Sync.Step2"));

                result.AddNote(L10n.T("Auto.Sync.Final"));
            }
            catch (Exception ex)
            {
                AppLogger.Error($"{op} falhou: {ex}");
                result.AddError(ex.Message);
            }
            // Telemetry receives the whole merged result, so a failure in either step shows up in
            // the single event.
            TelemetryService.Track("Auto", "ProjetosNaoSincronizam", result);
            ResultWindow.Show(Owner, op, result);
        }

        private void RecuperarProjeto_Click(object sender, RoutedEventArgs e)
        {
            TelemetryService.Track("Auto", "AbrirRecuperarProjeto", Outcome.Success);
            var win = new ProjectRecoveryWindow();
            if (Owner != null) win.Owner = Owner;
            win.ShowDialog();
        }

        // ---------- atalhos rápidos ----------

        private void RunShortcut(string telemetryAction, Func<OperationResult> action)
        {
            // Quick shortcuts run without confirmation and open no result window. The user sees
            // only a warning listing the errors, one per line, when the result is not successful.
            // Telemetry uses the "Atalho" category instead of "Auto".
            OperationResult result;
            try
            {
                result = action();
            }
            catch (Exception ex)
            {
                result = new OperationResult();
                result.AddError(ex.Message);
                AppLogger.Error($"Atalho {telemetryAction} falhou: {ex}");
            }

            TelemetryService.Track("Atalho", telemetryAction, result);
            if (!result.Success)
                Ui.Warn(string.Join("\n", result.Errors));
        }

        /// <summary>
        /// Unlike RunShortcut, this asks for confirmation first and always shows the result window,
        /// success or not. A refusal records no telemetry.
        /// </summary>
        private void RunSystemAction(string telemetryAction, string opKey, string confirmKey, Func<OperationResult> action)
        {
            var opName = L10n.T(opKey);
            if (!Ui.Confirm(opName, L10n.T(confirmKey)))
                return;

            OperationResult result;
            try
            {
                result = action();
            }
            catch (Exception ex)
            {
                result = new OperationResult();
                result.AddError(ex.Message);
                AppLogger.Error($"{opName} falhou: {ex}");
            }

            TelemetryService.Track("Atalho", telemetryAction, result);
            ResultWindow.Show(Owner, opName, result);
        }

        /// <summary>
        /// These five open or reset things directly through RunShortcut, while the three handlers
        /// below change system settings and so go through RunSystemAction's confirmation.
        /// </summary>
        private void OpenTemp_Click(object sender, RoutedEventArgs e) =>
            RunShortcut("AbrirTemp", SystemShortcuts.AbrirTemp);

        private void OpenControl_Click(object sender, RoutedEventArgs e) =>
            RunShortcut("AbrirProgramasERecursos", SystemShortcuts.AbrirPainelControle);

        private void OpenProgramFiles_Click(object sender, RoutedEventArgs e) =>
            RunShortcut("AbrirProgramFilesZentato", SystemShortcuts.AbrirProgramFilesZentato);

        private void OpenProcad_Click(object sender, RoutedEventArgs e) =>
            RunShortcut("AbrirProcad", SystemShortcuts.AbrirProcad);

        private void ResetIE_Click(object sender, RoutedEventArgs e) =>
            RunShortcut("RestaurarIEPadrao", SystemShortcuts.RestaurarIEPadrao);

        /// <summary>
        /// Each call passes the telemetry name plus the localization keys for the operation title
        /// and the confirmation text.
        /// </summary>
        private void DisableIpv6_Click(object sender, RoutedEventArgs e) =>
            RunSystemAction("DesabilitarIPv6", "Auto.Ipv6.Operation", "Auto.Ipv6.Confirm",
                SystemShortcuts.DesabilitarIPv6);

        private void DefaultPrinter_Click(object sender, RoutedEventArgs e) =>
            RunSystemAction("DefinirImpressoraPadrao", "Auto.Printer.Operation", "Auto.Printer.Confirm",
                SystemShortcuts.DefinirImpressoraPadraoPdf);

        private void CleanTemp_Click(object sender, RoutedEventArgs e) =>
            RunSystemAction("LimparTempWindows", "Auto.CleanTemp.Operation", "Auto.CleanTemp.Confirm",
                SystemShortcuts.LimparTempWindows);

        // ---------- substituir update.exe ----------

        private void SubstituirUpdate_Click(object sender, RoutedEventArgs e)
        {
            // Nothing on the disk changes until after the file pick, the product choice and both
            // confirmations. Cancelling at any step returns without telemetry.
            var op = L10n.T("Auto.SubstituirUpdate.Operation");

            // 1) Instruções de coleta do update.exe; o cliente pode ir ao site e voltar com o arquivo.
            var intro = AppDialog.ConfirmYNC(
                op,
                L10n.T("Auto.SubstituirUpdate.Intro"),
                MessageBoxResult.Yes);
            // Yes, the default, opens the instructions article and continues. No skips the article
            // and continues. Cancel ends the flow.
            if (intro == MessageBoxResult.Cancel) return;
            if (intro == MessageBoxResult.Yes) AbrirUrl("SubstituirUpdateAbrirKB", SubstituirUpdateKbUrl);

            // 2) Seleção do update.exe baixado.
            var pickerDialog = new OpenFileDialog
            {
                Title = L10n.T("Auto.SubstituirUpdate.PickerTitle"),
                Filter = L10n.T("Auto.SubstituirUpdate.PickerFilter"),
                CheckFileExists = true
            };
            // The Desktop start folder is set only when the control has a hosting window,
            // otherwise the dialog keeps its own default.
            if (Owner != null)
                pickerDialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            // ShowDialog returns a nullable bool, and anything but true, such as a cancelled
            // dialog, ends the flow.
            if (pickerDialog.ShowDialog(Owner) != true) return;

            // 3) Escolhe o produto cuja pasta Program Files sofrerá backup + cópia.
            var products = ZentatoProductLocator.Discover()
                .Where(p => p.ProgramPath != null)
                .ToList();

            // Only discovered products with a ProgramPath are kept, since the chosen target's
            // program folder is what gets backed up and overwritten.
            ZentatoProduct target;
            if (products.Count == 0)
            {
                var fail = new OperationResult();
                fail.AddError(L10n.T("Auto.SubstituirUpdate.NoInstall"));
                ResultWindow.Show(Owner, op, fail);
                return;
            }
            // With exactly one product there is no choice to make, so the chooser is skipped.
            if (products.Count == 1)
            {
                target = products[0];
            }
            else
            {
                // The selected installation's name, or an empty string when there is none, picks
                // the product the chooser highlights. Closing the chooser or confirming with
                // nothing selected ends the flow.
                var preferred = ZentatoProductLocator.BestMatch(_install?.Name ?? "", products);
                var chooser = new ProductChooserWindow(products, preferred);
                if (Owner != null) chooser.Owner = Owner;
                if (chooser.ShowDialog() != true || chooser.Selected == null) return;
                target = chooser.Selected;
            }

            // The confirmation names the target's program folder so the user sees exactly which
            // folder will be changed.
            if (!Ui.Confirm(op, L10n.T("Auto.SubstituirUpdate.Confirm", target.ProgramPath))) return;

            // The running check comes last, right before files are touched, so the application
            // cannot be started during the earlier dialogs.
            if (!Ui.ConfirmZentatoNotRunning(op)) return;

            // MaintenanceService precisa receber um ZentatoInstallation com ProgramDataPath válido,
            // mesmo que a chamada de SubstituirZentatoUpdate só toque no Program Files do alvo.
            var context = _install ?? new ZentatoInstallation
            {
                Name = target.Name,
                ProgramDataPath = string.Empty
            };

            // SubstituirZentatoUpdate is not wrapped in try/catch here, unlike SubstituirDb and
            // CriarAtalho. Any exception it throws leaves this handler.
            var result = new MaintenanceService(context)
                .SubstituirZentatoUpdate(pickerDialog.FileName, target);

            // The service's own result is what gets tracked and shown, including any errors it
            // reports without throwing.
            TelemetryService.Track("Auto", "SubstituirUpdate", result);
            ResultWindow.Show(Owner, op, result);
        }

        // ---------- substituir database ----------

        private void SubstituirDb_Click(object sender, RoutedEventArgs e)
        {
            var op = L10n.T("Auto.SubstituirDb.Operation");
            // This operation requires a selected installation. Its button is also disabled when
            // there is none.
            if (_install == null)
            {
                Ui.Warn(L10n.T("Ui.NoInstall"));
                return;
            }

            // One service instance supplies the folder check, the destination shown in the
            // confirmation, and the replacement itself, so all three use the same paths.
            var maintenance = new MaintenanceService(_install);
            // A missing connect folder is reported in the result window before any file picker
            // opens.
            if (!Directory.Exists(maintenance.ConnectDir))
            {
                var fail = new OperationResult();
                fail.AddError(L10n.T("Auto.SubstituirDb.NoConnect"));
                ResultWindow.Show(Owner, op, fail);
                return;
            }

            var dialog = new OpenFileDialog
            {
                Title = L10n.T("Auto.SubstituirDb.PickerTitle"),
                Filter = L10n.T("Auto.SubstituirDb.PickerFilter"),
                CheckFileExists = true,
                InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)
            };
            if (dialog.ShowDialog(Owner) != true) return;

            // The confirmation shows both the chosen file and the destination database folder.
            if (!Ui.Confirm(op, L10n.T("Auto.SubstituirDb.Confirm", dialog.FileName, maintenance.ConnectDbDir))) return;

            if (!Ui.ConfirmZentatoNotRunning(op)) return;

            OperationResult result;
            // Exceptions become a single error with the message, while the full exception is only
            // written to the log.
            try
            {
                result = maintenance.SubstituirDb(dialog.FileName);
            }
            catch (Exception ex)
            {
                AppLogger.Error($"{op} falhou: {ex}");
                result = new OperationResult();
                result.AddError(ex.Message);
            }

            TelemetryService.Track("Auto", "SubstituirDb", result);
            ResultWindow.Show(Owner, op, result);
        }

        // ---------- criar atalho do Zentato ----------

        private void CriarAtalho_Click(object sender, RoutedEventArgs e)
        {
            var op = L10n.T("Auto.Atalho.Operation");

            // Atalho roda sem uma instalação selecionada: o executável vem do produto escolhido aqui.
            var products = ZentatoProductLocator.Discover()
                .Where(p => p.ProgramPath != null)
                .ToList();

            ZentatoProduct target;

            // Product discovery and filtering match the update replacement, so a product without a
            // ProgramPath is never offered.
            if (products.Count == 0)
            {
                var fail = new OperationResult();
                fail.AddError(L10n.T("Auto.Atalho.NoProduct"));
                ResultWindow.Show(Owner, op, fail);
                return;
            }

            if (products.Count == 1)
            {
                target = products[0];
            }
            else
            {
                // The same chooser is reused here with shortcut-specific header, subtitle and
                // OK-button texts. The fourth text argument is passed as null.
                var preferred = ZentatoProductLocator.BestMatch(_install?.Name ?? "", products);
                var chooser = new ProductChooserWindow(
                    products, preferred,
                    L10n.T("Auto.Atalho.Chooser.Header"),
                    L10n.T("Auto.Atalho.Chooser.Subtitle"),
                    null,
                    L10n.T("Auto.Atalho.Chooser.Ok"));
                if (Owner != null) chooser.Owner = Owner;
                if (chooser.ShowDialog() != true || chooser.Selected == null) return;
                target = chooser.Selected;
            }

            // This flow has no check that the application is not running, unlike the operations
            // that replace files.
            if (!Ui.Confirm(op, L10n.T("Auto.Atalho.Confirm", target.Name))) return;

            // MaintenanceService consome ZentatoInstallation; quando não há instalação atual
            // (cenário do Autoatendimento), monta um registro mínimo só para a chamada do atalho.
            var context = _install ?? new ZentatoInstallation
            {
                Name = target.Name,
                ProgramDataPath = string.Empty
            };

            // Any exception from building the service or creating the shortcut becomes an error in
            // the shown result.
            OperationResult result;
            try
            {
                // CriarAtalhoZentato receives the chosen product directly. The fallback context
                // passes an empty ProgramDataPath.
                result = new MaintenanceService(context).CriarAtalhoZentato(target);
            }
            catch (Exception ex)
            {
                AppLogger.Error($"{op} falhou: {ex}");
                result = new OperationResult();
                result.AddError(ex.Message);
            }

            TelemetryService.Track("Auto", "CriarAtalhoZentato", result);
            ResultWindow.Show(Owner, op, result);
        }

        // ---------- backup configurações + plug-ins ----------

        private void BackupPlugins_Click(object sender, RoutedEventArgs e)
        {
            // Everything here is delegated to Ui.RunOperation with the stored installation. The
            // button is disabled while that installation is null.
            Ui.RunOperation(Owner, _install, "Auto", "BackupConfiguracoesPlugins",
                L10n.T("Auto.BackupPlugins.Operation"), L10n.T("Auto.BackupPlugins.Confirm"),
                svc => svc.BackupConfiguracoesPlugins());
        }
    }
}
