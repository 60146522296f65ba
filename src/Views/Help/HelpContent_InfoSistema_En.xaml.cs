using System.Windows.Controls;

namespace FerramentaSuporte.Views.Help;

/// <summary>Help content for the System info view.</summary>
public partial class HelpContent_InfoSistema_En : UserControl
{
    /// <summary>
    /// Loads the static system info help markup, in English.
    /// </summary>
    public HelpContent_InfoSistema_En()
    {
        InitializeComponent();
    }
}
