/*
 * Looks for a remote-support executable in two stages. It first checks the Desktop and Downloads
 * folders for a TeamViewerQS*.exe download, then checks the two Program Files install folders. It
 * opens either the file it finds or the download page through SystemShortcuts.Abrir. Found repeats
 * the whole search on every read.
 */
using System.IO;
using FerramentaSuporte.Models;

namespace FerramentaSuporte.Services;

/// <summary>Localiza e abre o TeamViewer (QuickSupport baixado ou o programa instalado).</summary>
public static class TeamViewerService
{
    private const string DownloadUrl = "https://www.teamviewer.com/pt-br/download/windows/";

    public static bool Found => Localizar() is not null;

    public static OperationResult Open()
    {
        var path = Localizar();
        if (path is not null) return SystemShortcuts.Abrir(path);
        var result = new OperationResult();
        result.AddError("O TeamViewer não foi encontrado nesta máquina.");
        return result;
    }

    public static OperationResult OpenDownloadPage() => SystemShortcuts.Abrir(DownloadUrl);

    /// <summary>TeamViewerQS*.exe na Área de Trabalho ou em Downloads; senão o TeamViewer.exe instalado.</summary>
    private static string? Localizar()
    {
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        foreach (var pasta in new[] { Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), Path.Combine(home, "Downloads") })
        {
            if (!Directory.Exists(pasta)) continue;
            // When several files match, the file system's enumeration order decides which one is
            // returned, not its age.
            var qs = Directory.EnumerateFiles(pasta, "TeamViewerQS*.exe").FirstOrDefault();
            if (qs is not null) return qs;
        }
        // The 32-bit Program Files folder is checked before the native one.
        foreach (var programas in new[] { Environment.SpecialFolder.ProgramFilesX86, Environment.SpecialFolder.ProgramFiles })
        {
            var exe = Path.Combine(Environment.GetFolderPath(programas), "TeamViewer", "TeamViewer.exe");
            if (File.Exists(exe)) return exe;
        }
        return null;
    }
}
