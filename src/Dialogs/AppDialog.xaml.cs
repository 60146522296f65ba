using System.Windows;
using System.Windows.Media;
using FerramentaSuporte.Services;

namespace FerramentaSuporte.Dialogs;

/// <summary>
/// Themed replacement for <see cref="MessageBox"/>. Visual style matches
/// the rest of the app: sidebar background, accent dot rim, eyebrow tag,
/// pill buttons with primary on the right (the conventional Yes/Sim slot).
/// </summary>
public partial class AppDialog : Window
{
    /// <summary>Visual flavor — drives the icon colour and a small eyebrow tag.</summary>
    public enum IconKind { Question, Info, Warning, Error }

    /// <summary>
    /// Chooses which buttons appear and in what order; the primary Yes/OK button is always added
    /// last so it sits rightmost.
    /// </summary>
    public enum Buttons { Ok, YesNo, YesNoCancel }

    /// <summary>
    /// What the caller actually receives. Mirrors <see cref="MessageBoxResult"/>
    /// so existing <c>switch</c> blocks keep compiling without edits.
    /// </summary>
    public MessageBoxResult Result { get; private set; }

    /// <summary>
    /// Private so every dialog is built through Show, which always assigns an owner and waits for
    /// the result.
    /// </summary>
    private AppDialog(string title, string message, IconKind icon,
        Buttons buttons, MessageBoxResult defaultResult)
    {
        InitializeComponent();

        // An empty or null title falls back to the localized app name for both the window caption
        // and the heading.
        Title = string.IsNullOrEmpty(title) ? L10n.T("App.WindowTitle") : title;
        TitleText.Text = string.IsNullOrEmpty(title) ? L10n.T("App.WindowTitle") : title;
        // A null message shows an empty body rather than throwing.
        BodyText.Text = message ?? string.Empty;

        ApplyIconTheme(icon);
        BuildButtons(buttons, defaultResult);
    }

    // ----- Theme -------------------------------------------------------------

    private void ApplyIconTheme(IconKind icon)
    {
        // Each variant reads three resources: a strong accent (icon glyph),
        // a soft tint (the badge circle behind the glyph), and an eyebrow
        // label that mentally classifies the message at a glance.
        string accentKey, softKey, eyebrow;
        // The glyph is a single icon-font code point picked per kind; an unknown kind falls
        // through to the Question style.
        string glyph;
        switch (icon)
        {
            case IconKind.Info:
                accentKey = "AccentBrush";
                softKey = "AccentSoftBrush";
                // The eyebrow text is localized before it is upper-cased, so translations keep
                // their own casing rules until then.
                eyebrow = L10n.T("Dialog.Eyebrow.Info");
                glyph = char.ConvertFromUtf32(0xe946);
                break;
            case IconKind.Warning:
                accentKey = "WarnBrush";
                softKey = "WarnSoftBrush";
                eyebrow = L10n.T("Dialog.Eyebrow.Warning");
                glyph = char.ConvertFromUtf32(0xe7ba);
                break;
            case IconKind.Error:
                accentKey = "FailBrush";
                softKey = "FailSoftBrush";
                eyebrow = L10n.T("Dialog.Eyebrow.Error");
                glyph = char.ConvertFromUtf32(0xea39);
                break;
            case IconKind.Question:
            default:
                accentKey = "AccentBrush";
                softKey = "AccentSoftBrush";
                eyebrow = L10n.T("Dialog.Eyebrow.Question");
                glyph = char.ConvertFromUtf32(0xe9ce);
                break;
        }

        StatusIcon.Text = glyph;
        // FindResource throws if a brush key is missing from the app resources, so each key named
        // here must exist.
        StatusIcon.Foreground = (Brush)FindResource(accentKey);
        IconWrap.Background = (Brush)FindResource(softKey);
        EyebrowText.Text = eyebrow.ToUpperInvariant();
    }

    // ----- Button layout -----------------------------------------------------

    private void BuildButtons(Buttons buttons, MessageBoxResult defaultResult)
    {
        switch (buttons)
        {
            // A single OK button is both Enter and Esc, so either key closes with OK regardless of
            // defaultResult.
            case Buttons.Ok:
                AddPrimary(L10n.T("Dialog.Btn.Ok"), MessageBoxResult.OK,
                    isDefault: true, isCancel: true);
                break;

            // Esc maps to No here. If defaultResult is neither Yes nor No, no button takes Enter.
            case Buttons.YesNo:
                // Conventional Windows layout — No first (so cancel-shortcut
                // semantics stay sane with Enter = Yes on the right).
                AddGhost(L10n.T("Dialog.Btn.No"), MessageBoxResult.No,
                    isDefault: defaultResult == MessageBoxResult.No,
                    isCancel: true);
                AddPrimary(L10n.T("Dialog.Btn.Yes"), MessageBoxResult.Yes,
                    isDefault: defaultResult == MessageBoxResult.Yes,
                    isCancel: false);
                break;

            // Only Cancel answers Esc; No and Yes take Enter according to defaultResult.
            case Buttons.YesNoCancel:
                AddGhost(L10n.T("Dialog.Btn.Cancel"), MessageBoxResult.Cancel,
                    isDefault: false,
                    isCancel: true);
                AddGhost(L10n.T("Dialog.Btn.No"), MessageBoxResult.No,
                    isDefault: defaultResult == MessageBoxResult.No,
                    isCancel: false);
                AddPrimary(L10n.T("Dialog.Btn.Yes"), MessageBoxResult.Yes,
                    isDefault: defaultResult == MessageBoxResult.Yes,
                    isCancel: false);
                break;
        }
    }

    private void AddPrimary(string content, MessageBoxResult resultValue, bool isDefault, bool isCancel)
    {
        var btn = new System.Windows.Controls.Button
        {
            Content = content,
            Style = (Style)FindResource("PrimaryButton"),
            Width = 140,
            Height = 40,
            Margin = new Thickness(8, 0, 0, 0),
            IsDefault = isDefault,
            IsCancel = isCancel,
        };
        // Every button closes through CloseWith so Result is set before the window goes away.
        btn.Click += (_, _) => CloseWith(resultValue);
        ButtonStrip.Children.Add(btn);
        if (isDefault)
        {
            // Focus is deferred to Loaded because the button cannot take keyboard focus before it
            // is in the visual tree.
            btn.Loaded += (_, _) => btn.Focus();
        }
    }

    private void AddGhost(string content, MessageBoxResult resultValue, bool isDefault, bool isCancel)
    {
        var btn = new System.Windows.Controls.Button
        {
            Content = content,
            Style = (Style)FindResource("GhostButton"),
            Padding = new Thickness(20, 9, 20, 9),
            Margin = new Thickness(8, 0, 0, 0),
            IsDefault = isDefault,
            IsCancel = isCancel,
        };
        btn.Click += (_, _) => CloseWith(resultValue);
        ButtonStrip.Children.Add(btn);
        if (isDefault)
        {
            btn.Loaded += (_, _) => btn.Focus();
        }
    }

    private void CloseWith(MessageBoxResult resultValue)
    {
        // Closing through the title bar never calls this, so Result stays at its default,
        // MessageBoxResult.None.
        Result = resultValue;
        Close();
    }

    // ----- Public API --------------------------------------------------------

    /// <summary>Find the most sensible owner for a brand-new dialog. Used by
    /// every static entry point so centering still works without threading the
    /// owner through 100+ existing call sites. Skips other dialogs already
    /// open — otherwise a second-level dialog would try to mount itself on
    /// top of another modal, which is a no-op for WPF (the parent stays
    /// interactive while the child is showing).</summary>
    private static Window? ResolveOwner()
    {
        // With no running Application, for example in a test host, the dialog opens unowned.
        if (Application.Current is null) return null;
        // Prefer the topmost foreground window that isn't already a dialog —
        // gives the freshest visual context (e.g. the prerequisites card)
        // while avoiding "Owner already has a modal child" behaviours.
        foreach (Window w in Application.Current.Windows)
        {
            // Only the active window is a candidate; if none is active, MainWindow is used, which
            // may itself be null.
            if (!w.IsActive) continue;
            // Skips open dialogs so a nested dialog is owned by a regular window, not by another
            // modal.
            if (w is AppDialog) continue;
            return w;
        }
        return Application.Current.MainWindow;
    }

    private static MessageBoxResult Show(string title, string message, IconKind icon,
        Buttons buttons, MessageBoxResult defaultResult, Window? owner)
    {
        // An explicit owner wins; ResolveOwner is only consulted when the caller passes null.
        var dlg = new AppDialog(title, message, icon, buttons, defaultResult)
        {
            Owner = owner ?? ResolveOwner(),
        };
        // ShowDialog blocks until CloseWith or the title-bar close, so Result is final when read
        // below.
        dlg.ShowDialog();
        return dlg.Result;
    }

    /// <summary>Yes/No question (conventional "No" on the left, primary "Yes" on the right).</summary>
    public static bool Confirm(string title, string message,
        MessageBoxResult defaultResult = MessageBoxResult.Yes,
        Window? owner = null)
        => Show(title, message, IconKind.Question, Buttons.YesNo, defaultResult, owner) == MessageBoxResult.Yes;

    /// <summary>Yes/No/Cancel question — same layout as native MessageBox YesNoCancel.</summary>
    public static MessageBoxResult ConfirmYNC(string title, string message,
        MessageBoxResult defaultResult = MessageBoxResult.No,
        Window? owner = null)
        => Show(title, message, IconKind.Question, Buttons.YesNoCancel, defaultResult, owner);

    /// <summary>Single-button warning.</summary>
    public static void Warn(string title, string message, Window? owner = null)
        => Show(title, message, IconKind.Warning, Buttons.Ok, MessageBoxResult.OK, owner);

    /// <summary>Single-button informational notice.</summary>
    public static void Info(string title, string message, Window? owner = null)
        => Show(title, message, IconKind.Info, Buttons.Ok, MessageBoxResult.OK, owner);

    /// <summary>Single-button error notice.</summary>
    public static void Error(string title, string message, Window? owner = null)
        => Show(title, message, IconKind.Error, Buttons.Ok, MessageBoxResult.OK, owner);
}
