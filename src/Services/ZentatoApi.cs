using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;

namespace FerramentaSuporte.Services;

/// <summary>
/// Chamadas à API do Portal (<c>SupportApi</c>) com o token do usuário logado.
///
/// <para>
/// <b>Header <c>Authorization: Bearer &lt;jwt&gt;</c>:</b> montado com
/// <c>new AuthenticationHeaderValue("Bearer", token)</c>, que produz exatamente
/// <c>Authorization: Bearer eyJ…</c>, sem aspas no token.
/// </para>
///
/// <para>
/// <b>Encoding de caracteres no querystring (UTF-8 percent-encoding)</b>: o <c>BuildUrl</c>
/// abaixo aplica <see cref="Uri.EscapeDataString"/> em cada parâmetro, sem normalizar o valor,
/// para que espaços, <c>&amp;</c>, <c>ç</c> e acentos cheguem ao servidor como foram digitados.
/// </para>
/// </summary>
public static class ZentatoApi
{
    private static readonly HttpClient Http;

    // Desserialização sem diferenciar maiúsculas/minúsculas e com enums como texto.
    internal static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() },
    };

    /// <summary>
    /// A single handler and client are shared by every call for the life of the process. Each
    /// request is capped at 30 seconds.
    /// </summary>
    static ZentatoApi()
    {
        var handler = new HttpClientHandler
        {
            // A resposta pode vir comprimida (gzip/deflate); o handler descomprime antes da
            // desserialização.
            AutomaticDecompression = DecompressionMethods.GZip
                | DecompressionMethods.Deflate,
        };
        Http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(30) };
    }

    /// <summary>Base da API do Portal (sem barra final). Lida de <c>SupportApi:BaseUrl</c> do <c>appsettings.json</c>, uma vez (após a primeira leitura é cacheada na sessão do app).</summary>
    private static string? _baseUrl;
    private static bool _baseUrlLoaded;

    /// <summary>
    /// Invalida o cache de leitura do <c>appsettings.json</c>, para a próxima chamada já refletir
    /// a nova URL sem reinicializar o app.
    /// </summary>
    public static void ReloadConfig() => _baseUrlLoaded = false;

    /// <remarks>
    /// Fonte: <c>SupportApi:BaseUrl</c> no <c>appsettings.json</c> de publicação.
    /// </remarks>
    public static string? BaseUrl
    {
        get
        {
            // A null result is cached too. After a failed read, BaseUrl stays null until
            // ReloadConfig clears the flag.
            if (!_baseUrlLoaded)
            {
                _baseUrl = ReadBaseUrl();
                _baseUrlLoaded = true;
            }
            return _baseUrl;
        }
    }


    /// <summary>Conta do usuário logado ou null se não logado / sem claim.</summary>
    public static int? CurrentAccountId =>
        int.TryParse(ObvitecSession.CurrentUser?.Account, out var id) ? id : null;

    /// <summary>Id do usuário logado, null se não logado / sem claim.</summary>
    public static int? CurrentUserId =>
        int.TryParse(ObvitecSession.CurrentUser?.Id, out var id) ? id : null;

    /// <summary>
    /// GET autenticado. Monta <c>{BaseUrl}/{path}</c> + querystring (parâmetros nulos/vazios
    /// ignorados), manda o Bearer do usuário e desserializa a resposta. Todas as falhas viram
    /// uma <see cref="ApiResult{T}"/> com chave de texto de erro — nunca exception crua na tela.
    /// </summary>
    public static async Task<ApiResult<T?>> GetAsync<T>(
        string path,
        IEnumerable<KeyValuePair<string, string>>? query = null,
        CancellationToken ct = default)
    {
        var baseUrl = BaseUrl;
        if (baseUrl is null)
        {
            return ApiResult<T?>.Fail("Api.Error.NotConfigured");
        }

        var token = ObvitecSession.CurrentUser?.AccessToken;
        if (string.IsNullOrWhiteSpace(token))
        {
            return ApiResult<T?>.Fail("Api.Error.NotSignedIn");
        }

        var url = BuildUrl(baseUrl, path, query);
        var clock = Stopwatch.StartNew();
        try
        {
            // HttpRequestMessage (e não GetAsync direto) para o diagnóstico ver o que de facto foi
            // mandado.
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

            AppLogger.Info($"PortalApi: GET {Redact(url)}");

            // The headers are captured before sending, with the token passed separately so the
            // description can abbreviate it.
            var requestHeaders = ApiDiagnostics.DescribeRequest(request, token);

            using var response = await Http.SendAsync(request, ct).ConfigureAwait(false);
            // The body is read before the status check, so error responses are both recorded and
            // mined for a message.
            var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            clock.Stop();
            ApiDiagnostics.Record(new ApiExchange
            {
                Method = "GET",
                Url = url,
                RequestHeaders = requestHeaders,
                Status = (int?)response.StatusCode,
                StatusText = response.ReasonPhrase,
                ResponseHeaders = ApiDiagnostics.DescribeResponse(response),
                ResponseBody = ApiDiagnostics.Truncate(body),
                ElapsedMs = clock.ElapsedMilliseconds,
            });

            if (!response.IsSuccessStatusCode)
            {
                return TranslateError<T?>(response.StatusCode, body);
            }
            // A successful empty or blank body yields Ok with default(T). For reference types,
            // Value is null even though Success is true.
            if (string.IsNullOrWhiteSpace(body))
            {
                return ApiResult<T?>.Ok(default);
            }
            var value = JsonSerializer.Deserialize<T>(body, JsonOptions);
            return ApiResult<T?>.Ok(value);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (JsonException ex)
        {
            AppLogger.Error($"PortalApi: resposta inválida de {Redact(url)} — {ex.Message}");
            return ApiResult<T?>.Fail("Api.Error.Unknown", ex.Message);
        }
        catch (Exception ex)
        {
            AppLogger.Error($"PortalApi: falha em {Redact(url)} — {ex.Message}");
            ApiDiagnostics.Record(new ApiExchange
            {
                Method = "GET",
                Url = url,
                RequestHeaders = [$"Authorization: Bearer {ApiDiagnostics.DescribeToken(token)}"],
                Failure = $"{ex.GetType().Name}: {ex.Message}",
                ElapsedMs = clock.ElapsedMilliseconds,
            });
            return ApiResult<T?>.Fail("Api.Error.Network", ex.Message);
        }
    }

    /// <summary>
    /// Monta a URL final, codificando cada chave e valor do querystring com UTF-8
    /// percent-encoding (RFC 3986): espaço → <c>%20</c>, <c>&amp;</c> → <c>%26</c>,
    /// <c>+</c> → <c>%2B</c>, <c>ç</c> → <c>%C3%A7</c>. Nenhuma normalização do valor.
    /// </summary>
    private static string BuildUrl(string baseUrl, string path, IEnumerable<KeyValuePair<string, string>>? query)
    {
        var url = baseUrl.TrimEnd('/') + '/' + path.TrimStart('/');
        if (query is null)
        {
            return url;
        }
        // Pairs with null, empty or whitespace values are dropped. Keys are not checked, and
        // duplicate keys are all kept.
        var parts = query
            .Where(kv => !string.IsNullOrWhiteSpace(kv.Value))
            .Select(kv => Uri.EscapeDataString(kv.Key) + "=" + Uri.EscapeDataString(kv.Value))
            .ToList();
        // If every value was dropped, no '?' is appended.
        return parts.Count == 0 ? url : url + "?" + string.Join("&", parts);
    }

    /// <summary>
    /// Status de erro do SupportApi → chave de texto de erro, levando junto a mensagem lida do
    /// corpo (ou <c>HTTP {status}</c> quando não há).
    /// </summary>
    private static ApiResult<T> TranslateError<T>(HttpStatusCode status, string body)
    {
        // Without a readable message the status code stands in, e.g. "HTTP 502".
        var message = ReadErrorMessage(body) ?? $"HTTP {(int)status}";
        AppLogger.Info($"PortalApi: recusado ({(int)status} — {message}).");
        // Any other status, including 5xx and codes like 409 or 429, maps to Api.Error.Server.
        return status switch
        {
            HttpStatusCode.Unauthorized => ApiResult<T>.Fail("Api.Error.Unauthorized", message),
            HttpStatusCode.Forbidden => ApiResult<T>.Fail("Api.Error.Forbidden", message),
            HttpStatusCode.NotFound => ApiResult<T>.Fail("Api.Error.NotFound", message),
            HttpStatusCode.BadRequest => ApiResult<T>.Fail("Api.Error.BadRequest", message),
            _ => ApiResult<T>.Fail("Api.Error.Server", message),
        };
    }

    /// <summary>
    /// As claims embutidas no access token que a ferramenta usou — restritas às que decidem a
    /// autorização. Lê o payload do JWT <b>sem validar a assinatura</b>: serve só para o
    /// diagnóstico; a validação de fato é do servidor.
    /// </summary>
    public static IReadOnlyList<KeyValuePair<string, string>> ReadAuthorizationClaims(string token)
    {
        if (string.IsNullOrWhiteSpace(token))
            return Array.Empty<KeyValuePair<string, string>>();
        try
        {
            var parts = token.Split('.');
            // Fewer than two dot-separated segments means there is no payload to read, so the
            // token is reported as opaque instead of throwing.
            if (parts.Length < 2) return [new KeyValuePair<string, string>("formato", "token opaco (não é JWT)")];

            // JWT segments are base64url. This maps '-' and '_' back to the standard alphabet so
            // Convert.FromBase64String accepts them.
            var payload = parts[1].Replace('-', '+').Replace('_', '/');
            // Base64 needs a length that is a multiple of 4. A 10-char segment gets (4 - 2) % 4 =
            // 2 '=' added, making 12. An 8-char segment gets (4 - 0) % 4 = 0, so it is left
            // unpadded.
            payload = payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=');

            using var doc = JsonDocument.Parse(Convert.FromBase64String(payload));
            var claims = new List<KeyValuePair<string, string>>();
            // Claims come out in this fixed order, only when present. exp stays the raw numeric
            // value, with no date conversion.
            foreach (var name in new[] { "iss", "aud", "appid", "azp", "scp", "scope", "roles", "tid", "ver", "exp" })
            {
                if (doc.RootElement.TryGetProperty(name, out var value))
                    claims.Add(new KeyValuePair<string, string>(name, Describe(value)));
            }
            // A missing aud or scope is listed explicitly, so the diagnostic shows its absence
            // rather than silently omitting it.
            if (!doc.RootElement.TryGetProperty("aud", out _)) claims.Add(new KeyValuePair<string, string>("aud", "(ausente)"));
            if (!doc.RootElement.TryGetProperty("scp", out _) && !doc.RootElement.TryGetProperty("scope", out _))
                claims.Add(new KeyValuePair<string, string>("scope", "(ausente)"));
            return claims;
        }
        catch (Exception ex)
        {
            // A bad base64 payload or bad JSON ends here as a single "erro" entry, so callers
            // never get an exception.
            return [new KeyValuePair<string, string>("erro", ex.Message)];
        }
    }

    /// <summary>
    /// Array claims are flattened with '|', so roles ["A","B"] shows as "A|B". Scalars use their
    /// JSON text.
    /// </summary>
    private static string Describe(JsonElement value)
        => value.ValueKind == JsonValueKind.Array
            ? string.Join("|", value.EnumerateArray().Select(x => x.ToString()))
            : value.ToString();

    /// <summary>Mensagem de erro do corpo da resposta: <c>message</c>, <c>title</c>,
    /// <c>detail</c> ou <c>error</c> de um objeto JSON, ou o próprio corpo (até 200 caracteres)
    /// quando não é JSON.</summary>
    private static string? ReadErrorMessage(string body)
    {
        if (string.IsNullOrWhiteSpace(body))
        {
            return null;
        }
        try
        {
            using var doc = JsonDocument.Parse(body);
            // Valid JSON that is not an object, such as an array or a string, yields null, so the
            // "HTTP {status}" fallback is used.
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
            {
                return null;
            }
            // The first of these names holding a string wins. Non-string values are skipped.
            foreach (var prop in new[] { "message", "title", "detail", "error" })
            {
                if (doc.RootElement.TryGetProperty(prop, out var el) && el.ValueKind == JsonValueKind.String)
                {
                    return el.GetString();
                }
            }
            return null;
        }
        catch (JsonException)
        {
            // Only a non-JSON body is returned as text, capped at 200 chars.
            return body.Length > 200 ? body[..200] : body;
        }
    }

    /// <summary>URL abreviada para log (sem o querystring).</summary>
    private static string Redact(string url)
    {
        var q = url.IndexOf('?');
        return q < 0 ? url : url[..q] + "?…";
    }

    private static string? ReadBaseUrl()
    {
        return ReadConfiguredBaseUrl();
    }

    /// <summary>
    /// Leitura direta de <c>SupportApi:BaseUrl</c> do <c>appsettings.json</c> ao lado do
    /// executável. null quando o arquivo não existe, a seção sumiu ou a URL não é HTTPS (nem
    /// loopback) — <see cref="BaseUrl"/> devolve null e os chamadores seguem com
    /// <c>Api.Error.NotConfigured</c>.
    /// </summary>
    private static string? ReadConfiguredBaseUrl()
    {
        var configPath = Path.Combine(AppContext.BaseDirectory, "appsettings.json");
        if (!File.Exists(configPath))
        {
            return null;
        }

        try
        {
            using var stream = File.OpenRead(configPath);
            // Comments and trailing commas in appsettings.json are tolerated, so a hand-edited
            // file still parses.
            using var doc = JsonDocument.Parse(stream, new JsonDocumentOptions
            {
                CommentHandling = JsonCommentHandling.Skip,
                AllowTrailingCommas = true,
            });
            if (!doc.RootElement.TryGetProperty("SupportApi", out var section) ||
                !section.TryGetProperty("BaseUrl", out var el) ||
                el.ValueKind != JsonValueKind.String)
            {
                return null;
            }
            var raw = el.GetString()?.Trim();
            if (string.IsNullOrWhiteSpace(raw))
            {
                return null;
            }
            if (!Uri.TryCreate(raw, UriKind.Absolute, out var uri) ||
                (uri.Scheme != Uri.UriSchemeHttps && !uri.IsLoopback))
            {
                AppLogger.Error($"SupportApi: BaseUrl precisa ser HTTPS — ignorando '{raw}'.");
                return null;
            }
            // The trailing slash is trimmed, so the cached base never ends with '/'.
            return raw.TrimEnd('/');
        }
        catch (Exception ex)
        {
            AppLogger.Error($"SupportApi: appsettings.json inválido na seção SupportApi — {ex.Message}");
            return null;
        }
    }
}
