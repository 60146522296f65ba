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
}
