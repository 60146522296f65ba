/*
 * Shows the report of recorded API requests in a modal window and keeps it current. The
 * constructor renders once and then subscribes to the static ApiDiagnostics.Changed event. It
 * unsubscribes when the window closes. Change notifications are queued onto the UI thread, where
 * Refresh rebuilds the report text and the count summary. The copy and save buttons act on the
 * displayed text. Clear empties the shared log and resets the copy button's label.
 */
using System.IO;
using System.Text;
using System.Windows;
using FerramentaSuporte.Dialogs;
using FerramentaSuporte.Services;
using Microsoft.Win32;

namespace FerramentaSuporte.Views
{
    /// <summary>
    /// Diagnóstico de conectividade com o servidor: mostra o relatório das
    /// requisições registradas, com opções para copiar, salvar e limpar.
    /// </summary>
    public partial class ApiDiagnosticsWindow : Window
    {
        public ApiDiagnosticsWindow()
        {
            InitializeComponent();
            Refresh();
            ApiDiagnostics.Changed += OnDiagnosticsChanged;
            // Without this unsubscription the static event would keep referencing the closed
            // window and keep calling Refresh on it.
            Closed += (_, _) => ApiDiagnostics.Changed -= OnDiagnosticsChanged;
        }

        public static void Show(Window? owner)
        {
            var dlg = new ApiDiagnosticsWindow { Owner = owner ?? Application.Current?.MainWindow };
            dlg.ShowDialog();
        }

        /// <summary>
        /// BeginInvoke queues the refresh without waiting, so the thread that raised the event is
        /// not blocked by the UI.
        /// </summary>
        private void OnDiagnosticsChanged(object? sender, EventArgs e)
        {
            // O evento pode vir de qualquer thread; a atualização é feita na thread da UI.
            Dispatcher.BeginInvoke(new Action(Refresh));
        }

        private void Refresh()
        {
            ReportBox.Text = ApiDiagnostics.BuildReport();
            int count = ApiDiagnostics.Count;
            // Only a count of exactly 1 uses the singular text; 0 and every other count use the
            // plural text with the number inserted.
            SummaryText.Text = count == 1
                ? L10n.T("Diag.Summary.One")
                : L10n.T("Diag.Summary.Many", count);
        }

        private void Copy_Click(object sender, RoutedEventArgs e)
        {
            // A área de transferência pode estar ocupada por outro programa: tenta mais uma
            // vez e, se ainda falhar, apenas registra no log.
            try
            {
                Clipboard.SetText(ReportBox.Text);
                // The "copied" label stays until Clear_Click resets it.
                CopyButton.Content = L10n.T("Diag.Copied");
            }
            catch (Exception ex)
            {
                // The retry is a single immediate attempt, and only the first exception's message
                // is logged.
                try
                {
                    Clipboard.SetText(ReportBox.Text);
                    CopyButton.Content = L10n.T("Diag.Copied");
                }
                catch
                {
                    AppLogger.Info("Diagnóstico: clipboard indisponível — " + ex.Message);
                }
            }
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new SaveFileDialog
            {
                FileName = $"diagnostico_api_{DateTime.Now:yyyyMMdd_HHmmss}.txt",
                Filter = "Arquivo de texto (*.txt)|*.txt",
                InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)
            };
            // ShowDialog returns a nullable bool; both a cancel (false) and null abort the save.
            if (dlg.ShowDialog(this) != true)
                return;

            try
            {
                // This overwrites an existing file, and Encoding.UTF8 makes the file start with a
                // byte order mark.
                File.WriteAllText(dlg.FileName, ReportBox.Text, Encoding.UTF8);
                AppDialog.Info(L10n.T("Diag.Title"), L10n.T("Diag.Saved", dlg.FileName), this);
            }
            catch (Exception ex)
            {
                // Any write failure is shown as an error dialog with the exception message, and
                // the window stays open.
                AppDialog.Error(L10n.T("Diag.Title"), ex.Message, this);
            }
        }

        private void Clear_Click(object sender, RoutedEventArgs e)
        {
            ApiDiagnostics.Clear();
            CopyButton.Content = L10n.T("Diag.Copy");
            // Refresh is called directly so the cleared state shows at once, without relying on
            // the Changed event.
            Refresh();
        }
    }
}
