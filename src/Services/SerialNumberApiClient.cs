/*
 * Turns replies from the Zentato serial-number endpoint into SerialNumberResult values and logs
 * each outcome. A successful JSON body is deserialized into ApiResponse, and each returned file is
 * matched by name against the locally found .SysLicense files to fill in the installation name and
 * a fallback product code. Failed HTTP statuses are turned into error keys, with the detail taken
 * from the body's "message" when there is one. The HttpClient and the JSON options are static, so
 * every call shares them.
 */
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using FerramentaSuporte.Models;

namespace FerramentaSuporte.Services;

/// <summary>
/// Leitura do número de série Zentato pela API (<c>/v1/serial-numbers</c>).
/// </summary>
public static partial class SerialNumberApiClient
{
    /// <summary>
    /// One client serves every request; it accepts gzip or deflate bodies and gives up on a request
    /// after 60 seconds.
    /// </summary>
    private static readonly HttpClient Http = new(new HttpClientHandler
    {
        AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate
    })
    { Timeout = TimeSpan.FromSeconds(60) };

    /// <summary>
    /// Case-insensitive matching also accepts keys such as "Files" or "SERIALNUMBER".
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    private const long MaxFileBytes = 256 * 1024;

    private const int MaxFiles = 64;

    public static bool IsConfigured => BaseUrl is not null;

    /// <summary>
    /// Null whenever ZentatoApi has no base URL, which makes IsConfigured false; a base "X" becomes
    /// "X/v1/serial-numbers".
    /// </summary>
    private static string? BaseUrl => ZentatoApi.BaseUrl is { } api ? api + "/v1/serial-numbers" : null;

    /// <summary><inheritdoc cref="ZentatoApi.ReloadConfig"/></summary>
    public static void ReloadConfig() => ZentatoApi.ReloadConfig();

    /// <summary>Localiza os arquivos .SysLicense e consulta a API.</summary>
    public static Task<SerialNumberResult> QueryAsync(
        IEnumerable<ZentatoInstallation>? installations = null, CancellationToken ct = default)
        => QueryAsync(SysLicenseLocator.Discover(installations), ct);

    private static SerialNumberResult Parse(string body, Dictionary<string, SysLicenseFile> byFileName)
    {
        ApiResponse? response;
        try
        {
            response = JsonSerializer.Deserialize<ApiResponse>(body, JsonOptions);
        }
        catch (JsonException ex)
        {
            // Corpo fora do contrato: vai para o log para o diagnóstico do chamado.
            AppLogger.Error($"Licenças: resposta da API não é JSON válido — {ex.Message}");
            return SerialNumberResult.Fail("Serial.Error.Server", ex.Message);
        }

        // Also covers a body of literal "null", which deserializes to a null response rather than
        // throwing.
        if (response?.Files is null)
            return SerialNumberResult.Fail("Serial.Error.Server", "resposta sem a lista de arquivos");

        var entries = new List<SerialNumberEntry>(response.Files.Count);
        foreach (var f in response.Files)
        {
            // Dictionary lookups throw on a null key, so a missing name is turned into an empty
            // string before the lookup.
            var file = f.File ?? string.Empty;
            byFileName.TryGetValue(file, out var local);

            // API values take precedence: the product code falls back to the local file's code,
            // while the installation name comes only from the local match and stays null when no
            // name matches.
            entries.Add(new SerialNumberEntry
            {
                FileName = file,
                ProductCode = f.ProductCode ?? local?.ProductCode,
                InstallationName = local?.InstallationName,
                Success = f.Success,
                Error = f.Error,
                SerialNumber = f.SerialNumber,
                ExpirationDate = f.ExpirationDate,
                DistributionEdition = f.DistributionEdition
            });
        }

        // Logs, for example, "3/5" when the API read three of five files.
        AppLogger.Info($"Licenças: {response.Read}/{response.Total} arquivos lidos pela API.");
        return SerialNumberResult.Ok(entries);
    }

    private static SerialNumberResult TranslateError(HttpStatusCode status, string body)
    {
        // Without a usable message the detail becomes, for example, "HTTP 403".
        var detail = ReadErrorMessage(body) ?? $"HTTP {(int)status}";
        AppLogger.Info($"Licenças: consulta recusada ({(int)status} — {detail}).");

        // 401 and 403 map to Unauthorized, 400 and 413 map to BadRequest, and every other status
        // maps to Server.
        return status switch
        {
            HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden
                => SerialNumberResult.Fail("Serial.Error.Unauthorized", detail),
            HttpStatusCode.BadRequest or HttpStatusCode.RequestEntityTooLarge
                => SerialNumberResult.Fail("Serial.Error.BadRequest", detail),
            _ => SerialNumberResult.Fail("Serial.Error.Server", detail)
        };
    }

    // Corpo JSON: usa a propriedade "message"; texto corrido: devolve até 200 caracteres.
    private static string? ReadErrorMessage(string body)
    {
        if (string.IsNullOrWhiteSpace(body)) return null;

        try
        {
            using var doc = JsonDocument.Parse(body);
            // Valid JSON without a string "message" (for example {"message":5}) returns null, so
            // the caller falls back to the HTTP code.
            return doc.RootElement.TryGetProperty("message", out var msg) && msg.ValueKind == JsonValueKind.String
                ? msg.GetString() : null;
        }
        catch (JsonException)
        {
            // Non-JSON text is cut down, so a 500-character page returns only its first 200
            // characters.
            return body.Length > 200 ? body[..200] : body;
        }
    }

    /// <summary>
    /// Fields missing from the reply keep their defaults: 0 for the counts and false for Success.
    /// </summary>
    private sealed record ApiResponse
    {
        [JsonPropertyName("total")]
        public int Total { get; init; }

        [JsonPropertyName("read")]
        public int Read { get; init; }

        [JsonPropertyName("files")]
        public List<ApiFile>? Files { get; init; }
    }

    private sealed record ApiFile
    {
        [JsonPropertyName("file")]
        public string? File { get; init; }

        [JsonPropertyName("productCode")]
        public int? ProductCode { get; init; }

        [JsonPropertyName("success")]
        public bool Success { get; init; }

        [JsonPropertyName("error")]
        public string? Error { get; init; }

        [JsonPropertyName("serialNumber")]
        public string? SerialNumber { get; init; }

        [JsonPropertyName("expirationDate")]
        public string? ExpirationDate { get; init; }

        [JsonPropertyName("distributionEdition")]
        public string? DistributionEdition { get; init; }
    }
}
