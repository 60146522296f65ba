using System.Text;
using FerramentaSuporte.Services;

namespace FerramentaSuporte.Models;

/// <summary>
/// Resultado de uma operação de manutenção: observações, itens processados e falhas.
/// </summary>
public sealed class OperationResult
{
    private readonly List<string> _notes = [];
    private readonly List<string> _affected = [];
    private readonly List<string> _errors = [];

    public IReadOnlyList<string> Errors => _errors;

    /// <summary>Sucesso quando nenhuma falha foi registrada.</summary>
    public bool Success => _errors.Count == 0;

    /// <summary>Rodou sem falhas, mas não havia item a processar.</summary>
    public bool NothingToDo => Success && _affected.Count == 0;

    /// <summary>Observação (por exemplo, um item que não existia).</summary>
    public void AddNote(string note) => _notes.Add(note);

    /// <summary>Item processado (renomeado, movido, compactado, apagado, iniciado, aberto).</summary>
    public void AddAffected(string item) => _affected.Add(item);

    public void AddError(string error) => _errors.Add(error);

    /// <summary>Junta o resultado de uma etapa, com cada linha prefixada por "rótulo: ".</summary>
    public void Merge(OperationResult other, string label)
    {
        _notes.AddRange(other._notes.Select(n => $"{label}: {n}"));
        _affected.AddRange(other._affected.Select(a => $"{label}: {a}"));
        _errors.AddRange(other._errors.Select(e => $"{label}: {e}"));
    }

    /// <summary>Texto exibido na janela de resultado.</summary>
    public string BuildSummary(string operationName)
    {
        var sb = new StringBuilder();
        sb.AppendLine(operationName);
        sb.AppendLine();
        foreach (var note in _notes) sb.AppendLine(note);
        if (_notes.Count > 0) sb.AppendLine();

        if (_affected.Count > 0)
        {
            sb.AppendLine(L10n.T("Result.Items", _affected.Count));
            foreach (var item in _affected) sb.AppendLine($"  • {item}");
            sb.AppendLine();
        }
        if (_errors.Count > 0)
        {
            sb.AppendLine(L10n.T("Result.Failures", _errors.Count));
            foreach (var error in _errors) sb.AppendLine($"  • {error}");
            sb.AppendLine();
        }

        sb.Append(!Success ? L10n.T("Result.Conclusion.Failure")
            : NothingToDo ? L10n.T("Result.Nothing")
            : L10n.T("Result.Conclusion.Success"));
        return sb.ToString();
    }
}
