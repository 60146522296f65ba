/*
 * Shows a modal dialog that reports how an operation ended. The constructor fills the body from
 * the result's summary and picks one of three visual states (failure, nothing to do, success) by
 * setting a glyph, two brush resources and two localized texts. The static Show overloads create
 * the window and set its owner, falling back to the application's main window. They attach an
 * optional follow-up button through SetFollowUp and then block on ShowDialog. The follow-up action
 * is kept in a field and runs only after the window has closed.
 */
using System.Windows;
using System.Windows.Media;
using FerramentaSuporte.Models;
using FerramentaSuporte.Services;

namespace FerramentaSuporte
{
    /// <summary>
    /// Janela de resultado de uma operação: título claro, cor de status, resumo
    /// legível e botão opcional de continuação.
    /// </summary>
    public partial class ResultWindow : Window
    {
        private Action? _followUpAction;

        public ResultWindow(string operationName, OperationResult result)
        {
            InitializeComponent();

            BodyText.Text = result.BuildSummary(operationName);

            string iconGlyph, cor, fundo, rotulo, titulo;
            // Failure is tested first, so a result that is both unsuccessful and NothingToDo is
            // shown as a failure, not a warning.
            if (!result.Success)
            {
                iconGlyph = "\uEA39";
                cor = "FailBrush"; fundo = "FailSoftBrush";
                rotulo = L10n.T("Result.Failure.Eyebrow"); titulo = L10n.T("Result.Failure.Title");
            }
            else if (result.NothingToDo)
            {
                iconGlyph = "\uE7BA";
                cor = "WarnBrush"; fundo = "WarnSoftBrush";
                rotulo = L10n.T("Result.Warning.Eyebrow"); titulo = L10n.T("Result.Warning.Title");
            }
            else
            {
                iconGlyph = "\uE930";
                cor = "OkBrush"; fundo = "OkSoftBrush";
                rotulo = L10n.T("Result.Success.Eyebrow"); titulo = L10n.T("Result.Success.Title");
            }

            StatusIcon.Text = iconGlyph;
            // FindResource throws if the key is not found in the window's or application's
            // resources, so every brush key named above must exist there.
            StatusIcon.Foreground = (Brush)FindResource(cor);
            IconWrap.Background = (Brush)FindResource(fundo);
            StatusEyebrow.Text = rotulo;
            StatusTitle.Text = titulo;
        }

        /// <summary>
        /// Permite abrir a janela com duas saídas: "Fechar" e um botão
        /// principal extra com o texto e a ação informados.
        /// </summary>
        public void SetFollowUp(string label, Action action)
        {
            BtnFollowUp.Content = label;
            BtnFollowUp.Visibility = Visibility.Visible;
            // A second call replaces the stored action and label, so only the last follow-up runs.
            _followUpAction = action;
        }

        public static void Show(Window? owner, string operationName, OperationResult result)
        {
            Show(owner, operationName, result, null);
        }

        public static void Show(Window? owner, string operationName, OperationResult result, (string Label, Action Action)? followUp)
        {
            var dlg = new ResultWindow(operationName, result) { Owner = owner ?? Application.Current?.MainWindow };
            // The pattern deconstructs the nullable tuple only when it has a value; a null
            // follow-up leaves the button as the XAML defines it.
            if (followUp is var (label, action)) dlg.SetFollowUp(label, action);
            dlg.ShowDialog();
        }

        private void FollowUp_Click(object sender, RoutedEventArgs e)
        {
            // The action is read before Close and invoked afterwards, so the result window is
            // already closed when the follow-up runs.
            var action = _followUpAction;
            Close();
            action?.Invoke();
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();
    }
}
