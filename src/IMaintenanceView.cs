/*
 * Gives a view one entry point for receiving the installation it should act on.
 */
namespace FerramentaSuporte;

public interface IMaintenanceView
{
    void LoadContext(Models.ZentatoInstallation install);
}
