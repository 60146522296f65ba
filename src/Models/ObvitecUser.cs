namespace FerramentaSuporte.Models;

/// <summary>
/// Usuário logado na Área Elevada, montado a partir dos tokens do provedor OIDC.
/// </summary>
public sealed class ObvitecUser
{
    public required string DisplayName { get; init; }
    public string? Email { get; init; }

    /// <summary>Id numérico do usuário (claim <c>sub</c>).</summary>
    public string? Id { get; init; }

    /// <summary>Conta do usuário (claim <c>account</c>); nula para quem não tem conta.</summary>
    public string? Account { get; init; }

    public required string AccessToken { get; init; }
    public string? RefreshToken { get; init; }
    public DateTime ExpiresAtUtc { get; init; }
    public DateTime SignedInAtUtc { get; init; }

    /// <summary>Iniciais da primeira e da última palavra do nome, em maiúsculas.</summary>
    public string Initials
    {
        get
        {
            var words = DisplayName.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return string.Empty;
            var first = words[0][..1];
            return (words.Length == 1 ? first : first + words[^1][..1]).ToUpperInvariant();
        }
    }

    /// <summary>Há refresh token: a sessão pode ser renovada sem novo login.</summary>
    public bool CanRenew => !string.IsNullOrWhiteSpace(RefreshToken);

    /// <summary>Há access token e ele não expirou; validade desconhecida (default) conta como válida.</summary>
    public bool IsValid =>
        !string.IsNullOrWhiteSpace(AccessToken)
        && (ExpiresAtUtc == default || ExpiresAtUtc > DateTime.UtcNow);
}
