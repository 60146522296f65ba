using System.Windows.Markup;

using FerramentaSuporte.Services;

namespace FerramentaSuporte.Localization;

/// <summary>
/// MarkupExtension para texto estático localizável no XAML.
///
/// Uso no XAML:
///   &lt;TextBlock Text="{local:Tr Key=Home.Title}" /&gt;
///   &lt;Button Content="{local:Tr Key=Action.Start}" /&gt;
///
/// Como o resultado é uma string estática em tempo de XAML, ele NÃO reage a mudança de idioma
/// em runtime. Para textos que precisam atualizar quando o idioma muda, use o método
/// L10n.T diretamente em code-behind.
/// </summary>
[MarkupExtensionReturnType(typeof(string))]
public sealed class TrExtension : MarkupExtension
{
    public string Key { get; set; } = "";

    public TrExtension() { }
    /// <summary>
    /// Lets XAML pass the key positionally, as in {local:Tr Home.Title}.
    /// </summary>
    public TrExtension(string key) { Key = key; }

    /// <summary>
    /// Resolved once when the XAML loads, so the text stays in the startup language. An empty key
    /// yields an empty string without calling L10n.T.
    /// </summary>
    public override object ProvideValue(IServiceProvider serviceProvider)
        => string.IsNullOrEmpty(Key) ? string.Empty : L10n.T(Key);
}
