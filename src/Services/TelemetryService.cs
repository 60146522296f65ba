using FerramentaSuporte.Models;

namespace FerramentaSuporte.Services;

/// <summary>
/// Registro de uso das ações da ferramenta. Não há endpoint configurado: cada evento vira uma
/// linha no log da aplicação (<see cref="AppLogger"/>).
/// </summary>
public static class TelemetryService
{
    public static void Init() => AppLogger.Info("Telemetria: iniciada (eventos no log local).");

    public static void Shutdown() => AppLogger.Info("Telemetria: encerrada.");

    public static void Track(string area, string action, Outcome outcome) =>
        AppLogger.Info($"Telemetria: {area}.{action} = {outcome}");

    /// <summary>Falha quando houve erro, NothingToDo quando nada foi processado, senão Success.</summary>
    public static void Track(string area, string action, OperationResult result) =>
        Track(area, action, !result.Success ? Outcome.Failure
            : result.NothingToDo ? Outcome.NothingToDo
            : Outcome.Success);
}
