namespace FerramentaSuporte.Services;

/// <summary>
/// Resultado de uma chamada à API do Portal: ou traz o valor, ou a chave de
/// erro amigável, com o detalhe técnico à parte.
/// </summary>
public sealed record ApiResult<T>(T Value, string? ErrorKey, string? Detail = null)
{
    /// <summary>
    /// Success depends only on ErrorKey. Value may legitimately be null or default on success.
    /// </summary>
    public bool Success => ErrorKey is null;

    public static ApiResult<T> Ok(T value) => new(value, null);

    /// <summary>
    /// On failure, Value is always default and must not be read.
    /// </summary>
    public static ApiResult<T> Fail(string errorKey, string? detail = null)
        => new(default!, errorKey, detail);
}
