namespace FerramentaSuporte.Models;

/// <summary>A licença de um contrato: número de série, computador ativado e situação.</summary>
public sealed record SubscriptionLicense
{
    public string? SerialNumber { get; init; }
    public string? ComputerName { get; init; }
    public string? ComputerDescription { get; init; }
    public LicenseStatusDescription? StatusDescription { get; init; }
}
