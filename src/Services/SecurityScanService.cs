/*
 * Reads which antivirus products Windows Security Center reports and which installed programs
 * match a fixed watch list, then formats that result in two ways. Scan runs the antivirus query
 * and then the uninstall-registry walk, passing both the same warnings list so a failure in either
 * becomes a message instead of an exception. Each query returns a name-sorted list.
 * ToOperationResult turns the resulting SecurityScan into on-screen notes plus one affected entry
 * per matched program, while ReportLines yields short aligned lines for a ticket report. Matching
 * relies on Normalize, which reduces both watch terms and display names to lowercase ASCII letters
 * and digits.
 */
using System.Globalization;
using System.Management;
using System.Text.RegularExpressions;
using FerramentaSuporte.Models;
using Microsoft.Win32;

namespace FerramentaSuporte.Services;

/// <summary>
/// Inspeção de SEGURANÇA do computador, para a equipe de manutenção: quais antivírus estão
/// ativos e se há programas que não deveriam estar instalados.
/// </summary>
/// <remarks>
/// A ação é puramente de LEITURA. Nada é removido, desativado ou desinstalado — decidir o
/// que fazer com o que for encontrado é sempre da técnica, junto com o cliente. A varredura
/// só consulta a Central de Segurança do Windows (<c>SecurityCenter2</c>, o mesmo registro
/// que alimenta o ícone do antivírus na bandeja do sistema) e a lista de programas instalados
/// do Windows.
/// </remarks>
public static class SecurityScanService
{
    /// <summary>Aplicativos que <b>não</b> devem aparecer na máquina do cliente.</summary>
    /// <remarks>
    /// A confrontação é feita por substring do nome normalizado (sem espaços, hífens,
    /// sublinhados e em minúsculas).
    /// </remarks>
    public static readonly IReadOnlyList<string> WatchedPrograms =
    [
        "Bytefence", "Bitdefender", "Infonaut", "Istartsurf", "Link Wiz", "McafeeWebAdvisor",
        "MalwareBytes", "Phrase Finder", "PlaysTV", "Quick Ref", "Raptr", "SuperClick",
        "SAntivirus", "Segurazo", "TermBlazer", "TermCoach", "WebAdvisor da Mcafee",
        "WordAnchor", "Wordinator", "WordFly", "Warsaw", "WIUKY", "YAC",
    ];

    /// <summary>
    /// Applied after lowercasing, so it strips spaces and punctuation and also any accented or
    /// other non-ASCII letter; "Link Wiz" and "link-wiz" both become "linkwiz".
    /// </summary>
    private static readonly Regex NonAlphanumeric = new("[^a-z0-9]", RegexOptions.Compiled);

    /// <summary>Executa a varredura completa: antivírus instalados e programas monitorados.</summary>
    public static SecurityScan Scan()
    {
        AppLogger.Info("Segurança: iniciando varredura (antivírus + programas monitorados).");
        // Both queries append to this one list and catch their own failures, so Scan can return an
        // empty antivirus list alongside valid program results.
        List<string> warnings = [];
        IReadOnlyList<AntivirusProduct> antiviruses = ListAntiviruses(warnings);
        IReadOnlyList<UnwantedProgram> unwanted = ListUnwantedPrograms(warnings);
        AppLogger.Info($"Segurança: {antiviruses.Count} antivírus, {unwanted.Count} programas monitorados encontrados.");
        return new SecurityScan { Antiviruses = antiviruses, Unwanted = unwanted, Warnings = warnings };
    }

    /// <summary>Converte o resultado em <see cref="OperationResult"/>, para exibir na tela.</summary>
    public static OperationResult ToOperationResult(SecurityScan scan)
    {
        // Everything except matched programs is added as a note; programs go through AddAffected
        // so each match is listed as an affected item.
        OperationResult result = new();

        result.AddNote("Antivírus ativos no computador");
        result.AddNote("──────────────────────────────");
        // An empty list means either Security Center reported nothing or the query failed; in the
        // failure case the cause appears later among the warning notes.
        if (scan.Antiviruses.Count == 0)
        {
            result.AddNote("  Nenhum antivírus registrado na Central de Segurança do Windows.");
        }
        else
        {
            foreach (AntivirusProduct av in scan.Antiviruses)
            {
                result.AddNote($"  • {av.Name}");
                result.AddNote($"      Tempo real: {Describe(av.RealTimeEnabled)}   ·   " +
                               $"Definições: {DescribeUpToDate(av.UpToDate)}");
                // The executable path line is printed only when WMI supplied a non-blank value.
                if (!string.IsNullOrWhiteSpace(av.PathToSignedProductExe))
                {
                    result.AddNote($"      {av.PathToSignedProductExe}");
                }
            }
        }

        result.AddNote(string.Empty);
        result.AddNote("Programas monitorados em Programas e Recursos");
        result.AddNote("─────────────────────────────────────────────");
        if (scan.Unwanted.Count == 0)
        {
            result.AddNote($"  Nenhum dos {WatchedPrograms.Count} aplicativos da lista está instalado.");
        }
        else
        {
            foreach (UnwantedProgram program in scan.Unwanted)
            {
                // Joins only the non-blank parts, so Version "1.2", no publisher and date
                // "15/01/2023" give "versão 1.2  ·  instalado em 15/01/2023"; when all three are
                // missing the string is empty and no parentheses are appended below.
                string version = string.Join("  ·  ", new[]
                {
                    program.Version is null ? null : $"versão {program.Version}",
                    program.Publisher,
                    program.InstallDate is null ? null : $"instalado em {program.InstallDate}",
                }.Where(entry => !string.IsNullOrWhiteSpace(entry)));
                result.AddAffected(program.DisplayName + (version.Length > 0 ? $"   ({version})" : string.Empty));
            }

            result.AddNote($"  {scan.Unwanted.Count} aplicativo(s) da lista de conflito conhecidos " +
                           "estão instalados — avalie a remoção junto com o cliente.");
        }

        // Warnings from both queries come after both sections, each prefixed with a warning sign.
        foreach (string warning in scan.Warnings)
        {
            result.AddNote($"  ⚠ {warning}");
        }

        return result;
    }

    /// <summary>
    /// Linhas curtas do resultado da varredura para o relatório de chamado — uma por antivírus
    /// e a lista de monitorados.
    /// </summary>
    public static IEnumerable<string> ReportLines(SecurityScan scan)
    {
        // Iterator method: nothing runs until the caller enumerates, and each enumeration rebuilds
        // the lines from the scan passed in.
        yield return "--- Segurança ---";

        if (scan.Antiviruses.Count == 0)
        {
            yield return "Antivírus.: nenhum registrado na Central de Segurança";
        }
        else
        {
            bool first = true;
            foreach (AntivirusProduct av in scan.Antiviruses)
            {
                // Only the first item carries the label; later ones get twelve spaces, the width
                // of "Antivírus.: ", so the names line up under each other.
                string label = first ? "Antivírus.: " : "            ";
                first = false;
                yield return $"{label}{av.Name} | tempo real: {Describe(av.RealTimeEnabled)} " +
                             $"| definições: {DescribeUpToDate(av.UpToDate)}";
            }
        }

        if (scan.Unwanted.Count == 0)
        {
            yield return "Conflitos.: nenhum aplicativo da lista monitorada instalado";
        }
        else
        {
            bool first = true;
            foreach (UnwantedProgram program in scan.Unwanted)
            {
                string label = first ? "Conflitos.: " : "            ";
                first = false;
                // Unlike the on-screen view, the report shows only name and version, without
                // publisher or install date.
                yield return label + program.DisplayName +
                             (program.Version is null ? "" : $" | versão {program.Version}");
            }
        }
    }

    /// <summary>
    /// Queries the local SecurityCenter2 WMI namespace and maps each AntiVirusProduct instance that
    /// has a non-blank displayName. Any exception, including one raised partway through the loop,
    /// becomes a warning, and the products already added are still returned.
    /// </summary>
    private static IReadOnlyList<AntivirusProduct> ListAntiviruses(List<string> warnings)
    {
        List<AntivirusProduct> list = [];
        try
        {
            using ManagementObjectSearcher searcher = new(
                new ManagementScope(@"\\.\root\SecurityCenter2"),
                new ObjectQuery("SELECT * FROM AntiVirusProduct"));

            using ManagementObjectCollection products = searcher.Get();
            foreach (ManagementObject product in products)
            {
                // Each ManagementObject is disposed as soon as its properties have been read.
                using (product)
                {
                    string? name = product["displayName"]?.ToString();
                    if (string.IsNullOrWhiteSpace(name))
                    {
                        continue;
                    }

                    // When productState is missing or not convertible, ProductState is stored as 0
                    // but both decoded flags stay null, so the screen and report show "não
                    // informado" rather than a derived state.
                    int? state = ReadInt(product["productState"]);
                    (bool? realTime, bool? upToDate) = DecodeProductState(state);

                    list.Add(new AntivirusProduct
                    {
                        Name = name.Trim(),
                        PathToSignedProductExe = product["pathToSignedProductExe"]?.ToString(),
                        ProductState = state ?? 0,
                        RealTimeEnabled = realTime,
                        UpToDate = upToDate,
                    });
                }
            }
        }
        catch (Exception exception)
        {
            warnings.Add($"Não foi possível consultar a Central de Segurança: {exception.Message}");
            AppLogger.Error($"Segurança: falha ao consultar root\\SecurityCenter2 — {exception}");
        }

        // Sorted by name in the current culture, ignoring case, so the output order does not
        // depend on the order WMI returns.
        return [.. list.OrderBy(a => a.Name, StringComparer.CurrentCultureIgnoreCase)];
    }

    /// <summary>
    /// Interpreta o campo <c>productState</c> do WMI, documentado para SecurityCenter2.
    /// Byte do meio (bits 8 a 15): 0x10 ou 0x11 = proteção em tempo real ativa. O byte
    /// baixo traz o estado das definições: 0 = atualizadas.
    /// </summary>
    private static (bool? RealTime, bool? UpToDate) DecodeProductState(int? state)
    {
        if (state is null)
        {
            return (null, null);
        }

        int value = state.Value;
        // Worked example: state 0x41000 gives middle (0x41000 >> 8) & 0xff = 0x10, so real time is
        // on, and low byte 0x00, so definitions are current; 0x41010 keeps real time on but has
        // low byte 0x10, so definitions count as out of date.
        int middle = (value >> 8) & 0xff;
        int signature = value & 0xff;
        bool realTime = middle is 0x10 or 0x11;
        bool upToDate = signature == 0;
        return (realTime, upToDate);
    }

    /// <summary>
    /// Returns null instead of throwing when the value cannot become an Int32, such as a
    /// non-numeric string or a number outside the int range, so one bad property does not abort the
    /// antivirus loop.
    /// </summary>
    private static int? ReadInt(object? value)
    {
        if (value is null)
        {
            return null;
        }

        try
        {
            return Convert.ToInt32(value);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Walks the four Uninstall locations from UninstallKeys and keeps each entry whose normalized
    /// DisplayName contains a normalized watch term. Terms that normalize to an empty string are
    /// dropped first, since an empty key would be contained in every name. Each location is read in
    /// its own try, so an unreadable one adds a warning and the rest are still checked.
    /// </summary>
    private static IReadOnlyList<UnwantedProgram> ListUnwantedPrograms(List<string> warnings)
    {
        // Termo original → forma normalizada usada na comparação por substring.
        List<(string Term, string Key)> watched = WatchedPrograms
            .Select(term => (Term: term, Key: Normalize(term)))
            .Where(x => x.Key.Length > 0)
            .ToList();

        // Keyed by trimmed display name ignoring case, so a program found under both registry
        // views or both hives is reported once.
        Dictionary<string, UnwantedProgram> found = new(StringComparer.OrdinalIgnoreCase);

        foreach ((RegistryHive hive, string path, RegistryView view) in UninstallKeys())
        {
            try
            {
                using RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, view);
                using RegistryKey? uninstall = baseKey.OpenSubKey(path);
                // A missing Uninstall key, such as one with no per-user entries, is skipped
                // without a warning.
                if (uninstall is null)
                {
                    continue;
                }

                foreach (string subKeyName in uninstall.GetSubKeyNames())
                {
                    using RegistryKey? entry = uninstall.OpenSubKey(subKeyName);
                    string? displayName = entry?.GetValue("DisplayName") as string;
                    if (string.IsNullOrWhiteSpace(displayName))
                    {
                        continue;
                    }

                    // For example, DisplayName "Link-Wiz Toolbar 2.0" becomes "linkwiztoolbar20",
                    // which contains the key "linkwiz"; the first watch term in list order that
                    // matches is recorded as MatchedTerm.
                    string key = Normalize(displayName);
                    (string? term, _) = watched.FirstOrDefault(w => key.Contains(w.Key, StringComparison.Ordinal));
                    // FirstOrDefault on a tuple list yields (null, null) when nothing matches, so
                    // a null term means no watch term occurs in this name.
                    if (term is null)
                    {
                        continue;
                    }

                    // TryAdd keeps the first entry seen for a name, so publisher, version and date
                    // come from the earliest location, in UninstallKeys order, where that name
                    // appears.
                    found.TryAdd(
                        displayName.Trim(),
                        new UnwantedProgram
                        {
                            DisplayName = displayName.Trim(),
                            Publisher = entry?.GetValue("Publisher") as string,
                            Version = entry?.GetValue("DisplayVersion") as string,
                            InstallDate = FormatInstallDate(entry?.GetValue("InstallDate") as string),
                            MatchedTerm = term,
                        });
                }
            }
            catch (Exception exception)
            {
                // Only the exception message is logged here, while the antivirus query logs the
                // whole exception.
                warnings.Add($"Não foi possível ler {hive}\\{path}: {exception.Message}");
                AppLogger.Error($"Segurança: falha ao ler {hive}\\{path} — {exception.Message}");
            }
        }

        return [.. found.Values.OrderBy(p => p.DisplayName, StringComparer.CurrentCultureIgnoreCase)];
    }

    /// <summary>As hives/views do cadastro <c>Uninstall</c>, para cobrir programas 32-bit em Windows 64-bit.</summary>
    private static IEnumerable<(RegistryHive Hive, string Path, RegistryView View)> UninstallKeys()
    {
        const string path = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
        // This order decides which duplicate survives: machine-wide 64-bit first, then its 32-bit
        // view, then the same two views for the current user.
        yield return (RegistryHive.LocalMachine, path, RegistryView.Registry64);
        yield return (RegistryHive.LocalMachine, path, RegistryView.Registry32);
        yield return (RegistryHive.CurrentUser, path, RegistryView.Registry64);
        yield return (RegistryHive.CurrentUser, path, RegistryView.Registry32);
    }

    /// <summary>O Windows grava a data de instalação como <c>AAAAMMDD</c>. Vira <c>DD/MM/AAAA</c>.</summary>
    private static string? FormatInstallDate(string? raw)
    {
        // Null, blank or any length other than 8 is returned unchanged, so the screen shows
        // whatever the registry held.
        if (string.IsNullOrWhiteSpace(raw) || raw.Length != 8)
        {
            return raw;
        }

        // "20230115" becomes "15/01/2023"; an 8-character value that is not a valid date, such as
        // "20231340", is returned as is. The slash in the output format is replaced by the current
        // culture's date separator.
        return DateTime.TryParseExact(raw, "yyyyMMdd", null, DateTimeStyles.None, out DateTime date)
            ? date.ToString("dd/MM/yyyy")
            : raw;
    }

    /// <summary>Minúsculas e sem separadores — para a comparação por substring.</summary>
    private static string Normalize(string s) => NonAlphanumeric.Replace(s.ToLowerInvariant(), string.Empty);

    /// <summary>
    /// Shared by screen and report; null maps to "não informado", so an unknown state is not shown
    /// as switched off.
    /// </summary>
    private static string Describe(bool? value) =>
        value is null ? "não informado" : (value.Value ? "ligada" : "DESLIGADA");

    private static string DescribeUpToDate(bool? value) =>
        value is null ? "não informado" : (value.Value ? "em dia" : "DESATUALIZADAS");
}
