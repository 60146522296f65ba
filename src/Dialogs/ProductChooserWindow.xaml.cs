using System.Collections.Generic;
using System.Linq;
using System.Windows;
using FerramentaSuporte.Models;

namespace FerramentaSuporte.Dialogs;

/// <summary>
/// Seleção de um item entre os informados por quem abre a janela. Devolve
/// <see cref="Selected"/> só quando o usuário confirma.
/// </summary>
public partial class ProductChooserWindow : Window
{
    /// <summary>Item escolhido, quando é um produto.</summary>
    public ZentatoProduct? Selected { get; private set; }

    /// <summary>Item escolhido em qualquer caso — confira o tipo em quem abriu a janela.</summary>
    public object? SelectedObject { get; private set; }

    /// <summary>Sobrecarga só para produtos, com cabeçalho e rótulo padrão.</summary>
    public ProductChooserWindow(IEnumerable<ZentatoProduct> products, ZentatoProduct preselect)
        : this(products.Cast<object>(), preselect, null, null, null, null)
    {
    }

    /// <param name="header">Título do diálogo</param>
    /// <param name="subtitle">Frase explicando por que a escolha é preciso</param>
    /// <param name="label">Rótulo do seletor</param>
    /// <param name="okLabel">Texto do botão de confirmar</param>
    public ProductChooserWindow(IEnumerable<object> items, object? preselect,
        string? header, string? subtitle, string? label, string? okLabel)
    {
        // The header, subtitle, label and button text from XAML are only replaced when the caller
        // passes a value.
        InitializeComponent();
        if (header is not null) HeaderText.Text = header;
        if (subtitle is not null) SubtitleText.Text = subtitle;
        if (label is not null) LabelText.Text = label;
        if (okLabel is not null) OkButton.Content = okLabel;
        if (header is not null) Title = header;

        // Items are shown through DisplayMemberPath="DisplayName", so any type passed in needs
        // that property to show text.
        ProductBox.ItemsSource = items;
        // A preselect that is not in the list leaves nothing selected, so the first item is
        // chosen.
        ProductBox.SelectedItem = preselect;
        if (ProductBox.SelectedItem is null && ProductBox.Items.Count > 0)
            ProductBox.SelectedIndex = 0;
    }

    /// <summary>Abre o seletor com os itens dados e devolve o escolhido, ou nulo se cancelado.</summary>
    public static T? Pick<T>(Window? owner, IEnumerable<T> items, T? preselect,
        string? header = null, string? subtitle = null, string? label = null, string? okLabel = null)
        where T : class
    {
        var list = items.ToList();
        // An empty list returns null without opening the dialog, just as a cancel does.
        if (list.Count == 0) return null;

        var win = new ProductChooserWindow(list.Cast<object>(), preselect, header, subtitle, label, okLabel);
        if (owner is not null) win.Owner = owner;
        // SelectedObject is used instead of Selected so that non-product types can be returned;
        // the wrong type gives null.
        return win.ShowDialog() == true ? win.SelectedObject as T : null;
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        SelectedObject = ProductBox.SelectedItem;
        Selected = SelectedObject as ZentatoProduct;

        // With nothing selected, OK leaves the dialog open.
        if (SelectedObject is null) return;
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
