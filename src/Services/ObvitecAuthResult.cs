/*
 * Holds the result of a portal sign-in: the user on success, or an error key with an optional
 * detail on failure.
 */
using FerramentaSuporte.Models;

namespace FerramentaSuporte.Services;

/// <summary>
/// Resultado da autenticação no portal.
/// </summary>
public sealed record ObvitecAuthResult(
    ObvitecUser? User,
    string? ErrorKey,
    string? Detail = null)
{
    /// <summary>
    /// Only User decides success. ErrorKey is not checked.
    /// </summary>
    public bool Success => User is not null;

    public static ObvitecAuthResult Ok(ObvitecUser user) => new(user, null);

    public static ObvitecAuthResult Fail(string errorKey, string? detail = null) =>
        new(null, errorKey, detail);
}
