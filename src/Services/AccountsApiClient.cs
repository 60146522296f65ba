using FerramentaSuporte.Models;

namespace FerramentaSuporte.Services;

/// <summary>
/// A conta aberta pelo técnico e os dados que o portal guarda sobre ela.
/// O perfil do usuário vai junto: é dele que depende o que a ferramenta
/// deixa abrir, e nem todo mundo está logado no portal — quem não está
/// recebe a conta sem perfil, e a ferramenta avisa em vez de recusar.
/// </summary>
public sealed record AccountOverview(
    AccountInfo Account,
    IReadOnlyList<AccountContact> Contacts,
    AccessProfile? CurrentUserProfile,
    string? ProfileError = null);

/// <summary>
/// Integração com as APIs <c>portal/…</c> do servidor: a conta, os contatos e
/// o perfil do usuário do token nela.
/// </summary>
public static class AccountsApiClient
{
    /// <summary>
    /// Only the base address is checked here; the user id is checked per call, in
    /// GetCurrentUserProfileAsync.
    /// </summary>
    public static bool IsConfigured => ZentatoApi.BaseUrl is not null;

    /// <summary>A conta, os contatos e o perfil da pessoa nela.</summary>
    public static async Task<ApiResult<AccountOverview>> GetOverviewAsync(
        int accountId, CancellationToken ct = default)
    {
        var account = await ZentatoApi.GetAsync<AccountInfo>(
            $"v1/portal/accounts/{accountId}", ct: ct).ConfigureAwait(false);

        // A failed account call passes its own error key and detail straight through, so the
        // caller sees the real cause.
        if (!account.Success)
            return ApiResult<AccountOverview>.Fail(account.ErrorKey!, account.Detail);
        // A successful call with an empty body still counts as failure: no overview can be built
        // without the account.
        if (account.Value is null)
            return ApiResult<AccountOverview>.Fail("Api.Error.NotFound");

        // A conta é o essencial. Contatos e perfil vêm depois, e cada um pode
        // falhar sem arrastar o outro.
        var contacts = await GetContactsAsync(accountId, ct).ConfigureAwait(false);
        // Runs after contacts, not in parallel, so the two calls are recorded one after the other
        // in the diagnostics.
        var profile = await GetCurrentUserProfileAsync(accountId, ct).ConfigureAwait(false);

        // A contacts failure leaves an empty list with no message; only the profile error reaches
        // the screen, using the server detail first and the translated key otherwise.
        return ApiResult<AccountOverview>.Ok(new AccountOverview(
            account.Value,
            contacts.Success ? contacts.Value ?? [] : [],
            profile.Success ? profile.Value : null,
            profile.Success ? null : profile.Detail ?? L10n.T(profile.ErrorKey!)));
    }

    public static async Task<ApiResult<IReadOnlyList<AccountContact>>> GetContactsAsync(
        int accountId, CancellationToken ct = default)
    {
        var result = await ZentatoApi
            .GetAsync<List<AccountContact>>($"v1/portal/accounts/{accountId}/contacts", ct: ct)
            .ConfigureAwait(false);

        // A null list on success becomes an empty one, so callers never need a null check.
        return result.Success
            ? ApiResult<IReadOnlyList<AccountContact>>.Ok(result.Value ?? [])
            : ApiResult<IReadOnlyList<AccountContact>>.Fail(result.ErrorKey!, result.Detail);
    }

    /// <summary>
    /// O perfil do usuário do token na conta informada. Sem usuário no token,
    /// a chamada nem é feita.
    /// </summary>
    public static async Task<ApiResult<AccessProfile>> GetCurrentUserProfileAsync(
        int accountId, CancellationToken ct = default)
    {
        // Without a user claim the profile request is never sent, and the overview shows the
        // NoUserId message in its place.
        if (ZentatoApi.CurrentUserId is null)
            return ApiResult<AccessProfile>.Fail("Api.Error.NoUserId");

        return await ZentatoApi.GetAsync<AccessProfile>(
            $"v1/portal/accounts/{accountId}/profile", ct: ct).ConfigureAwait(false);
    }
}
