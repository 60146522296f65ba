using Microsoft.Win32;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Management;

namespace FerramentaSuporte.Services;

/// <summary>
/// MatchedTerm records which search term flagged this program.
/// </summary>
public sealed record UnwantedProgram
{
    public required string DisplayName { get; init; }
    public string Publisher { get; init; }
    public string Version { get; init; }
    public string InstallDate { get; init; }
    public required string MatchedTerm { get; init; }
}

/// <summary>
/// Um antivírus registrado na Central de Segurança do Windows. Os dois estados ficam nulos quando
/// o <c>productState</c> não veio.
/// </summary>
public sealed record AntivirusProduct
{
    public required string Name { get; init; }
    public string? PathToSignedProductExe { get; init; }
    public int ProductState { get; init; }
    public bool? RealTimeEnabled { get; init; }
    public bool? UpToDate { get; init; }
}

/// <summary>
/// All three lists are required, so a constructed scan never has them unset.
/// </summary>
public sealed record SecurityScan
{
    public required IReadOnlyList<AntivirusProduct> Antiviruses { get; init; }
    public required IReadOnlyList<UnwantedProgram> Unwanted { get; init; }
    public required IReadOnlyList<string> Warnings { get; init; }
}
