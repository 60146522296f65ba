/*
 * Checks how installations are discovered under ZentatoLocator.Root, how
 * ZentatoProductLocator.BestMatch picks a product by name, and how ProjectRecoveryService scans
 * projects and recovers them to the Desktop. Unlike the other tests, these create folders directly
 * under ZentatoLocator.Root rather than in Ambiente's temporary folders. Each test therefore adds
 * a random eight-character suffix to its folder names and deletes what it made in finally.
 */
using FerramentaSuporte.Models;
using FerramentaSuporte.Services;
using static FerramentaSuporte.Tests.Ambiente;

namespace FerramentaSuporte.Tests;

/// <summary>Descoberta de instalações e recuperação de projetos, na raiz real (/usr/share/Symeza).</summary>
public class LocalizacaoTests
{
    [Fact]
    public void Discover_IgnoraPastasCompartilhadasDeBackupEDaFerramenta_ELeOCodigo()
    {
        // The "N" format gives 32 hex digits with no hyphens, and [..8] keeps the first eight, so
        // a name looks like "Teste 3f2a9c1b".
        var nome = "Teste " + Guid.NewGuid().ToString("N")[..8];
        var instalacao = Path.Combine(ZentatoLocator.Root, nome);
        // All three folders must be absent from the result: one with a "Zentato." prefix, one with
        // a "_" prefix, and the fixed FerramentaManutencao folder.
        var ignoradas = new[] { "Zentato.Teste" + nome, "_" + nome, "FerramentaManutencao" }
            .Select(n => Path.Combine(ZentatoLocator.Root, n)).ToList();
        try
        {
            // Only 1234.sys has a numeric name, and the assertion below expects ProductCode 1234,
            // so outro.sys is not used for the code.
            Escrever(Path.Combine(instalacao, "License", "outro.sys"));
            Escrever(Path.Combine(instalacao, "License", "1234.sys"));
            ignoradas.ForEach(p => Directory.CreateDirectory(p));

            var found = ZentatoLocator.Discover();

            var install = Assert.Single(found, i => i.Name == nome);
            Assert.Equal(instalacao, install.ProgramDataPath);
            Assert.Equal(1234, install.ProductCode);
            Assert.DoesNotContain(found, i => i.Name.StartsWith("Zentato.") || i.Name.StartsWith('_') || i.Name == "FerramentaManutencao");
        }
        finally
        {
            Directory.Delete(instalacao, true);
            // FerramentaManutencao does not carry this run's unique name, so it is left in place
            // and only the other two folders are removed.
            ignoradas.Where(p => !p.EndsWith("FerramentaManutencao")).ToList().ForEach(p => Directory.Delete(p, true));
        }
    }

    [Fact]
    public void BestMatch_IgualDepoisContidoDepoisOPrimeiro()
    {
        // The order matters, because when nothing matches the first element is expected back.
        var produtos = new[] { "Zentato Loja", "Zentato Casa", "Zentato Casa Plus" }
            .Select(n => new ZentatoProduct { Name = n }).ToList();

        // The exact match, ignoring case, beats "Zentato Casa", even though that name is also
        // contained in the query.
        Assert.Equal("Zentato Casa Plus", ZentatoProductLocator.BestMatch("zentato casa plus", produtos)!.Name);
        // No name is equal to the query, but "Zentato Casa" is contained in it, so containment
        // picks that name.
        Assert.Equal("Zentato Casa", ZentatoProductLocator.BestMatch("Zentato Casa (2)", produtos)!.Name);
        // Here the query is contained in a product name, so containment is checked in that
        // direction as well.
        Assert.Equal("Zentato Loja", ZentatoProductLocator.BestMatch("Loja", produtos)!.Name);
        Assert.Equal("Zentato Loja", ZentatoProductLocator.BestMatch("Outro", produtos)!.Name);
        // An empty list gives null instead of a default product.
        Assert.Null(ZentatoProductLocator.BestMatch("Outro", []));
    }

    [Fact]
    public void RecuperarProjeto_AchaOsProjetosComImagem_EGravaSemSobrescrever()
    {
        // The random product folder sits under a Zentato.Uploader folder. That Uploader folder may
        // already exist, which is why the cleanup removes it only when it is empty.
        var produto = Path.Combine(ZentatoLocator.Root, "Zentato.Uploader", "Produto " + Guid.NewGuid().ToString("N")[..8]);
        try
        {
            var antigo = Path.GetDirectoryName(Escrever(Path.Combine(produto, "Antigo", "preview.png")))!;
            // The folder name includes the product folder's name. The test expects Product to come
            // from the parent folder.
            var novo = Path.GetDirectoryName(Escrever(Path.Combine(produto, "Novo " + Path.GetFileName(produto), "preview.jpg")))!;
            // A folder with no preview image must not appear in the scan.
            Escrever(Path.Combine(produto, "SemImagem", "dados.bin"));
            Directory.SetLastWriteTime(antigo, DateTime.Now.AddDays(-3));
            // Setting the new folder's time to one day ahead and the old one's to three days back
            // fixes the expected newest-first order.
            Directory.SetLastWriteTime(novo, DateTime.Now.AddDays(1));

            // Scan covers the whole shared root, so the results are filtered down to this test's
            // product folder.
            var projetos = ProjectRecoveryService.Scan().Where(p => p.FolderPath.StartsWith(produto)).ToList();

            Assert.Equal([novo, antigo], projetos.Select(p => p.FolderPath));
            Assert.Equal(Path.GetFileName(produto), projetos[0].Product);
            Assert.EndsWith("preview.jpg", projetos[0].PreviewPath);

            Assert.True(ProjectRecoveryService.RecoverToDesktop(projetos[0]).Success);
            // The second recovery of the same project must go to a " (2)" name and must not
            // overwrite the first file.
            Assert.True(ProjectRecoveryService.RecoverToDesktop(projetos[0]).Success);
            var primeiro = Path.Combine(Desktop, projetos[0].FolderName + ".zentato");
            var segundo = Path.Combine(Desktop, projetos[0].FolderName + " (2).zentato");
            Assert.True(File.Exists(primeiro));
            Assert.True(File.Exists(segundo));
            using var zip = System.IO.Compression.ZipFile.OpenRead(primeiro);
            // The recovered file is a zip that holds the project folder's contents, which here is
            // only the preview image.
            Assert.Equal("preview.jpg", Assert.Single(zip.Entries).FullName);
        }
        finally
        {
            Directory.Delete(produto, true);
            var uploader = Path.GetDirectoryName(produto)!;
            if (!Directory.EnumerateFileSystemEntries(uploader).Any()) Directory.Delete(uploader);
        }
    }
}
