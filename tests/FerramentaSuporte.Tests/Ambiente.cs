using System.Runtime.CompilerServices;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace FerramentaSuporte.Tests;

/// <summary>
/// Antes de qualquer teste: HOME (Área de Trabalho, configurações) e TMPDIR (pasta temporária)
/// apontam para pastas novas, para os testes não tocarem nas do usuário.
/// </summary>
internal static class Ambiente
{
    [ModuleInitializer]
    internal static void Preparar()
    {
        var raiz = Directory.CreateTempSubdirectory("ferramenta-testes-").FullName;
        var home = Path.Combine(raiz, "home");
        // Sem a pasta, GetFolderPath devolve "" no Linux.
        Directory.CreateDirectory(Path.Combine(home, ".local", "share"));
        Directory.CreateDirectory(Path.Combine(home, "Desktop"));
        Environment.SetEnvironmentVariable("HOME", home);
        Environment.SetEnvironmentVariable("TMPDIR", Directory.CreateDirectory(Path.Combine(raiz, "tmp")).FullName);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
    }

    public static string Desktop => Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);

    /// <summary>Uma pasta nova e vazia para o teste.</summary>
    public static string NovaPasta() => Directory.CreateTempSubdirectory("caso-").FullName;

    /// <summary>Uma instalação numa raiz temporária própria: raiz\&lt;nome&gt;.</summary>
    public static Models.ZentatoInstallation NovaInstalacao(string nome) => new()
    {
        Name = nome,
        ProgramDataPath = Directory.CreateDirectory(Path.Combine(NovaPasta(), nome)).FullName,
    };

    /// <summary>Cria o arquivo (e as pastas dele) com o texto dado.</summary>
    public static string Escrever(string path, string texto = "x")
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, texto);
        return path;
    }

    /// <summary>Os nomes das entradas do único .zip da Área de Trabalho que começa com o prefixo.</summary>
    public static string[] EntradasDoZip(string prefixo)
    {
        var zip = Assert.Single(Directory.GetFiles(Desktop, prefixo + "*.zip"));
        using var arquivo = System.IO.Compression.ZipFile.OpenRead(zip);
        return arquivo.Entries.Select(e => e.FullName).Order(StringComparer.Ordinal).ToArray();
    }
}
