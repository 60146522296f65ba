using FerramentaSuporte.Models;

namespace FerramentaSuporte.Services;

/// <summary>Abre a Ferramenta de Captura do Windows no modo vídeo, recorte "Janela".</summary>
public static class ScreenRecordingService
{
    public static OperationResult OpenVideoRecorder() =>
        SystemShortcuts.Abrir("ms-screenclip:?type=recording&clippingMode=Window");
}
