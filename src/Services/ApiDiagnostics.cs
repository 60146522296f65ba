using System.Linq;
using System.Net.Http;

namespace FerramentaSuporte.Services;

/// <summary>
/// Registro das últimas chamadas às APIs, para a tela "Diagnóstico das
/// APIs": que endpoint, que token (de quem), que cabeçalhos foram, que
/// resposta veio.
///
/// Fica na memória: o corpo da resposta pode trazer dado de conta aberta no
/// portal, e não há motivo para escrever mais um arquivo com ele.
/// </summary>
public static class ApiDiagnostics
{
    /// <summary>
    /// Oldest entries are dropped past 50; bodies are truncated to 4,000 characters by Truncate.
    /// </summary>
    private const int Capacity = 50;
    private const int MaxBodyChars = 4_000;

    private static readonly object Gate = new();
    private static readonly LinkedList<ApiExchange> Exchanges = new();

    /// <summary>Disparado a cada chamada registrada — a tela se atualiza sem relê-la.</summary>
    public static event EventHandler? Changed;

    /// <summary>As chamadas, da mais recente para a mais antiga.</summary>
    public static IReadOnlyList<ApiExchange> Snapshot()
    {
        lock (Gate)
        {
            // A copy taken under the lock, so the screen can loop over it while new calls are
            // recorded.
            return [.. Exchanges];
        }
    }

    public static int Count
    {
        get
        {
            lock (Gate)
            {
                return Exchanges.Count;
            }
        }
    }

    public static void Clear()
    {
        lock (Gate)
        {
            Exchanges.Clear();
        }
        // Raised outside the lock so handlers that call Snapshot or Count cannot deadlock on Gate.
        Changed?.Invoke(null, EventArgs.Empty);
    }

    public static void Record(ApiExchange exchange)
    {
        lock (Gate)
        {
            Exchanges.AddFirst(exchange);
            // A loop rather than a single removal keeps the limit even if the list ever goes over
            // by more than one.
            while (Exchanges.Count > Capacity)
                Exchanges.RemoveLast();
        }
        Changed?.Invoke(null, EventArgs.Empty);
    }

    /// <summary>
    /// Uma linha por cabeçalho da requisição; o de autorização entra primeiro,
    /// com a descrição do token no lugar do token.
    /// </summary>
    public static IReadOnlyList<string> DescribeRequest(HttpRequestMessage request, string? token)
    {
        var lines = new List<string>();
        foreach (var header in request.Headers)
        {
            // Any Authorization header sent is dropped here; the raw token never enters the log.
            if (string.Equals(header.Key, "Authorization", StringComparison.OrdinalIgnoreCase))
                continue;
            lines.Add($"{header.Key}: {string.Join(", ", header.Value)}");
        }

        // Always added, even when the request carried no token, so the log shows "absent" instead
        // of a missing line.
        lines.Insert(0, "Authorization: Bearer " + DescribeToken(token));
        return lines;
    }

    /// <summary>
    /// O token nunca é exibido na íntegra. O que importa para diagnosticar
    /// é se há uma sessão e o que as claims dizem dela.
    /// </summary>
    public static string DescribeToken(string? token)
    {
        if (string.IsNullOrWhiteSpace(token))
            return "(ausente — ninguém logado na Área Elevada)";

        // Only the token length and its claims are shown; an empty claim list means they could not
        // be read.
        var claims = ZentatoApi.ReadAuthorizationClaims(token);

        var id = claims.Count == 0
            ? "não foi possível ler as claims"
            : string.Join("  ", claims.Select(kv => $"{kv.Key}={kv.Value}"));
        return $"<token de {token.Length} caracteres — {id}>";
    }

    public static IReadOnlyList<string> DescribeResponse(HttpResponseMessage response)
    {
        var lines = new List<string>();
        foreach (var header in response.Headers.Concat(response.Content.Headers))
            lines.Add($"{header.Key}: {string.Join(", ", header.Value)}");

        // O cabeçalho do desafio Bearer vem primeiro.
        return [.. lines.OrderBy(h => h.StartsWith("WWW-Authenticate", StringComparison.OrdinalIgnoreCase) ? 0 : 1)];
    }

    public static string Truncate(string? body)
    {
        if (string.IsNullOrEmpty(body))
            return "(corpo vazio)";
        // Example: a 4,500-character body keeps 4,000 and ends with "(+500 caracteres)".
        return body.Length <= MaxBodyChars
            ? body
            : body[..MaxBodyChars] + $"\n… (+{body.Length - MaxBodyChars} caracteres)";
    }

    /// <summary>O relatório completo da sessão, para colar em qualquer lugar.</summary>
    public static string BuildReport()
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("=== Diagnóstico das APIs do portal ===");
        sb.AppendLine($"Gerado em: {DateTime.Now:dd/MM/yyyy HH:mm:ss}");
        sb.AppendLine($"Função.....: {ZentatoApi.BaseUrl ?? "(não configurada)"}");
        sb.AppendLine($"Conta......: {ZentatoApi.CurrentAccountId?.ToString() ?? "(sem claim)"}");
        sb.AppendLine($"Usuário....: {ZentatoApi.CurrentUserId?.ToString() ?? "(sem claim)"}");
        // Describes the token of the current session, which may not be the one sent on the calls
        // listed below.
        sb.AppendLine($"Token......: {DescribeToken(ObvitecSession.CurrentUser?.AccessToken)}");
        sb.AppendLine();

        var exchanges = Snapshot();
        if (exchanges.Count == 0)
        {
            sb.AppendLine("Nenhuma chamada registrada nesta sessão.");
            return sb.ToString();
        }

        foreach (var ex in exchanges)
        {
            sb.AppendLine(new string('─', 72));
            sb.AppendLine($"{ex.At:HH:mm:ss}  {ex.Method} {ex.Url}");
            sb.AppendLine($"   {ex.ElapsedMs} ms  →  " +
                          (ex.Failure is not null
                              ? "FALHOU: " + ex.Failure
                              : $"HTTP {ex.Status} {ex.StatusText}"));
            sb.AppendLine("   --- requisição ---");
            foreach (var h in ex.RequestHeaders) sb.AppendLine("   " + h);
            if (ex.ResponseHeaders.Count > 0)
            {
                sb.AppendLine("   --- resposta ---");
                foreach (var h in ex.ResponseHeaders) sb.AppendLine("   " + h);
            }
            if (ex.ResponseBody is not null)
            {
                sb.AppendLine("   --- corpo ---");
                // Lines are split on \n and trimmed so \r\n bodies do not leave stray carriage
                // returns in the report.
                foreach (var line in ex.ResponseBody.Split('\n'))
                    sb.AppendLine("   " + line.TrimEnd());
            }
            sb.AppendLine();
        }
        return sb.ToString();
    }
}
