/*
 * Runs MaintenanceService operations against installations made by Ambiente.NovaInstalacao and
 * checks the files left behind. Each installation has its own temporary root, and its parent
 * folder plays the role of the shared root. The reset operations are expected to rename a file or
 * folder with a leading "_" instead of deleting it, and the Compactar ones to write a zip to the
 * Desktop under the redirected HOME. The temp-folder cases use Path.GetTempPath(), which on Unix
 * follows the TMPDIR that Ambiente sets once for the whole run, so files one test leaves there are
 * visible to the others.
 */
using System.IO.Compression;
using FerramentaSuporte.Models;
using FerramentaSuporte.Services;
using static FerramentaSuporte.Tests.Ambiente;

namespace FerramentaSuporte.Tests;

public class MaintenanceServiceTests
{
    [Fact]
    public void LimparLogin_MoveOsArquivosDeSessaoParaOBackup()
    {
        var install = NovaInstalacao("Login");
        var license = Path.Combine(install.ProgramDataPath, "License");
        Escrever(Path.Combine(license, "token.prlic"));
        Escrever(Path.Combine(license, "sessao.0"));
        Escrever(Path.Combine(license, "123.sys"));
        // The assertions expect the first three files to count as login files and leia.txt not to.
        Escrever(Path.Combine(license, "leia.txt"));
        var svc = new MaintenanceService(install);

        Assert.True(svc.TemArquivosDeLogin());
        var result = svc.LimparArquivosDeLogin();

        Assert.True(result.Success);
        Assert.False(svc.TemArquivosDeLogin());
        // The files are moved into exactly one "_backup_" folder inside License itself.
        var backup = Assert.Single(Directory.GetDirectories(license, "_backup_*"));
        // Order() is needed because Directory.GetFiles returns files in no guaranteed order.
        Assert.Equal(["123.sys", "sessao.0", "token.prlic"], Directory.GetFiles(backup).Select(Path.GetFileName).Order());
        Assert.True(File.Exists(Path.Combine(license, "leia.txt")));
    }

    [Fact]
    public void Redefinir_RenomeiaComBackup_MesmoComUmBackupAnterior()
    {
        var install = NovaInstalacao("Senha");
        var margins = Escrever(Path.Combine(install.ProgramDataPath, "Margins.sys"), "1");
        var svc = new MaintenanceService(install);

        // The first call renames Margins.sys to _Margins.sys, so NothingToDo is false.
        Assert.False(svc.RedefinirSenhaMargens().NothingToDo);
        // Margins.sys is recreated with new content, so the second call finds an _Margins.sys
        // already there.
        Escrever(margins, "2");
        var segunda = svc.RedefinirSenhaMargens();

        Assert.True(segunda.Success);
        Assert.False(File.Exists(margins));
        Assert.Equal("1", File.ReadAllText(Path.Combine(install.ProgramDataPath, "_Margins.sys")));
        // The second backup gets a suffixed name "_Margins.sys_…" instead of overwriting the
        // first, which still holds "1".
        var datado = Assert.Single(Directory.GetFiles(install.ProgramDataPath, "_Margins.sys_*"));
        Assert.Equal("2", File.ReadAllText(datado));
    }

    [Fact]
    public void RedefinirCatalog3D_RenomeiaNaRaizCompartilhada()
    {
        var install = NovaInstalacao("Catalogo");
        // The shared root is the parent of ProgramDataPath, a fresh folder from NovaPasta, so the
        // rename cannot touch other tests.
        var raiz = Path.GetDirectoryName(install.ProgramDataPath)!;
        Directory.CreateDirectory(Path.Combine(raiz, "Zentato.Catalog3D"));

        var result = new MaintenanceService(install).RedefinirCatalog3D();

        Assert.True(result.Success);
        Assert.False(result.NothingToDo);
        Assert.True(Directory.Exists(Path.Combine(raiz, "_Zentato.Catalog3D")));
        // The summary must also name Zentato.Catalog3Dv2, even though the test created only
        // Zentato.Catalog3D.
        Assert.Contains("Zentato.Catalog3Dv2", result.BuildSummary("op"));
    }

    [Fact]
    public void Redefinir_SemNadaParaRenomear_NadaAFazer_SemInstalacao_Falha()
    {
        var install = NovaInstalacao("Vazia");
        // An existing installation with nothing to rename gives NothingToDo, not a failure.
        Assert.True(new MaintenanceService(install).RedefinirPreferencias().NothingToDo);

        var ausente = new ZentatoInstallation { Name = "Ausente", ProgramDataPath = Path.Combine(NovaPasta(), "nao-existe") };
        // A ProgramDataPath that does not exist makes the operation fail. The same holds for
        // RedefinirAddinsPlugins, whose product here has no ProgramPath.
        Assert.False(new MaintenanceService(ausente).RedefinirConfig().Success);
        Assert.False(new MaintenanceService(ausente).RedefinirAddinsPlugins(new ZentatoProduct { Name = "P" }).Success);
    }

    [Fact]
    public void RedefinirAddinsPlugins_RenomeiaAsPastasDoProduto()
    {
        var program = Directory.CreateDirectory(Path.Combine(NovaPasta(), "Program")).FullName;
        Directory.CreateDirectory(Path.Combine(program, "Addins"));
        Directory.CreateDirectory(Path.Combine(program, "Plugins"));
        var produto = new ZentatoProduct { Name = "Zentato Casa", ProgramPath = program };

        // The installation only builds the service. The renamed folders come from the product's
        // ProgramPath.
        var result = new MaintenanceService(NovaInstalacao("Zentato Casa")).RedefinirAddinsPlugins(produto);

        Assert.True(result.Success);
        Assert.True(Directory.Exists(Path.Combine(program, "_Addins")));
        Assert.True(Directory.Exists(Path.Combine(program, "_Plugins")));
    }

    [Fact]
    public void RedefinirUpdate_ApagaListasDoProdutoEPastasPUDoTemp()
    {
        var program = Directory.CreateDirectory(Path.Combine(NovaPasta(), "Program")).FullName;
        var update = Path.Combine(program, "Bin", "Update");
        Escrever(Path.Combine(update, "UpdateLists", "a.list"));
        Escrever(Path.Combine(update, "updateControlList.list"));
        // Only the update lists are expected to go: the UpdateLists folder and
        // updateControlList.list. ZentatoUpdate.exe must stay.
        Escrever(Path.Combine(update, "ZentatoUpdate.exe"));
        var pu = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "PU1234")).FullName;
        // Only folders with the "PU" prefix in the temp folder are removed, so "Outra" must
        // survive.
        var outra = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "Outra")).FullName;

        var result = new MaintenanceService(NovaInstalacao("Update"))
            .RedefinirUpdate(new ZentatoProduct { Name = "Update", ProgramPath = program });

        Assert.True(result.Success);
        Assert.False(Directory.Exists(Path.Combine(update, "UpdateLists")));
        Assert.False(File.Exists(Path.Combine(update, "updateControlList.list")));
        Assert.True(File.Exists(Path.Combine(update, "ZentatoUpdate.exe")));
        Assert.False(Directory.Exists(pu));
        Assert.True(Directory.Exists(outra));
    }

    [Fact]
    public void RestaurarZentatoCache_RenomeiaOCacheDaRaiz()
    {
        var install = NovaInstalacao("Cache");
        var raiz = Path.GetDirectoryName(install.ProgramDataPath)!;
        // The cache lives in the shared root, not inside the installation folder.
        Escrever(Path.Combine(raiz, "Zentato.Cache", "p.bin"));

        Assert.True(new MaintenanceService(install).RestaurarZentatoCache().Success);
        Assert.True(File.Exists(Path.Combine(raiz, "_Zentato.Cache", "p.bin")));
    }

    [Fact]
    public void Compactar_GeraZipNaAreaDeTrabalhoComAsPastasQueExistem()
    {
        var install = NovaInstalacao("Zip");
        Escrever(Path.Combine(install.ProgramDataPath, "Bibliotecas", "a.txt"));
        Escrever(Path.Combine(install.ProgramDataPath, "Bibliotecas", "sub", "b.txt"));
        Escrever(Path.Combine(install.ProgramDataPath, "Builder", "plugin.cfg"));
        var svc = new MaintenanceService(install);

        var result = svc.CompactarBibliotecas();
        Assert.True(result.Success);
        // Materials is never created, yet the summary must mention it, while the zip below holds
        // only the Bibliotecas entries.
        Assert.Contains("Materials", result.BuildSummary("op"));
        // Entry names keep the folder name as a prefix and use "/" separators, including nested
        // ones such as sub/b.txt.
        Assert.Equal(["Bibliotecas/a.txt", "Bibliotecas/sub/b.txt"], EntradasDoZip("Bibliotecas_Zip_"));

        Assert.True(svc.BackupConfiguracoesPlugins().Success);
        // EntradasDoZip requires exactly one zip per prefix, so each operation must name its zip
        // with a different prefix.
        Assert.Equal(["Builder/plugin.cfg"], EntradasDoZip("Builder_Zip_"));

        // With no Favorites folder there is nothing to compress, so the result is NothingToDo.
        Assert.True(svc.CompactarFavorites().NothingToDo);
    }

    [Fact]
    public void CompactarLogsTemp_LevaSoListsPregEUnc()
    {
        var temp = Path.GetTempPath();
        Escrever(Path.Combine(temp, "Lists", "l.txt"));
        Escrever(Path.Combine(temp, "preg_1.log"));
        Escrever(Path.Combine(temp, "UNC2.txt"));
        // Only the Lists folder and files starting with "preg_" or "UNC" are taken, so outro.log
        // is left out.
        Escrever(Path.Combine(temp, "outro.log"));

        Assert.True(new MaintenanceService(NovaInstalacao("Logs")).CompactarLogsTemp().Success);
        // The entries are sorted ordinally, so the capitals in "Lists" (L=76) and "UNC2" (U=85)
        // come before "preg" (p=112).
        Assert.Equal(["Lists/l.txt", "UNC2.txt", "preg_1.log"], EntradasDoZip("LogsTemp_Logs_"));
    }

    [Fact]
    public void SubstituirDb_GuardaOAtualECopiaONovo()
    {
        var install = NovaInstalacao("Db");
        var svc = new MaintenanceService(install);
        // ConnectDbDir comes from the service, and Escrever creates the folder if it is missing.
        Escrever(Path.Combine(svc.ConnectDbDir, "db.db"), "antigo");
        var novo = Escrever(Path.Combine(NovaPasta(), "db.db"), "novo");

        Assert.True(svc.SubstituirDb(novo).Success);
        Assert.Equal("novo", File.ReadAllText(Path.Combine(svc.ConnectDbDir, "db.db")));
        // The current database is kept under a "_" prefix next to the new copy.
        Assert.Equal("antigo", File.ReadAllText(Path.Combine(svc.ConnectDbDir, "_db.db")));
    }

    [Fact]
    public void SubstituirZentatoUpdate_CopiaOsSobrescritosEExtraiOPacote()
    {
        var program = Directory.CreateDirectory(Path.Combine(NovaPasta(), "Program")).FullName;
        Escrever(Path.Combine(program, "Bin", "Update", "ZentatoUpdate.exe"), "antigo");
        var pacote = Path.Combine(NovaPasta(), "update.zip");
        // The package mirrors the layout under ProgramPath, with entries at Bin/Update/….
        using (var zip = ZipFile.Open(pacote, ZipArchiveMode.Create))
        {
            using (var w = new StreamWriter(zip.CreateEntry("Bin/Update/ZentatoUpdate.exe").Open())) w.Write("novo");
            using (var w = new StreamWriter(zip.CreateEntry("Bin/Update/novo.dll").Open())) w.Write("dll");
        }
        var produto = new ZentatoProduct { Name = "P", ProgramPath = program };

        var result = new MaintenanceService(NovaInstalacao("P")).SubstituirZentatoUpdate(pacote, produto);

        Assert.True(result.Success);
        Assert.Equal("novo", File.ReadAllText(Path.Combine(program, "Bin", "Update", "ZentatoUpdate.exe")));
        Assert.True(File.Exists(Path.Combine(program, "Bin", "Update", "novo.dll")));
        var backup = Assert.Single(Directory.GetDirectories(program, "_backup_update_*"));
        Assert.Equal("antigo", File.ReadAllText(Path.Combine(backup, "Bin", "Update", "ZentatoUpdate.exe")));
        // The backup holds only the files the package overwrote. novo.dll is new, so it is not in
        // the backup.
        Assert.False(File.Exists(Path.Combine(backup, "Bin", "Update", "novo.dll")));
    }

    [Fact]
    public void LimparTempWindows_ApagaOQueHaNaPastaTemporaria()
    {
        var arquivo = Escrever(Path.Combine(Path.GetTempPath(), "lixo.tmp"));
        var pasta = Path.GetDirectoryName(Escrever(Path.Combine(Path.GetTempPath(), "lixo", "a.tmp")))!;

        // LimparTempWindows is static and needs no installation. It works on the temp folder that
        // TMPDIR redirects.
        var result = SystemShortcuts.LimparTempWindows();

        Assert.True(result.Success);
        Assert.False(File.Exists(arquivo));
        Assert.False(Directory.Exists(pasta));
    }
}
