/*
 * Shows a modal help window for one of four topics. Each public factory reads the localized
 * eyebrow and title and picks the help content control by the current language code. It then hands
 * all three to Show, which builds the window, sets its owner when one is given, and blocks in
 * ShowDialog until the window is closed.
 */
using System.Windows;
using System.Windows.Controls;
using FerramentaSuporte.Services;
using FerramentaSuporte.Views.Help;

namespace FerramentaSuporte {
    /// <summary>
    /// Janela de ajuda com conteúdo conforme o idioma atual.
    /// </summary>
    public partial class HelpWindow : Window {

        /// <summary>
        /// Private, so windows are only created through the For… factories. The title is the
        /// localized prefix joined directly to the topic title, with no separator added here. The
        /// eyebrow is upper-cased with the invariant culture, so the result does not depend on the
        /// machine's culture.
        /// </summary>
        private HelpWindow(string eyebrow, string title, UserControl content) {
            InitializeComponent();
            Title = L10n.T("Help.TitlePrefix") + title;
            EyebrowText.Text = eyebrow.ToUpperInvariant();
            TitleText.Text = title;
            ContentHost.Content = content;
        }

        private static void Show(Window owner, string eyebrow, string title, UserControl content) {
            HelpWindow window = new HelpWindow(eyebrow, title, content);
            // With a null owner, the dialog is simply not tied to a parent window.
            if (owner != null) {
                window.Owner = owner;
            }
            window.ShowDialog();
        }

        public static void ForAutoatendimento(Window owner) {
            string eyebrow = L10n.T("Help.Auto.Eyebrow");
            string title = L10n.T("Help.Auto.Title");
            // Only "en" and "es" have their own controls; any other language code falls back to
            // the unsuffixed control. The other three factories follow the same pattern.
            UserControl content = L10n.Current switch {
                "en" => new HelpContent_Autoatendimento_En(),
                "es" => new HelpContent_Autoatendimento_Es(),
                _ => new HelpContent_Autoatendimento()
            };
            Show(owner, eyebrow, title, content);
        }

        public static void ForDashboard(Window owner) {
            string eyebrow = L10n.T("Help.Dashboard.Eyebrow");
            string title = L10n.T("Help.Dashboard.Title");
            UserControl content = L10n.Current switch {
                "en" => new HelpContent_Dashboard_En(),
                "es" => new HelpContent_Dashboard_Es(),
                _ => new HelpContent_Dashboard()
            };
            Show(owner, eyebrow, title, content);
        }

        public static void ForSuporte(Window owner) {
            string eyebrow = L10n.T("Help.Suporte.Eyebrow");
            string title = L10n.T("Help.Suporte.Title");
            UserControl content = L10n.Current switch {
                "en" => new HelpContent_Suporte_En(),
                "es" => new HelpContent_Suporte_Es(),
                _ => new HelpContent_Suporte()
            };
            Show(owner, eyebrow, title, content);
        }

        public static void ForInfoSistema(Window owner) {
            string eyebrow = L10n.T("Help.Sistema.Eyebrow");
            string title = L10n.T("Help.Sistema.Title");
            UserControl content = L10n.Current switch {
                "en" => new HelpContent_InfoSistema_En(),
                "es" => new HelpContent_InfoSistema_Es(),
                _ => new HelpContent_InfoSistema()
            };
            Show(owner, eyebrow, title, content);
        }

        /// <summary>
        /// Closing the window ends the blocking ShowDialog call in Show.
        /// </summary>
        private void Close_Click(object sender, RoutedEventArgs e) {
            Close();
        }
    }
}
