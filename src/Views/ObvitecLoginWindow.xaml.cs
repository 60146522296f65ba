using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using Microsoft.Web.WebView2.Core;
using FerramentaSuporte.Services;

namespace FerramentaSuporte.Views;

public partial class ObvitecLoginWindow : Window
{
    private readonly string _authorizeUrl;
    private readonly string _redirectUri;
    private readonly string _expectedState;
    private bool _finished;

    public string? Code { get; private set; }
    public string? ErrorKey { get; private set; }
    public string? Detail { get; private set; }

    private ObvitecLoginWindow(string authorizeUrl, string redirectUri, string expectedState)
    {
        InitializeComponent();
        _authorizeUrl = authorizeUrl;
        _redirectUri = redirectUri;
        _expectedState = expectedState;
        Loaded += OnLoadedAsync;
    }

    /// <summary>
    /// Monta a URL de autorização (com o <c>state</c> esperado) e abre a janela de login.
    /// Devolve o <c>code</c> recebido ou a chave do erro com o detalhe.
    /// </summary>
    public static async Task<(string? Code, string? ErrorKey, string? Detail)> RequestCodeAsync(Window? owner)
    {
        // The state comes back through the callback while the URL is built. It stays null if the
        // callback never runs, and that is treated as a discovery failure.
        string? expectedState = null;
        var authorizeUrl = await ObvitecAuthService.BuildAuthorizeUrlAsync(s => expectedState = s).ConfigureAwait(true);
        var redirectUri = ObvitecAuthService.RedirectUri;

        if (authorizeUrl is null || string.IsNullOrWhiteSpace(redirectUri) || expectedState is null)
            return (null, "Elev.Error.Discovery", null);

        var dialog = new ObvitecLoginWindow(authorizeUrl, redirectUri, expectedState) { Owner = owner };
        // ShowDialog blocks until Finish or a user close sets the result properties.
        dialog.ShowDialog();
        return (dialog.Code, dialog.ErrorKey, dialog.Detail);
    }

    private async void OnLoadedAsync(object sender, RoutedEventArgs args)
    {
        var env = await ObvitecAuthService.CreateWebViewEnvironmentAsync().ConfigureAwait(true);
        await Browser.EnsureCoreWebView2Async(env).ConfigureAwait(true);
        // New-window requests are swallowed, so the flow stays inside this single WebView.
        Browser.CoreWebView2.NewWindowRequested += (_, e) => e.Handled = true;   // sem popup
        Browser.CoreWebView2.NavigationStarting += OnNavigationStarting;
        Browser.CoreWebView2.NavigationCompleted += OnNavigationCompleted;
        Browser.CoreWebView2.SourceChanged += (_, _) => UpdateAddress();
        Browser.Source = new Uri(_authorizeUrl);
    }

    // ---- Barra de endereço - só leitura ----

    private void UpdateAddress()
    {
        var url = Browser.Source?.ToString();
        if (string.IsNullOrWhiteSpace(url)) return;

        if (Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            AddressText.Text = uri.Host;
            LockIcon.Foreground = uri.Scheme == Uri.UriSchemeHttps
                ? (Brush)FindResource("OkBrush") : (Brush)FindResource("FailBrush");
        }
    }

    // ---- Fim do fluxo ----

    /// <summary>Erro de rede mid-flow <b>não</b> cancela — dê tempo à volta do redirect.</summary>
    private void OnNavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        // Only failed navigations are logged. A failure mid-flow leaves the window open so the
        // user can retry, and only the redirect, a close or Finish ends the flow.
        if (_finished || e.IsSuccess) return;
        // Redirect para um esquema que o WebView2 não trata é "falha" de navegação — já é a volta.
        if (Browser.Source?.ToString().StartsWith(_redirectUri, StringComparison.OrdinalIgnoreCase) == true) return;
        AppLogger.Error($"Área Elevada: navegação falhou ({e.WebErrorStatus}) em '{Trace(Browser.Source?.ToString() ?? "?")}'.");
    }

    private void OnNavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
    {
        if (_finished) return;
        AppLogger.Info("Área Elevada: navegando para " + Trace(e.Uri));

        // A volta no redirect_uri encerra o fluxo — a navegação é cancelada e a janela fecha.
        if (!e.Uri.StartsWith(_redirectUri, StringComparison.OrdinalIgnoreCase)) return;

        // The navigation is cancelled so the redirect_uri page never loads. The result comes only
        // from the query string already in e.Uri.
        e.Cancel = true;
        BusyText.Text = L10n.T("Elev.Browser.Finishing");
        BusyOverlay.Visibility = Visibility.Visible;

        var query = ParseQuery(e.Uri);

        // Autorização recusada ou sem permissão — o Keycloak volta com error=.
        if (query.TryGetValue("error", out var oauthError))
        {
            var cause = query.GetValueOrDefault("error_description");
            var description = string.Join(": ", new[] { oauthError, cause }.Where(x => !string.IsNullOrWhiteSpace(x)));
            AppLogger.Error("Área Elevada: autorização recusada — " + description + ".");
            Finish(null, "Elev.Error.ClientConfig", description);
            return;
        }

        // An ordinal, case-sensitive match against the state issued when the URL was built. A
        // missing state gives null, which never equals the non-null expected value, so the reply
        // is rejected.
        if (!string.Equals(query.GetValueOrDefault("state"), _expectedState, StringComparison.Ordinal))
        {
            AppLogger.Error("Área Elevada: state divergente na volta do login — resposta descartada.");
            Finish(null, "Elev.Error.StateMismatch", "state divergente");
            return;
        }

        var code = query.GetValueOrDefault("code");
        if (string.IsNullOrWhiteSpace(code))
        {
            Finish(null, "Elev.Error.Server", "retorno sem code");
            return;
        }
        Finish(code, null, null);
    }

    /// <summary>Parser puro de query string — chaves/valores passam por <c>UnescapeDataString</c>
    /// (o Keycloak escapa o <c>state</c>).</summary>
    private static Dictionary<string, string> ParseQuery(string uri)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var start = uri.IndexOf('?');
        // No '?' or a trailing '?' gives an empty dictionary. Callers then see no error, no state
        // and no code, and the state check fails.
        if (start < 0 || start == uri.Length - 1) return result;

        foreach (var pair in uri[(start + 1)..].Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var parts = pair.Split('=', 2);
            var key = Uri.UnescapeDataString(parts[0]);
            var value = parts.Length > 1 ? Uri.UnescapeDataString(parts[1]) : string.Empty;
            // When a key repeats, the first value is kept. For example, "?state=a&state=b" yields
            // state "a", so a later duplicate can't replace the state that was checked.
            if (!result.ContainsKey(key)) result[key] = value;   // primeiro vence
        }
        return result;
    }

    /// <summary>Só o endereço sem a query — a query pode conter o <c>code</c>, que não entra no log.</summary>
    private static string Trace(string uri)
    {
        var q = uri.IndexOf('?');
        return q <= 0 ? uri : uri[..q];
    }

    private void Finish(string? code, string? errorKey, string? detail)
    {
        // The first outcome wins. Events that arrive after it, including the close in OnClosed,
        // don't overwrite Code or ErrorKey.
        if (_finished) return;
        _finished = true;
        Code = code;
        ErrorKey = errorKey;
        Detail = detail;
        // Close is queued rather than called here, so the window is not torn down while the
        // WebView2 navigation handler is still running.
        Dispatcher.BeginInvoke(new Action(Close));
    }

    protected override void OnClosed(EventArgs e)
    {
        // A close with no result, from the X button or the owner closing, reports Canceled. This
        // way the caller always gets either a code or an error key.
        if (!_finished)
        {
            _finished = true;
            ErrorKey = "Elev.Error.Canceled";                 // fechar a janela = cancelar
        }
        // Cookies are cleared so the next sign-in doesn't reuse this session. The call can throw
        // if the browser process is already gone.
        try { Browser.CoreWebView2?.CookieManager.DeleteAllCookies(); } catch { /* engine já caída */ }
        Browser.Dispose();                                    // libera userDataFolder + handles
        base.OnClosed(e);
    }
}
