using System.IO;
using System.Text.Json;
using System.Windows;

namespace FerramentaSuporte.Services;

/// <summary>
/// Localizacao minima do monitor.
///
/// Detecta o idioma do Windows (ou usa o override salvo), ajusta a cultura
/// das threads e oferece T(key) para o codigo C# que precisa traduzir.
///
/// Idiomas suportados: pt, en, es. Idioma do Windows fora desses cai em en;
/// falha na inicializacao cai em pt.
/// </summary>
public static class L10n
{
    public const string Pt = "pt";
    public const string En = "en";
    public const string Es = "es";

    public static readonly IReadOnlyList<(string Code, string Label)> Supported = new[]
    {
        (Pt, "Português"),
        (En, "English"),
        (Es, "Español"),
    };

    /// <summary>
    /// Stays pt until Initialize runs, so T before that resolves against the pt dictionary.
    /// </summary>
    public static string Current { get; private set; } = Pt;

    private static readonly string SettingsPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Obvitec", "FerramentaManutencao", "language.json");

    public static void Initialize()
    {
        try
        {
            // A valid saved override wins over the OS language; an invalid or unreadable override
            // falls back to detection.
            Current = LoadOverride() ?? DetectFromOs();
        }
        catch (Exception ex)
        {
            AppLogger.Error($"L10n: falha ao inicializar ({ex.Message}). Caindo em PT.");
            Current = Pt;
        }

        // Mantem o dicionario C# e o XAML em sincronia.
        var culture = Current switch
        {
            En => new System.Globalization.CultureInfo("en-US"),
            Es => new System.Globalization.CultureInfo("es-ES"),
            _  => new System.Globalization.CultureInfo("pt-BR"),
        };
        // Default* covers threads created later; the current thread is set explicitly because it
        // already exists.
        System.Globalization.CultureInfo.DefaultThreadCurrentCulture   = culture;
        System.Globalization.CultureInfo.DefaultThreadCurrentUICulture = culture;
        Thread.CurrentThread.CurrentCulture   = culture;
        Thread.CurrentThread.CurrentUICulture = culture;
    }

    public static void SetOverride(string code)
    {
        // Unsupported codes are ignored silently and the file is left unchanged.
        if (!IsSupported(code)) return;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
            var json = JsonSerializer.Serialize(new LanguageSetting { Language = code });
            // Only saved to disk; Current and the cultures change on the next Initialize.
            File.WriteAllText(SettingsPath, json);
            AppLogger.Info($"L10n: override salvo = {code}.");
        }
        catch (Exception ex)
        {
            AppLogger.Error($"L10n: falha ao salvar override ({ex.Message}).");
        }
    }

    /// <summary>
    /// Traduz uma chave. A sobrecarga com args formata os placeholders {0}, {1}, etc.
    /// </summary>
    public static string T(string key)
    {
        // Lookup order: current language, then pt, then en, then the key itself, so a missing
        // entry shows its key and never throws.
        if (Resources.Strings.TryGetValue(Current, out var dict) && dict.TryGetValue(key, out var v))
            return v;
        if (Resources.Strings.TryGetValue(Pt, out var ptDict) && ptDict.TryGetValue(key, out var ptV))
            return ptV;
        if (Resources.Strings.TryGetValue(En, out var enDict) && enDict.TryGetValue(key, out var enV))
            return enV;
        return key;
    }

    public static string T(string key, params object[] args) =>
        string.Format(T(key), args);

    private static bool IsSupported(string code) =>
        Supported.Any(x => x.Code == code);

    private static string? LoadOverride()
    {
        if (!File.Exists(SettingsPath)) return null;
        try
        {
            var json = File.ReadAllText(SettingsPath);
            var obj = JsonSerializer.Deserialize<LanguageSetting>(json);
            var code = obj?.Language;
            // Codes outside Supported count as no override, so a hand-edited file cannot set an
            // unknown language.
            return IsSupported(code ?? "") ? code : null;
        }
        catch (Exception ex)
        {
            AppLogger.Error($"L10n: language.json inválido ({ex.Message}).");
            return null;
        }
    }

    private static string DetectFromOs()
    {
        // The installed UI culture of Windows, not the user's current culture; for example "de"
        // maps to en.
        var iui = System.Globalization.CultureInfo.InstalledUICulture.TwoLetterISOLanguageName;
        return iui switch
        {
            Pt => Pt,
            Es => Es,
            _  => En, // qualquer coisa que nao seja pt/es vira en (lingua franca técnica)
        };
    }

    private sealed class LanguageSetting
    {
        public string? Language { get; set; }
    }
}
