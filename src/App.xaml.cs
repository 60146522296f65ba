/*
 * Boots the application: it installs a handler for uncaught UI-thread exceptions, loads
 * localization, and publishes every localized text as an application resource so XAML can bind to
 * it. It also starts telemetry and shuts it down on exit. L10n.Initialize must run before
 * PublicarTextos, because the published values are whatever L10n.T returns at that moment.
 */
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
            // Subscribed in the constructor, so exceptions on the UI dispatcher are caught from
            // the earliest point.
            DispatcherUnhandledException += OnUnhandledException;
        }

        protected override void OnStartup(StartupEventArgs e) {
            L10n.Initialize();
            // Resources are filled before base.OnStartup raises the Startup event, and telemetry
            // starts only after it.
            PublicarTextos();
            base.OnStartup(e);
            TelemetryService.Init();
        }

        /// <summary>
        /// Chaves usadas no XAML que não existem em Resources.cs, apontadas para a chave que tem o
        /// texto.
        /// </summary>
        private static readonly Dictionary<string, string> ChavesDoXaml = new() {
            ["App.Title"] = "App.WindowTitle",
            ["App.Tools.Capture"] = "App.Sidebar.Capture",
            ["App.Tools.Record"] = "App.Sidebar.Record",
            ["Rec.Title.Caps"] = "Rec.Eyebrow",
            ["Rec.Subtitle2"] = "Rec.Intro",
            ["Rec.Desktop.Subtitle"] = "Rec.Header",
            ["Rec.Empty"] = "Rec.Empty.Subtitle",
            ["Rec.Action.Refresh"] = "Rec.Refresh",
            ["Rec.Action.Recover"] = "Rec.Action",
            ["Action.Close"] = "Rec.Close",
            ["Product.Title"] = "Chooser.Title",
            ["Product.Portal"] = "Chooser.Label",
            ["Action.Cancel"] = "Chooser.Cancel",
            ["Action.AddProjects"] = "Chooser.Ok",
        };

        /// <summary>
        /// Publica cada texto do idioma atual como o recurso "Strings.&lt;chave&gt;", lido pelos
        /// {DynamicResource Strings.…} do XAML.
        /// </summary>
        private void PublicarTextos() {
            // Keys are gathered from every language's dictionary and deduplicated, so a key
            // present in any language gets one resource holding the current language's text.
            foreach (string key in Services.Resources.Strings.Values.SelectMany(d => d.Keys).Distinct()) {
                Resources["Strings." + key] = L10n.T(key);
            }
            // Runs after the first loop, so an alias that is also a real key ends up with the
            // aliased text; e.g. Strings.App.Title receives the text of App.WindowTitle.
            foreach (var (chaveXaml, key) in ChavesDoXaml) {
                Resources["Strings." + chaveXaml] = L10n.T(key);
            }
        }

        protected override void OnExit(ExitEventArgs e) {
            TelemetryService.Shutdown();
            base.OnExit(e);
        }

        private void OnUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e) {
            AppLogger.Error($"Erro não tratado: {e.Exception}");
            string message = L10n.T("App.UnexpectedError") + "\n\n" + e.Exception.Message;
            AppDialog.Error(L10n.T("App.WindowTitle"), message, Current?.MainWindow);
            // Marking the exception handled keeps the application running after the error dialog
            // instead of terminating.
            e.Handled = true;
        }
    }
}
