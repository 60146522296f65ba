/*
 * Describes one recorded API call: the request method, URL and header lines, then the response
 * status, headers and body or a failure text, and the time it took.
 */
namespace FerramentaSuporte.Services;

/// <summary>Uma chamada registrada: o que foi, o que voltou e quanto demorou.</summary>
public sealed record ApiExchange
{
    public DateTime At { get; init; } = DateTime.Now;
    public required string Method { get; init; }
    public required string Url { get; init; }
    public required IReadOnlyList<string> RequestHeaders { get; init; }
    public int? Status { get; init; }
    public string? StatusText { get; init; }
    public IReadOnlyList<string> ResponseHeaders { get; init; } = [];
    public string? ResponseBody { get; init; }
    public string? Failure { get; init; }
    public long ElapsedMs { get; init; }

    /// <summary>
    /// A null Status gives false. For example, 204 gives true and 300 gives false.
    /// </summary>
    public bool Ok => Status is >= 200 and < 300;
}
