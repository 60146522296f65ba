using System.Windows.Controls;

namespace FerramentaSuporte.Views.Help;

/// <summary>Help content for the self-service channel.</summary>
public partial class HelpContent_Autoatendimento_Es : UserControl
{
    /// <summary>
    /// Loads the static self-service help markup, in Spanish.
    /// </summary>
    public HelpContent_Autoatendimento_Es()
    {
        InitializeComponent();
    }
}
