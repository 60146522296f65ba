namespace FerramentaSuporte.Models;

public enum InstallationKind
{
    /// <summary>
    /// Tells which product an installation belongs to, Zentato or CutPro.
    /// </summary>
    Zentato,
    CutPro
}
