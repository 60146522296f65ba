using System.IO;
using FerramentaSuporte.Models;

namespace FerramentaSuporte.Services;

/// <summary>Encontra os produtos Zentato instalados em %ProgramFiles%\Zentato.</summary>
public static class ZentatoProductLocator
{
    public static IReadOnlyList<ZentatoProduct> Discover()
    {
        var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        if (string.IsNullOrEmpty(programFiles)) return [];
        var root = Path.Combine(programFiles, "Zentato");
        if (!Directory.Exists(root)) return [];

        var products = new List<ZentatoProduct>();
        foreach (var dir in Directory.EnumerateDirectories(root).Order(StringComparer.OrdinalIgnoreCase))
        {
            var program = Path.Combine(dir, "Program");
            var updater = Path.Combine(program, "Bin", "Update", "ZentatoUpdate.exe");
            products.Add(new ZentatoProduct
            {
                Name = Path.GetFileName(dir),
                ProgramPath = Directory.Exists(program) ? program : null,
                UpdaterPath = File.Exists(updater) ? updater : null,
            });
        }
        return products;
    }

    /// <summary>
    /// O produto de nome igual ao da instalação; senão um cujo nome esteja contido no dela (ou o
    /// contenha); senão o primeiro. Nulo só com a lista vazia.
    /// </summary>
    public static ZentatoProduct? BestMatch(string installationName, IReadOnlyList<ZentatoProduct> products) =>
        products.FirstOrDefault(p => p.Name.Equals(installationName, StringComparison.OrdinalIgnoreCase))
        ?? products.FirstOrDefault(p => installationName.Contains(p.Name, StringComparison.OrdinalIgnoreCase)
                                     || p.Name.Contains(installationName, StringComparison.OrdinalIgnoreCase))
        ?? products.FirstOrDefault();
}
