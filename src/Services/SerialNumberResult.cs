namespace FerramentaSuporte.Services;

/// <summary>Um número de série lido de um arquivo do backup, com os dados da licença.</summary>
public sealed record SerialNumberEntry
{
    public required string FileName { get; init; }
    public int? ProductCode { get; init; }
    public string? InstallationName { get; init; }
    public required bool Success { get; init; }
    public string? Error { get; init; }
    public string? SerialNumber { get; init; }
    public string? ExpirationDate { get; init; }
    public string? DistributionEdition { get; init; }
}

/// <summary>Resultado da extração: as entradas encontradas ou a chave do erro.</summary>
public sealed record SerialNumberResult(IReadOnlyList<SerialNumberEntry> Entries, string? ErrorKey, string? Detail = null)
{
    /// <summary>
    /// Success depends only on ErrorKey. The individual entries have their own Success flags, which
    /// may be false even when the result succeeds.
    /// </summary>
    public bool Success => ErrorKey is null;

    public static SerialNumberResult Ok(IReadOnlyList<SerialNumberEntry> entries) => new(entries, null, null);

    /// <summary>
    /// A failure always carries an empty entry list, never null.
    /// </summary>
    public static SerialNumberResult Fail(string errorKey, string? detail = null) => new([], errorKey, detail);
}
