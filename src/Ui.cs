using System.Windows;
using FerramentaSuporte.Dialogs;
using FerramentaSuporte.Models;
using FerramentaSuporte.Services;

namespace FerramentaSuporte
{
    /// <summary>Caixas de diálogo comuns usadas pelas telas de operação.</summary>
    public static class Ui
    {
        public static bool Confirm(string title, string message)
        {
            // Yes is the default answer for an ordinary confirmation.
            return AppDialog.Confirm(
                title, message, MessageBoxResult.Yes, null);
        }

        public static void Warn(string message)
            => AppDialog.Warn(L10n.T("App.WindowTitle"), message, null);

        /// <summary>
        /// Verifica se o Zentato está aberto; se estiver, lista os processos encontrados
        /// e pede confirmação antes de continuar.
        /// </summary>
        public static bool ConfirmZentatoNotRunning(string operationName)
        {
            // With no matching process there's nothing to ask, so the operation goes ahead without
            // a prompt.
            var running = ZentatoProcessDetector.GetRunningZentatoProcessNames();
            if (running.Count == 0)
                return true;

            var listed = string.Join(", ", running);
            var msg = L10n.T("Ui.ZentatoRunning", listed);

            return AppDialog.Confirm(
                operationName,
                msg,
                MessageBoxResult.No,
                null);
        }

        /// <summary>
        /// Confirma e executa uma operação de manutenção, registra a telemetria e
        /// mostra o resultado.
        /// </summary>
        public static void RunOperation(Window? owner, ZentatoInstallation? install,
            string telemetryArea, string telemetryAction, string operationName, string confirmMessage,
            Func<MaintenanceService, OperationResult> action)
            => RunOperation(owner, install, telemetryArea, telemetryAction, operationName, confirmMessage, action, null);

        public static void RunOperation(Window? owner, ZentatoInstallation? install,
            string telemetryArea, string telemetryAction, string operationName, string confirmMessage,
            Func<MaintenanceService, OperationResult> action, (string Label, Action Action)? followUp)
        {
            if (install == null)
            {
                Warn(L10n.T("Ui.NoInstall"));
                return;
            }

            // The user confirms the operation first. The process check runs right before
            // execution, so it sees Zentato's state as late as possible.
            if (!Confirm(operationName, confirmMessage))
                return;

            if (!ConfirmZentatoNotRunning(operationName))
                return;

            OperationResult result;
            try
            {
                // Each run gets a new MaintenanceService bound to the chosen installation.
                result = action(new MaintenanceService(install));
            }
            catch (Exception ex)
            {
                // An exception becomes a failed result, not a crash. Telemetry and the result
                // window still run, with the message as the error.
                AppLogger.Error($"{operationName} falhou: {ex}");
                result = new OperationResult();
                result.AddError(ex.Message);
            }

            TelemetryService.Track(telemetryArea, telemetryAction, result);

            ResultWindow.Show(owner, operationName, result, followUp);
        }
    }
}
