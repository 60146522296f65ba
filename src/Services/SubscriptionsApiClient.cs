/*
 * Builds the query for one page of the signed-in account's subscription contracts and fetches it
 * through ZentatoApi.GetAsync. The filter carries the serial number, the checked statuses and
 * Skip/Take paging. The account comes from ZentatoApi.CurrentAccountId, so nothing is requested
 * before a session with an account exists.
 */
using FerramentaSuporte.Models;

namespace FerramentaSuporte.Services;

/// <summary>Filtro e página da lista de assinaturas.</summary>
public sealed record SubscriptionFilter
{
    public string? SerialNumber { get; init; }
    public IReadOnlyList<ContractStatus> Statuses { get; init; } = [];
    public int Skip { get; init; }
    public int Take { get; init; }
}

/// <summary>Uma página de contratos e o total dos que passam no filtro.</summary>
public sealed record SubscriptionPage
{
    public int Total { get; init; }
    public IReadOnlyList<SubscriptionContract> Contracts { get; init; } = [];
}

/// <summary>Contratos de assinatura da conta do usuário logado (<c>v1/portal/accounts/{conta}/subscriptions</c>).</summary>
public static class SubscriptionsApiClient
{
    public static bool IsConfigured => ZentatoApi.BaseUrl is not null;

    public static async Task<ApiResult<SubscriptionPage>> GetContractsAsync(
        SubscriptionFilter filter, CancellationToken ct = default)
    {
        // A signed-in user without an account gets NoAccount; anyone else is told to sign in.
        if (ZentatoApi.CurrentAccountId is not { } accountId)
            return ApiResult<SubscriptionPage>.Fail(ObvitecSession.IsAuthenticated ? "Api.Error.NoAccount" : "Api.Error.NotSignedIn");

        // Um par "status" por status marcado.
        var query = new List<KeyValuePair<string, string>> { new("serialNumber", filter.SerialNumber?.Trim() ?? "") };
        query.AddRange(filter.Statuses.Select(s => new KeyValuePair<string, string>("status", s.ToString())));
        // serialNumber is always sent, as an empty string when unset, and skip and take go out
        // exactly as given, so a Take of zero is passed as zero.
        query.Add(new("skip", filter.Skip.ToString()));
        query.Add(new("take", filter.Take.ToString()));

        var result = await ZentatoApi.GetAsync<SubscriptionPage>(
            $"v1/portal/accounts/{accountId}/subscriptions", query, ct).ConfigureAwait(false);
        // An empty body becomes an empty page with Total 0, so a successful result always carries
        // a page.
        return result.Success
            ? ApiResult<SubscriptionPage>.Ok(result.Value ?? new SubscriptionPage())
            : ApiResult<SubscriptionPage>.Fail(result.ErrorKey!, result.Detail);
    }
}
