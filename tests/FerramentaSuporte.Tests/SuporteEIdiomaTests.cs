/*
 * Checks that support codes are accepted only for the current time window and its neighbours, and
 * that a saved language override applies on Initialize while an unsupported code is ignored.
 */
using FerramentaSuporte.Services;

namespace FerramentaSuporte.Tests;

public class SuporteEIdiomaTests
{
    [Fact]
    public void CodigoDeSuporte_AceitaAJanelaAtualEAsVizinhas_ERecusaOResto()
    {
        // Offsets of two hours from the window start are treated as the neighbouring windows.
        var atual = SupportCodeService.WindowStartOf(DateTime.Now);
        Assert.True(SupportCodeService.Validate(SupportCodeService.GenerateForToday()));
        // Surrounding spaces are tolerated.
        Assert.True(SupportCodeService.Validate(" " + SupportCodeService.GenerateForWindow(atual.AddHours(-2)) + " "));
        Assert.True(SupportCodeService.Validate(SupportCodeService.GenerateForWindow(atual.AddHours(2))));

        var longe = SupportCodeService.GenerateForWindow(atual.AddHours(6));
        var vizinhos = new[] { -2, 0, 2 }.Select(h => SupportCodeService.GenerateForWindow(atual.AddHours(h)));
        // A code six hours away can match a neighbour's code, so rejection is only asserted when
        // it differs.
        if (!vizinhos.Contains(longe)) Assert.False(SupportCodeService.Validate(longe));
        Assert.False(SupportCodeService.Validate(""));
        Assert.False(SupportCodeService.Validate("   "));
        Assert.False(SupportCodeService.Validate(null));
        Assert.False(SupportCodeService.Validate(SupportCodeService.GenerateForToday() + "0"));
    }

    [Fact]
    public void Idioma_OverrideSalvoValeNoInitialize_CodigoNaoSuportadoNaoMudaNada()
    {
        L10n.SetOverride(L10n.En);
        // "de" is not supported, so the En override stays in place.
        L10n.SetOverride("de");
        L10n.Initialize();
        Assert.Equal(L10n.En, L10n.Current);
        Assert.Equal("Close", L10n.T("Result.Close"));
        Assert.Equal("Items processed (3):", L10n.T("Result.Items", 3));
        // A missing key is returned as is.
        Assert.Equal("Chave.Que.Nao.Existe", L10n.T("Chave.Que.Nao.Existe"));

        L10n.SetOverride(L10n.Es);
        L10n.Initialize();
        Assert.Equal(L10n.Es, L10n.Current);

        // Ends back on Portuguese so later tests see that language.
        L10n.SetOverride(L10n.Pt);
        L10n.Initialize();
        Assert.Equal("Fechar", L10n.T("Result.Close"));
    }
}
