namespace FerramentaSuporte.Models;

/// <summary>A conta dona de um contrato de assinatura.</summary>
public sealed record SubscriptionAccount;
