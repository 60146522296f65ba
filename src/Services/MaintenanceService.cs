/*
 * Runs the maintenance actions for one installation, and each public method builds and returns its
 * own OperationResult. The only shared state is the installation's ProgramDataPath. The License,
 * Connect and Connect\db paths and the shared root are derived from it on each access. Most
 * actions go through a few helpers: RenomearComBackup moves an item aside instead of deleting it,
 * Apagar deletes, Compactar zips to the Desktop, and ProgramDoProduto resolves a product's Program
 * folder. Missing items become notes rather than errors, so an action where nothing existed still
 * reports success and, through NothingToDo, "nothing to do".
 */
using System.IO;
using System.IO.Compression;
using FerramentaSuporte.Models;

namespace FerramentaSuporte.Services;

/// <summary>
/// As operações de manutenção de uma instalação, uma por botão. Cada uma devolve um
/// <see cref="OperationResult"/>: o que foi processado, o que não existia (nota) e as falhas.
/// Renomear "com cópia de segurança" é trocar X por _X (ou _X_aaaaMMdd_HHmmss, se _X já existe).
/// </summary>
public sealed class MaintenanceService
{
    /// <summary>
    /// The installation passed by the caller; every path below is derived from it, so one service
    /// instance works on that installation only.
    /// </summary>
    private readonly ZentatoInstallation _install;

    public MaintenanceService(ZentatoInstallation install)
    {
        _install = install;
    }

    /// <summary>
    /// InstallDir is %ProgramData%\Symeza\&lt;Nome&gt;. RootDir trims a trailing separator first,
    /// because for a path ending in a separator GetDirectoryName returns that same folder instead
    /// of its parent.
    /// </summary>
    private string InstallDir => _install.ProgramDataPath;

    /// <summary>Raiz compartilhada (%ProgramData%\Symeza): a pasta-mãe da instalação.</summary>
    private string RootDir => Path.GetDirectoryName(InstallDir.TrimEnd(Path.DirectorySeparatorChar)) ?? string.Empty;

    private string LicenseDir => Path.Combine(InstallDir, "License");

    public string ConnectDir => Path.Combine(InstallDir, "Connect");

    public string ConnectDbDir => Path.Combine(ConnectDir, "db");

    /// <summary>
    /// Read from the local clock on every access, so two uses within one operation can differ by a
    /// second; where one name must be reused, it is stored in a local first.
    /// </summary>
    private static string Carimbo => DateTime.Now.ToString("yyyyMMdd_HHmmss");

    // ---------- login ----------

    /// <summary>Há arquivos de sessão (.prlic / .0) na pasta de licença?</summary>
    public bool TemArquivosDeLogin() =>
        Directory.Exists(LicenseDir)
        && (Directory.EnumerateFiles(LicenseDir, "*.prlic").Any() || Directory.EnumerateFiles(LicenseDir, "*.0").Any());

    /// <summary>Move os .prlic, .0 e .sys da pasta de licença para License\_backup_aaaaMMdd_HHmmss.</summary>
    public OperationResult LimparArquivosDeLogin()
    {
        var result = new OperationResult();
        if (!ExigirInstalacao(result)) return result;
        if (!Directory.Exists(LicenseDir))
        {
            result.AddNote($"Pasta de licença não encontrada: {LicenseDir}");
            return result;
        }

        // The list is materialized before the backup folder is created and before any file moves.
        // Distinct drops a path matched by more than one pattern, so each file is moved once. The
        // backup folder sits inside License, but EnumerateFiles here only looks at the top level.
        var arquivos = new[] { "*.prlic", "*.0", "*.sys" }
            .SelectMany(padrao => Directory.EnumerateFiles(LicenseDir, padrao))
            .Distinct()
            .ToList();
        if (arquivos.Count == 0)
        {
            result.AddNote("Nenhum arquivo de login encontrado.");
            return result;
        }

        // The name is License\_backup_ plus the stamp, so a run in a different second makes a new
        // folder instead of mixing files with an earlier backup.
        var backup = Path.Combine(LicenseDir, "_backup_" + Carimbo);
        Directory.CreateDirectory(backup);
        result.AddNote($"Cópia de segurança em {backup}");
        // Each move is tried separately, so one locked file becomes an error line while the rest
        // still move; the backup folder stays even if every move fails.
        foreach (var arquivo in arquivos)
        {
            try
            {
                File.Move(arquivo, Path.Combine(backup, Path.GetFileName(arquivo)));
                result.AddAffected(Path.GetFileName(arquivo));
            }
            catch (Exception ex)
            {
                result.AddError($"{Path.GetFileName(arquivo)}: {ex.Message}");
            }
        }
        return result;
    }

    // ---------- redefinições (renomear com cópia de segurança) ----------

    public OperationResult RedefinirSenhaMargens() => RenomearNaInstalacao("Margins.sys");

    public OperationResult RedefinirSenhaOrcamento() => RenomearNaInstalacao("Orcamento.sys");

    /// <summary>
    /// Config and Repository are renamed independently into the same result: a failure on one does
    /// not stop the other, and a missing one is only a note.
    /// </summary>
    public OperationResult RedefinirConfig() => RenomearNaInstalacao("Config", "Repository");

    public OperationResult Redefinir3DERender() => RenomearNaInstalacao("3DERender");

    public OperationResult RedefinirMaterialCache() => RenomearNaInstalacao("MaterialCache.md5", "MaterialCache.sys");

    public OperationResult RedefinirDimensionsConfig() => RenomearNaInstalacao("DimensionsConfig.sys");

    public OperationResult RedefinirPreferencias() => RenomearNaInstalacao("Preferencias.preferences");

    /// <summary>Zentato.Catalog3D e Zentato.Catalog3Dv2, compartilhadas na raiz.</summary>
    public OperationResult RedefinirCatalog3D() => RenomearNaRaiz("Zentato.Catalog3D", "Zentato.Catalog3Dv2");

    /// <summary>Zentato.Cache da raiz vira _Zentato.Cache.</summary>
    public OperationResult RestaurarZentatoCache() => RenomearNaRaiz("Zentato.Cache");

    /// <summary>Addins e Plugins da pasta Program do produto (o da instalação, se nenhum for dado).</summary>
    public OperationResult RedefinirAddinsPlugins(ZentatoProduct? produto = null)
    {
        var result = new OperationResult();
        // With no product given, ProgramDoProduto picks one from the installation name. On failure
        // it has already recorded the error, so returning the result as it is reports that error.
        var program = ProgramDoProduto(produto, result);
        if (program is null) return result;
        // Addins and Plugins are renamed one by one, so a failure or absence of one does not stop
        // the other.
        foreach (var nome in new[] { "Addins", "Plugins" })
            RenomearComBackup(Path.Combine(program, nome), result);
        return result;
    }

    /// <summary>
    /// Apaga Bin\Update\UpdateLists e updateControlList.list do produto e as pastas PU* da pasta
    /// temporária; o Zentato Update baixa tudo de novo.
    /// </summary>
    public OperationResult RedefinirUpdate(ZentatoProduct? produto = null)
    {
        var result = new OperationResult();
        var program = ProgramDoProduto(produto, result);
        if (program is not null)
        {
            var update = Path.Combine(program, "Bin", "Update");
            Apagar(Path.Combine(update, "UpdateLists"), result);
            Apagar(Path.Combine(update, "updateControlList.list"), result);
        }
        // The PU* folders of the temp directory are cleared even when no product folder was found,
        // so the result can hold both the product error and these deletions.
        foreach (var pu in Directory.EnumerateDirectories(Path.GetTempPath(), "PU*"))
            Apagar(pu, result);
        return result;
    }

    // ---------- permissões ----------

    /// <summary>Modify para o grupo Users (S-1-5-32-545) em Program Files\Zentato e na raiz.</summary>
    public OperationResult AplicarPermissoes()
    {
        var result = new OperationResult();
        var pastas = new[]
        {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Zentato"),
            RootDir,
        };
        foreach (var pasta in pastas)
        {
            if (!Directory.Exists(pasta))
            {
                result.AddNote($"Pasta não encontrada: {pasta}");
                continue;
            }
            // icacls grants Modify to the built-in Users SID. The grant is inherited by files (OI)
            // and subfolders (CI), applied to existing content recursively (/T), and continues
            // past errors (/C). Merge prefixes each line with the folder so the two folders'
            // outcomes stay apart.
            result.Merge(SystemShortcuts.Executar("icacls.exe", $"\"{pasta}\" /grant *S-1-5-32-545:(OI)(CI)M /T /C"), pasta);
        }
        return result;
    }

    // ---------- compactar para o suporte ----------

    public OperationResult CompactarBibliotecas() =>
        Compactar("Bibliotecas", Path.Combine(InstallDir, "Bibliotecas"), Path.Combine(InstallDir, "Materials"));

    public OperationResult CompactarFavorites() => Compactar("Favorites", Path.Combine(InstallDir, "Favorites"));

    public OperationResult CompactarAttributes() => Compactar("Attributes", Path.Combine(InstallDir, "Attributes"));

    public OperationResult CompactarConnectDb() =>
        Compactar("ConnectDb", ConnectDbDir, Path.Combine(ConnectDir, "logs"));

    public OperationResult BackupConfiguracoesPlugins() => Compactar("Builder", Path.Combine(InstallDir, "Builder"));

    /// <summary>Os logs da pasta temporária: a pasta Lists e os arquivos preg_* e UNC*.</summary>
    public OperationResult CompactarLogsTemp()
    {
        var temp = Path.GetTempPath();
        // Lists is always passed, so a missing Lists folder shows up as a note. preg_* and UNC*
        // only contribute files that exist when the temp folder is enumerated; folders matching
        // those patterns are not picked up.
        var itens = new[] { Path.Combine(temp, "Lists") }
            .Concat(Directory.EnumerateFiles(temp, "preg_*"))
            .Concat(Directory.EnumerateFiles(temp, "UNC*"))
            .ToArray();
        return Compactar("LogsTemp", itens);
    }

    // ---------- substituições ----------

    /// <summary>Troca um arquivo de Connect\db, guardando o atual com cópia de segurança.</summary>
    public OperationResult SubstituirDb(string novoArquivo)
    {
        var result = new OperationResult();
        if (!ExigirInstalacao(result)) return result;
        if (!File.Exists(novoArquivo))
        {
            result.AddError($"Arquivo não encontrado: {novoArquivo}");
            return result;
        }
        // Created if absent so a first-time copy has a destination folder.
        Directory.CreateDirectory(ConnectDbDir);
        var destino = Path.Combine(ConnectDbDir, Path.GetFileName(novoArquivo));
        // The current file is moved aside first so File.Copy, called without overwrite, finds the
        // name free. A missing current file is only a note and the copy goes ahead, while a failed
        // move returns here and copies nothing.
        if (!RenomearComBackup(destino, result)) return result;
        File.Copy(novoArquivo, destino);
        result.AddAffected($"{Path.GetFileName(novoArquivo)} copiado para {ConnectDbDir}");
        return result;
    }

    /// <summary>
    /// Aplica o pacote .zip do Zentato Update sobre a pasta Program do produto, depois de copiar
    /// para Program\_backup_update_aaaaMMdd_HHmmss cada arquivo que o pacote sobrescreve.
    /// </summary>
    public OperationResult SubstituirZentatoUpdate(string zipPath, ZentatoProduct product)
    {
        var result = new OperationResult();
        var program = ProgramDoProduto(product, result);
        if (program is null) return result;
        try
        {
            // The stamp is read once so every backed-up file lands in the same folder. The folder
            // only appears when the first existing file is copied, which is why the note checks
            // Directory.Exists.
            var backup = Path.Combine(program, "_backup_update_" + Carimbo);
            using (var zip = ZipFile.OpenRead(zipPath))
            {
                // Entries with an empty Name are directory entries and are skipped; only files
                // already present under Program are copied, since new files have nothing to
                // restore.
                foreach (var entry in zip.Entries.Where(e => e.Name.Length > 0))
                {
                    var atual = Path.Combine(program, entry.FullName);
                    if (!File.Exists(atual)) continue;
                    var copia = Path.Combine(backup, entry.FullName);
                    Directory.CreateDirectory(Path.GetDirectoryName(copia)!);
                    File.Copy(atual, copia);
                }
                if (Directory.Exists(backup)) result.AddNote($"Cópia de segurança em {backup}");
                // Every file entry is listed as affected, including entries that did not exist
                // before extraction.
                foreach (var entry in zip.Entries.Where(e => e.Name.Length > 0))
                    result.AddAffected(entry.FullName);
            }
            // Extraction runs after the read handle on the zip is closed and overwrites in place.
            // Any exception, whether during backup or extraction, becomes a single error line and
            // skips the remaining steps.
            ZipFile.ExtractToDirectory(zipPath, program, overwriteFiles: true);
        }
        catch (Exception ex)
        {
            result.AddError(ex.Message);
        }
        return result;
    }

    // ---------- atalho e Zentato Update ----------

    /// <summary>Cria na Área de Trabalho o atalho &lt;Produto&gt;.lnk para Program\Zentato.exe.</summary>
    public OperationResult CriarAtalhoZentato(ZentatoProduct product)
    {
        var result = new OperationResult();
        var program = ProgramDoProduto(product, result);
        if (program is null) return result;
        var exe = Path.Combine(program, "Zentato.exe");
        if (!File.Exists(exe))
        {
            result.AddError($"Arquivo não encontrado: {exe}");
            return result;
        }
        // The shortcut is named after the product, so running this again for the same product
        // targets the same .lnk path on the Desktop.
        var lnk = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), product.Name + ".lnk");
        // From its use here, ShortcutWriter.Create returns null on success and an error text
        // otherwise.
        var erro = ShortcutWriter.Create(lnk, exe);
        if (erro is null) result.AddAffected(lnk);
        else result.AddError(erro);
        return result;
    }

    /// <summary>Abre o atualizador para o usuário interagir.</summary>
    public OperationResult AbrirZentatoUpdate(string updaterPath)
    {
        // Only existence is checked here; the launch and its errors are left to
        // SystemShortcuts.Abrir, whose result is returned unchanged.
        if (File.Exists(updaterPath)) return SystemShortcuts.Abrir(updaterPath);
        var result = new OperationResult();
        result.AddError($"Arquivo não encontrado: {updaterPath}");
        return result;
    }

    // ---------- apoio ----------

    private bool ExigirInstalacao(OperationResult result)
    {
        // Precondition for the actions that work inside ProgramData: when the folder is missing it
        // records the error, and the caller returns at once.
        if (Directory.Exists(InstallDir)) return true;
        result.AddError($"Pasta da instalação não encontrada: {InstallDir}");
        return false;
    }

    private string? ProgramDoProduto(ZentatoProduct? produto, OperationResult result)
    {
        // ??= keeps an explicitly given product; otherwise BestMatch chooses among the products
        // found by Discover using the installation name. A null product, a null ProgramPath or a
        // missing folder all end in one error and a null return, which every caller treats as
        // stop.
        produto ??= ZentatoProductLocator.BestMatch(_install.Name, ZentatoProductLocator.Discover());
        if (produto?.ProgramPath is { } program && Directory.Exists(program)) return program;
        result.AddError(produto is null
            ? "Nenhum produto Zentato foi encontrado em Arquivos de Programas."
            : $"A pasta Program de \"{produto.Name}\" não foi encontrada.");
        return null;
    }

    private OperationResult RenomearNaInstalacao(params string[] nomes)
    {
        var result = new OperationResult();
        if (!ExigirInstalacao(result)) return result;
        foreach (var nome in nomes) RenomearComBackup(Path.Combine(InstallDir, nome), result);
        return result;
    }

    private OperationResult RenomearNaRaiz(params string[] nomes)
    {
        var result = new OperationResult();
        // The installation folder is required even though the items live in the shared root, so
        // root resets are refused when the installation folder is gone.
        if (!ExigirInstalacao(result)) return result;
        foreach (var nome in nomes) RenomearComBackup(Path.Combine(RootDir, nome), result);
        return result;
    }

    /// <summary>
    /// X vira _X (ou _X_aaaaMMdd_HHmmss quando _X já existe). Um item que não existe é nota.
    /// Devolve falso só quando a renomeação falhou.
    /// </summary>
    private static bool RenomearComBackup(string path, OperationResult result)
    {
        // Example: InstallDir\Margins.sys is renamed to _Margins.sys. If _Margins.sys already
        // exists from an earlier reset, the new name is _Margins.sys_ followed by the stamp, so
        // the older backup is not overwritten.
        var nome = Path.GetFileName(path);
        bool pasta = Directory.Exists(path);
        if (!pasta && !File.Exists(path))
        {
            result.AddNote($"{nome} não encontrado.");
            return true;
        }
        // The bool return lets SubstituirDb tell a failed move from a missing item; the other
        // callers ignore it.
        var pai = Path.GetDirectoryName(path)!;
        var novo = Path.Combine(pai, "_" + nome);
        if (File.Exists(novo) || Directory.Exists(novo)) novo = Path.Combine(pai, $"_{nome}_{Carimbo}");
        try
        {
            if (pasta) Directory.Move(path, novo);
            else File.Move(path, novo);
            result.AddAffected($"{nome} → {Path.GetFileName(novo)}");
            return true;
        }
        catch (Exception ex)
        {
            result.AddError($"{nome}: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Folders are deleted recursively. A missing path is a note rather than an error, so repeating
    /// a reset reports nothing to do. Any failure, such as a file in use, becomes an error without
    /// stopping the caller's loop.
    /// </summary>
    private static void Apagar(string path, OperationResult result)
    {
        var nome = Path.GetFileName(path);
        try
        {
            if (Directory.Exists(path)) Directory.Delete(path, true);
            else if (File.Exists(path)) File.Delete(path);
            else
            {
                result.AddNote($"{nome} não encontrado.");
                return;
            }
            result.AddAffected($"{nome} excluído");
        }
        catch (Exception ex)
        {
            result.AddError($"{nome}: {ex.Message}");
        }
    }

    /// <summary>
    /// Compacta os itens que existem (pastas inteiras e arquivos) em
    /// Área de Trabalho\&lt;Tema&gt;_&lt;instalação&gt;_aaaaMMdd_HHmmss.zip.
    /// </summary>
    private OperationResult Compactar(string tema, params string[] itens)
    {
        // Missing items become notes; when none is left, no zip is written and the result reads as
        // nothing to do.
        var result = new OperationResult();
        var existentes = new List<string>();
        foreach (var item in itens)
        {
            if (Directory.Exists(item) || File.Exists(item)) existentes.Add(item);
            else result.AddNote($"{Path.GetFileName(item)} não encontrado.");
        }
        if (existentes.Count == 0) return result;

        // The name combines the theme, the installation name and the stamp, as in
        // Favorites_<Nome>_ plus the stamp and .zip, so runs in different seconds make separate
        // files.
        var destino = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
            $"{tema}_{_install.Name}_{Carimbo}.zip");
        try
        {
            using var zip = ZipFile.Open(destino, ZipArchiveMode.Create);
            foreach (var item in existentes)
            {
                var nome = Path.GetFileName(item);
                // A folder contributes every file below it under the folder's own name. For item
                // InstallDir\Favorites and file Favorites\a\b.png, the entry is Favorites\a\b.png,
                // stored as Favorites/a/b.png after the slash replacement. A single file goes in
                // at the top level under its name.
                var arquivos = Directory.Exists(item)
                    ? Directory.EnumerateFiles(item, "*", SearchOption.AllDirectories)
                        .Select(f => (f, Path.Combine(nome, Path.GetRelativePath(item, f))))
                    : [(item, nome)];
                foreach (var (arquivo, entrada) in arquivos)
                {
                    // An IOException on one file is recorded and the remaining files are still
                    // added; any other exception ends the whole zip with a single error.
                    try
                    {
                        zip.CreateEntryFromFile(arquivo, entrada.Replace('\\', '/'));
                    }
                    catch (IOException ex)
                    {
                        result.AddError($"{entrada}: {ex.Message}");
                    }
                }
                result.AddAffected(nome);
            }
            result.AddNote($"Arquivo gerado: {destino}");
        }
        catch (Exception ex)
        {
            result.AddError(ex.Message);
        }
        return result;
    }
}
