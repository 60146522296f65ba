/*
 * Checks how the machine is judged against the requirements, how the text report is assembled, how
 * a security scan becomes an operation result and report lines, and how the update check behaves.
 * Maquina builds a baseline machine that passes every requirement, and each parameter changes one
 * factor so a test can single out one check. The update test edits the appsettings.json copy in
 * the output folder between calls and restores it in a finally block.
 */
using System.Text.Json.Nodes;
using FerramentaSuporte.Models;
using FerramentaSuporte.Services;

namespace FerramentaSuporte.Tests;

/// <summary>Requisitos, relatório, verificação de segurança e checagem de atualização.</summary>
public class SistemaTests
{
    /// <summary>
    /// The baseline has 32 GB RAM, one named GPU with a driver dated two months back, and one SSD;
    /// comGpu false leaves the GPU list empty.
    /// </summary>
    private static SystemInfo Maquina(double ramGb = 32, string gpu = "NVIDIA GeForce RTX 3060", bool comGpu = true)
    {
        var info = new SystemInfo
        {
            OsName = "Windows 11 Pro", OsBuild = "22631", Architecture = "64 bits",
            CpuName = "Intel Core i7", CpuCores = 8, CpuClockGhz = 3.6, RamTotalGb = ramGb,
        };
        // The driver date is relative to DateTime.Now, so the baseline does not age into a failing
        // driver.
        if (comGpu) info.Gpus.Add(new GpuInfo { Name = gpu, VramGb = 8, DriverDate = "01/11/2026", DriverDateValue = DateTime.Now.AddMonths(-2) });
        info.Disks.Add(new DiskInfo { Letter = "C:", TotalGb = 500, FreeGb = 200, Kind = "SSD" });
        return info;
    }

    /// <summary>
    /// Single throws unless exactly one check name contains the substring, so each fragment passed
    /// in must match exactly one requirement.
    /// </summary>
    private static RequirementStatus Status(SystemInfo info, string nome) =>
        SystemInfoService.Evaluate(info).Single(c => c.Name.Contains(nome)).Status;

    [Fact]
    public void Requisitos_MaquinaBoaPassa_AbaixoDoLimiteAvisaOuFalha()
    {
        Assert.All(SystemInfoService.Evaluate(Maquina()), c => Assert.Equal(RequirementStatus.Ok, c.Status));

        // 32 GB passes, 8 GB only warns and 4 GB fails, which places the RAM thresholds between
        // these values.
        Assert.Equal(RequirementStatus.Warning, Status(Maquina(ramGb: 8), "RAM"));
        Assert.Equal(RequirementStatus.Fail, Status(Maquina(ramGb: 4), "RAM"));

        var velha = Maquina();
        // Only the driver date moves, three years back, so only the driver check should change.
        velha.Gpus[0].DriverDateValue = DateTime.Now.AddYears(-3);
        Assert.Equal(RequirementStatus.Fail, Status(velha, "driver"));
    }

    [Fact]
    public void Requisitos_SemPlacaOuPlacaIntegrada_SaoJulgadas()
    {
        // With no GPU at all the dedicated-card check fails, while the driver check only warns.
        Assert.Equal(RequirementStatus.Fail, Status(Maquina(comGpu: false), "dedicada"));
        Assert.Equal(RequirementStatus.Warning, Status(Maquina(comGpu: false), "driver"));
        Assert.Equal(RequirementStatus.Warning, Status(Maquina(gpu: "Intel(R) UHD Graphics 630"), "dedicada"));
    }

    /// <summary>
    /// Either both lists are empty or each holds one entry, so one flag covers the clean and the
    /// flagged case.
    /// </summary>
    private static SecurityScan Varredura(bool comAchados) => new()
    {
        Antiviruses = comAchados
            ? [new AntivirusProduct { Name = "Windows Defender", ProductState = 0x061100, RealTimeEnabled = true, UpToDate = true }]
            : [],
        Unwanted = comAchados
            ? [new UnwantedProgram { DisplayName = "WebAdvisor by McAfee", Version = "4.1", MatchedTerm = "McafeeWebAdvisor" }]
            : [],
        Warnings = [],
    };

    [Fact]
    public void Relatorio_TemCadaSecao_ESegurancaSoDepoisDaVarredura()
    {
        // A null scan must leave out the security section while the other sections still appear.
        var sem = SystemReportBuilder.Build(Maquina(), null);
        foreach (var secao in new[] { "--- Sistema ---", "--- Processador ---", "--- Memória RAM ---", "--- Placas de vídeo ---", "--- Discos ---", "--- Requisitos mínimos ---" })
            Assert.Contains(secao, sem);
        Assert.Contains("NVIDIA GeForce RTX 3060", sem);
        Assert.DoesNotContain("--- Segurança ---", sem);

        var com = SystemReportBuilder.Build(Maquina(), Varredura(comAchados: true));
        Assert.Contains("--- Segurança ---", com);
        Assert.Contains("Windows Defender | tempo real: ligada", com);
        Assert.Contains("WebAdvisor by McAfee | versão 4.1", com);
    }

    [Fact]
    public void Seguranca_ResultadoELinhas_ComESemAchados()
    {
        var limpa = Varredura(comAchados: false);
        // A clean scan counts as nothing to do, and its summary says that no antivirus is
        // registered.
        var resultado = SecurityScanService.ToOperationResult(limpa);
        Assert.True(resultado.NothingToDo);
        Assert.Contains("Nenhum antivírus registrado", resultado.BuildSummary("op"));
        Assert.Equal(["--- Segurança ---", "Antivírus.: nenhum registrado na Central de Segurança",
            "Conflitos.: nenhum aplicativo da lista monitorada instalado"], SecurityScanService.ReportLines(limpa));

        // Findings still give Success true, yet NothingToDo false, because there is something to
        // report.
        var suja = SecurityScanService.ToOperationResult(Varredura(comAchados: true));
        Assert.True(suja.Success);
        Assert.False(suja.NothingToDo);
        Assert.Contains("WebAdvisor by McAfee   (versão 4.1)", suja.BuildSummary("op"));
    }

    [Fact]
    public async Task Atualizacao_OfereceVersaoNovaDoFeed_NadaNaMesmaVersao_DesligadaSemHttps()
    {
        var config = Path.Combine(AppContext.BaseDirectory, "appsettings.json");
        var original = File.ReadAllText(config);
        void Feed(string url)
        {
            // Comments are skipped when parsing; ToJsonString writes them out dropped, so only the
            // saved original text can bring the file back.
            var json = JsonNode.Parse(original, documentOptions: new() { CommentHandling = System.Text.Json.JsonCommentHandling.Skip })!;
            json["Update"]!["FeedBaseUrl"] = url;
            File.WriteAllText(config, json.ToJsonString());
        }
        try
        {
            var info = await UpdateService.CheckAsync();
            Assert.NotNull(info);
            Assert.Equal("1.1.0", info.NewVersionRaw);
            Assert.Equal(new Version(1, 0, 0, 0), info.CurrentVersion);

            Feed("https://localhost:5443/feed/mesma-versao");
            Assert.Null(await UpdateService.CheckAsync());

            // A plain http URL disables the check: the result is null and the reason is the last
            // log line.
            Feed("http://localhost:5443/feed");
            Assert.Null(await UpdateService.CheckAsync());
            Assert.Contains("FeedBaseUrl precisa ser HTTPS", File.ReadLines(AppLogger.LogFile).Last());
        }
        finally
        {
            // Restored even when an assertion fails, so later tests read the original config.
            File.WriteAllText(config, original);
        }
    }
}
