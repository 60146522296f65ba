namespace FerramentaSuporte.Models;

/// <summary>Perfil de acesso do usuário do token numa conta do portal.</summary>
public sealed record AccessProfile
{
    public int Id { get; init; }
    public string? ProfileKey { get; init; }
    public string? Description { get; init; }

    /// <summary>A descrição, senão a chave, senão o id.</summary>
    public string DisplayName =>
        !string.IsNullOrWhiteSpace(Description) ? Description.Trim()
        : !string.IsNullOrWhiteSpace(ProfileKey) ? ProfileKey.Trim()
        : Id.ToString();

    /// <summary>Apenas Administrador e Fabricante executam ações em Assinaturas e Usuários.</summary>
    public bool CanManage =>
        ProfileKey is { } key
        && (key.Equals("Administrator", StringComparison.OrdinalIgnoreCase)
            || key.Equals("Manufacturer", StringComparison.OrdinalIgnoreCase));
}
