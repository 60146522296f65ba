using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using FerramentaSuporte.Models;
using FerramentaSuporte.Services;

namespace FerramentaSuporte.Views
{
    /// <summary>
    /// Área Elevada: o login da conta Obvitec dentro da ferramenta.
    ///
    /// Mostra o estado da sessão e os dados do usuário conectado. O código de login é
    /// obtido por <see cref="ObvitecLoginWindow"/> e trocado pela sessão em
    /// <see cref="ObvitecAuthService"/>.
    /// </summary>
    public partial class AreaElevadaView : UserControl, IMaintenanceView
    {
        private ZentatoInstallation? _install;
        private bool _busy;
        private bool _wasAuthenticated;
        private bool _signingOut;

        public AreaElevadaView()
        {
            InitializeComponent();

            // Without configuration the button stays disabled. The banner tells an invalid setup
            // apart from a missing one.
            if (!ObvitecAuthService.IsConfigured)
            {
                NotConfiguredText.Text = L10n.T(ObvitecAuthService.ConfigInvalid
                    ? "Elev.Login.ConfigInvalid" : "Elev.Login.NotConfigured");
                NotConfiguredBanner.Visibility = Visibility.Visible;
                LoginButton.IsEnabled = false;
            }

            // Session changes may come from any thread, so Render is queued on the UI thread.
            ObvitecSession.Changed += (_, _) => Dispatcher.BeginInvoke(new Action(Render));
            Render();
        }

        public void LoadContext(ZentatoInstallation? install)
        {
            _install = install;
        }

        /// <summary>Janela desta aba, para ancorar diálogos.</summary>
        private Window? Owner => Window.GetWindow(this);

        private void Login_Click(object sender, RoutedEventArgs e)
        {
            // The task is discarded. TryLoginAsync handles its own errors and UI state.
            _ = TryLoginAsync();
        }

        private async Task TryLoginAsync()
        {
            // Restaurando a sessão já há uma espera em andamento: não abre uma segunda.
            if (_busy || ObvitecSession.IsRestoring)
                return;

            HideError();

            // Abre a janela de login e espera o código de retorno.
            var (code, failure, detail) = await ObvitecLoginWindow.RequestCodeAsync(Owner);

            if (code == null)
            {
                // O cancelamento pelo usuário não é mostrado como erro.
                if (failure != null && failure != "Elev.Error.Canceled")
                {
                    ShowError(DescribeFailure(failure, detail));
                    TelemetryService.Track("Elev", "Login", Outcome.Failure);
                }
                return;
            }

            // Busy is set only after the login window returns, so the wait cursor doesn't cover
            // that window.
            SetBusy(true);
            try
            {
                // Troca o código recebido pela sessão do usuário.
                var result = await ObvitecAuthService.ExchangeCodeAsync(code);
                if (result.Success)
                {
                    // A successful result is expected to carry a user.
                    ObvitecSession.SignIn(result.User!);
                    TelemetryService.Track("Elev", "Login", Outcome.Success);
                }
                else
                {
                    ShowError(DescribeFailure(result.ErrorKey, result.Detail));
                    TelemetryService.Track("Elev", "Login", Outcome.Failure);
                }
            }
            finally
            {
                // finally clears the busy state and cursor, even if the exchange throws.
                SetBusy(false);
            }
        }

        private static string DescribeFailure(string errorKey, string? detail)
        {
            string message = L10n.T(errorKey);
            // Na falha de configuração do cliente, o detalhe acompanha a mensagem.
            if (errorKey == "Elev.Error.ClientConfig" && !string.IsNullOrWhiteSpace(detail))
                message += "\n\n" + detail;
            return message;
        }

        private void Logout_Click(object sender, RoutedEventArgs e)
        {
            // Encerrar a sessão não é erro: o flag evita o aviso de "sessão expirada",
            // que só faz sentido quando ela caiu sozinha. Render roda com o flag ligado e zera
            // _wasAuthenticated, então o Render enfileirado pelo Changed também não avisa.
            _signingOut = true;
            try { ObvitecSession.SignOut(); HideError(); Render(); }
            finally { _signingOut = false; }
            TelemetryService.Track("Elev", "Logout", Outcome.Success);
        }

        /// <summary>Alterna os dois estados e preenche os dados da sessão.</summary>
        private void Render()
        {
            var user = ObvitecSession.CurrentUser;

            if (user == null)
            {
                // Sessão que caiu sozinha: só avisa quem estava logado.
                if (_wasAuthenticated && !_signingOut)
                    ShowError(L10n.T("Elev.Error.SessionExpired"));

                _wasAuthenticated = false;
                // The busy panel and the disabled button also cover a session restore in progress,
                // not just the app's own login.
                BusyPanel.Visibility = _busy || ObvitecSession.IsRestoring ? Visibility.Visible : Visibility.Collapsed;
                LoginButton.IsEnabled = !_busy && !ObvitecSession.IsRestoring && ObvitecAuthService.IsConfigured;
                LoginPanel.Visibility = Visibility.Visible;
                ElevatedPanel.Visibility = Visibility.Collapsed;
                return;
            }

            _wasAuthenticated = true;
            AvatarInitials.Text = user.Initials;
            UserNameText.Text = user.DisplayName;
            // A missing email shows as an empty string and the line is hidden, so no gap is left.
            UserEmailText.Text = user.Email ?? string.Empty;
            UserEmailText.Visibility = string.IsNullOrWhiteSpace(user.Email) ? Visibility.Collapsed : Visibility.Visible;
            AccountText.Text = string.IsNullOrWhiteSpace(user.Account)
                ? L10n.T("Elev.Card.NoAccount")
                : user.Account;
            // Times are stored in UTC and shown in local time, day first. For example, 14:00 UTC
            // shows as 11:00 at UTC−3.
            SignedInAtText.Text = user.SignedInAtUtc.ToLocalTime().ToString("dd/MM/yyyy HH:mm:ss");
            // Sem data de expiração conhecida, mostra um traço.
            ExpiresAtText.Text = user.ExpiresAtUtc == default
                ? "—"
                : user.ExpiresAtUtc.ToLocalTime().ToString("dd/MM/yyyy HH:mm:ss");
            RenewalText.Text = L10n.T(user.CanRenew ? "Elev.Card.Renewal.On" : "Elev.Card.Renewal.Off");
            RenewalDot.Fill = (System.Windows.Media.Brush)FindResource(user.CanRenew ? "OkBrush" : "WarnBrush");

            LoginPanel.Visibility = Visibility.Collapsed;
            ElevatedPanel.Visibility = Visibility.Visible;
        }

        private void SetBusy(bool busy)
        {
            _busy = busy;
            BusyPanel.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
            // This doesn't check IsRestoring. Render applies that rule the next time it runs.
            LoginButton.IsEnabled = !busy && ObvitecAuthService.IsConfigured;
            // OverrideCursor applies to the whole application until it is set back to null.
            Mouse.OverrideCursor = busy ? Cursors.Wait : null;
        }

        private void ShowError(string message)
        {
            ErrorText.Text = message;
            ErrorBox.Visibility = Visibility.Visible;
        }

        private void HideError()
        {
            ErrorBox.Visibility = Visibility.Collapsed;
        }
    }
}
