using System.Windows.Controls;

namespace FerramentaSuporte.Views.Help;

/// <summary>Help content for the Dashboard view.</summary>
public partial class HelpContent_Dashboard_Es : UserControl
{
    /// <summary>
    /// Loads the static Dashboard help markup, in Spanish.
    /// </summary>
    public HelpContent_Dashboard_Es()
    {
        InitializeComponent();
    }
}
