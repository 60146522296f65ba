namespace FerramentaSuporte.Models;

/// <summary>
/// Uma instalação do Zentato encontrada em %ProgramData%\Symeza\&lt;Nome&gt;.
/// </summary>
public sealed class ZentatoInstallation
{
    /// <summary>Nome da pasta da instalação.</summary>
    public required string Name { get; init; }

    /// <summary>Pasta da instalação em ProgramData; a pasta-mãe é a raiz compartilhada.</summary>
    public required string ProgramDataPath { get; init; }

    /// <summary>Código do produto, quando conhecido (arquivo de licença ou Portal).</summary>
    public int? ProductCode { get; set; }

    /// <summary>
    /// Texto do seletor do cabeçalho: o nome e, quando conhecido, o código — a não ser que o nome
    /// já termine em ")" (mesma regra do Dashboard).
    /// </summary>
    public override string ToString() =>
        ProductCode is { } code && !Name.TrimEnd().EndsWith(')') ? $"{Name} ({code})" : Name;
}
