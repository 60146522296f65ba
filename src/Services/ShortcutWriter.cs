using System.IO;
using System.Runtime.InteropServices;

namespace FerramentaSuporte.Services;

/// <summary>
/// Cria/regrava atalhos (.lnk) via WScript.Shell por late binding, no mesmo padrão de
/// <see cref="ShortcutReader"/> — sem Interop.IWshRuntimeLibrary em net9.0-windows (COM .NET Framework).
/// </summary>
internal static class ShortcutWriter
{
    /// <summary>
    /// Cria (ou sobrescreve) o atalho com destino, diretório de trabalho e ícone próprios do destino.
    /// O ícone padrão é o próprio executável de destino (índice 0), que é como o Windows monta atalhos
    /// apontados para .exe.
    /// </summary>
    /// <returns>Mensagem de erro (com o motivo) ou <c>null</c> em sucesso. Nunca lança.</returns>
    public static string? Create(string lnkPath, string target,
                                 string? workingDirectory = null,
                                 string? description = null,
                                 string? iconLocation = null)
    {
        object? shell = null;
        object? shortcut = null;
        try
        {
            var shellType = Type.GetTypeFromProgID("WScript.Shell");
            if (shellType is null) return "WScript.Shell indisponível nesta máquina.";

            shell = Activator.CreateInstance(shellType);
            if (shell is null) return "Não foi possível iniciar o WScript.Shell.";

            // CreateShortcut on an existing path loads that shortcut, so properties not set below
            // keep their previous values.
            shortcut = shellType.InvokeMember("CreateShortcut",
                System.Reflection.BindingFlags.InvokeMethod, null, shell, [lnkPath]);
            if (shortcut is null) return "WScript.Shell não retornou o atalho.";

            var t = shortcut.GetType();
            t.InvokeMember("TargetPath", System.Reflection.BindingFlags.SetProperty, null, shortcut, [target]);
            // With no directory given, the target's folder is used; a target without a folder part
            // gives an empty string.
            t.InvokeMember("WorkingDirectory", System.Reflection.BindingFlags.SetProperty, null, shortcut,
                [workingDirectory ?? Path.GetDirectoryName(target) ?? string.Empty]);
            // Description is only set when given, so overwriting an existing shortcut keeps its
            // old text.
            if (!string.IsNullOrWhiteSpace(description))
                t.InvokeMember("Description", System.Reflection.BindingFlags.SetProperty, null, shortcut, [description]);
            t.InvokeMember("IconLocation", System.Reflection.BindingFlags.SetProperty, null, shortcut,
                [iconLocation ?? $"{target}, 0"]);
            // Nothing is written to disk until Save; a failure here lands in the catch and nothing
            // is saved.
            t.InvokeMember("Save", System.Reflection.BindingFlags.InvokeMethod, null, shortcut, null);

            AppLogger.Info($"Atalho criado: {lnkPath} -> {target}");
            return null;
        }
        catch (Exception ex)
        {
            // The full exception goes to the log, but only its message is returned for display.
            AppLogger.Error($"Falha ao criar atalho '{lnkPath}': {ex}");
            return ex.Message;
        }
        finally
        {
            if (shortcut is not null) Marshal.FinalReleaseComObject(shortcut);
            if (shell is not null) Marshal.FinalReleaseComObject(shell);
        }
    }
}
