namespace FerramentaSuporte.Models;

/// <summary>O produto de um contrato de assinatura.</summary>
public sealed record SubscriptionProduct
{
    public string? Name { get; init; }
}
