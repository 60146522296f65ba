using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media.Imaging;
using FerramentaSuporte.Services;

namespace FerramentaSuporte.Dialogs;

/// <summary>
/// Diálogo de recuperação de projetos. Mostra os projetos recuperáveis com
/// miniatura e, ao escolher um, copia a pasta para a Área de Trabalho (ver
/// <see cref="ProjectRecoveryService"/>).
/// </summary>
public partial class ProjectRecoveryWindow : Window
{
    public ProjectRecoveryWindow()
    {
        InitializeComponent();
        // Scanning waits for Loaded so the window shows before the scan runs.
        Loaded += (_, _) => Reload();
    }

    private void Reload()
    {
        var items = ProjectRecoveryService.Scan()
            .Select(p => new RecoverableItem(p))
            .ToList();

        ProjectsList.ItemsSource = items;
        EmptyState.Visibility = items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        ProjectsList.Visibility = items.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        // A new list clears the selection, so Recover stays off until the user picks again.
        BtnRecover.IsEnabled = false;
        // An empty scan is counted as NothingToDo, not as a failure.
        TelemetryService.Track("Rec", "Scan", items.Count == 0 ? Outcome.NothingToDo : Outcome.Success);
    }

    private void ProjectsList_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        BtnRecover.IsEnabled = ProjectsList.SelectedItem is not null;
    }

    private void Refresh_Click(object sender, RoutedEventArgs e) => Reload();

    private void Recover_Click(object sender, RoutedEventArgs e)
    {
        if (ProjectsList.SelectedItem is not RecoverableItem item) return;

        var op = L10n.T("Rec.Confirm.Op");
        // Nothing is copied unless the user confirms the folder shown.
        if (!Ui.Confirm(op, L10n.T("Rec.Confirm.Body", item.Project.FolderPath))) return;

        var result = ProjectRecoveryService.RecoverToDesktop(item.Project);
        TelemetryService.Track("Rec", "Recover", result);
        ResultWindow.Show(this, op, result);
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Linha da listagem: o projeto mais uma miniatura pronta para o Binding (o
    /// <see cref="BitmapImage"/> entra congelado, sem DecodePixelWidth exagerado — a
    /// listagem tem miniaturas de 180px, não vale a pena decodificar em resolução cheia).
    /// </summary>
    private sealed class RecoverableItem
    {
        public RecoverableProject Project { get; }
        public string FolderName => Project.FolderName;
        public string SubtitleLine => $"{Project.Product}  ·  {Project.ModifiedAt:dd/MM/yyyy HH:mm}";
        public BitmapImage? PreviewSource { get; }

        public RecoverableItem(RecoverableProject project)
        {
            Project = project;
            // A missing or unreadable thumbnail gives null; the row still shows without an image.
            PreviewSource = TryLoadThumbnail(project.PreviewPath);
        }

        /// <summary>
        /// Lê todos os bytes logo de cara e solta o handle, em vez de passar a tela
        /// segurando um <see cref="FileStream"/> (o WPF carrega o <see cref="BitmapImage"/>
        /// logo ao construir).
        /// </summary>
        private static BitmapImage? TryLoadThumbnail(string path)
        {
            try
            {
                // FileShare.ReadWrite allows the read even if another process has the file open
                // for writing.
                using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                using var ms = new MemoryStream();
                fs.CopyTo(ms);
                ms.Position = 0;

                var bmp = new BitmapImage();
                bmp.BeginInit();
                // With OnLoad the image is decoded during EndInit, so the MemoryStream is no
                // longer needed when it is disposed.
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                // 360 px is twice the 180 px column, so the thumbnail stays sharp at 2x display
                // scaling.
                bmp.DecodePixelWidth = 360;
                bmp.StreamSource = ms;
                bmp.EndInit();
                // Freezing makes the bitmap read-only and usable across threads.
                bmp.Freeze();
                return bmp;
            }
            catch (Exception ex)
            {
                AppLogger.Error($"Falha ao carregar miniatura {path}: {ex.Message}");
                return null;
            }
        }
    }
}
