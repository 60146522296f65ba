using System.Windows.Controls;

namespace FerramentaSuporte.Views.Help;

/// <summary>Help content for the Software support view.</summary>
public partial class HelpContent_Suporte_En : UserControl
{
    /// <summary>
    /// Loads the static software support help markup, in English.
    /// </summary>
    public HelpContent_Suporte_En()
    {
        InitializeComponent();
    }
}
