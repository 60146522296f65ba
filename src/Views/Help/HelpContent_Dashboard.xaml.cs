using System.Windows.Controls;

namespace FerramentaSuporte.Views.Help;

/// <summary>Help content for the Dashboard view.</summary>
public partial class HelpContent_Dashboard : UserControl
{
    /// <summary>
    /// Loads the static Dashboard help markup, in Portuguese.
    /// </summary>
    public HelpContent_Dashboard()
    {
        InitializeComponent();
    }
}
