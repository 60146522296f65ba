using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using FerramentaSuporte.Models;

namespace FerramentaSuporte.Services;

/// <summary>
/// Sessão única da Área Elevada, compartilhada por todas as tools.
///
/// A sessão é do <b>Obvitec</b>, não da provedora do login: vive enquanto o
/// Obvitec renovar o token em segundo plano e o usuário não sair. A provedora
/// só participa do 1º login — a partir dele, elas separam.
///
/// O loop de renovação é o que dá essa garantia: lê o <c>exp</c> do token de
/// acesso, renova quando faltam ~2 min para expirar e reagenda. Falha
/// transitória é tentada de novo algumas vezes; token revogado encerra na hora.
/// </summary>
public static class ObvitecSession
{
    /// <summary>Renova quando faltarem estes minutos para o token expirar.</summary>
    private static readonly TimeSpan RenewMargin = TimeSpan.FromMinutes(2);

    /// <summary>Mínimo entre renovações, para não martelar o fornecedor.</summary>
    private static readonly TimeSpan MinDelay = TimeSpan.FromSeconds(30);

    /// <summary>Intervalo entre tentativas quando a renovação falha transitoriamente.</summary>
    private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Counts consecutive transient failures only; a successful renewal resets the count, so three
    /// failures in a row end the session.
    /// </summary>
    private const int MaxRenewAttempts = 3;

    /// <summary>
    /// Guards _user and _renewCts together, so a renewal result is never stored after the loop that
    /// produced it was replaced or stopped.
    /// </summary>
    private static readonly object Gate = new();
    private static ObvitecUser? _user;
    private static CancellationTokenSource? _renewCts;

    /// <summary>Dispara em login/renovação/logout. Sempre em thread qualquer — quem
    /// escuta marshala com seu <c>Dispatcher</c>.</summary>
    public static event EventHandler? Changed;

    /// <summary>Usuário logado e ainda válido; <c>null</c> se não há sessão.</summary>
    public static ObvitecUser? CurrentUser
    {
        get
        {
            lock (Gate)
            {
                // An expired user stays in _user until the loop ends it, so readers see null as
                // soon as IsValid turns false.
                return _user?.IsValid == true ? _user : null;
            }
        }
    }

    public static bool IsAuthenticated => CurrentUser is not null;
    public static string DisplayName => CurrentUser?.DisplayName ?? string.Empty;

    /// <summary>
    /// <c>true</c> enquanto a restauração do cache roda. A top bar usa isso
    /// para não mostrar "Entrar" a cada abertura — enquanto este flag estiver
    /// ligado, o menu mostra o estado intermediário e o desfecho chega no
    /// próprio <see cref="Changed"/>.
    /// </summary>
    public static bool IsRestoring { get; private set; }

    /// <summary>
    /// Tenta reabrir a sessão a partir do cache local, sem abrir navegador —
    /// reaproveita o refresh token do último login.
    /// </summary>
    public static async Task TryRestoreAsync()
    {
        var cached = ObvitecSessionStore.Load();
        // Without a cache or configuration nothing changes, so Changed is not raised and
        // IsRestoring never turns on.
        if (cached is null || !ObvitecAuthService.IsConfigured)
            return;

        IsRestoring = true;
        // Raised before the network call so listeners show the intermediate state; the finally
        // block always raises it again with the outcome.
        Changed?.Invoke(null, EventArgs.Empty);
        try
        {
            var result = await ObvitecAuthService.RefreshAsync(cached).ConfigureAwait(false);
            if (result.Success)
            {
                lock (Gate)
                {
                    // A login that finished during the refresh wins, and the older cached session
                    // is dropped instead of overwriting it. SignIn runs under the same lock, so a
                    // login cannot land between the check and it.
                    if (_user is not null)
                        return; // usuário logou enquanto a rede respondia — não sobrescreve.

                    AppLogger.Info($"Área Elevada: sessão restaurada do cache para '{result.User!.DisplayName}'.");
                    SignIn(result.User!);
                }
            }
            else if (result.ErrorKey is "Elev.Error.InvalidCredentials" or "Elev.Error.NoRefreshToken")
            {
                AppLogger.Info("Área Elevada: sessão em cache não vale mais — login necessário.");
                // Only a refused token clears the cache; any other error keeps it for the next
                // start.
                ObvitecSessionStore.Clear();
            }
            // Falha transitória (rede caiu, provedora fora): mantém o cache e segue
            // sem sessão; a próxima restauração tenta de novo.
        }
        catch (Exception ex)
        {
            AppLogger.Error($"Área Elevada: erro ao restaurar a sessão — {ex.Message}");
        }
        finally
        {
            IsRestoring = false;
            Changed?.Invoke(null, EventArgs.Empty);
        }
    }

    public static void SignIn(ObvitecUser user)
    {
        lock (Gate)
        {
            _user = user;
            // Runs inside the lock so _user and the loop's token source change together, and the
            // old loop's token is cancelled before the new one exists.
            RestartRenewalLoop(user);
        }
        // Saved outside the lock because it does disk I/O; the store has its own lock.
        ObvitecSessionStore.Save(user);

        if (!user.CanRenew)
            AppLogger.Info("Área Elevada: provedor não devolveu refresh token — a sessão vai expirar sem renovação automática.");

        Changed?.Invoke(null, EventArgs.Empty);
    }

    public static void SignOut()
    {
        ObvitecUser? previous;
        lock (Gate)
        {
            previous = _user;
            // Signing out with no session raises no event and leaves the cache file alone.
            if (previous is null)
                return;

            _user = null;
            StopRenewalLoop();
        }
        ObvitecSessionStore.Clear();

        AppLogger.Info($"Área Elevada: logout de '{previous.DisplayName}'.");
        Changed?.Invoke(null, EventArgs.Empty);
    }

    private static void RestartRenewalLoop(ObvitecUser user)
    {
        // Cancels the previous user's loop first, so at most one loop runs at a time.
        StopRenewalLoop();
        if (!user.CanRenew)
            return;

        var cts = new CancellationTokenSource();
        _renewCts = cts;
        // Fire-and-forget; the loop catches its own cancellation and checks its token after every
        // await.
        _ = RenewalLoopAsync(user, cts.Token);
    }

    private static void StopRenewalLoop()
    {
        _renewCts?.Cancel();
        _renewCts?.Dispose();
        _renewCts = null;
    }

    private static async Task RenewalLoopAsync(ObvitecUser user, CancellationToken ct)
    {
        var attempt = 0;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // The delay is recomputed from the current token's exp on each pass, so after a
                // renewal it follows the new expiry.
                await Task.Delay(DelayUntilRenewal(user), ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            if (ct.IsCancellationRequested)
                return;

            var result = await ObvitecAuthService.RefreshAsync(user, ct).ConfigureAwait(false);
            // Checked again after the network call because SignOut or a new SignIn may have run
            // during it; the result is then discarded.
            if (ct.IsCancellationRequested)
                return;

            if (result.Success)
            {
                attempt = 0;
                user = result.User!;
                lock (Gate)
                {
                    // Compares tokens and not just null, so a loop from a replaced session cannot
                    // write its user over the new one.
                    if (_renewCts is null || _renewCts.Token != ct)
                        return; // sessão encerrada ou reaberta enquanto renovava.
                    _user = user;
                    // Each renewal rewrites the cache, which stores the newest refresh token if the
                    // provider rotates it. Saved under the lock, so a SignOut clears it afterwards.
                    ObvitecSessionStore.Save(user);
                }
                Changed?.Invoke(null, EventArgs.Empty);
                continue;
            }

            if (result.ErrorKey is "Elev.Error.InvalidCredentials" or "Elev.Error.NoRefreshToken")
            {
                AppLogger.Info("Área Elevada: refresh token não vale mais — encerrando a sessão.");
                ObvitecSessionStore.Clear();
                // Passes ct so only the loop that owns the current session can end it.
                EndExpiredSession(ct);
                return;
            }

            attempt++;
            // With MaxRenewAttempts = 3 and RetryDelay = 60s, a session whose access token has
            // already expired can stay shown as signed in to the loop for about two minutes,
            // though CurrentUser already returns null.
            if (attempt >= MaxRenewAttempts)
            {
                AppLogger.Error($"Área Elevada: renovação falhou {attempt}x " +
                                $"({result.Detail}) — encerrando a sessão.");
                EndExpiredSession(ct);
                return;
            }

            AppLogger.Info($"Área Elevada: renovação falhou ({result.Detail}) — " +
                           $"nova tentativa em {RetryDelay.TotalSeconds:F0}s.");
            try
            {
                await Task.Delay(RetryDelay, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return;
            }
        }
    }

    private static TimeSpan DelayUntilRenewal(ObvitecUser user)
    {
        // An exp that is missing or unparsed leaves the default value, so the loop tries again
        // every 30 minutes.
        if (user.ExpiresAtUtc == default)
            return TimeSpan.FromMinutes(30); // sem exp: tenta de tempos em tempos.

        var remaining = user.ExpiresAtUtc - RenewMargin - DateTime.UtcNow;
        // Example: exp in 10 min gives 10 − 2 = 8 min; exp in 1 min gives −1 min, clamped to 30 s.
        // The restored user's exp of "now" also ends at 30 s.
        return remaining < MinDelay ? MinDelay : remaining;
    }

    private static void EndExpiredSession(CancellationToken ct)
    {
        lock (Gate)
        {
            if (_renewCts is null || _renewCts.Token != ct)
                return;
            _user = null;
            // StopRenewalLoop cancels and disposes this loop's own source; the caller returns
            // right after, so the disposed token is not awaited again.
            StopRenewalLoop();
        }
        Changed?.Invoke(null, EventArgs.Empty);
    }
}

/// <summary>
/// Cache da sessão do Obvitec em disco, entre execuções, para não pedir login
/// de novo a cada abertura. Usa o <c>refresh_token</c> do provedor do último
/// login para reabrir a sessão <b>sem abrir navegador</b>.
///
/// <b>DPAPI escopo de usuário</b> (não de máquina): só este usuário do Windows
/// descriptografa.
/// </summary>
internal static class ObvitecSessionStore
{
    private static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Obvitec", "FerramentaManutencao", "session.dat");

    /// <summary>
    /// Extra DPAPI entropy; changing this string makes existing cache files unreadable, and Load
    /// then deletes them.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("FerramentaSuporte.ObvitecSession.v1");
    private static readonly object Gate = new();

    public static void Save(ObvitecUser user)
    {
        if (!user.CanRenew)
        {
            // Any older cache is deleted too, so a later start does not restore a previous user's
            // refresh token.
            Clear(); // provedor sem refresh token: nada guardável, e o cache velho morre.
            return;
        }
        try
        {
            // Only the refresh token and identity fields are written; the access token and exp
            // never reach the disk.
            var payload = new Payload(user.RefreshToken, user.DisplayName, user.Email,
                                      user.Id, user.Account, user.SignedInAtUtc);
            var json = JsonSerializer.SerializeToUtf8Bytes(payload);
            // CurrentUser scope: a file copied to another Windows account fails to decrypt and
            // Load discards it.
            var cipher = ProtectedData.Protect(json, Entropy, DataProtectionScope.CurrentUser);
            lock (Gate)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                File.WriteAllBytes(FilePath, cipher);
            }
        }
        catch (Exception ex)
        {
            // Best-effort: cache é conveniência, não pode quebrar o login.
            AppLogger.Info($"Área Elevada: não foi possível gravar o cache da sessão ({ex.Message}).");
        }
    }

    public static ObvitecUser? Load()
    {
        try
        {
            byte[] cipher;
            lock (Gate)
            {
                if (!File.Exists(FilePath))
                    return null;
                cipher = File.ReadAllBytes(FilePath);
            }

            var json = ProtectedData.Unprotect(cipher, Entropy, DataProtectionScope.CurrentUser);
            var payload = JsonSerializer.Deserialize<Payload>(json);
            if (payload is null || string.IsNullOrWhiteSpace(payload.RefreshToken))
            {
                // A payload without a refresh token cannot restore anything, so it is deleted
                // instead of being read again on every start.
                Clear();
                return null;
            }

            // O access token não fica no cache — nasce vazio e é trocado na volta.
            return new ObvitecUser
            {
                DisplayName = payload.DisplayName,
                Email = payload.Email,
                Id = payload.Id,
                Account = payload.Account,
                AccessToken = string.Empty,
                RefreshToken = payload.RefreshToken,
                ExpiresAtUtc = DateTime.UtcNow, // força a troca: é o que valida se o refresh token ainda serve.
                SignedInAtUtc = payload.SignedInAtUtc
            };
        }
        catch (Exception ex)
        {
            // Cache velho em formato antigo, arquivo corrompido ou DPAPI que
            // não decifra (outro usuário do Windows) — descarta e segue.
            AppLogger.Info($"Área Elevada: cache da sessão ilegível ({ex.Message}) — descartado.");
            // Any failure, including DPAPI or JSON errors, deletes the file, so a bad cache costs
            // one login and does not repeat.
            Clear();
            return null;
        }
    }

    public static void Clear()
    {
        try
        {
            lock (Gate)
            {
                if (File.Exists(FilePath))
                    File.Delete(FilePath);
            }
        }
        catch (Exception ex)
        {
            // Failures are only logged; callers go on as if the file were gone.
            AppLogger.Info($"Área Elevada: não foi possível apagar o cache da sessão ({ex.Message}).");
        }
    }

    private sealed record Payload(string RefreshToken, string DisplayName, string Email,
                                  string Id, string Account, DateTime SignedInAtUtc);
}
