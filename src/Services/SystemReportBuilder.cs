/*
 * Builds the exported text report as a fixed sequence of sections from a SystemInfo that has
 * already been collected. It re-runs SystemInfoService.Evaluate to list the requirement results,
 * and it appends the security lines only when a scan was passed in. It gathers no data itself, so
 * the caller must run Collect first. Only the timestamp and the machine name are read at build
 * time.
 */
using System.Text;
using FerramentaSuporte.Models;

namespace FerramentaSuporte.Services;

/// <summary>O relatório em texto que "Exportar Relatório" salva, para anexar ao chamado.</summary>
public static class SystemReportBuilder
{
    public static string Build(SystemInfo info, SecurityScan? security)
    {
        var sb = new StringBuilder();
        sb.AppendLine("=== Relatório do computador — Ferramenta de Manutenção ===");
        sb.AppendLine($"Gerado em: {DateTime.Now:dd/MM/yyyy HH:mm:ss}");
        sb.AppendLine($"Computador: {Environment.MachineName}");
        sb.AppendLine();
        sb.AppendLine("--- Sistema ---");
        sb.AppendLine($"Sistema....: {info.OsName} (build {info.OsBuild}, {info.Architecture})");
        sb.AppendLine($".NET Fw....: {info.DotNetFramework}");
        sb.AppendLine();
        sb.AppendLine("--- Processador ---");
        sb.AppendLine($"{info.CpuName} | {info.CpuCores} núcleos | {info.CpuClockGhz:0.0} GHz");
        sb.AppendLine();
        sb.AppendLine("--- Memória RAM ---");
        sb.AppendLine($"Total: {info.RamTotalGb:0.0} GB | em uso: {info.RamUsedGb:0.0} GB | livre: {info.RamFreeGb:0.0} GB");
        sb.AppendLine();
        sb.AppendLine("--- Placas de vídeo ---");
        // The empty-list message is written, but the loop below still runs with nothing to print.
        // Cards are listed in GpusOrdered order, while the requirement checks look only at
        // PrimaryGpu.
        if (info.Gpus.Count == 0) sb.AppendLine("Nenhuma placa de vídeo detectada.");
        foreach (var gpu in info.GpusOrdered)
            sb.AppendLine($"{gpu.Name} | VRAM {gpu.VramGb:0} GB | driver {gpu.Driver} de {gpu.DriverDate}");
        sb.AppendLine();
        sb.AppendLine("--- Discos ---");
        if (info.Disks.Count == 0) sb.AppendLine("Nenhum disco fixo detectado.");
        foreach (var disk in info.Disks)
            sb.AppendLine($"{disk.Letter} | {disk.Kind} | {disk.TotalGb:0} GB total | {disk.FreeGb:0} GB livres");
        sb.AppendLine();
        sb.AppendLine("--- Requisitos mínimos ---");
        // Status prints as its enum name. A 12 GB machine, for example, gives "[Warning] Memória
        // RAM: 12 GB (esperado a partir de 16 GB)".
        foreach (var check in SystemInfoService.Evaluate(info))
            sb.AppendLine($"[{check.Status}] {check.Name}: {check.CurrentValue} (esperado {check.Expected})");

        if (security is not null)
        {
            sb.AppendLine();
            foreach (var line in SecurityScanService.ReportLines(security)) sb.AppendLine(line);
        }
        return sb.ToString();
    }
}
