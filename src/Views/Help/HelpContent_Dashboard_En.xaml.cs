using System.Windows.Controls;

namespace FerramentaSuporte.Views.Help;

/// <summary>Help content for the Dashboard view.</summary>
public partial class HelpContent_Dashboard_En : UserControl
{
    /// <summary>
    /// Loads the static Dashboard help markup, in English.
    /// </summary>
    public HelpContent_Dashboard_En()
    {
        InitializeComponent();
    }
}
