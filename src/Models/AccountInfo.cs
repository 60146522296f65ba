using FerramentaSuporte.Services;

namespace FerramentaSuporte.Models;

/// <summary>
/// Resultado da busca de conta (/account com filtros). Campos seguem o modelo do JSON da
/// API (camelCase na resposta).
/// </summary>
public sealed record AccountInfo
{
    public int AccountId { get; init; }
    public int? CustomerId { get; init; }
    /// <summary>
    /// Fields map by name to the camelCase keys of the account JSON. An absent key leaves the
    /// default: 0 for AccountId, null for the others.
    /// </summary>
    public int? OwnerId { get; init; }

    public string? Name { get; init; }
    /// <summary>
    /// DisplayName prefers this name over Name. Whitespace-only values count as empty, so " " falls
    /// through to Name or to "Conta 42".
    /// </summary>
    public string? TradingName { get; init; }

    /// <summary>CPF ou CNPJ — pode vir vazio quando o cadastro é estrangeiro.</summary>
    public string? Identification { get; init; }

    public bool Active { get; init; }
    /// <summary>
    /// Overdue is independent of Active: an account can be active and overdue at the same time.
    /// </summary>
    public bool Overdue { get; init; }

    /// <summary>Nome do contato técnico — pré-preenche o campo "Falar com" do contato.</summary>
    public string? ContactName { get; init; }
    /// <summary>E-mail do contato técnico — pré-preenche o campo "E-mail" do contato.</summary>
    public string? ContactEmail { get; init; }

    /// <summary>Telefone fixo do cliente (sem formatação) — pré-preenche o DDD + número.</summary>
    public string? Phone { get; init; }
    /// <summary>Celular do cliente.</summary>
    public string? CellPhone { get; init; }
    /// <summary>Site da empresa — pré-preenche o campo "Endereço de acesso remoto".</summary>
    public string? Site { get; init; }

    /// <summary>Nome curto exibido na UI (TradingName || Name || "Conta {AccountId}").</summary>
    public string DisplayName =>
        string.IsNullOrWhiteSpace(TradingName) ? (string.IsNullOrWhiteSpace(Name) ? $"Conta {AccountId}" : Name.Trim()) : TradingName.Trim();
}
