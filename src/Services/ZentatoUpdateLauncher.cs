/*
 * Finds Zentato products that have an updater executable, picks one, and starts its updater. With
 * one candidate the user only confirms; with several, a chooser dialog preselects the best name
 * match. The outcome is tracked and shown in a result window, and an error result is shown when no
 * updater exists.
 */
using System.Linq;
using System.Windows;
using FerramentaSuporte.Dialogs;
using FerramentaSuporte.Models;

namespace FerramentaSuporte.Services;

/// <summary>
/// Abre o executável de atualização (Zentato Update / ZentatoConfigUpdate) de uma instalação
/// Zentato, sem executar nada em segundo plano — apenas inicia o processo e o usuário interage
/// normalmente.
/// </summary>
public static class ZentatoUpdateLauncher
{
    public const string OperationName = "Abrir Zentato Update";

    public static void LaunchInteractive(Window? owner, ZentatoInstallation? install)
    {
        var updaters = ZentatoProductLocator.Discover().Where(p => p.UpdaterPath is not null).ToList();

        if (updaters.Count == 0)
        {
            var none = new OperationResult();
            none.AddError("ZentatoUpdate.exe não foi localizado nesta máquina. Verifique se o Zentato está instalado.");
            ResultWindow.Show(owner, OperationName, none);
            return;
        }

        ZentatoProduct selected;
        if (updaters.Count == 1)
        {
            selected = updaters[0];
            if (!Ui.Confirm(OperationName, $"Iniciar o Zentato Update de \"{selected.Name}\" agora?"))
                return;
        }
        else
        {
            // The given installation's name steers preselection; without one an empty name is
            // used.
            var preferred = ZentatoProductLocator.BestMatch(install?.Name ?? "", updaters);
            var chooser = new ProductChooserWindow(updaters, preferred);
            if (owner is not null) chooser.Owner = owner;

            // Cancelling, or closing without a selection, ends silently with no result window.
            if (chooser.ShowDialog() != true || chooser.Selected is null) return;
            selected = chooser.Selected;
        }

        // Without an installation, a minimal one is built from the chosen product's name so the
        // service can be created.
        var targetInstall = install ?? new ZentatoInstallation
        {
            Name = selected.Name,
            ProgramDataPath = string.Empty
        };

        var service = new MaintenanceService(targetInstall);
        // UpdaterPath is non-null because the list was filtered on it.
        var result = service.AbrirZentatoUpdate(selected.UpdaterPath!);
        TelemetryService.Track("Auto", "LaunchZentatoUpdate", result);
        ResultWindow.Show(owner, OperationName, result);
    }
}
