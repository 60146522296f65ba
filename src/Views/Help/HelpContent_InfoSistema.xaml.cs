using System.Windows.Controls;

namespace FerramentaSuporte.Views.Help;

/// <summary>Help content for the System info view.</summary>
public partial class HelpContent_InfoSistema : UserControl
{
    /// <summary>
    /// Loads the static system info help markup, in Portuguese.
    /// </summary>
    public HelpContent_InfoSistema()
    {
        InitializeComponent();
    }
}
