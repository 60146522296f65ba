/*
 * Pins down how OperationResult decides between success, nothing to do and failure, and how
 * BuildSummary lays out its text. The expected text is built with L10n.T from the same keys, so
 * the assertions do not depend on the wording of the translations.
 */
using FerramentaSuporte.Models;
using FerramentaSuporte.Services;

namespace FerramentaSuporte.Tests;

public class OperationResultTests
{
    [Fact]
    public void Resumo_SucessoNadaAFazerEFalha()
    {
        var sucesso = new OperationResult();
        sucesso.AddNote("nota");
        // A note alone does not change the outcome. An affected item is what makes NothingToDo
        // false.
        sucesso.AddAffected("Margins.sys");
        Assert.True(sucesso.Success);
        Assert.False(sucesso.NothingToDo);
        var texto = sucesso.BuildSummary("Operação X");
        Assert.StartsWith("Operação X", texto);
        Assert.Contains("nota", texto);
        // The count of affected items, here 1, is passed to the translation as a format argument.
        Assert.Contains(L10n.T("Result.Items", 1), texto);
        Assert.Contains("Margins.sys", texto);
        Assert.EndsWith(L10n.T("Result.Conclusion.Success"), texto);

        var nada = new OperationResult();
        nada.AddNote("não existia");
        // Only a note, with no affected item and no error, makes NothingToDo true.
        Assert.True(nada.NothingToDo);
        Assert.EndsWith(L10n.T("Result.Nothing"), nada.BuildSummary("Op"));

        var falha = new OperationResult();
        falha.AddAffected("a");
        falha.AddError("acesso negado");
        // One error turns Success false. NothingToDo stays false because an item was affected.
        Assert.False(falha.Success);
        Assert.False(falha.NothingToDo);
        var textoFalha = falha.BuildSummary("Op");
        Assert.Contains(L10n.T("Result.Failures", 1), textoFalha);
        Assert.EndsWith(L10n.T("Result.Conclusion.Failure"), textoFalha);
    }

    [Fact]
    public void Merge_PrefixaCadaLinhaComORotulo()
    {
        var etapa = new OperationResult();
        etapa.AddNote("n");
        etapa.AddAffected("item");
        etapa.AddError("erro");

        var total = new OperationResult();
        // Merge copies the step's notes, affected items and errors and puts "Etapa 1: " in front
        // of each.
        total.Merge(etapa, "Etapa 1");

        Assert.Equal(["Etapa 1: erro"], total.Errors);
        var texto = total.BuildSummary("Op");
        Assert.Contains("Etapa 1: n", texto);
        Assert.Contains("Etapa 1: item", texto);
    }
}
