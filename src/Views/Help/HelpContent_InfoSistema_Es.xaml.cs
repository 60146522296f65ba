using System.Windows.Controls;

namespace FerramentaSuporte.Views.Help;

/// <summary>Help content for the System info view.</summary>
public partial class HelpContent_InfoSistema_Es : UserControl
{
    /// <summary>
    /// Loads the static system info help markup, in Spanish.
    /// </summary>
    public HelpContent_InfoSistema_Es()
    {
        InitializeComponent();
    }
}
