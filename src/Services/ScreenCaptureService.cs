/*
 * Captures the whole virtual desktop, spanning every monitor, into one bitmap and saves it as a
 * time-stamped PNG on the Desktop, reporting the file path as the affected item.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using FerramentaSuporte.Models;

namespace FerramentaSuporte.Services;

/// <summary>Foto da tela inteira (todos os monitores) salva como PNG na Área de Trabalho.</summary>
public static class ScreenCaptureService
{
    private const int SmXVirtualScreen = 76, SmYVirtualScreen = 77, SmCxVirtualScreen = 78, SmCyVirtualScreen = 79;

    [DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int index);

    public static OperationResult CaptureToDesktop()
    {
        var result = new OperationResult();
        // The virtual screen origin can be negative when a monitor sits left of or above the
        // primary one. Copying from (x, y) to the bitmap's (0, 0) shifts the whole desktop into
        // the image.
        int x = GetSystemMetrics(SmXVirtualScreen), y = GetSystemMetrics(SmYVirtualScreen);
        int width = GetSystemMetrics(SmCxVirtualScreen), height = GetSystemMetrics(SmCyVirtualScreen);

        using var bitmap = new Bitmap(width, height);
        using (var graphics = Graphics.FromImage(bitmap))
            graphics.CopyFromScreen(x, y, 0, 0, bitmap.Size);

        var destino = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
            $"Captura_{DateTime.Now:yyyyMMdd_HHmmss}.png");
        bitmap.Save(destino, ImageFormat.Png);
        result.AddAffected(destino);
        return result;
    }
}
