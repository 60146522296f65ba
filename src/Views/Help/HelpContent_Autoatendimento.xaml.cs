using System.Windows.Controls;

namespace FerramentaSuporte.Views.Help;

/// <summary>Help content for the self-service channel.</summary>
public partial class HelpContent_Autoatendimento : UserControl
{
    /// <summary>
    /// Loads the static self-service help markup, in Portuguese.
    /// </summary>
    public HelpContent_Autoatendimento()
    {
        InitializeComponent();
    }
}
