namespace FerramentaSuporte.Models;

/// <summary>
/// Describes a Zentato product available for installation.
/// </summary>
public sealed class ZentatoProduct
{
    /// <summary>Human-readable product name.</summary>
    public required string Name { get; init; }

    /// <summary>
    /// Path to the updater used for this product.
    /// </summary>
    public string? UpdaterPath { get; set; }

    /// <summary>
    /// Path to the Zentato program directory of this product.
    /// </summary>
    public string? ProgramPath { get; set; }

    /// <summary>Texto do seletor de produto (DisplayMemberPath="DisplayName").</summary>
    public string DisplayName => Name;

    /// <summary>
    /// Returns the product display name.
    /// </summary>
    public override string ToString() => Name;
}
