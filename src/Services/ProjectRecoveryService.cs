using System.IO;
using System.IO.Compression;
using FerramentaSuporte.Models;

namespace FerramentaSuporte.Services;

/// <summary>Um projeto salvo localmente em Zentato.Uploader, com a imagem de prévia.</summary>
public sealed record RecoverableProject(string FolderPath, string FolderName, string Product,
    DateTime ModifiedAt, string PreviewPath);

/// <summary>
/// Recuperação de projetos locais: cada Zentato.Uploader\&lt;Produto&gt;\&lt;projeto&gt; com uma imagem
/// de prévia pode ser compactado como .zentato na Área de Trabalho.
/// </summary>
public static class ProjectRecoveryService
{
    private static readonly string[] Imagens = [".png", ".jpg", ".jpeg"];

    /// <summary>Os projetos com imagem, do mais recente para o mais antigo.</summary>
    public static IReadOnlyList<RecoverableProject> Scan()
    {
        var uploader = Path.Combine(ZentatoLocator.Root, "Zentato.Uploader");
        if (!Directory.Exists(uploader)) return [];

        var found = new List<RecoverableProject>();
        foreach (var produto in Directory.EnumerateDirectories(uploader))
        {
            foreach (var projeto in Directory.EnumerateDirectories(produto))
            {
                var preview = Directory.EnumerateFiles(projeto)
                    .FirstOrDefault(f => Imagens.Contains(Path.GetExtension(f), StringComparer.OrdinalIgnoreCase));
                if (preview is null) continue;
                found.Add(new RecoverableProject(projeto, Path.GetFileName(projeto), Path.GetFileName(produto),
                    Directory.GetLastWriteTime(projeto), preview));
            }
        }
        return found.OrderByDescending(p => p.ModifiedAt).ToList();
    }

    /// <summary>Compacta a pasta como &lt;projeto&gt;.zentato na Área de Trabalho, sem sobrescrever.</summary>
    public static OperationResult RecoverToDesktop(RecoverableProject project)
    {
        var result = new OperationResult();
        if (!Directory.Exists(project.FolderPath))
        {
            result.AddError($"Pasta não encontrada: {project.FolderPath}");
            return result;
        }
        var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        var destino = Path.Combine(desktop, project.FolderName + ".zentato");
        for (int n = 2; File.Exists(destino); n++)
            destino = Path.Combine(desktop, $"{project.FolderName} ({n}).zentato");

        try
        {
            ZipFile.CreateFromDirectory(project.FolderPath, destino);
            result.AddAffected(destino);
        }
        catch (Exception ex)
        {
            result.AddError(ex.Message);
        }
        return result;
    }
}
