namespace FerramentaSuporte.Services;

/// <summary>Biblioteca (produto) do portal pelo nome: o código de uma instalação sem licença local.</summary>
public static class ZentatoLibraryApi
{
    /// <summary>O id da biblioteca de nome <paramref name="name"/>; nulo em qualquer falha.</summary>
    public static async Task<int?> GetLibraryAsync(string name, CancellationToken ct = default)
    {
        var result = await ZentatoApi.GetAsync<Library>("v1/portal/libraries",
            [new KeyValuePair<string, string>("name", name)], ct).ConfigureAwait(false);
        return result.Success ? result.Value?.Id : null;
    }

    private sealed record Library
    {
        public int Id { get; init; }
    }
}
