using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace FerramentaSuporte.Services;

/// <summary>
/// Atualização do instalador via MSI hospedado no feed HTTPS configurado
/// (seção <c>Update</c> do appsettings.json).
///
/// Fluxo: lê <c>latest.json</c> do feed → compara versão com a atual → baixa
/// o <c>.msi</c> → valida SHA-256 (manifesto do feed) e assinatura Authenticode
/// do arquivo (thumbprints confiáveis configurados) → dispara <c>msiexec</c>
/// (UI básica) e reabre o app.
///
/// Sem dependências de domínio (conta/perfil/filial) e sem dependência do
/// WebView2.
/// </summary>
public static class UpdateService
{
    /// <summary>Prefixo do nome do MSI no feed (versão vai antes da extensão).</summary>
    private const string MsiBaseName = "ObvitecFerramentaManutencao";

    /// <summary>
    /// One shared client for both the manifest and the MSI download; the 30-second timeout covers
    /// the whole request, including the download when the body is streamed.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    /// <summary>
    /// Accepts one to four numeric parts, such as 3, 3.2 or 3.2.1.7. This keeps Version.Parse from
    /// throwing on the feed value (a single part is parsed as "3.0") and limits what can be placed
    /// in the MSI file name.
    /// </summary>
    private static readonly Regex VersionPattern = new(@"^[0-9]+(\.[0-9]+){0,3}$",
        RegexOptions.Compiled);

    /// <summary>
    /// Consulta <c>latest.json</c>. <c>null</c> quando não há atualização,
    /// quando o feed está indisponível (rede/404/mal configurado) ou quando a
    /// checagem falha — nunca lança exceção: a atualização é
    /// best-effort e jamais pode bloquear o uso da ferramenta.
    /// </summary>
    public static async Task<UpdateInfo?> CheckAsync()
    {
        // Every failure below, including a missing "version" or "sha256" key (GetProperty throws),
        // ends up in the catch block and returns null.
        try
        {
            (string? baseUrl, _) = ReadConfig();
            if (baseUrl is null) return null; // feed não configurado → atualização desligada

            using HttpResponseMessage response = await Http.GetAsync(baseUrl + "/latest.json").ConfigureAwait(true);
            // A 404 or any other non-success status throws here and is treated as "no update
            // available".
            response.EnsureSuccessStatusCode();
            await using Stream stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(true);
            using JsonDocument doc = await JsonDocument.ParseAsync(stream).ConfigureAwait(true);
            string? version = doc.RootElement.GetProperty("version").GetString();
            string? sha256 = doc.RootElement.GetProperty("sha256").GetString();
            // GetString returns null for a JSON null, so a manifest with "version": null is
            // rejected here instead of failing later.
            if (version is null || sha256 is null || !VersionPattern.IsMatch(version))
            {
                AppLogger.Error("Atualização: latest.json em formato inesperado.");
                return null;
            }

            Version currentVersion = Normalize(Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0));
            Version latestVersion = Normalize(Version.Parse(version.Contains('.') ? version : version + ".0"));
            // An equal version, or a downgrade offered by the feed, is never installed.
            if (latestVersion <= currentVersion)
            {
                AppLogger.Info($"Atualização: app está na versão mais recente ({currentVersion}).");
                return null;
            }

            AppLogger.Info($"Atualização: versão {version} disponível (atual {currentVersion}).");
            // The raw string is passed along as well, because the MSI file name is built from the
            // text exactly as the feed wrote it, not from the normalized Version.
            return new UpdateInfo(currentVersion, latestVersion, version, sha256);
        }
        catch (Exception ex)
        {
            // This is logged as Info, not Error, because an offline feed is an expected state.
            AppLogger.Info("Atualização: checagem indisponível — " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Baixa o MSI da versão, valida SHA-256 + Authenticode e instala via
    /// <c>msiexec</c>. Lança em caso de falha (download, hash, assinatura
    /// inválida ou certificado fora da allowlist) — a instalação SÓ acontece
    /// depois de os três passarem.
    /// </summary>
    public static async Task DownloadAndInstallAsync(UpdateInfo info)
    {
        (string? baseUrl, string[] allowedThumbprints) = ReadConfig();
        if (baseUrl is null) throw new InvalidOperationException("Feed de atualização não configurado.");

        // For example, version "3.2.1" gives ObvitecFerramentaManutencao-3.2.1.msi under the feed
        // base URL.
        string fileName = MsiBaseName + "-" + info.NewVersionRaw + ".msi";
        string tempDir = Path.Combine(Path.GetTempPath(), "ObvitecUpdate");
        Directory.CreateDirectory(tempDir);
        string msiPath = Path.Combine(tempDir, fileName);

        AppLogger.Info("Atualização: baixando " + fileName + "...");
        // ResponseHeadersRead streams the body straight to disk instead of buffering the whole MSI
        // in memory.
        using (HttpResponseMessage response = await Http.GetAsync(baseUrl + "/" + fileName, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(true))
        {
            response.EnsureSuccessStatusCode();
            await using Stream source = await response.Content.ReadAsStreamAsync().ConfigureAwait(true);
            // File.Create overwrites a leftover file of the same name from an earlier attempt.
            await using FileStream target = File.Create(msiPath);
            await source.CopyToAsync(target).ConfigureAwait(true);
        }

        // The hash check must run after the using block has closed the FileStream. Otherwise the
        // file could still be open for writing when it is hashed, and when msiexec reads it.
        VerifySha256(msiPath, info.Sha256);
        // The hash is checked before the signature: a file that does not match the manifest is
        // rejected without calling WinVerifyTrust.
        VerifyAuthenticode(msiPath, allowedThumbprints);

        AppLogger.Info("Atualização: instalador validado, iniciando msiexec (" + fileName + ").");
        // The executable to reopen is looked up under two names. If neither exists, msiexec still
        // runs but nothing is relaunched.
        string launcherPath = Path.Combine(AppContext.BaseDirectory, "ObvitecManutencao.exe");
        if (!File.Exists(launcherPath))
        {
            launcherPath = Path.Combine(AppContext.BaseDirectory, "FerramentaManutencaoObvitec.exe");
        }

        // Um único cmd.exe: aguarda o processo atual liberar o EXE e então roda o
        // msiexec; se a instalação terminar bem, reabre o executável.
        Process.Start(new ProcessStartInfo
        {
            FileName = "cmd.exe",
            Arguments = "/c timeout /t 3 /nobreak >nul & msiexec /i \"" + msiPath + "\" /qb"
                + (File.Exists(launcherPath) ? " && start \"\" \"" + launcherPath + "\"" : ""),
            CreateNoWindow = true,
            UseShellExecute = false,
        });
    }

    private static void VerifySha256(string filePath, string expectedHash)
    {
        using FileStream fs = File.OpenRead(filePath);
        // Convert.ToHexString produces uppercase hex, so the comparison ignores case to accept a
        // lowercase manifest.
        string actual = Convert.ToHexString(SHA256.HashData(fs));
        if (!actual.Equals(expectedHash.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                $"SHA-256 do instalador não confere (esperado {expectedHash}, obtido {actual}).");
        }
    }

    private static void VerifyAuthenticode(string filePath, string[] allowedThumbprints)
    {
        int hr = WinVerifyTrustFile(filePath);
        // Any nonzero HRESULT is a failure. Revocation is not checked (WtdRevokeNone), so a
        // revoked certificate that is otherwise valid passes this step.
        if (hr != 0)
        {
            throw new InvalidOperationException($"Instalador sem assinatura Authenticode válida (WinVerifyTrust=0x{hr:X8}).");
        }

        // An empty list, including one made only of blank entries filtered out by ReadConfig,
        // accepts any valid signer.
        if (allowedThumbprints.Length == 0)
        {
            return; // sem allowlist: basta a assinatura válida
        }

        using X509Certificate2 cert = X509CertificateLoader.LoadCertificate(X509Certificate.CreateFromSignedFile(filePath).Export(X509ContentType.Cert));
        // Spaces are removed from the configured thumbprints so that values copied from the
        // Windows certificate dialog, such as "AB CD ...", still match.
        bool trusted = allowedThumbprints.Any(t => cert.Thumbprint.Equals(t.Replace(" ", ""), StringComparison.OrdinalIgnoreCase));
        if (!trusted)
        {
            throw new InvalidOperationException(
                $"Instalador assinado por certificado não autorizado ({cert.Subject}, thumbprint {cert.Thumbprint}).");
        }
    }

    /// <summary>
    /// (feedBaseUrl, thumbprints confiáveis) do appsettings.json — sem
    /// configuração o feed é <c>null</c> (checagem de atualização e instalação
    /// automática desligadas). O feed base vem SEM
    /// <c>/latest.json</c> (seção <c>Update</c> do appsettings.json) e precisa
    /// ser HTTPS. <c>AllowedSignerThumbprints</c> são os certificados dos quais o
    /// instalador baixado deve estar assinado (Authenticode); sem essa lista
    /// basta uma assinatura Authenticode válida.
    /// </summary>
    private static (string? BaseUrl, string[] Thumbprints) ReadConfig()
    {
        string path = Path.Combine(AppContext.BaseDirectory, "appsettings.json");
        // A missing file, missing section, blank URL or non-HTTPS URL all return the same result:
        // update disabled.
        if (!File.Exists(path)) return (null, Array.Empty<string>());

        using FileStream fs = File.OpenRead(path);
        JsonDocumentOptions options = new() { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true };
        using JsonDocument doc = JsonDocument.Parse(fs, options);
        if (!doc.RootElement.TryGetProperty("Update", out JsonElement update)) return (null, Array.Empty<string>());

        string? baseUrl = null;
        if (update.TryGetProperty("FeedBaseUrl", out JsonElement v)) baseUrl = v.GetString()?.Trim().TrimEnd('/');
        if (string.IsNullOrWhiteSpace(baseUrl)) return (null, Array.Empty<string>());
        if (!Uri.TryCreate(baseUrl, UriKind.Absolute, out Uri? parsed) || parsed.Scheme != Uri.UriSchemeHttps)
        {
            // Só HTTPS: o manifesto do feed (SHA-256) trafega por
            // esta URL. Configuração insegura → atualização desligada.
            AppLogger.Error($"Atualização: FeedBaseUrl precisa ser HTTPS — ignorando '{baseUrl}'.");
            return (null, Array.Empty<string>());
        }

        string[] thumbprints = Array.Empty<string>();
        if (update.TryGetProperty("AllowedSignerThumbprints", out JsonElement signers) && signers.ValueKind == JsonValueKind.Array)
        {
            // Blank or null array entries are dropped. A non-string entry makes GetString throw.
            thumbprints = signers.EnumerateArray().Select(x => x.GetString()).Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x!).ToArray();
        }

        return (baseUrl, thumbprints);
    }

    /// <summary>Trata qualquer versão 2..3 componentes como 4 componentes para comparar.</summary>
    private static Version Normalize(Version v) => new(Math.Max(v.Major, 0), Math.Max(v.Minor, 0),
        Math.Max(v.Build, 0), Math.Max(v.Revision, 0));

    // ---- WinTrust (Authenticode) via P/Invoke ----

    private static readonly Guid ActionGenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    /// <summary>
    /// The field order and widths must match the native WINTRUST_DATA layout, because cbStruct
    /// tells WinVerifyTrust which fields are present.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct WinTrustData
    {
        public uint cbStruct;
        public IntPtr pPolicyCallbackData;
        public IntPtr pSIPClientData;
        public uint dwUIChoice;
        public uint fdwRevocationChecks;
        public uint dwUnionChoice;
        public IntPtr pFile;
        public uint dwStateAction;
        public IntPtr hWVTStateData;
        public IntPtr pwszURLReference;
        public uint dwProvFlags;
        public uint dwUIContext;
        public IntPtr pSignatureSettings;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WinTrustFileInfo
    {
        public uint cbStruct;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string pcwszFilePath;
        public IntPtr hFile;
        public IntPtr pgKnownSubject;
    }

    private const uint WtdUiNone = 2;
    private const uint WtdRevokeNone = 0;
    private const uint WtdChoiceFile = 1;
    private const uint WtdStateActionVerify = 1;
    private const uint WtdStateActionClose = 2;

    [DllImport("wintrust.dll", ExactSpelling = true)]
    private static extern int WinVerifyTrust(IntPtr hwnd, ref Guid pgActionID, ref WinTrustData pWVTData);

    private static int WinVerifyTrustFile(string filePath)
    {
        WinTrustFileInfo fileInfo = new()
        {
            cbStruct = (uint)Marshal.SizeOf<WinTrustFileInfo>(),
            pcwszFilePath = filePath
        };

        // This native block must stay alive across both WinVerifyTrust calls, since data.pFile
        // points into it. It and its path string are freed only in the finally block.
        IntPtr pFileInfo = Marshal.AllocHGlobal(Marshal.SizeOf<WinTrustFileInfo>());
        try
        {
            Marshal.StructureToPtr(fileInfo, pFileInfo, false);

            WinTrustData data = new()
            {
                cbStruct = (uint)Marshal.SizeOf<WinTrustData>(),
                dwUIChoice = WtdUiNone,
                fdwRevocationChecks = WtdRevokeNone,
                dwUnionChoice = WtdChoiceFile,
                pFile = pFileInfo,
                dwStateAction = WtdStateActionVerify,
            };

            Guid action = ActionGenericVerifyV2;
            int result = WinVerifyTrust(IntPtr.Zero, ref action, ref data);

            // Liberar estado do verificador.
            data.dwStateAction = WtdStateActionClose;
            // The Close call releases the state handle that the Verify call left in hWVTStateData.
            // Its return value is ignored; the result from the Verify call is what gets returned.
            WinVerifyTrust(IntPtr.Zero, ref action, ref data);

            return result;
        }
        finally
        {
            // Releases the path string that StructureToPtr marshaled into the block.
            Marshal.DestroyStructure<WinTrustFileInfo>(pFileInfo);
            Marshal.FreeHGlobal(pFileInfo);
        }
    }
}
