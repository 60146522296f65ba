/*
 * Shows this computer's hardware and OS details, with a table of minimum requirements, and can run
 * an on-demand security scan and export a text report. Each Loaded event calls Refresh, which
 * collects a SystemInfo, writes the OS, CPU, RAM, GPU and disk blocks, and binds the requirement
 * rows. The security button runs the scan on a worker thread, then renders it and shows a result
 * window. Export writes whatever the last Refresh and the last successful scan left in _info and
 * _security. Export does nothing until Refresh has run, and the report gets no scan until one has
 * succeeded.
 */
using FerramentaSuporte.Dialogs;
using FerramentaSuporte.Models;
using FerramentaSuporte.Services;
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace FerramentaSuporte.Views;

public partial class InfoSistemaView : UserControl, IMaintenanceView
{
    /// <summary>
    /// Replaced on every Refresh. Export_Click returns silently while this is still null.
    /// </summary>
    private SystemInfo? _info;
    /// <summary>
    /// Set only after a scan completes without throwing. A failed scan keeps the previous value,
    /// and before any success this stays null and is passed to the report builder as null.
    /// </summary>
    private SecurityScan? _security;

    // Uma linha da tabela "Requisitos mínimos".
    private sealed class RequirementRow
    {
        public string Name { get; }
        public string Expected { get; }
        public string CurrentValue { get; }
        public string Glyph { get; }
        public string StatusLabel { get; }
        public Brush Color { get; }
        public Brush ChipBg { get; }

        /// <summary>
        /// Any status other than Ok or Warning takes the fail glyph, label and brushes. The brush
        /// keys are looked up through host, so they must resolve from the view's resources or
        /// FindResource throws while the list is being built.
        /// </summary>
        public RequirementRow(RequirementCheck c, FrameworkElement host)
        {
            Name = c.Name;
            Expected = c.Expected;
            CurrentValue = c.CurrentValue;
            (Glyph, StatusLabel, var colorKey, var bgKey) = c.Status switch
            {
                RequirementStatus.Ok =>
                    ("\uE930", L10n.T("Sys.Status.Ok"), "OkBrush", "OkSoftBrush"),
                RequirementStatus.Warning =>
                    ("\uE7BA", L10n.T("Sys.Status.Warning"), "WarnBrush", "WarnSoftBrush"),
                _ =>
                    ("\uEA39", L10n.T("Sys.Status.Fail"), "FailBrush", "FailSoftBrush"),
            };
            Color = (Brush)host.FindResource(colorKey);
            ChipBg = (Brush)host.FindResource(bgKey);
        }
    }

    public InfoSistemaView()
    {
        InitializeComponent();
        // WPF can raise Loaded more than once, for example when the control is re-added to the
        // tree, and each time the data is collected again.
        Loaded += (_, _) => Refresh();
    }

    /// <summary>
    /// The installation is ignored, so switching installations never triggers a refresh here.
    /// </summary>
    public void LoadContext(ZentatoInstallation? install)
    {
        // Informações do computador não dependem do Zentato.
    }

    private void Refresh()
    {
        // Collect runs synchronously on the UI thread, so the view waits for it before any text is
        // set.
        _info = SystemInfoService.Collect();

        OsText.Text = $"{_info.OsName}\nBuild {_info.OsBuild}\nArquitetura: {_info.Architecture}\n" +
                      $".NET Framework: {_info.DotNetFramework}";
        CpuText.Text = $"{_info.CpuName}\n{_info.CpuCores} núcleos\n{_info.CpuClockGhz:0.0} GHz";
        RamText.Text = $"Total: {_info.RamTotalGb:0} GB\nEm uso: {_info.RamUsedGb:0.0} GB\n" +
                       $"Livre: {_info.RamFreeGb:0.0} GB";
        GpuText.Text = BuildGpuSummary(_info);
        DiskText.Text = BuildDiskSummary(_info);
        // ToList builds every row up front, so glyph and brush lookups happen once here and not
        // while the list is scrolled.
        ReqList.ItemsSource = SystemInfoService.Evaluate(_info)
            .Select(c => new RequirementRow(c, this))
            .ToList();

    }

    // Bloco das placas de vídeo.
    private static string BuildGpuSummary(SystemInfo info)
    {
        if (info.Gpus.Count == 0) return "Nenhuma placa de vídeo detectada.";

        var primary = info.PrimaryGpu;
        // The "(principal)" tag appears only when there are two or more GPUs. It is matched by
        // reference, so PrimaryGpu must be the same object that GpusOrdered yields.
        bool multipleGpus = info.Gpus.Count > 1;
        var sb = new StringBuilder();
        foreach (var gpu in info.GpusOrdered)
        {
            string tag = multipleGpus && ReferenceEquals(gpu, primary)
                ? "  (principal)" : "";
            sb.AppendLine($"{gpu.Name}{tag}");
            sb.AppendLine($"VRAM: {gpu.VramGb:0} GB · Driver: {gpu.Driver}");
            sb.AppendLine($"Data do driver: {gpu.DriverDate}");
            // A blank line separates GPU blocks. TrimEnd below removes the last one and its
            // trailing newline.
            sb.AppendLine();
        }
        return sb.ToString().TrimEnd();
    }

    // Bloco dos discos.
    private static string BuildDiskSummary(SystemInfo info)
    {
        if (info.Disks.Count == 0) return "Nenhum disco fixo detectado.";
        var sb = new StringBuilder();
        foreach (var disk in info.Disks)
        {
            // A backslash is appended right after Letter, and sizes are rounded to whole
            // gigabytes.
            sb.AppendLine($"{disk.Letter}\\  ·  {disk.Kind}  ·  " +
                          $"{disk.TotalGb:0} GB total  ·  {disk.FreeGb:0} GB livres");
        }
        return sb.ToString().TrimEnd();
    }

    private void Ajuda_Click(object sender, RoutedEventArgs e)
    {
        TelemetryService.Track("Sys", "Ajuda", Outcome.Success);
        HelpWindow.ForInfoSistema(Window.GetWindow(this));
    }

    private async void Seguranca_Click(object sender, RoutedEventArgs e)
    {
        string op = L10n.T("Sys.Security.Operation");
        // Disabling the button prevents overlapping scans. The finally block re-enables it on both
        // the success and failure paths.
        SecurityButton.IsEnabled = false;
        try
        {
            // Em segundo plano, para a janela não travar enquanto a verificação roda.
            var scan = await Task.Run(SecurityScanService.Scan);
            // Stored before rendering so a later export includes this scan.
            _security = scan;
            RenderSecurity(scan);

            var result = SecurityScanService.ToOperationResult(scan);
            TelemetryService.Track("Sys", "VerificarSeguranca", result);
            ResultWindow.Show(Window.GetWindow(this), op, result);
        }
        catch (Exception ex)
        {
            AppLogger.Error($"{op} falhou: {ex}");
            // A failure is turned into an OperationResult carrying the exception message.
            // Telemetry and the result window then get the same kind of object as on success.
            var result = new OperationResult();
            result.AddError(ex.Message);
            TelemetryService.Track("Sys", "VerificarSeguranca", result);
            ResultWindow.Show(Window.GetWindow(this), op, result);
        }
        finally
        {
            SecurityButton.IsEnabled = true;
        }
    }

    private void RenderSecurity(SecurityScan scan)
    {
        AntivirusHeader.Text = scan.Antiviruses.Count == 0
            ? "Antivírus ativos: nenhum registrado na Central de Segurança do Windows"
            : $"Antivírus ativos ({scan.Antiviruses.Count})";
        AntivirusText.Text = scan.Antiviruses.Count == 0
            ? string.Empty
            : string.Join("\n", scan.Antiviruses.Select(a =>
                $"{a.Name}\n    Tempo real: {Describe(a.RealTimeEnabled, "ligada", "DESLIGADA")}   ·   " +
                $"Definições: {Describe(a.UpToDate, "em dia", "DESATUALIZADAS")}"));
        AntivirusText.Visibility = scan.Antiviruses.Count == 0
            ? Visibility.Collapsed : Visibility.Visible;

        UnwantedHeader.Text = scan.Unwanted.Count == 0
            ? "Programas em conflito: nenhum software terceiro em conflito localizado"
            : $"Programas em conflito instalados ({scan.Unwanted.Count})";
        UnwantedText.Text = scan.Unwanted.Count == 0
            ? string.Empty
            : string.Join("\n", scan.Unwanted.Select(p => "• " + p.DisplayName +
                (p.Version == null ? string.Empty : "   ·   versão " + p.Version) +
                (p.InstallDate == null ? string.Empty : "   ·   instalado em " + p.InstallDate)));
        UnwantedText.Visibility = scan.Unwanted.Count == 0
            ? Visibility.Collapsed : Visibility.Visible;

        SecurityPlaceholder.Visibility = Visibility.Collapsed;
        SecurityContent.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Three-state text: null gives "não informado", true gives yes and false gives no. For
    /// example, RealTimeEnabled false gives "DESLIGADA".
    /// </summary>
    private static string Describe(bool? value, string yes, string no)
        => value == null ? "não informado" : (value == true ? yes : no);

    private void Export_Click(object sender, RoutedEventArgs e)
    {
        if (_info == null) return;

        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            FileName = $"relatorio_zentato_{DateTime.Now:yyyyMMdd_HHmmss}.txt",
            Filter = "Arquivo de texto (*.txt)|*.txt",
            InitialDirectory = Environment.GetFolderPath(
                Environment.SpecialFolder.DesktopDirectory),
        };
        // ShowDialog returns bool?. Cancel or close returns without telemetry or a message.
        if (dialog.ShowDialog() != true) return;

        try
        {
            // Any write error, such as a locked or read-only file, is caught below and shown with
            // its message.
            File.WriteAllText(dialog.FileName,
                SystemReportBuilder.Build(_info, _security), Encoding.UTF8);
            TelemetryService.Track("Sys", "ExportarRelatorio", Outcome.Success);
            AppDialog.Info(L10n.T("Sys.Export"), L10n.T("Sys.Export.OkBody", dialog.FileName), null);
        }
        catch (Exception ex)
        {
            TelemetryService.Track("Sys", "ExportarRelatorio", Outcome.Failure);
            AppDialog.Error(L10n.T("Sys.Export"), L10n.T("Sys.Export.FailBody", ex.Message), null);
        }
    }
}
