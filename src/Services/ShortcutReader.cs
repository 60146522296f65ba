using System.Runtime.InteropServices;

namespace FerramentaSuporte.Services;

/// <summary>
/// Resolve o destino de um atalho (.lnk) via WScript.Shell por late binding — evita COM interop em
/// net9.0-windows (<c>Interop.IWshRuntimeLibrary</c> é .NET Framework) e dependências no app distribuído por
/// rede.
/// </summary>
internal static class ShortcutReader
{
    public static string? GetTarget(string lnkPath)
    {
        object? shell = null;
        object? shortcut = null;
        try
        {
            var shellType = Type.GetTypeFromProgID("WScript.Shell");
            if (shellType is null) return null;

            shell = Activator.CreateInstance(shellType);
            if (shell is null) return null;

            // CreateShortcut only builds an object in memory; reading a .lnk that does not exist
            // does not fail here.
            shortcut = shellType.InvokeMember("CreateShortcut",
                System.Reflection.BindingFlags.InvokeMethod, null, shell, [lnkPath]);
            if (shortcut is null) return null;

            var target = shortcut.GetType().InvokeMember("TargetPath",
                System.Reflection.BindingFlags.GetProperty, null, shortcut, null) as string;

            // A blank target counts as unreadable, so callers only get null or a real path.
            return string.IsNullOrWhiteSpace(target) ? null : target;
        }
        catch (Exception ex)
        {
            // Any COM or reflection failure is logged and turned into null, so this method never
            // throws.
            AppLogger.Error($"Falha ao ler atalho '{lnkPath}': {ex.Message}");
            return null;
        }
        finally
        {
            // Release the shortcut before the shell that created it; FinalReleaseComObject drops
            // every reference, so neither object may be used after this.
            if (shortcut is not null) Marshal.FinalReleaseComObject(shortcut);
            if (shell is not null) Marshal.FinalReleaseComObject(shell);
        }
    }
}
