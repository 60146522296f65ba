// Stand-in do portal do fornecedor (API v1), do seu login OpenID Connect e do feed de atualização,
// que não podem ser obtidos aqui. Serve, a partir de dados.json, os caminhos que o programa chama:
// v1/portal/accounts/{id} (+ /contacts, /profile, /subscriptions), v1/portal/libraries?name=,
// v1/serial-numbers, o login (.well-known/openid-configuration, authorize, token, userinfo) e
// feed/latest.json. Emite e confere tokens próprios (chave criada na partida), filtra e pagina de
// verdade e serve a pasta feed/. Os endereços vêm de appsettings.json (o mesmo que o programa usa
// para falar com ele).
using System.Collections.Concurrent;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;

var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
var portalUrl = new Uri(builder.Configuration["SupportApi:BaseUrl"]!);
var authUrl = new Uri(builder.Configuration["ObvitecAuth:Authority"]!);
builder.WebHost.ConfigureKestrel(k =>
{
    k.Listen(System.Net.IPAddress.Loopback, portalUrl.Port);
    k.ListenLocalhost(authUrl.Port, l => l.UseHttps());
});
builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.Converters.Add(new JsonStringEnumConverter()));
var app = builder.Build();

var web = new JsonSerializerOptions(JsonSerializerDefaults.Web);
var dados = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "dados.json")),
    documentOptions: new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip })!.AsObject();
var usuarios = dados["users"].Deserialize<List<Usuario>>(web)!;
var clientes = dados["clients"].Deserialize<List<Cliente>>(web)!;
var chave = new SymmetricSecurityKey(RandomNumberGenerator.GetBytes(32));
var tokens = new JsonWebTokenHandler();
var codigos = new ConcurrentDictionary<string, Codigo>();
var refreshTokens = new ConcurrentDictionary<string, int>();

IEnumerable<JsonObject> Lista(string nome) => dados[nome]!.AsArray().Select(n => n!.AsObject());
string Aleatorio() => Base64UrlEncoder.Encode(RandomNumberGenerator.GetBytes(32));
IResult ErroOAuth(string erro, string descricao) =>
    Results.Json(new { error = erro, error_description = descricao }, statusCode: 400);

// Tokens are created with no aud claim, and the authorize endpoint neither accepts nor echoes a
// nonce. OpenID Connect, by contrast, requires aud in an ID token and requires the nonce to be
// returned when one is sent.
string Jwt(Usuario u, string tipo, TimeSpan validade)
{
    var claims = new Dictionary<string, object> { ["sub"] = u.Id.ToString(), ["name"] = u.Name, ["email"] = u.Email, ["typ"] = tipo };
    if (u.Account is { } conta) claims["account"] = conta.ToString();
    return tokens.CreateToken(new SecurityTokenDescriptor
    {
        Issuer = authUrl.ToString().TrimEnd('/'),
        Claims = claims,
        Expires = DateTime.UtcNow.Add(validade),
        SigningCredentials = new SigningCredentials(chave, SecurityAlgorithms.HmacSha256),
    });
}

// O usuário do Bearer de acesso, quando a assinatura e a validade conferem.
async Task<Usuario?> UsuarioDoToken(HttpRequest req)
{
    var header = req.Headers.Authorization.ToString();
    if (!header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) return null;
    // Audience is not validated here, so any token this process signed with typ "access" is
    // accepted, whichever client received it.
    var result = await tokens.ValidateTokenAsync(header[7..].Trim(), new TokenValidationParameters
    {
        ValidIssuer = authUrl.ToString().TrimEnd('/'),
        ValidateAudience = false,
        IssuerSigningKey = chave,
        ClockSkew = TimeSpan.Zero,
    });
    if (!result.IsValid || !result.Claims.TryGetValue("typ", out var tipo) || tipo as string != "access") return null;
    return usuarios.FirstOrDefault(u => u.Id.ToString() == result.Claims["sub"] as string);
}

// ---------------- login OpenID Connect (HTTPS) ----------------
var login = app.MapGroup("").RequireHost($"localhost:{authUrl.Port}");
string Base(HttpRequest r) => $"{r.Scheme}://{r.Host}";

// This discovery document has no jwks_uri, which OpenID Connect Discovery requires, because tokens
// here are HMAC-signed with a key that is never published.
login.MapGet("/.well-known/openid-configuration", (HttpRequest r) => Results.Json(new
{
    issuer = authUrl.ToString().TrimEnd('/'),
    authorization_endpoint = Base(r) + "/authorize",
    token_endpoint = Base(r) + "/token",
    userinfo_endpoint = Base(r) + "/userinfo",
    response_types_supported = new[] { "code" },
    code_challenge_methods_supported = new[] { "S256" },
}));

login.MapGet("/authorize", (string? client_id, string? redirect_uri, string? state, string? scope,
    string? code_challenge, string? code_challenge_method, string? login_hint) =>
{
    var cliente = clientes.FirstOrDefault(c => c.ClientId == client_id);
    if (cliente is not null && !cliente.RedirectUris.Contains(redirect_uri))
        return Results.BadRequest("redirect_uri não registrado para o cliente.");
    if (string.IsNullOrEmpty(redirect_uri)) return Results.BadRequest("redirect_uri ausente.");

    var volta = new Dictionary<string, string?> { ["state"] = state };
    // No sign-in page is shown. A code is issued at once for the first user, or for the user whose
    // e-mail equals login_hint, whereas an OpenID Connect provider authenticates the user before
    // issuing a code.
    var usuario = string.IsNullOrWhiteSpace(login_hint)
        ? usuarios[0]
        : usuarios.FirstOrDefault(u => u.Email.Equals(login_hint, StringComparison.OrdinalIgnoreCase));
    if (cliente is null) volta["error"] = "unauthorized_client";
    else if (code_challenge_method != "S256" || string.IsNullOrEmpty(code_challenge)) volta["error"] = "invalid_request";
    else if (usuario is null) volta["error"] = "access_denied";
    else
    {
        var code = Aleatorio();
        codigos[code] = new Codigo(cliente.ClientId, redirect_uri, code_challenge, usuario.Id, scope ?? "", DateTime.UtcNow.AddMinutes(5));
        volta["code"] = code;
    }
    return Results.Redirect(Microsoft.AspNetCore.WebUtilities.QueryHelpers.AddQueryString(redirect_uri, volta));
});

login.MapPost("/token", async (HttpRequest r) =>
{
    var form = await r.ReadFormAsync();
    Usuario? usuario;
    string escopo;
    switch (form["grant_type"].ToString())
    {
        case "authorization_code":
            if (!codigos.TryRemove(form["code"].ToString(), out var c) || c.ExpiraEm < DateTime.UtcNow)
                return ErroOAuth("invalid_grant", "code inválido, expirado ou já usado");
            if (c.ClientId != form["client_id"] || c.RedirectUri != form["redirect_uri"])
                return ErroOAuth("invalid_grant", "client_id ou redirect_uri não conferem");
            var desafio = Base64UrlEncoder.Encode(SHA256.HashData(Encoding.ASCII.GetBytes(form["code_verifier"].ToString())));
            if (desafio != c.Desafio) return ErroOAuth("invalid_grant", "code_verifier não confere (PKCE)");
            usuario = usuarios.First(u => u.Id == c.UsuarioId);
            escopo = c.Escopo;
            break;
        case "refresh_token":
            if (!refreshTokens.TryGetValue(form["refresh_token"].ToString(), out var id))
                return ErroOAuth("invalid_grant", "refresh token desconhecido ou revogado");
            usuario = usuarios.First(u => u.Id == id);
            escopo = "offline_access";
            break;
        default:
            return ErroOAuth("unsupported_grant_type", "grant_type não suportado");
    }

    string? refresh = null;
    if (escopo.Split(' ').Contains("offline_access"))
    {
        refresh = form["grant_type"] == "refresh_token" ? form["refresh_token"].ToString() : Aleatorio();
        refreshTokens[refresh] = usuario.Id;
    }
    return Results.Json(new
    {
        access_token = Jwt(usuario, "access", TimeSpan.FromHours(1)),
        id_token = Jwt(usuario, "id", TimeSpan.FromHours(1)),
        refresh_token = refresh,
        token_type = "Bearer",
        expires_in = 3600,
    });
});

login.MapGet("/userinfo", async (HttpRequest r) => await UsuarioDoToken(r) is { } u
    ? Results.Json(new Dictionary<string, object?> { ["sub"] = u.Id.ToString(), ["name"] = u.Name, ["email"] = u.Email, ["account"] = u.Account?.ToString() })
    : Results.Unauthorized());

// ---------------- feed de atualização (HTTPS) ----------------
var feed = Path.Combine(AppContext.BaseDirectory, "feed") + Path.DirectorySeparatorChar;
login.MapGet("/feed/{**arquivo}", (string arquivo) =>
{
    var caminho = Path.GetFullPath(Path.Combine(feed, arquivo));
    return caminho.StartsWith(feed) && File.Exists(caminho) ? Results.File(caminho) : Results.NotFound();
});

// ---------------- API do portal (HTTP em 127.0.0.1) ----------------
var api = app.MapGroup("/v1").RequireHost($"127.0.0.1:{portalUrl.Port}");
api.AddEndpointFilter(async (ctx, next) =>
{
    var usuario = await UsuarioDoToken(ctx.HttpContext.Request);
    if (usuario is null) return Results.Json(new { message = "Token ausente, inválido ou expirado." }, statusCode: 401);
    ctx.HttpContext.Items["usuario"] = usuario;
    if (ctx.HttpContext.Request.RouteValues.TryGetValue("id", out var conta) && conta?.ToString() != usuario.Account?.ToString())
        return Results.Json(new { message = "A conta não é a do token." }, statusCode: 403);
    return await next(ctx);
});

api.MapGet("/portal/accounts/{id:int}", (int id) =>
    Lista("accounts").FirstOrDefault(a => (int)a["accountId"]! == id) is { } conta ? Results.Json(conta) : Results.NotFound());

api.MapGet("/portal/accounts/{id:int}/contacts", (int id) =>
    Results.Json(Lista("contacts").Where(c => (int)c["accountId"]! == id).ToList()));

api.MapGet("/portal/accounts/{id:int}/profile", (int id, HttpContext http) =>
{
    var usuario = (Usuario)http.Items["usuario"]!;
    var perfil = Lista("profiles").FirstOrDefault(p => (int)p["accountId"]! == id && (int)p["userId"]! == usuario.Id);
    return perfil is null
        ? Results.NotFound(new { message = "Usuário sem perfil nesta conta." })
        : Results.Json(new { id = (int)perfil["id"]!, profileKey = (string?)perfil["profileKey"], description = (string?)perfil["description"] });
});

api.MapGet("/portal/accounts/{id:int}/subscriptions", (int id, string? serialNumber, string[]? status, int? skip, int? take) =>
{
    var filtrados = Lista("subscriptions")
        .Where(s => (int)s["accountId"]! == id)
        .Where(s => string.IsNullOrWhiteSpace(serialNumber)
            || new[] { (string?)s["serialNumber"], (string?)s["license"]?["serialNumber"] }
                .Any(n => n?.Contains(serialNumber.Trim(), StringComparison.OrdinalIgnoreCase) == true))
        .Where(s => status is not { Length: > 0 } || status.Contains((string?)s["status"], StringComparer.OrdinalIgnoreCase))
        .ToList();
    return Results.Json(new { total = filtrados.Count, contracts = filtrados.Skip(Math.Max(0, skip ?? 0)).Take(Math.Clamp(take ?? 20, 1, 100)) });
});

api.MapGet("/portal/libraries", (string? name) =>
    Lista("libraries").FirstOrDefault(l => string.Equals((string?)l["name"], name?.Trim(), StringComparison.OrdinalIgnoreCase)) is { } biblioteca
        ? Results.Json(biblioteca)
        : Results.NotFound(new { message = "Biblioteca desconhecida." }));

// Lê cada .sys enviado como linhas chave=valor (serialNumber, expirationDate, distributionEdition, productCode).
api.MapPost("/serial-numbers", async (HttpRequest r) =>
{
    var arquivos = (await r.ReadFormAsync()).Files.GetFiles("files");
    if (arquivos.Count > 64) return Results.BadRequest(new { message = "No máximo 64 arquivos por consulta." });
    if (arquivos.Any(f => f.Length > 256 * 1024)) return Results.Json(new { message = "Arquivo acima de 256 KB." }, statusCode: 413);

    var lidos = new List<object>();
    var legiveis = 0;
    foreach (var arquivo in arquivos)
    {
        using var leitor = new StreamReader(arquivo.OpenReadStream());
        var campos = (await leitor.ReadToEndAsync()).Split('\n')
            .Select(l => l.Split('=', 2))
            .Where(p => p.Length == 2)
            .ToDictionary(p => p[0].Trim(), p => p[1].Trim(), StringComparer.OrdinalIgnoreCase);
        int? codigo = int.TryParse(campos.GetValueOrDefault("productCode"), out var pc) ? pc
            : int.TryParse(Path.GetFileNameWithoutExtension(arquivo.FileName), out var pn) ? pn : null;
        var ok = campos.TryGetValue("serialNumber", out var serial) && serial.Length > 0;
        if (ok) legiveis++;
        lidos.Add(new
        {
            file = arquivo.FileName,
            productCode = codigo,
            success = ok,
            error = ok ? null : "Arquivo de licença ilegível.",
            serialNumber = ok ? serial : null,
            expirationDate = ok ? campos.GetValueOrDefault("expirationDate") : null,
            distributionEdition = ok ? campos.GetValueOrDefault("distributionEdition") : null,
        });
    }
    return Results.Json(new { total = arquivos.Count, read = legiveis, files = lidos });
});

app.Run();

record Usuario(int Id, string Name, string Email, int? Account);
record Cliente(string ClientId, string[] RedirectUris);
record Codigo(string ClientId, string RedirectUri, string Desafio, int UsuarioId, string Escopo, DateTime ExpiraEm);
