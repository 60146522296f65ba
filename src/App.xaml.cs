using System.Windows;
using System.Windows.Threading;
using FerramentaSuporte.Dialogs;
using FerramentaSuporte.Services;

namespace FerramentaSuporte {
    /// <summary>
    /// Classe responsável pela inicialização da aplicação.
    /// </summary>
    public partial class App : Application {

        public App() {
            // Attached in the constructor so UI-thread errors raised during startup are also
            // caught.
            DispatcherUnhandledException += OnUnhandledException;
        }

        protected override void OnStartup(StartupEventArgs e) {
            // The language must load before base startup so that text fetched afterwards uses it.
            L10n.Initialize();
            base.OnStartup(e);
            TelemetryService.Init();
        }

        protected override void OnExit(ExitEventArgs e) {
            TelemetryService.Shutdown();
            base.OnExit(e);
        }

        private void OnUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e) {
            AppLogger.Error($"Erro não tratado: {e.Exception}");
            string message = L10n.T("App.UnexpectedError") + "\n\n" + e.Exception.Message;
            AppDialog.Error(L10n.T("App.WindowTitle"), message, Current?.MainWindow);
            // Marking it handled keeps the application running after the dialog.
            e.Handled = true;
        }
    }
}
