namespace FerramentaSuporte.Models;

public sealed record SysLicenseFile
{
    /// <summary>Caminho completo do .sys.</summary>
    public required string Path { get; init; }

    /// <summary>Nome do arquivo.</summary>
    public required string FileName { get; init; }

    /// <summary>Tamanho em bytes.</summary>
    public required long SizeBytes { get; init; }

    /// <summary>Código numérico do produto, se conhecido.</summary>
    public int? ProductCode { get; init; }

    /// <summary>Nome legível da instalação, se conhecido.</summary>
    public string? InstallationName { get; init; }

    /// <summary>
    /// Files with no known installation name show just the file name, with no empty parentheses.
    /// </summary>
    public override string ToString() =>
        InstallationName is { } name
            ? $"{FileName} ({name})"
            : FileName;
}
