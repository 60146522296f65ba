/*
 * Gathers system and hardware data from WMI, the registry and DriveInfo into one SystemInfo, then
 * grades that data against fixed minimum requirements. Collect runs each section inside Parte,
 * which logs and swallows any exception, so a failing query stops only its own section while the
 * others still fill in. Consultar streams WMI rows lazily and disposes the searcher and the result
 * set when enumeration ends. Evaluate reads only the SystemInfo it is given and turns each value
 * into a RequirementCheck through the Limite thresholds and the Numerico and Esperado formatters.
 */
using System.IO;
using System.Management;
using FerramentaSuporte.Models;
using Microsoft.Win32;

namespace FerramentaSuporte.Services;

/// <summary>
/// Dados do computador (WMI e registro) e a verificação dos requisitos mínimos do Zentato.
/// Cada parte da coleta tem o próprio try: uma falha deixa só aquela parte em "—".
/// </summary>
public static class SystemInfoService
{
    /// <summary>
    /// Os limites dos requisitos: a partir de <c>Ok</c> está ok; a partir de <c>Aviso</c>, atenção;
    /// abaixo, falha (ao contrário quando menor é melhor).
    /// </summary>
    private sealed record Limite(double Ok, double Aviso, bool MenorEMelhor = false)
    {
        /// <summary>
        /// Tests the Ok bound first, then Aviso, and both bounds are inclusive. For RamGb (16, 8),
        /// 16 gives Ok, 12 gives Warning and 7.9 gives Fail. For the driver age (12, 24, lower is
        /// better), 12 months gives Ok, 18 gives Warning and 25 gives Fail.
        /// </summary>
        public RequirementStatus Julgar(double valor) => MenorEMelhor
            ? valor <= Ok ? RequirementStatus.Ok : valor <= Aviso ? RequirementStatus.Warning : RequirementStatus.Fail
            : valor >= Ok ? RequirementStatus.Ok : valor >= Aviso ? RequirementStatus.Warning : RequirementStatus.Fail;
    }

    /// <summary>
    /// Ok is also the figure printed as the expected value, so changing it changes both the grading
    /// and the report text.
    /// </summary>
    private static readonly Limite NucleosCpu = new(4, 2);
    private static readonly Limite ClockCpuGhz = new(2.5, 2.0);
    private static readonly Limite RamGb = new(16, 8);
    private static readonly Limite VramGb = new(4, 2);
    /// <summary>
    /// This age is in months and is derived in Evaluate from the driver date. MenorEMelhor flips
    /// both comparisons, and it also makes Esperado write "até" instead of "a partir de".
    /// </summary>
    private static readonly Limite IdadeDriverMeses = new(12, 24, MenorEMelhor: true);
    private static readonly Limite DiscoLivreGb = new(20, 10);

    public static SystemInfo Collect()
    {
        var info = new SystemInfo();
        // Each row overwrites the same fields, so if several rows came back, the last one would
        // win.
        Parte("sistema operacional", () =>
        {
            foreach (var os in Consultar("SELECT Caption, BuildNumber, OSArchitecture, TotalVisibleMemorySize, FreePhysicalMemory FROM Win32_OperatingSystem"))
            {
                info.OsName = os["Caption"]?.ToString()?.Trim() ?? "—";
                info.OsBuild = os["BuildNumber"]?.ToString() ?? "—";
                info.Architecture = os["OSArchitecture"]?.ToString() ?? "—";
                // Both memory properties are in kilobytes, so dividing twice by 1024 gives GB:
                // 16,777,216 KB becomes 16.0. Used memory is not queried; it is computed as total
                // minus free.
                info.RamTotalGb = Convert.ToDouble(os["TotalVisibleMemorySize"]) / 1024 / 1024;
                info.RamFreeGb = Convert.ToDouble(os["FreePhysicalMemory"]) / 1024 / 1024;
                info.RamUsedGb = info.RamTotalGb - info.RamFreeGb;
            }
        });
        Parte("processador", () =>
        {
            // Take(1) keeps only the first processor, so on a machine with several sockets the
            // cores and clock describe one socket. MaxClockSpeed is in MHz, so 2900 becomes 2.9
            // GHz.
            foreach (var cpu in Consultar("SELECT Name, NumberOfCores, MaxClockSpeed FROM Win32_Processor").Take(1))
            {
                info.CpuName = cpu["Name"]?.ToString()?.Trim() ?? "—";
                info.CpuCores = Convert.ToInt32(cpu["NumberOfCores"]);
                info.CpuClockGhz = Convert.ToDouble(cpu["MaxClockSpeed"]) / 1000;
            }
        });
        Parte("placas de vídeo", () =>
        {
            foreach (var gpu in Consultar("SELECT Name, AdapterRAM, DriverVersion, DriverDate FROM Win32_VideoController"))
            {
                // A DriverDate that is not a string leaves the date null, and Evaluate then
                // reports an unknown driver age with Warning. An exception here ends the section
                // in Parte, but cards already added stay in the list.
                DateTime? data = gpu["DriverDate"] is string raw ? ManagementDateTimeConverter.ToDateTime(raw) : null;
                // AdapterRAM is in bytes, and a missing value counts as 0. For example,
                // 4,294,967,296 bytes divides down to 4 GB.
                info.Gpus.Add(new GpuInfo
                {
                    Name = gpu["Name"]?.ToString()?.Trim() ?? "—",
                    VramGb = Convert.ToDouble(gpu["AdapterRAM"] ?? 0) / 1024 / 1024 / 1024,
                    Driver = gpu["DriverVersion"]?.ToString() ?? "—",
                    DriverDate = data?.ToString("dd/MM/yyyy") ?? "—",
                    DriverDateValue = data,
                });
            }
        });
        Parte("discos", () =>
        {
            // The disk-type map is built once, before the drive loop, and looked up by letter. If
            // the map came back empty, every disk gets "—" as its Kind.
            var tipos = TiposDeDisco();
            // Only fixed drives that report ready are listed, so removable, network and optical
            // drives never reach the free-space check.
            foreach (var drive in DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Fixed && d.IsReady))
            {
                // A drive name such as "C:\" becomes "C:". That is the same form used for the keys
                // in TiposDeDisco and compared with %SystemDrive% in Evaluate.
                var letra = drive.Name.TrimEnd('\\');
                info.Disks.Add(new DiskInfo
                {
                    Letter = letra,
                    TotalGb = drive.TotalSize / 1024d / 1024 / 1024,
                    FreeGb = drive.AvailableFreeSpace / 1024d / 1024 / 1024,
                    Kind = tipos.GetValueOrDefault(letra, "—"),
                });
            }
        });
        Parte(".NET Framework", () =>
        {
            using var ndp = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full");
            if (ndp?.GetValue("Release") is int release)
            {
                // The thresholds are tested from the highest down, so the first one the Release
                // value meets names the version. For example, 528100 is below 533320 but at least
                // 528040, which gives "4.8". If the key is missing or Release is not an integer,
                // DotNetFramework is not set here.
                info.DotNetFramework = release >= 533320 ? "4.8.1" : release >= 528040 ? "4.8"
                    : release >= 461808 ? "4.7.2" : release >= 461308 ? "4.7.1" : release >= 460798 ? "4.7" : "4.6.2 ou anterior";
            }
        });
        return info;
    }

    /// <summary>Os requisitos mínimos, com o valor do computador e o que se espera.</summary>
    public static IReadOnlyList<RequirementCheck> Evaluate(SystemInfo info)
    {
        var checks = new List<RequirementCheck>
        {
            new()
            {
                // The check passes when the text contains "64", so "64 bits" and "64-bit" both
                // count, and any text without "64" fails.
                Name = "Sistema operacional 64 bits", Expected = "64 bits", CurrentValue = info.Architecture,
                Status = info.Architecture.Contains("64") ? RequirementStatus.Ok : RequirementStatus.Fail,
            },
            Numerico("Núcleos do processador", info.CpuCores, NucleosCpu, "0", ""),
            Numerico("Clock do processador", info.CpuClockGhz, ClockCpuGhz, "0.0", " GHz"),
            Numerico("Memória RAM", info.RamTotalGb, RamGb, "0", " GB"),
        };

        var gpu = info.PrimaryGpu;
        // A machine with no card fails. A card that SystemInfo does not mark as dedicated only
        // warns.
        checks.Add(new RequirementCheck
        {
            Name = "Placa de vídeo dedicada", Expected = "Dedicada (NVIDIA, AMD Radeon)", CurrentValue = gpu?.Name ?? "Nenhuma",
            Status = gpu is null ? RequirementStatus.Fail : gpu.IsDedicated ? RequirementStatus.Ok : RequirementStatus.Warning,
        });
        checks.Add(Numerico("Memória de vídeo", info.GpuVramGb, VramGb, "0", " GB"));

        // The age in months is the days since the driver date divided by 30.44. A driver dated 365
        // days ago is about 11.99 months, which is inside the Ok bound. With no date, the check
        // warns rather than fails.
        var idade = info.GpuDriverDateValue is { } data ? (DateTime.Now - data).TotalDays / 30.44 : (double?)null;
        checks.Add(idade is null
            ? new RequirementCheck
            {
                Name = "Idade do driver de vídeo", Expected = Esperado(IdadeDriverMeses, "0", " meses"),
                CurrentValue = "—", Status = RequirementStatus.Warning,
            }
            : Numerico("Idade do driver de vídeo", idade.Value, IdadeDriverMeses, "0", " meses"));

        // The system disk is found by matching %SystemDrive%, or "C:" when that variable is
        // missing, against the letters gathered in Collect. If no collected disk matches, this
        // check fails rather than warns.
        var unidade = Environment.GetEnvironmentVariable("SystemDrive") ?? "C:";
        var disco = info.Disks.FirstOrDefault(d => d.Letter.Equals(unidade, StringComparison.OrdinalIgnoreCase));
        checks.Add(disco is null
            ? new RequirementCheck
            {
                Name = "Espaço livre no disco do sistema", Expected = Esperado(DiscoLivreGb, "0", " GB"),
                CurrentValue = "—", Status = RequirementStatus.Fail,
            }
            : Numerico("Espaço livre no disco do sistema", disco.FreeGb, DiscoLivreGb, "0", " GB"));
        return checks;
    }

    /// <summary>
    /// The value and the expected text use the same format, so a reading can look as if it met the
    /// bound. A reading of 2.46 GHz prints as "2.5 GHz", yet Julgar grades the unrounded 2.46 as
    /// Warning.
    /// </summary>
    private static RequirementCheck Numerico(string nome, double valor, Limite limite, string formato, string unidade) => new()
    {
        Name = nome,
        Expected = Esperado(limite, formato, unidade),
        CurrentValue = valor.ToString(formato) + unidade,
        Status = limite.Julgar(valor),
    };

    /// <summary>
    /// Only the Ok bound is shown; the Aviso bound never appears in the expected text.
    /// </summary>
    private static string Esperado(Limite limite, string formato, string unidade) =>
        (limite.MenorEMelhor ? "até " : "a partir de ") + limite.Ok.ToString(formato) + unidade;

    /// <summary>
    /// Every exception is logged by its message and then swallowed, so Collect always returns. The
    /// part name only labels the log line.
    /// </summary>
    private static void Parte(string nome, Action coletar)
    {
        try
        {
            coletar();
        }
        catch (Exception ex)
        {
            AppLogger.Error($"Informações do sistema: falha ao ler {nome} — {ex.Message}");
        }
    }

    /// <summary>
    /// The query runs only when the caller starts enumerating. The searcher and the collection are
    /// disposed when enumeration completes or is abandoned, for example after Take(1).
    /// </summary>
    private static IEnumerable<ManagementBaseObject> Consultar(string wql, string escopo = @"root\cimv2")
    {
        using var searcher = new ManagementObjectSearcher(escopo, wql);
        using var itens = searcher.Get();
        foreach (var item in itens) yield return item;
    }

    /// <summary>SSD ou HDD de cada letra de unidade (partições → discos físicos).</summary>
    private static Dictionary<string, string> TiposDeDisco()
    {
        // Keys ignore case, so "c:" and "C:" find the same entry.
        var tipos = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            const string storage = @"root\Microsoft\Windows\Storage";
            // These classes live in the Storage namespace rather than root\cimv2. MediaType 3, 4
            // and 5 map to the listed labels, and any other value maps to "—". A duplicate
            // DeviceId makes ToDictionary throw, and the catch then leaves the map empty.
            var midia = Consultar("SELECT DeviceId, MediaType FROM MSFT_PhysicalDisk", storage)
                .ToDictionary(d => d["DeviceId"]?.ToString() ?? "", d => Convert.ToInt32(d["MediaType"]) switch
                {
                    3 => "HDD",
                    4 => "SSD",
                    5 => "SCM",
                    _ => "—",
                });
            foreach (var part in Consultar("SELECT DriveLetter, DiskNumber FROM MSFT_Partition", storage))
            {
                // Partitions are joined to disks by comparing DiskNumber with DeviceId as text.
                // Partitions with no letter report '\0' and are skipped. A later partition with
                // the same letter overwrites an earlier one.
                if (part["DriveLetter"] is char letra && letra != '\0'
                    && midia.TryGetValue(part["DiskNumber"]?.ToString() ?? "", out var tipo))
                    tipos[$"{letra}:"] = tipo;
            }
        }
        catch (Exception ex)
        {
            AppLogger.Error($"Informações do sistema: falha ao ler o tipo dos discos — {ex.Message}");
        }
        return tipos;
    }
}
