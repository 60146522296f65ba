/*
 * Wraps Windows folder openers and system changes so that each one returns an OperationResult
 * instead of throwing. Abrir launches through the shell and does not wait, so success only means
 * the program or document started. Executar runs hidden and waits; a non-zero exit code becomes an
 * error that carries the captured standard error. The printer action and the temp-folder cleanup
 * work directly through WMI and the file system and report what they touched.
 */
using System.Diagnostics;
using System.IO;
using System.Management;
using FerramentaSuporte.Models;

namespace FerramentaSuporte.Services;

/// <summary>Atalhos do Windows do Autoatendimento: abrir pastas e aplicar ajustes do sistema.</summary>
public static class SystemShortcuts
{
    public static OperationResult AbrirTemp() => Abrir("explorer.exe", Path.GetTempPath());

    public static OperationResult AbrirPainelControle() => Abrir("control.exe", "appwiz.cpl");

    public static OperationResult AbrirProgramFilesZentato() =>
        AbrirPasta(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Zentato"));

    public static OperationResult AbrirProcad() => AbrirPasta(ZentatoLocator.Root);

    public static OperationResult RestaurarIEPadrao() => Abrir("RunDll32.exe", "InetCpl.cpl,ResetIEtoDefaults");

    /// <summary>
    /// Failure shows up only as PowerShell's exit code and error text. The wildcard name applies
    /// the change to every network adapter.
    /// </summary>
    public static OperationResult DesabilitarIPv6() =>
        Executar("powershell.exe",
            "-NoProfile -ExecutionPolicy Bypass -Command \"Disable-NetAdapterBinding -Name * -ComponentID ms_tcpip6\"");

    public static OperationResult DefinirImpressoraPadraoPdf()
    {
        const string Pdf = "Microsoft Print to PDF";
        var result = new OperationResult();
        using var searcher = new ManagementObjectSearcher($"SELECT * FROM Win32_Printer WHERE Name = '{Pdf}'");
        using var impressoras = searcher.Get();
        foreach (ManagementObject printer in impressoras)
        {
            using (printer)
            {
                // InvokeMethod returns the method's return value, and zero means the printer was
                // set.
                var code = Convert.ToUInt32(printer.InvokeMethod("SetDefaultPrinter", null));
                if (code == 0) result.AddAffected(Pdf);
                else result.AddError($"{Pdf}: o Windows recusou (código {code}).");
            }
            // The method returns after the first matching printer. Reaching the error below means
            // the query returned no rows.
            return result;
        }
        result.AddError($"A impressora \"{Pdf}\" não está instalada.");
        return result;
    }

    /// <summary>Apaga o que puder da pasta temporária; o que estiver em uso fica.</summary>
    public static OperationResult LimparTempWindows()
    {
        var result = new OperationResult();
        var temp = new DirectoryInfo(Path.GetTempPath());
        int apagados = 0, emUso = 0;
        // Top-level entries are deleted one at a time. A folder whose deletion fails partway
        // counts as in use, even though part of its contents may already be gone. Exceptions other
        // than IOException and UnauthorizedAccessException propagate to the caller.
        foreach (var item in temp.EnumerateFileSystemInfos())
        {
            try
            {
                if (item is DirectoryInfo dir) dir.Delete(true);
                else item.Delete();
                apagados++;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                emUso++;
            }
        }
        // When nothing was deleted and nothing was locked, the result carries neither an affected
        // item nor a note.
        if (apagados > 0) result.AddAffected($"{apagados} item(ns) apagado(s) de {temp.FullName}");
        if (emUso > 0) result.AddNote($"{emUso} item(ns) em uso foram mantidos.");
        return result;
    }

    private static OperationResult AbrirPasta(string pasta)
    {
        // Existence is checked first, so a missing folder reports an error instead of the path
        // being passed to Explorer.
        if (Directory.Exists(pasta)) return Abrir("explorer.exe", pasta);
        var result = new OperationResult();
        result.AddError($"Pasta não encontrada: {pasta}");
        return result;
    }

    /// <summary>Inicia um programa (ou abre um arquivo/URL) pelo shell, sem esperar.</summary>
    internal static OperationResult Abrir(string arquivo, string? argumentos = null)
    {
        var result = new OperationResult();
        try
        {
            // With UseShellExecute, the target can be a document or a URL, which OpenDownloadPage
            // relies on. The Process handle is disposed at once because nothing waits on it, and a
            // null return is ignored.
            Process.Start(new ProcessStartInfo(arquivo, argumentos ?? string.Empty) { UseShellExecute = true })?.Dispose();
            result.AddAffected(argumentos is null ? arquivo : $"{arquivo} {argumentos}");
        }
        catch (Exception ex)
        {
            result.AddError($"{arquivo}: {ex.Message}");
        }
        return result;
    }

    /// <summary>Roda um comando oculto e espera; código de saída diferente de 0 é falha.</summary>
    internal static OperationResult Executar(string arquivo, string argumentos)
    {
        var result = new OperationResult();
        try
        {
            using var process = Process.Start(new ProcessStartInfo(arquivo, argumentos)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardError = true,
            })!;
            // Standard error is read to the end before WaitForExit, because waiting first could
            // block if the child filled the redirected pipe. Standard output is not redirected.
            var erro = process.StandardError.ReadToEnd();
            process.WaitForExit();
            if (process.ExitCode == 0) result.AddAffected($"{arquivo} {argumentos}");
            else result.AddError($"{arquivo} terminou com código {process.ExitCode}. {erro.Trim()}");
        }
        catch (Exception ex)
        {
            result.AddError($"{arquivo}: {ex.Message}");
        }
        return result;
    }
}
