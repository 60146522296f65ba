using System.Windows.Controls;

namespace FerramentaSuporte.Views.Help;

/// <summary>Help content for the self-service channel.</summary>
public partial class HelpContent_Autoatendimento_En : UserControl
{
    /// <summary>
    /// Loads the static self-service help markup, in English.
    /// </summary>
    public HelpContent_Autoatendimento_En()
    {
        InitializeComponent();
    }
}
