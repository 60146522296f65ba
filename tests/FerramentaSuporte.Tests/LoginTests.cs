/*
 * Exercises sign-in, token refresh, single-use authorization codes, the accounts overview and API
 * call diagnostics, with sign-in done through the Sessao helpers. The session and the account and
 * user ids live in static members of ObvitecSession and ZentatoApi, so one test's login would
 * carry over to the next. xUnit builds a new instance for each test and calls Dispose after it,
 * which signs out. Ambiente also turns off parallel test runs.
 */
using FerramentaSuporte.Models;
using FerramentaSuporte.Services;

namespace FerramentaSuporte.Tests;

/// <summary>Login, sessão, página de Usuários e diagnóstico, contra o stand-in.</summary>
public class LoginTests : IDisposable
{
    public void Dispose() => ObvitecSession.SignOut();

    [Fact]
    public async Task Login_AbreASessaoComOsDadosDoUsuario_ELogoutLimpa()
    {
        await Sessao.EntrarAsync();

        var user = ObvitecSession.CurrentUser!;
        Assert.Equal("Ana Paula Souza", user.DisplayName);
        Assert.Equal(Sessao.Ana, user.Email);
        // The initials take the first letters of the first and last words of the display name and
        // skip the middle word.
        Assert.Equal("AS", user.Initials);
        Assert.Equal("5001", user.Account);
        Assert.True(user.CanRenew);
        // Signing in also sets the account and user ids that ZentatoApi uses for later calls.
        Assert.Equal(5001, ZentatoApi.CurrentAccountId);
        Assert.Equal(101, ZentatoApi.CurrentUserId);

        ObvitecSession.SignOut();
        Assert.Null(ObvitecSession.CurrentUser);
        // Signing out clears the user and ZentatoApi's account id together.
        Assert.Null(ZentatoApi.CurrentAccountId);
    }

    [Fact]
    public async Task Renovacao_ValeComORefreshToken_ERecusadoViraCredencialInvalida()
    {
        var user = await Sessao.EntrarAsync();

        var renovada = await ObvitecAuthService.RefreshAsync(user);
        Assert.True(renovada.Success);
        // A refresh keeps the original sign-in time instead of resetting it.
        Assert.Equal(user.SignedInAtUtc, renovada.User!.SignedInAtUtc);
        Assert.True(renovada.User.IsValid);

        // This user has an empty access token and a refresh token the server rejects. The
        // rejection must map to the InvalidCredentials key.
        var revogado = new ObvitecUser { DisplayName = "X", AccessToken = "", RefreshToken = "revogado" };
        Assert.Equal("Elev.Error.InvalidCredentials", (await ObvitecAuthService.RefreshAsync(revogado)).ErrorKey);
    }

    [Fact]
    public async Task Codigo_SoVaiUmaVez()
    {
        var code = await Sessao.PedirCodigoAsync();
        Assert.True((await ObvitecAuthService.ExchangeCodeAsync(code)).Success);
        // Exchanging the same code a second time must fail.
        Assert.False((await ObvitecAuthService.ExchangeCodeAsync(code)).Success);

        // Requesting a fresh code does not bring the old one back, and the old one still gives
        // InvalidCredentials.
        await Sessao.PedirCodigoAsync();
        Assert.Equal("Elev.Error.InvalidCredentials", (await ObvitecAuthService.ExchangeCodeAsync(code)).ErrorKey);
    }

    [Fact]
    public async Task Usuarios_TrazContaContatosEPerfil_SoDaContaDoToken()
    {
        // Without a session the client returns NotSignedIn instead of a server error.
        Assert.Equal("Api.Error.NotSignedIn", (await AccountsApiClient.GetOverviewAsync(5001)).ErrorKey);

        await Sessao.EntrarAsync(Sessao.Ana);
        var overview = (await AccountsApiClient.GetOverviewAsync(5001)).Value;
        Assert.Equal("Móveis Exemplo", overview.Account.DisplayName);
        Assert.Equal(["Ana Paula Souza", "Diego Ramos"], overview.Contacts.Select(c => c.DisplayName));
        Assert.Equal("Administrador", overview.CurrentUserProfile!.DisplayName);
        Assert.True(overview.CurrentUserProfile.CanManage);
        // Account 5002 is not the account of the signed-in token, so the result is Forbidden.
        Assert.Equal("Api.Error.Forbidden", (await AccountsApiClient.GetOverviewAsync(5002)).ErrorKey);

        await Sessao.EntrarAsync(Sessao.Bruno);
        // The second user can read account 5002, but their profile cannot manage it.
        Assert.False((await AccountsApiClient.GetOverviewAsync(5002)).Value.CurrentUserProfile!.CanManage);
    }

    [Fact]
    public async Task Diagnostico_RegistraAsChamadasDaMaisNova_SemOToken()
    {
        var user = await Sessao.EntrarAsync();
        // Clearing here leaves only the two calls below in the snapshot.
        ApiDiagnostics.Clear();

        await AccountsApiClient.GetContactsAsync(5001);
        await AccountsApiClient.GetContactsAsync(5002);

        var chamadas = ApiDiagnostics.Snapshot();
        Assert.Equal(2, chamadas.Count);
        // The snapshot lists the newest call first, so index 0 is the later 5002 request.
        Assert.EndsWith("/accounts/5002/contacts", chamadas[0].Url);
        // A refused call is still recorded, with its 403 status.
        Assert.Equal(403, chamadas[0].Status);
        Assert.True(chamadas[1].Ok);
        Assert.DoesNotContain(user.AccessToken, ApiDiagnostics.BuildReport());
        // The access token must appear neither in the report text nor in any recorded request
        // header.
        Assert.DoesNotContain(chamadas, c => c.RequestHeaders.Any(h => h.Contains(user.AccessToken)));
    }
}
