/*
 * Mutable containers for machine details. SystemInfo holds CPU, memory, OS and .NET text plus
 * lists of GPUs and disks, and derives all its GPU properties from a single primary GPU.
 * RequirementCheck pairs a requirement name with its current and expected text and a status.
 */
namespace FerramentaSuporte.Models;

public sealed class SystemInfo
{
    public int CpuCores { get; set; }
    public double CpuClockGhz { get; set; }
    public double RamTotalGb { get; set; }
    public double RamUsedGb { get; set; }
    public double RamFreeGb { get; set; }
    public string CpuName { get; set; } = "—";
    public List<GpuInfo> Gpus { get; } = new();

    /// <summary>
    /// GPUs judged dedicated come first, then larger VRAM, so a dedicated 1 GB card ranks above an
    /// integrated 2 GB one.
    /// </summary>
    public IEnumerable<GpuInfo> GpusOrdered =>
        Gpus.OrderByDescending(g => g.IsDedicated).ThenByDescending(g => g.VramGb);
    /// <summary>
    /// An empty Gpus list leaves this null, and the GPU properties below fall back to "—", 0 or
    /// null.
    /// </summary>
    public GpuInfo? PrimaryGpu => GpusOrdered.FirstOrDefault();
    public string GpuName => PrimaryGpu?.Name ?? "—";
    public double GpuVramGb => PrimaryGpu?.VramGb ?? 0;
    public string GpuDriver => PrimaryGpu?.Driver ?? "—";
    public string GpuDriverDate => PrimaryGpu?.DriverDate ?? "—";
    public DateTime? GpuDriverDateValue => PrimaryGpu?.DriverDateValue;
    public string DotNetFramework { get; set; } = "—";
    public string OsName { get; set; } = "—";
    public string OsBuild { get; set; } = "—";
    public string Architecture { get; set; } = "—";
    public List<DiskInfo> Disks { get; } = new();
}

public sealed class DiskInfo
{
    public string Letter { get; set; } = "—";
    public double TotalGb { get; set; }
    public double FreeGb { get; set; }
    public string Kind { get; set; } = "—";
}

public sealed class GpuInfo
{
    public string Name { get; set; } = "—";
    public double VramGb { get; set; }
    public string Driver { get; set; } = "—";
    public string DriverDate { get; set; } = "—";
    public DateTime? DriverDateValue { get; set; }
    public bool IsDedicated
    {
        get
        {
            var name = Name.ToUpperInvariant();
            // The checks run in order, so NVIDIA-family names win even if they also contain
            // "INTEL".
            if (name.Contains("NVIDIA") || name.Contains("GEFORCE") || name.Contains("QUADRO") ||
                name.Contains("RTX") || name.Contains("TITAN")) return true;
            if (name.Contains("INTEL") || name.Contains("MICROSOFT BASIC") ||
                name.Contains("BASIC RENDER") || name.Contains("BASIC DISPLAY")) return false;
            // Radeon or FirePro count as dedicated only without "GRAPHICS", so "Radeon Graphics"
            // is false, as is any unmatched name.
            return (name.Contains("RADEON") || name.Contains("FIREPRO")) && !name.Contains("GRAPHICS");
        }
    }
}

public sealed class RequirementCheck
{
    public required string Name { get; init; }
    public required string CurrentValue { get; init; }
    public required string Expected { get; init; }
    public RequirementStatus Status { get; init; }
}
