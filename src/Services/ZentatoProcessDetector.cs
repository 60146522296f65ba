/*
 * Lists the distinct names of running processes whose name starts with the "Zentato" prefix,
 * ignoring case. It disposes every Process object as it goes, and each name appears once however
 * many instances are running.
 */
using System.Diagnostics;

namespace FerramentaSuporte.Services;

/// <summary>Processos do Zentato em execução (nomes que começam com "Zentato").</summary>
public static class ZentatoProcessDetector
{
    public static IReadOnlyList<string> GetRunningZentatoProcessNames()
    {
        var names = new List<string>();
        foreach (var process in Process.GetProcesses())
        {
            using (process)
            {
                if (process.ProcessName.StartsWith("Zentato", StringComparison.OrdinalIgnoreCase))
                    names.Add(process.ProcessName);
            }
        }
        return names.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }
}
