/*
 * Covers filtering and paging of subscription contracts, discovery of .sys license files,
 * serial-number queries and product-code lookup, all through the signed-in session. Sign-in state
 * is static, so Dispose signs out after each test. Contratos fails the test with the error key as
 * its message whenever a contract query does not succeed.
 */
using FerramentaSuporte.Models;
using FerramentaSuporte.Services;
using static FerramentaSuporte.Tests.Ambiente;

namespace FerramentaSuporte.Tests;

/// <summary>Assinaturas, números de série e códigos de produto, contra o stand-in.</summary>
public class PortalTests : IDisposable
{
    public void Dispose() => ObvitecSession.SignOut();

    private static async Task<SubscriptionPage> Contratos(SubscriptionFilter filtro)
    {
        var result = await SubscriptionsApiClient.GetContractsAsync(filtro);
        // The error key is passed as the message, so a failed query shows its reason.
        Assert.True(result.Success, result.ErrorKey);
        return result.Value;
    }

    [Fact]
    public async Task Assinaturas_FiltraPorSerieEStatus_EPagina()
    {
        await Sessao.EntrarAsync(Sessao.Ana);

        // The serial filter " zt-10 " is trimmed and matched without regard to case as a prefix,
        // and 3 contracts start with "ZT-10".
        var porSerie = await Contratos(new SubscriptionFilter { SerialNumber = " zt-10 ", Take = 20 });
        Assert.Equal(3, porSerie.Total);
        Assert.All(porSerie.Contracts, c => Assert.StartsWith("ZT-10", c.EffectiveSerialNumber));

        // Asking for two statuses returns exactly the two contracts that have either one.
        var porStatus = await Contratos(new SubscriptionFilter { Statuses = [ContractStatus.Expired, ContractStatus.Cancelled], Take = 20 });
        Assert.Equal(["ZT-2001-CCCC", "ZT-2002-DDDD"], porStatus.Contracts.Select(c => c.SerialNumber));
        Assert.Equal(LicenseStatusDescription.ActiveAndSubscriptionExpired, porStatus.Contracts[0].License!.StatusDescription);
        Assert.Equal("Zentato Loja", porStatus.Contracts[0].ProductName);

        var pagina = await Contratos(new SubscriptionFilter { Skip = 1, Take = 2 });
        // Total counts all 5 contracts no matter the paging. Skip 1 and Take 2 return the second
        // and third, with ids 2 and 3.
        Assert.Equal(5, pagina.Total);
        Assert.Equal([2, 3], pagina.Contracts.Select(c => c.Id));
    }

    [Fact]
    public async Task Assinaturas_LoginSemConta_NoAccount()
    {
        await Sessao.EntrarAsync(Sessao.Carla);
        // A user signed in without an account gets NoAccount instead of an empty list.
        Assert.Equal("Api.Error.NoAccount", (await SubscriptionsApiClient.GetContractsAsync(new SubscriptionFilter { Take = 20 })).ErrorKey);
    }

    [Fact]
    public async Task Licencas_AchaOsSysDasInstalacoesEDaRaiz_EConsultaOSerial()
    {
        var casa = NovaInstalacao("Zentato Casa");
        var raiz = Path.GetDirectoryName(casa.ProgramDataPath)!;
        // This installation has ProductCode 15 set in advance, and its .sys file name is not a
        // number.
        var loja = new ZentatoInstallation { Name = "Zentato Loja", ProgramDataPath = Directory.CreateDirectory(Path.Combine(raiz, "Zentato Loja")).FullName, ProductCode = 15 };
        Escrever(Path.Combine(casa.ProgramDataPath, "License", "12.sys"),
            "serialNumber=ZT-1001-AAAA\nexpirationDate=10-01-2027\ndistributionEdition=Profissional\n");
        Escrever(Path.Combine(loja.ProgramDataPath, "License", "loja.sys"), "conteúdo que não é chave=valor de licença");
        // Production.sys sits in the shared root and belongs to no installation.
        Escrever(Path.Combine(raiz, "Production.sys"));

        var files = SysLicenseLocator.Discover([casa, loja]);

        Assert.Equal(["12.sys", "loja.sys", "Production.sys"], files.Select(f => f.FileName));
        // The code 12 comes from the name "12.sys", 15 comes from the installation, and the root
        // file has none.
        Assert.Equal([12, 15, (int?)null], files.Select(f => f.ProductCode));
        Assert.Equal(["Zentato Casa", "Zentato Loja", null], files.Select(f => f.InstallationName));

        // A query made before sign-in fails with NotSignedIn.
        Assert.Equal("Serial.Error.NotSignedIn", (await SerialNumberApiClient.QueryAsync(files)).ErrorKey);
        await Sessao.EntrarAsync();
        // Only the two installation files are sent, and Production.sys is dropped.
        var result = await SerialNumberApiClient.QueryAsync(files.Take(2).ToList());

        Assert.True(result.Success, result.ErrorKey + " " + result.Detail);
        var casaEntry = Assert.Single(result.Entries, e => e.FileName == "12.sys");
        Assert.True(casaEntry.Success);
        Assert.Equal("ZT-1001-AAAA", casaEntry.SerialNumber);
        Assert.Equal("10-01-2027", casaEntry.ExpirationDate);
        Assert.Equal("Zentato Casa", casaEntry.InstallationName);
        var lojaEntry = Assert.Single(result.Entries, e => e.FileName == "loja.sys");
        Assert.False(lojaEntry.Success);
        // The unreadable content fails only this entry. The query as a whole still succeeds, and
        // the entry keeps the installation's code.
        Assert.Equal(15, lojaEntry.ProductCode);
    }

    [Fact]
    public async Task Licencas_ArquivosDemais_OuSoArquivosGrandes_Recusam()
    {
        await Sessao.EntrarAsync();
        var pasta = NovaPasta();
        var demais = Enumerable.Range(1, 65)
            .Select(i => new SysLicenseFile { Path = Path.Combine(pasta, $"{i}.sys"), FileName = $"{i}.sys", SizeBytes = 10 })
            .ToList();
        // None of these 65 files exists on disk, yet the expected key is TooManyFiles, so the
        // count alone rejects the call.
        Assert.Equal("Serial.Error.TooManyFiles", (await SerialNumberApiClient.QueryAsync(demais)).ErrorKey);

        var grande = Escrever(Path.Combine(pasta, "grande.sys"), new string('x', 300 * 1024));
        var soGrande = new SysLicenseFile { Path = grande, FileName = "grande.sys", SizeBytes = 300 * 1024 };
        // 300 × 1024 = 307200 bytes. With the only file this large, nothing is left to read, which
        // gives NoReadableFiles.
        Assert.Equal("Serial.Error.NoReadableFiles", (await SerialNumberApiClient.QueryAsync([soGrande])).ErrorKey);
    }

    [Fact]
    public async Task CodigosDeProduto_PreencheOsQueOPortalConhece()
    {
        await Sessao.EntrarAsync();
        var loja = new ZentatoInstallation { Name = "Zentato Loja", ProgramDataPath = NovaPasta() };
        var outra = new ZentatoInstallation { Name = "Outra Biblioteca", ProgramDataPath = NovaPasta() };

        // The call returns true because one code was filled in. The later call with only the
        // unknown name returns false and leaves that installation's code null.
        Assert.True(await ZentatoLocator.ResolveMissingProductCodesAsync([loja, outra], CancellationToken.None));
        Assert.Equal(15, loja.ProductCode);
        Assert.Null(outra.ProductCode);
        Assert.False(await ZentatoLocator.ResolveMissingProductCodesAsync([outra], CancellationToken.None));
    }
}
