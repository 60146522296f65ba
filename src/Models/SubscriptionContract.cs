/*
 * Immutable record for a subscription contract with optional status, account, product and license
 * parts. Two computed properties pick the product name and serial number to display.
 */
namespace FerramentaSuporte.Models;

public sealed record SubscriptionContract
{
    public int Id { get; init; }

    public string? Code { get; init; }

    public string? SerialNumber { get; init; }

    public bool Active { get; init; }

    public DateTime? StartDate { get; init; }

    public DateTime? EndDate { get; init; }

    public DateTime? CreatedOn { get; init; }

    public ContractStatus? Status { get; init; }

    public SubscriptionAccount? Account { get; init; }

    public SubscriptionProduct? Product { get; init; }

    public SubscriptionLicense? License { get; init; }

    /// <summary>
    /// Trims the product name, and falls back to "Produto não identificado" when the product or
    /// name is null or trims to empty, so "  " also gives the fallback.
    /// </summary>
    public string ProductName => Product?.Name?.Trim() is { Length: > 0 } n ? n : "Produto não identificado";

    /// <summary>
    /// A null or whitespace contract serial defers to the license serial, which can itself be null.
    /// </summary>
    public string? EffectiveSerialNumber =>
        !string.IsNullOrWhiteSpace(SerialNumber)
            ? SerialNumber
            : License?.SerialNumber;
}
