namespace FerramentaSuporte.Models;

/// <summary>
/// Representa um contato do cliente associado a uma conta na Obvitec.
///
/// Todos os campos (exceto <see cref="Id"/> e <see cref="AccountId"/>)
/// sao nullable porque podem vir ausentes.
/// </summary>
public sealed record AccountContact
{
    /// <summary>Identificador do contato.</summary>
    public int Id { get; init; }

    /// <summary>Identificador da conta proprietaria do contato.</summary>
    public int AccountId { get; init; }

    /// <summary>Nome completo do contato.</summary>
    public string? Name { get; init; }

    /// <summary>Cargo/funcao do contato na empresa.</summary>
    public string? Function { get; init; }

    /// <summary>E-mail de contato.</summary>
    public string? Email { get; init; }

    /// <summary>Telefone fixo ou comercial principal.</summary>
    public string? Phone { get; init; }

    /// <summary>Ramal do telefone fixo (quando houver).</summary>
    public string? PhoneBranch { get; init; }

    /// <summary>Telefone celular.</summary>
    public string? CellPhone { get; init; }

    /// <summary>Texto livre com observacoes sobre o contato.</summary>
    public string? Observation { get; init; }

    /// <summary>
    /// Rotulo de exibicao: nome do contato ou placeholder quando ausente.
    /// </summary>
    public string DisplayName =>
        !string.IsNullOrWhiteSpace(Name) ? Name.Trim() : "(sem nome)";

    /// <summary>
    /// Melhor telefone disponivel, preferindo celular quando presente.
    /// </summary>
    public string? BestPhone =>
        string.IsNullOrWhiteSpace(CellPhone) ? Phone : CellPhone;
}
