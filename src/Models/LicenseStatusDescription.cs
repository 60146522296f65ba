/*
 * Gives each license state a fixed integer code, so stored column values keep their meaning.
 */
namespace FerramentaSuporte.Models;

/// <summary>Values for the license_status_description column.</summary>
public enum LicenseStatusDescription
{
    /// <summary>
    /// Zero is the default for an unset field of this enum, so it reads as Undefined.
    /// </summary>
    Undefined = 0,
    Active = 1,
    Inactive = 2,
    FreeForActivation = 3,
    SuspendedByFactory = 4,
    SuspendedPayment = 5,
    RequiresAttention = 6,
    ActiveAndSubscriptionExpired = 7,
    SubscriptionPendingRenewal = 8,
    CancelledSubscription = 9,
}
