using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using FerramentaSuporte.Models;

namespace FerramentaSuporte.Services
{
    /// <summary>
    /// Autenticação OIDC (authorization code + PKCE, ver Docs/Elevada-Login-Externo-em-C#.md).
    /// Implementado direto sobre HttpClient para não arrastar o WebView2 para os serviços —
    /// o browser é a janela embutida (ObvitecLoginWindow) da AreaElevadaView; aqui só monta a URL, troca o code
    /// e lê o id / access / refresh token.
    /// </summary>
    public static class ObvitecAuthService
    {
        /// <summary>
        /// One shared client for discovery, token and userinfo calls. The 30-second Timeout applies
        /// to each request.
        /// </summary>
        private static readonly HttpClient Http = new(new HttpClientHandler
        {
            AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate
        }) { Timeout = TimeSpan.FromSeconds(30) };

        /// <summary>Lida: null se a seção não existe ou está incompleta.</summary>
        private static AuthConfig? _config;
        /// <summary>
        /// This is separate from _config because a null _config is a valid result (section absent)
        /// and must not trigger another read of the file.
        /// </summary>
        private static bool _configLoaded;

        // Marcador de "configuração presente, mas inválida" (ex.: Authority que não é HTTPS). Assim
        // a Área Elevada distingue "não configurado" de "mal configurado" e mostra o motivo certo.
        private static bool _configInvalid;

        private static string? _pkceVerifier;

        private const string ClaimAccountId = "http://promobid.zentato.com/identity/security/claims/accountid";
        private const string ClaimDefaultAccountId = "http://promobid.zentato.com/identity/security/claims/defaultaccountid";

        /// <summary>True quando existe uma seção <c>ObvitecAuth</c> preenchida. Sem ela o serviço
        /// inteiro <i>não faz nada</i> e a Área Elevada mostra o aviso de "não configurada".</summary>
        public static bool IsConfigured => Config is not null;

        /// <summary>True quando há uma seção <c>ObvitecAuth</c>, mas ela está inválida (ex.: Authority
        /// que não é HTTPS) — e por isso esta instalação <b>não está configurada</b>. São situações
        /// distintas, e <see cref="Views.AreaElevadaView"/> precisa conseguir diferenciar as duas.</summary>
        public static bool ConfigInvalid
        {
            get
            {
                // Reading Config forces ReadConfig on the first access, because _configInvalid is
                // set only there.
                _ = Config; // garante que a leitura ocorreu, para o marcador estar preenchido
                return _configInvalid;
            }
        }

        /// <summary>Redirect URI configurado — a janela embutida só finaliza o login quando ela aparece.</summary>
        public static string? RedirectUri => Config?.RedirectUri;

        private static AuthConfig? Config
        {
            get
            {
                if (!_configLoaded)
                {
                    _config = ReadConfig();
                    _configLoaded = true;
                }
                return _config;
            }
        }

        /// <summary>Só para o caso de o arquivo ser ajustado com o app aberto.</summary>
        public static void ReloadConfig()
        {
            // Clearing the flag makes the next Config access read the file again.
            _configLoaded = false;
            _config = null;
            _configInvalid = false;
        }

        /// <summary>
        /// Endpoints de autorização, token e userinfo, lidos do discovery OIDC do provedor.
        /// </summary>
        private sealed record Endpoints(string Authorize, string Token, string? UserInfo);

        private static Endpoints? _endpoints;
        private static readonly SemaphoreSlim DiscoveryGate = new(1, 1);

        /// <summary>
        /// URL para a qual a janela de login envia o navegador. <c>setState</c> recebe o <c>state</c> gerado, para
        /// a janela comparar com o que o provedor devolver.
        /// </summary>
        public static async Task<string?> BuildAuthorizeUrlAsync(Action<string> setState, CancellationToken ct = default)
        {
            var cfg = Config;
            if (cfg is null) return null;

            var ep = await GetEndpointsAsync(cfg, ct).ConfigureAwait(false);
            if (ep is null) return null;

            // The state is handed to the caller before the URL is returned, so the window can
            // check it against the redirect.
            var state = CreateRandomToken();
            setState(state);

            // The verifier lives in one static field, so only the most recent authorize URL can be
            // exchanged. Building a new URL replaces the verifier of any earlier attempt.
            _pkceVerifier = CreateRandomToken();
            // S256 challenge: the SHA-256 of the verifier's ASCII bytes, base64url-encoded without
            // padding. 32 bytes hash to 43 characters.
            var challenge = Base64UrlEncode(SHA256.HashData(Encoding.ASCII.GetBytes(_pkceVerifier)));

            var q = new Dictionary<string, string>
            {
                ["client_id"] = cfg.ClientId,
                ["response_type"] = "code",
                ["redirect_uri"] = cfg.RedirectUri,
                ["scope"] = cfg.Scope,
                ["state"] = state,
                ["code_challenge"] = challenge,
                ["code_challenge_method"] = "S256"
            };
            // domain_hint (apelido da organização) leva direto à IDP, quando configurado.
            if (!string.IsNullOrWhiteSpace(cfg.DomainHint)) q["domain_hint"] = cfg.DomainHint;

            // Every key and value is percent-escaped, so a redirect URI or a multi-word scope
            // reaches the provider intact (spaces become %20).
            return ep.Authorize + "?" + string.Join("&", q.Select(f => Uri.EscapeDataString(f.Key) + "=" + Uri.EscapeDataString(f.Value)));
        }

        /// <summary>Troca o <c>code</c> do redirect pelo access/id/refresh token e monta o usuário.</summary>
        public static async Task<ObvitecAuthResult> ExchangeCodeAsync(string code, CancellationToken ct = default)
        {
            var cfg = Config;
            if (cfg is null) return ObvitecAuthResult.Fail("Elev.Error.NotConfigured", null);

            // O verifier é de uso único: é zerado no finally, qualquer que seja o resultado.
            var verifier = _pkceVerifier;
            // With no verifier there is nothing to prove the code with, either because no URL was
            // built or because an earlier exchange already cleared it. The request is not sent at
            // all.
            if (string.IsNullOrEmpty(verifier)) return ObvitecAuthResult.Fail("Elev.Error.Server", "verifier do PKCE ausente");

            try
            {
                var ep = await GetEndpointsAsync(cfg, ct).ConfigureAwait(false);
                if (ep is null) return ObvitecAuthResult.Fail("Elev.Error.Discovery", null);

                var body = new Dictionary<string, string>
                {
                    ["grant_type"] = "authorization_code",
                    ["code"] = code,
                    ["redirect_uri"] = cfg.RedirectUri,
                    ["client_id"] = cfg.ClientId,
                    ["code_verifier"] = verifier
                };
                // SPA pública não tem secret; se o cliente for confidencial, manda. Em ambos os casos
                // o PKCE vai na troca de token (code_verifier).
                if (!string.IsNullOrEmpty(cfg.ClientSecret)) body["client_secret"] = cfg.ClientSecret;

                using var req = new HttpRequestMessage(HttpMethod.Post, ep.Token) { Content = new FormUrlEncodedContent(body) };
                // O gateway pode responder o token com outro content-type e corpo JSON;
                // por isso o Accept pede JSON explicitamente (ver Docs/Elevada-Login-Externo-em-C#.md).
                req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                using var resp = await Http.SendAsync(req, ct).ConfigureAwait(false);
                var responseText = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

                if (!resp.IsSuccessStatusCode)
                    return TranslateTokenError(resp.StatusCode, responseText, "login");

                // string.Empty as fallbackLogin: on the first login there is no typed login to
                // fall back on.
                var ok = await BuildFromTokenResponseAsync(ep, responseText, string.Empty, null, ct).ConfigureAwait(false);
                if (ok.Success) AppLogger.Info("Área Elevada: login concluído para '" + ok.User!.DisplayName + "'.");
                return ok;
            }
            catch (OperationCanceledException)
            {
                // A cancelled login reports Canceled, but in RefreshAsync the same exception maps
                // to Network. An HttpClient timeout also arrives as OperationCanceledException.
                return ObvitecAuthResult.Fail("Elev.Error.Canceled", null);
            }
            catch (HttpRequestException ex)
            {
                AppLogger.Error("Área Elevada: falha de rede na troca do código — " + ex.Message);
                return ObvitecAuthResult.Fail("Elev.Error.Network", ex.Message);
            }
            catch (Exception ex)
            {
                AppLogger.Error($"Área Elevada: erro inesperado na troca do código — {ex}");
                return ObvitecAuthResult.Fail("Elev.Error.Unknown", ex.Message);
            }
            finally
            {
                // Cleared on every path, including failure and cancellation, so a second exchange
                // always needs a fresh authorize URL.
                _pkceVerifier = null;
            }
        }

        /// <summary>Renova a sessão pelo refresh_token. Sem refresh token, falha com mensagem própria.</summary>
        public static async Task<ObvitecAuthResult> RefreshAsync(ObvitecUser current, CancellationToken ct = default)
        {
            // This check runs before the configuration is read, so a user without a refresh token
            // gets NoRefreshToken even on an unconfigured install.
            if (!current.CanRenew) return ObvitecAuthResult.Fail("Elev.Error.NoRefreshToken", null);
            var cfg = Config;
            if (cfg is null) return ObvitecAuthResult.Fail("Elev.Error.NotConfigured", null);

            try
            {
                var ep = await GetEndpointsAsync(cfg, ct).ConfigureAwait(false);
                if (ep is null) return ObvitecAuthResult.Fail("Elev.Error.Discovery", null);

                var body = new Dictionary<string, string>
                {
                    ["grant_type"] = "refresh_token",
                    ["refresh_token"] = current.RefreshToken!,
                    ["client_id"] = cfg.ClientId
                };
                // Mantém a postura do login inicial: confidencial com secret.
                if (!string.IsNullOrEmpty(cfg.ClientSecret)) body["client_secret"] = cfg.ClientSecret;
                using var req = new HttpRequestMessage(HttpMethod.Post, ep.Token) { Content = new FormUrlEncodedContent(body) };
                // Mesma razão do login (ver ExchangeCodeAsync): o Accept pede JSON explicitamente.
                req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                using var resp = await Http.SendAsync(req, ct).ConfigureAwait(false);
                var responseText = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

                if (!resp.IsSuccessStatusCode)
                    return TranslateTokenError(resp.StatusCode, responseText, "renovação");

                // On renewal the previous user supplies the fallbacks for the name, e-mail, id and
                // account when the new tokens lack them.
                var ok = await BuildFromTokenResponseAsync(ep, responseText, current.Email ?? current.DisplayName, current, ct).ConfigureAwait(false);
                if (ok.Success) AppLogger.Info("Área Elevada: sessão renovada para '" + ok.User!.DisplayName + "'.");
                return ok;
            }
            catch (OperationCanceledException)
            {
                // Here cancellation and the 30-second timeout cannot be told apart, so both are
                // reported as a network failure.
                return ObvitecAuthResult.Fail("Elev.Error.Network", "cancelado ou timeout");
            }
            catch (HttpRequestException ex)
            {
                AppLogger.Error("Área Elevada: falha de rede na renovação — " + ex.Message);
                return ObvitecAuthResult.Fail("Elev.Error.Network", ex.Message);
            }
            catch (Exception ex)
            {
                AppLogger.Error($"Área Elevada: erro inesperado na renovação — {ex}");
                return ObvitecAuthResult.Fail("Elev.Error.Unknown", ex.Message);
            }
        }

        /// <summary>
        /// Ambiente do WebView2 da janela de login, com pasta de dados própria em
        /// LocalApplicationData\Obvitec\FerramentaManutencao.
        /// </summary>
        public static Task<Microsoft.Web.WebView2.Core.CoreWebView2Environment> CreateWebViewEnvironmentAsync()
        {
            var userData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Obvitec", "FerramentaManutencao", "WebView2");
            return Microsoft.Web.WebView2.Core.CoreWebView2Environment.CreateAsync(null, userData);
        }

        // --------------------- tokens ---------------------

        private static string CreateRandomToken()
        {
            return Base64UrlEncode(RandomNumberGenerator.GetBytes(32));
        }

        private static string Base64UrlEncode(byte[] bytes)
        {
            // Standard base64 changed to the URL-safe alphabet with the '=' padding removed, so
            // the value can go into a query string without escaping. 32 bytes become 43
            // characters.
            return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        private static async Task<ObvitecAuthResult> BuildFromTokenResponseAsync(Endpoints endpoints, string body, string fallbackLogin, ObvitecUser? previous, CancellationToken ct)
        {
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;

            var accessToken = GetString(root, "access_token");
            if (string.IsNullOrWhiteSpace(accessToken))
                return ObvitecAuthResult.Fail("Elev.Error.Server", "resposta sem access_token");

            // A missing or non-integer "expires_in" falls back to 3600 seconds, so ExpiresAtUtc
            // always ends up one hour after the response when the provider omits it.
            var expiresIn = root.TryGetProperty("expires_in", out var e) && e.ValueKind == JsonValueKind.Number && e.TryGetInt32(out var s) ? s : 3600;
            // Providers may leave refresh_token out of a refresh response; the previous token is
            // then kept, so the session stays renewable. On the first login previous is null, and
            // refreshToken stays null unless the provider sends one.
            var refreshToken = GetString(root, "refresh_token") ?? previous?.RefreshToken;

            // Claims do id_token; se não houver, do access_token.
            var claims = ReadJwtClaims(GetString(root, "id_token"))
                      ?? ReadJwtClaims(accessToken)
                      ?? NewClaimMap();

            if (!string.IsNullOrWhiteSpace(endpoints.UserInfo))
            {
                var userInfoClaims = await FetchUserInfoClaimsAsync(endpoints.UserInfo, accessToken, ct).ConfigureAwait(false);
                // UserInfo claims overwrite token claims with the same key, compared
                // case-insensitively. A failed UserInfo call returns an empty map, so the token
                // claims stay as they were.
                foreach (var kv in userInfoClaims) claims[kv.Key] = kv.Value;
            }

            return ObvitecAuthResult.Ok(BuildUser(claims, fallbackLogin, accessToken, refreshToken, expiresIn, previous));
        }

        /// <summary>
        /// Consolida a identidade a partir das claims lidas do JWT. A plataforma já traz o nome como
        /// "Nome + Sobrenome" (claim <c>name</c>); nesse caso usamos direto. Se não vier, tentamos
        /// as claims de nome separado; por último, o e-mail.
        /// </summary>
        private static ObvitecUser BuildUser(Dictionary<string, string> claims, string fallbackLogin, string accessToken, string? refreshToken, int expiresIn, ObvitecUser? previous)
        {
            // The substring match runs before the exact-key lookup below. A schema-style claim
            // whose key contains "/username" wins over "name"; preferred_username (a login) does
            // not match it. Dictionary order decides when several keys match.
            var name = MatchContains(claims, "/username"); // claim completo "com nome e sobrenome" (SSO)
            if (string.IsNullOrWhiteSpace(name))
                name = FirstNonEmpty(claims, "name", "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/name", "preferred_username", "unique_name", "upn");
            if (string.IsNullOrWhiteSpace(name))
            {
                var given = FirstNonEmpty(claims, "given_name", "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/givenname");
                var family = FirstNonEmpty(claims, "family_name", "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/surname");
                name = string.Join(" ", new[] { given, family }.Where(x => !string.IsNullOrWhiteSpace(x)));
            }

            var email = MatchContains(claims, "emailaddress") // claim completo de e-mail
                     ?? FirstNonEmpty(claims, "email", "emails", "upn", "preferred_username");

            // An empty string from the given/family join also takes the previous name.
            if (string.IsNullOrWhiteSpace(name)) name = previous?.DisplayName;
            email ??= previous?.Email;

            // Último fallback: o login digitado. Reduz a parte antes do "@" só quando é um e-mail.
            if (string.IsNullOrWhiteSpace(name))
            {
                var raw = email ?? (string.IsNullOrWhiteSpace(fallbackLogin) ? "Suporte" : fallbackLogin);
                var at = raw.IndexOf('@');
                name = at > 0 ? raw[..at] : raw;
            }

            return new ObvitecUser
            {
                DisplayName = name.Trim(),
                Email = email ?? (fallbackLogin.Contains('@') ? fallbackLogin.Trim() : null),
                Id = MatchContains(claims, "userid") ?? FirstNonEmpty(claims, "sub", "oid", "user_id") ?? previous?.Id,
                // O gateway trunca em 'defaultaccount' (sem o sufixo "id"); a constante completa é a forma canônica.
                Account = FirstNonEmpty(claims, ClaimDefaultAccountId, ClaimAccountId, "defaultaccount", "account", "accountName", "company") ?? previous?.Account,
                AccessToken = accessToken,
                RefreshToken = refreshToken,
                ExpiresAtUtc = DateTime.UtcNow.AddSeconds(expiresIn),
                SignedInAtUtc = previous?.SignedInAtUtc ?? DateTime.UtcNow
            };
        }

        /// <summary>
        /// Claims do UserInfo endpoint: aceita um array de {Type, Value} (forma "DynamicProperty")
        /// ou o dicionário achatado.
        /// </summary>
        private static async Task<Dictionary<string, string>> FetchUserInfoClaimsAsync(string endpoint, string accessToken, CancellationToken ct)
        {
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Get, endpoint);
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
                // Gateway pode responder com outro content-type; o JSON chega igual.
                req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                using var resp = await Http.SendAsync(req, ct).ConfigureAwait(false);
                if (!resp.IsSuccessStatusCode)
                {
                    AppLogger.Info($"Área Elevada: userinfo respondeu {(int)resp.StatusCode} — " + "seguindo com as claims do token.");
                    return NewClaimMap();
                }

                var text = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                using var doc = JsonDocument.Parse(text);
                return ParseClaimsPayload(doc.RootElement);
            }
            catch (Exception ex)
            {
                AppLogger.Info("Área Elevada: userinfo indisponível (" + ex.Message + ") — seguindo com as claims do token.");
                return NewClaimMap();
            }
        }

        private static Dictionary<string, string>? ReadJwtClaims(string? jwt)
        {
            // Returning null lets the caller fall through from the id_token to the access_token
            // and finally to an empty map.
            if (string.IsNullOrWhiteSpace(jwt)) return null;
            var parts = jwt.Split('.');
            if (parts.Length < 2) return null;
            try
            {
                // Only the payload segment is decoded; the signature is not checked here.
                using var doc = JsonDocument.Parse(Encoding.UTF8.GetString(Base64UrlDecode(parts[1])));
                return ParseClaimsPayload(doc.RootElement);
            }
            catch (Exception ex)
            {
                AppLogger.Info("Área Elevada: não foi possível ler as claims do token (" + ex.Message + ").");
                return null;
            }
        }

        // JwtSecurityTokenHandler está em System.IdentityModel.Tokens.Jwt, que não está no projeto.
        private static byte[] Base64UrlDecode(string value)
        {
            var padded = value.Replace('-', '+').Replace('_', '/');
            // This restores the padding that base64url drops. A length that leaves a remainder of
            // 1 is invalid base64 and is passed through, so FromBase64String throws and
            // ReadJwtClaims returns null.
            padded = (padded.Length % 4) switch
            {
                2 => padded + "==",
                3 => padded + "=",
                _ => padded
            };
            return Convert.FromBase64String(padded);
        }

        private static Dictionary<string, string> NewClaimMap()
        {
            // Case-insensitive keys, matching the maps from Flatten and FromClaimList, so the
            // merge in BuildFromTokenResponseAsync treats "Email" and "email" as one claim.
            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }

        private static Dictionary<string, string> ParseClaimsPayload(JsonElement root)
        {
            if (root.ValueKind == JsonValueKind.Array) return FromClaimList(root);
            return Flatten(root);
        }

        private static Dictionary<string, string> FromClaimList(JsonElement array)
        {
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in array.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.Object) continue;
                var key = GetStringAny(item, "Type", "type", "claimType");
                var value = GetStringAny(item, "Value", "value", "claimValue");
                // For a repeated claim type, the first non-empty value is kept.
                if (!string.IsNullOrWhiteSpace(key) && !string.IsNullOrWhiteSpace(value) && !map.ContainsKey(key))
                    map[key] = value;
            }
            return map;
        }

        private static string? GetStringAny(JsonElement obj, params string[] names)
        {
            foreach (var n in names)
            {
                var v = GetString(obj, n);
                if (!string.IsNullOrWhiteSpace(v)) return v;
            }
            return null;
        }

        private static Dictionary<string, string> Flatten(JsonElement root)
        {
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (root.ValueKind != JsonValueKind.Object) return map;
            foreach (var p in root.EnumerateObject())
            {
                string? val = p.Value.ValueKind switch {
                    JsonValueKind.String => p.Value.GetString(),
                    JsonValueKind.Number => p.Value.GetRawText(),
                    JsonValueKind.True => "true",
                    JsonValueKind.False => "false",
                    JsonValueKind.Array => FirstStringOf(p.Value),
                    _ => null
                };
                // Null and blank values are skipped, so a later lookup never sees an empty claim.
                // Objects and null values are dropped by the switch.
                if (!string.IsNullOrWhiteSpace(val)) map[p.Name] = val!;
            }
            return map;
        }

        private static string? FirstStringOf(JsonElement array)
        {
            foreach (var item in array.EnumerateArray())
                if (item.ValueKind == JsonValueKind.String) return item.GetString();
            return null;
        }

        /// <summary>Claims conhecidas, em ordem de preferência (chave exata, case-insensitive).</summary>
        private static string? FirstNonEmpty(Dictionary<string, string> claims, params string[] keys)
        {
            foreach (var k in keys)
            {
                if (claims.TryGetValue(k, out var v) && !string.IsNullOrWhiteSpace(v)) return v;
            }
            return null;
        }

        /// <summary>Casa uma claim completa do schema SSO por um fragmento do nome (ex.: "userid").</summary>
        private static string? MatchContains(Dictionary<string, string> claims, string fragment)
        {
            // The first match in enumeration order is returned, so with several matching keys the
            // result depends on insertion order.
            foreach (var c in claims)
                if (c.Key.Contains(fragment, StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(c.Value))
                    return c.Value;
            return null;
        }

        private static string? GetString(JsonElement root, string name)
        {
            return root.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
        }

        /// <summary>
        /// Traduz a resposta de erro do token endpoint (RFC 6749 §5.2) para mensagens da UI.
        /// Corpo fora de padrão (ex.: HTML de 502 de gateway) cai em Elev.Error.Server sem despejar tudo.
        /// </summary>
        private static ObvitecAuthResult TranslateTokenError(System.Net.HttpStatusCode status, string body, string operation)
        {
            // A body that is not JSON (such as an HTML gateway page) yields a null error and at
            // most the first 200 characters as the description.
            var (error, desc) = ParseOAuthError(body);
            // A descrição vai sempre como detalhe separado, nunca como texto da mensagem da UI.
            var detail = string.Join(": ", new[] { error, desc }.Where(x => !string.IsNullOrWhiteSpace(x)));
            if (string.IsNullOrWhiteSpace(detail)) detail = "erro não descrito";

            AppLogger.Info($"Área Elevada: {operation} recusado ({(int)status} — {detail}).");

            // invalid_grant covers an expired, reused or revoked code or refresh token. The UI
            // reports it as a credentials problem.
            if (string.Equals(error, "invalid_grant", StringComparison.OrdinalIgnoreCase))
                return ObvitecAuthResult.Fail("Elev.Error.InvalidCredentials", detail);

            if (string.Equals(error, "unauthorized_client", StringComparison.OrdinalIgnoreCase)
             || string.Equals(error, "invalid_client", StringComparison.OrdinalIgnoreCase)
             || string.Equals(error, "invalid_scope", StringComparison.OrdinalIgnoreCase)
             || string.Equals(error, "invalid_request", StringComparison.OrdinalIgnoreCase))
                return ObvitecAuthResult.Fail("Elev.Error.ClientConfig", detail);

            // 400/401 crus, sem corpo OIDC conhecido: na dúvida, credenciais (o erro cru fica no log).
            if (status is System.Net.HttpStatusCode.BadRequest
                      or System.Net.HttpStatusCode.Unauthorized)
                return ObvitecAuthResult.Fail("Elev.Error.InvalidCredentials", detail);

            return ObvitecAuthResult.Fail("Elev.Error.Server", detail);
        }

        private static (string? Error, string? Description) ParseOAuthError(string body)
        {
            if (string.IsNullOrWhiteSpace(body)) return (null, null);
            try
            {
                using var doc = JsonDocument.Parse(body);

                // Formato clássico do OIDC: {"error":"…","error_description":"…"}
                return (GetString(doc.RootElement, "error"), GetString(doc.RootElement, "error_description"));
            }
            catch
            {
                // Capped at 200 characters so that a large error page does not flood the log or
                // the detail text.
                return (null, body.Length > 200 ? body[..200] : body);
            }
        }

        // --------------------- discovery & config ---------------------

        private static async Task<Endpoints?> GetEndpointsAsync(AuthConfig cfg, CancellationToken ct)
        {
            // Fast path without the lock. Once set, the endpoints are reused for the life of the
            // process; ReloadConfig does not clear them.
            if (_endpoints is not null) return _endpoints;
            await DiscoveryGate.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                // Checked again inside the gate so that concurrent callers waiting on it do not
                // each repeat the discovery request.
                if (_endpoints is not null) return _endpoints;
                var url = cfg.Authority.TrimEnd('/') + "/.well-known/openid-configuration";
                using var resp = await Http.GetAsync(url, ct).ConfigureAwait(false);
                // A failed discovery is not cached. Every later call tries again.
                if (!resp.IsSuccessStatusCode) { AppLogger.Error($"Área Elevada: discovery respondeu {(int)resp.StatusCode} em '{url}'."); return null; }
                var text = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                using var doc = JsonDocument.Parse(text);
                var root = doc.RootElement;
                var auth = GetString(root, "authorization_endpoint");
                var tok = GetString(root, "token_endpoint");
                if (string.IsNullOrWhiteSpace(auth) || string.IsNullOrWhiteSpace(tok))
                {
                    AppLogger.Error("Área Elevada: discovery sem authorization/token endpoint.");
                    return null;
                }
                // The discovery value takes priority; the configured UserInfoEndpoint is used only
                // when discovery has none.
                var userInfo = GetString(root, "userinfo_endpoint") ?? cfg.UserInfoEndpoint;
                _endpoints = new Endpoints(auth, tok, userInfo);
                return _endpoints;
            }
            catch (Exception ex)
            {
                AppLogger.Error("Área Elevada: falha ao ler o discovery — " + ex.Message);
                return null;
            }
            finally
            {
                DiscoveryGate.Release();
            }
        }

        /// <summary>Seção <c>ObvitecAuth</c> do <c>appsettings.json</c>.</summary>
        /// <remarks>
        /// <para>Sem a seção, ou sem <c>Authority</c>/<c>ClientId</c>, <see cref="IsConfigured"/> é
        /// <c>false</c> e a janela mostra o aviso de <i>não configurado</i>. Configurar = editar o
        /// <c>appsettings.json</c>.</para>
        /// </remarks>
        private static AuthConfig? ReadConfig()
        {
            var path = Path.Combine(AppContext.BaseDirectory, "appsettings.json");
            if (!File.Exists(path)) return null;
            try
            {
                using var stream = File.OpenRead(path);
                using var doc = JsonDocument.Parse(stream, new JsonDocumentOptions
                {
                    CommentHandling = JsonCommentHandling.Skip,
                    AllowTrailingCommas = true
                });
                if (!doc.RootElement.TryGetProperty("ObvitecAuth", out var s)) return null;

                var authority = GetString(s, "Authority")?.Trim();
                var clientId = GetString(s, "ClientId")?.Trim();
                // A missing Authority or ClientId counts as "not configured" and does not set
                // _configInvalid.
                if (string.IsNullOrWhiteSpace(authority) || string.IsNullOrWhiteSpace(clientId)) return null;

                if (!Uri.TryCreate(authority, UriKind.Absolute, out var authorityUri) || authorityUri.Scheme != Uri.UriSchemeHttps)
                {
                    AppLogger.Error("Área Elevada: Authority precisa ser HTTPS — ignorando '" + authority + "'.");
                    // Only the non-HTTPS Authority case and a parse error mark the configuration
                    // as invalid; the other early returns leave it as "not configured".
                    _configInvalid = true;
                    return null;
                }

                // RedirectUri registrado no cliente OIDC e casado na janela embutida.
                var redirect = GetString(s, "RedirectUri")?.Trim();
                // This default must match the address the embedded window intercepts and the one
                // registered with the provider, or the login never completes.
                if (string.IsNullOrWhiteSpace(redirect)) redirect = "http://localhost:4200/authenticate";
                var scope = GetString(s, "Scope")?.Trim();
                // The default includes offline_access, which is what makes the provider issue a
                // refresh token; without it CanRenew fails.
                if (string.IsNullOrWhiteSpace(scope)) scope = "openid profile email offline_access";

                // SPA pública não tem secret; o PKCE S256 cobre a troca do code.
                var secret = GetString(s, "ClientSecret")?.Trim() ?? string.Empty;

                // Quando é vazio, usa o `userinfo_endpoint` da discovery openid-configuration.
                var userInfo = GetString(s, "UserInfoEndpoint")?.Trim();
                // A non-HTTPS override is dropped without marking the configuration invalid. The
                // userinfo endpoint from discovery can still be used.
                if (!string.IsNullOrWhiteSpace(userInfo))
                {
                    // Vai num header Authorization: endereço não-HTTPS exporia o token na rede.
                    if (!Uri.TryCreate(userInfo, UriKind.Absolute, out var u) || u.Scheme != Uri.UriSchemeHttps)
                    { AppLogger.Error("Área Elevada: UserInfoEndpoint precisa ser HTTPS — ignorando '" + userInfo + "'."); userInfo = null; }
                }

                var hint = GetString(s, "DomainHint")?.Trim();
                return new AuthConfig(authority, clientId, secret, redirect, scope, userInfo, hint);
            }
            catch (Exception ex)
            {
                AppLogger.Error("Área Elevada: appsettings.json inválido na seção ObvitecAuth — " + ex.Message);
                _configInvalid = true;
                return null;
            }
        }

        /// <summary>Configuração da autenticação OIDC. Uma instância por <c>appsettings.json</c> lido.</summary>
        /// <param name="Authority">
        /// URL do provedor. <b>Deve começar em <c>https://</c></b>: o discovery e as chamadas autenticadas
        /// (bearer token) não rodam em HTTP.
        /// </param>
        /// <param name="ClientId">Cliente OIDC registrado para a Ferramenta Suporte.</param>
        /// <param name="ClientSecret">
        /// Segredo <b>opcional</b>: o PKCE vai na troca de token (<c>code_verifier</c>), então a troca
        /// do <c>code</c> funciona sem ele. Mandamos só se vier preenchido.
        /// </param>
        /// <param name="RedirectUri">
        /// Redirect URI registrado no provedor, e o mesmo endereço que a janela embutida (WebView2)
        /// intercepta para finalizar o login. Padrão: <c>http://localhost:4200/authenticate</c>.
        /// </param>
        /// <param name="Scope">
        /// Scopes OIDC. O <c>offline_access</c> é o que libera o <b>refresh token</b>; sem ele a sessão
        /// não pode ser renovada e o login precisa ser refeito.
        /// </param>
        /// <param name="UserInfoEndpoint">
        /// URI que provê as claims (e-mail etc.), usada quando o discovery não traz
        /// <c>userinfo_endpoint</c>.
        /// </param>
        /// <param name="DomainHint">
        /// Apelido da organização do usuário, enviado como <c>domain_hint</c> no authorize.
        /// </param>
        private sealed record AuthConfig(string Authority, string ClientId, string ClientSecret, string RedirectUri, string Scope, string? UserInfoEndpoint, string? DomainHint);
    }
}
