using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using FerramentaSuporte.Models;
using FerramentaSuporte.Services;
using Microsoft.Web.WebView2.Core;

namespace FerramentaSuporte.Views;

/// <summary>Hospeda um portal web dentro do app. A sessão persiste na pasta de dados
/// do WebView2.
///
/// A navegação do WebView2 permanece dentro do app. Somente `target="_blank"` ou
/// `window.open` saem para o navegador padrão: o `NewWindowRequested` é tratado e
/// nenhuma janela nova é aberta pelo WebView2.
/// </summary>
public partial class PortalWebView : UserControl, IMaintenanceView
{
	/// <summary>Pasta de dados (cache, perfil e sessão) do WebView2, em
	/// LocalApplicationData.</summary>
	internal static string ProfileFolder
	{
		get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FerramentaManutencaoObvitec", "WebView2"); }
	}

	private bool _starting;
	private string _url = "about:blank";

	public PortalWebView()
	{
		InitializeComponent();
		Loaded += (_, _) => EnsureStartedAsync();
	}

	public void Configure(string title, string subtitle, string url)
	{
		TitleText.Text = title;
		SubtitleText.Text = subtitle;
		_url = url;
	}

	/// <summary>Modo compacto: sem cabeçalho nem linha de permissões, sem margens
	/// nem moldura.</summary>
	public void SetCompact()
	{
		HeaderRow.Visibility = Visibility.Collapsed;
		PermissionsRow.Visibility = Visibility.Collapsed;
		Root.Margin = new Thickness(0);
		BrowserFrame.Margin = new Thickness(0);
		BrowserFrame.BorderThickness = new Thickness(0);
		BrowserFrame.CornerRadius = new CornerRadius(0);
	}

	public void LoadContext(ZentatoInstallation? install) { }

	private async Task EnsureStartedAsync()
	{
		// This guard makes start-up idempotent. Loaded can fire more than once, and Reload can
		// call in while a start is already running.
		if (_starting || Browser.CoreWebView2 != null) return;
		_starting = true;

		ShowState(L10n.T("Portal.Loading"), string.Empty, "\uE774", true, false);

		try
		{
			Directory.CreateDirectory(ProfileFolder);
			// Passing null as the browser folder uses the installed runtime. Every instance shares
			// this user-data folder, so the login session is shared between them.
			var environment = await CoreWebView2Environment.CreateAsync(
				null, ProfileFolder, null).ConfigureAwait(true);
			await Browser.EnsureCoreWebView2Async(environment).ConfigureAwait(true);

			var core = Browser.CoreWebView2;
			if (core == null)
				throw new InvalidOperationException(
					"O WebView2 iniciou sem CoreWebView2 — não há navegador para usar.");

			core.Settings.AreDevToolsEnabled = false;
			core.Settings.IsStatusBarEnabled = false;

			core.NewWindowRequested += OnNewWindowRequested;
			core.NavigationCompleted += OnNavigationCompleted;

			// Cache, cookies e armazenamento são por pasta do processo do WebView2, não por
			// aba: todos os portais usam o mesmo perfil para manter o mesmo login.
			core.Navigate(_url);
		}
		catch (Exception ex)
		{
			AppLogger.Error("Portal: falha ao iniciar o WebView2 — " + ex.Message);
			ShowState(L10n.T("Portal.Unavailable.Title"), L10n.T("Portal.Unavailable.Body"),
				"\uE7BA", false, true);
		}
		finally
		{
			// The flag is cleared in finally so a failed start can be retried through Reload.
			_starting = false;
		}
	}

	// Pedido de nova janela (`window.open`/`target="_blank"`): sai para o navegador padrão
	// em vez de abrir uma janela dentro do app.
	private void OnNewWindowRequested(object? sender, CoreWebView2NewWindowRequestedEventArgs e)
	{
		// The event is marked handled before the URI is checked, so WebView2 never opens its own
		// popup, even for URIs that are rejected.
		e.Handled = true;
		// Only http, https and mailto are handed to the shell. Other schemes are silently dropped
		// rather than launched.
		if (Uri.TryCreate(e.Uri, UriKind.Absolute, out var uri) &&
			(uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeMailto))
			OpenExternally(e.Uri);
	}

	private void OnNavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
	{
		if (e.IsSuccess)
		{
			StatePanel.Visibility = Visibility.Collapsed;
			Browser.Visibility = Visibility.Visible;
			return;
		}

		// The log shows the configured URL, which may differ from the page that actually failed
		// after a redirect.
		AppLogger.Error($"Portal: navegação para '{_url}' falhou ({e.WebErrorStatus}).");
		Browser.Visibility = Visibility.Collapsed;
		ShowState(L10n.T("Portal.Error.Title"), L10n.T("Portal.Error.Body"),
			"\uE7BA", false, true);
	}

	public void Reload()
	{
		// If the browser has not started yet, for example after a failed start, a reload becomes a
		// new start attempt.
		if (Browser.CoreWebView2 == null)
		{
			_ = EnsureStartedAsync();
			return;
		}

		// The browser is hidden again so the loading panel shows until NavigationCompleted decides
		// between content and error.
		Browser.Visibility = Visibility.Collapsed;
		ShowState(L10n.T("Portal.Loading"), string.Empty, "\uE774", true, false);
		Browser.CoreWebView2.Navigate(_url);
	}

	private void Reload_Click(object sender, RoutedEventArgs e) => Reload();

	private void OpenInBrowser_Click(object sender, RoutedEventArgs e) => OpenExternally(_url);

	private void OpenExternally(string url)
	{
		try
		{
			// UseShellExecute is required for the URL to open in the default handler; without it,
			// Process.Start treats the URL as an executable.
			Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
			TelemetryService.Track("Sol", "AbrirPortalNoNavegador", Outcome.Success);
		}
		catch (Exception ex)
		{
			Ui.Warn(L10n.T("Ui.BrowserError", ex.Message));
		}
	}

	private void ShowState(string title, string body, string glyph, bool accent, bool showAction)
	{
		StateTitle.Text = title;
		StateBody.Text = body;
		StateBody.Visibility = string.IsNullOrEmpty(body) ? Visibility.Collapsed : Visibility.Visible;
		StateIcon.Text = glyph;

		var brushKey = accent ? "AccentBrush" : "WarnBrush";
		var bgKey = accent ? "AccentSoftBrush" : "WarnSoftBrush";
		StateIcon.Foreground = (System.Windows.Media.Brush)FindResource(brushKey);
		StateIconWrap.Background = (System.Windows.Media.Brush)FindResource(bgKey);
		StateAction.Visibility = showAction ? Visibility.Visible : Visibility.Collapsed;

		StatePanel.Visibility = Visibility.Visible;
	}
}
