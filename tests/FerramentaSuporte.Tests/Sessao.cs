using System.Web;
using FerramentaSuporte.Models;
using FerramentaSuporte.Services;

namespace FerramentaSuporte.Tests;

/// <summary>
/// O papel do navegador embutido no login: abre a URL de autorização no stand-in sem seguir o
/// redirect e lê o <c>code</c> e o <c>state</c> do Location.
/// </summary>
internal static class Sessao
{
    public const string Ana = "ana.souza@moveisexemplo.com.br";
    public const string Bruno = "bruno.lima@marcenariamodelo.com.br";
    public const string Carla = "carla.dias@exemplo.com.br";

    public static async Task<string> PedirCodigoAsync(string? loginHint = null)
    {
        string? state = null;
        var url = await ObvitecAuthService.BuildAuthorizeUrlAsync(s => state = s);
        Assert.NotNull(url);
        if (loginHint is not null) url += "&login_hint=" + Uri.EscapeDataString(loginHint);

        using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        using var resposta = await http.GetAsync(url);
        var location = resposta.Headers.Location!;
        Assert.StartsWith(ObvitecAuthService.RedirectUri!, location.ToString());
        var query = HttpUtility.ParseQueryString(location.Query);
        Assert.Equal(state, query["state"]);
        return query["code"]!;
    }

    /// <summary>Login completo, como a Área Elevada faz: código, troca e sessão.</summary>
    public static async Task<ObvitecUser> EntrarAsync(string? loginHint = null)
    {
        var result = await ObvitecAuthService.ExchangeCodeAsync(await PedirCodigoAsync(loginHint));
        Assert.True(result.Success, result.ErrorKey + " " + result.Detail);
        ObvitecSession.SignIn(result.User!);
        return result.User!;
    }
}
