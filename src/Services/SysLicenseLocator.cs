/*
 * Lists the .sys files in each installation's License folder and in each shared root. Each file is
 * tagged with a product code and, for installation files, the installation name. With no
 * installations passed, it discovers them itself. The roots are the parents of the installations,
 * or ZentatoLocator.Root when there are none.
 */
using System.IO;
using FerramentaSuporte.Models;

namespace FerramentaSuporte.Services;

/// <summary>
/// Os arquivos de licença (.sys): os da pasta License de cada instalação e os da raiz
/// (%ProgramData%\Symeza), que não são de nenhuma instalação.
/// </summary>
public static class SysLicenseLocator
{
    public static IReadOnlyList<SysLicenseFile> Discover(IEnumerable<ZentatoInstallation>? installations)
    {
        var installs = (installations ?? ZentatoLocator.Discover()).ToList();
        var files = new List<SysLicenseFile>();
        foreach (var install in installs)
        {
            // The code read from the file name wins; the installation's ProductCode fills in when
            // the name yields none.
            foreach (var path in Listar(Path.Combine(install.ProgramDataPath, "License")))
                files.Add(Arquivo(path, ZentatoLocator.CodigoDoNome(path) ?? install.ProductCode, install.Name));
        }

        // A raiz é a pasta-mãe das instalações.
        var roots = installs.Select(i => Path.GetDirectoryName(i.ProgramDataPath.TrimEnd(Path.DirectorySeparatorChar))!)
            .DefaultIfEmpty(ZentatoLocator.Root)
            .Distinct(StringComparer.OrdinalIgnoreCase);
        // Distinct over the parent folders means installations sharing a root scan it once; files
        // found there get no installation name.
        foreach (var root in roots)
        {
            foreach (var path in Listar(root))
                files.Add(Arquivo(path, ZentatoLocator.CodigoDoNome(path), null));
        }
        return files;
    }

    private static IEnumerable<string> Listar(string dir)
    {
        try
        {
            // Files are sorted case-insensitively so the order is stable between runs. Any listing
            // failure is logged and treated as an empty folder.
            return Directory.Exists(dir) ? Directory.GetFiles(dir, "*.sys").Order(StringComparer.OrdinalIgnoreCase) : [];
        }
        catch (Exception ex)
        {
            AppLogger.Error($"Licenças: falha ao listar {dir}: {ex.Message}");
            return [];
        }
    }

    private static SysLicenseFile Arquivo(string path, int? productCode, string? installationName) => new()
    {
        Path = path,
        FileName = System.IO.Path.GetFileName(path),
        SizeBytes = new FileInfo(path).Length,
        ProductCode = productCode,
        InstallationName = installationName,
    };
}
