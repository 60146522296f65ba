using System.IO;
using FerramentaSuporte.Models;

namespace FerramentaSuporte.Services;

/// <summary>
/// Encontra as instalações do Zentato em %ProgramData%\Symeza: cada pasta da raiz é uma
/// instalação, menos as compartilhadas (Zentato.*), as de backup (_*) e a desta ferramenta.
/// </summary>
public static class ZentatoLocator
{
    /// <summary>Raiz das instalações: %ProgramData%\Symeza.</summary>
    public static string Root =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Symeza");

    public static IReadOnlyList<ZentatoInstallation> Discover()
    {
        if (!Directory.Exists(Root)) return [];
        try
        {
            return Directory.EnumerateDirectories(Root)
                .Select(dir => new DirectoryInfo(dir))
                .Where(d => !d.Name.StartsWith("Zentato.", StringComparison.OrdinalIgnoreCase)
                         && !d.Name.StartsWith('_')
                         && !d.Name.Equals("FerramentaManutencao", StringComparison.OrdinalIgnoreCase))
                .OrderBy(d => d.Name, StringComparer.OrdinalIgnoreCase)
                .Select(d => new ZentatoInstallation
                {
                    Name = d.Name,
                    ProgramDataPath = d.FullName,
                    ProductCode = CodigoDaLicenca(Path.Combine(d.FullName, "License")),
                })
                .ToList();
        }
        catch (Exception ex)
        {
            AppLogger.Error($"Instalações: falha ao listar {Root}: {ex.Message}");
            return [];
        }
    }

    /// <summary>
    /// Preenche, pelo portal, o código das instalações que ainda não o têm. Diz se algum mudou.
    /// </summary>
    public static async Task<bool> ResolveMissingProductCodesAsync(
        IReadOnlyList<ZentatoInstallation> found, CancellationToken ct)
    {
        var changed = false;
        foreach (var install in found.Where(i => i.ProductCode is null))
        {
            if (await ZentatoLibraryApi.GetLibraryAsync(install.Name, ct).ConfigureAwait(false) is { } code)
            {
                install.ProductCode = code;
                changed = true;
            }
        }
        return changed;
    }

    /// <summary>Código do produto: o nome numérico de um License\&lt;código&gt;.sys.</summary>
    private static int? CodigoDaLicenca(string licenseDir)
    {
        if (!Directory.Exists(licenseDir)) return null;
        foreach (var file in Directory.EnumerateFiles(licenseDir, "*.sys"))
        {
            if (CodigoDoNome(file) is { } code) return code;
        }
        return null;
    }

    /// <summary>O número do nome de um arquivo (sem extensão), quando o nome é só número.</summary>
    internal static int? CodigoDoNome(string path) =>
        int.TryParse(Path.GetFileNameWithoutExtension(path), out var code) ? code : null;
}
