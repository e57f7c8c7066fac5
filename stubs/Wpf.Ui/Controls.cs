// Stand-in for the WPF-UI library (xmlns http://schemas.lepo.co/wpfui/2022/xaml), which the registry
// does not serve. Only the members ObsaRex uses, built from plain WPF controls; their looks are the
// default styles in Themes/Generic.xaml.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Shell;
using System.Windows.Threading;

[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]
[assembly: XmlnsDefinition("http://schemas.lepo.co/wpfui/2022/xaml", "Wpf.Ui.Controls")]

namespace Wpf.Ui.Controls;

/// <summary>
/// Only two appearances here, where the WPF-UI enum also has others such as Danger, Success and
/// Caution.
/// </summary>
public enum ControlAppearance { Primary, Secondary }

/// <summary>
/// WPF-UI's MessageBoxResult also has Secondary, for a secondary button that this stub's MessageBox
/// does not have; here the close button or closing the window leaves None.
/// </summary>
public enum MessageBoxResult { None, Primary }

/// <summary>
/// Only Search20, where WPF-UI's SymbolRegular covers the whole Fluent icon set.
/// </summary>
public enum SymbolRegular { Search20 }

/// <summary>A window whose client area can take over the system title bar.</summary>
public class FluentWindow : Window
{
    /// <summary>The window takes its background from the theme's base brush and its text colour from
    /// the theme's TextPrimary, unless it sets them.</summary>
    public FluentWindow()
    {
        SetResourceReference(BackgroundProperty, "SolidBackgroundFillColorBaseBrush");
        SetResourceReference(ForegroundProperty, "TextPrimary");
    }

    public static readonly DependencyProperty ExtendsContentIntoTitleBarProperty = DependencyProperty.Register(
        nameof(ExtendsContentIntoTitleBar), typeof(bool), typeof(FluentWindow),
        new PropertyMetadata(false, (d, e) => ((FluentWindow)d).ApplyChrome((bool)e.NewValue)));

    public bool ExtendsContentIntoTitleBar
    {
        get => (bool)GetValue(ExtendsContentIntoTitleBarProperty);
        set => SetValue(ExtendsContentIntoTitleBarProperty, value);
    }

    private void ApplyChrome(bool extend) => WindowChrome.SetWindowChrome(this, extend
        ? new WindowChrome { CaptionHeight = 0, GlassFrameThickness = new Thickness(0), UseAeroCaptionButtons = false }
        : null);
}

/// <summary>The window's title row: the window title, its content, caption buttons; drags the window.</summary>
public class TitleBar : ContentControl
{
    static TitleBar() => DefaultStyleKeyProperty.OverrideMetadata(typeof(TitleBar), new FrameworkPropertyMetadata(typeof(TitleBar)));

    public static readonly DependencyProperty ShowMinimizeProperty = DependencyProperty.Register(
        nameof(ShowMinimize), typeof(bool), typeof(TitleBar), new PropertyMetadata(true));
    public static readonly DependencyProperty ShowMaximizeProperty = DependencyProperty.Register(
        nameof(ShowMaximize), typeof(bool), typeof(TitleBar), new PropertyMetadata(true));

    public bool ShowMinimize { get => (bool)GetValue(ShowMinimizeProperty); set => SetValue(ShowMinimizeProperty, value); }
    public bool ShowMaximize { get => (bool)GetValue(ShowMaximizeProperty); set => SetValue(ShowMaximizeProperty, value); }

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        Hook("PART_Minimize", w => w.WindowState = WindowState.Minimized);
        Hook("PART_Maximize", w => w.WindowState = w.WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized);
        Hook("PART_Close", w => w.Close());
    }

    private void Hook(string part, Action<Window> act)
    {
        if (GetTemplateChild(part) is Button b)
            b.Click += (_, _) => { if (Window.GetWindow(this) is { } w) act(w); };
    }

    protected override void OnMouseLeftButtonDown(System.Windows.Input.MouseButtonEventArgs e)
    {
        base.OnMouseLeftButtonDown(e);
        if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed) Window.GetWindow(this)?.DragMove();
    }
}

/// <summary>A text box with a placeholder shown while it is empty, and an optional leading icon.</summary>
public class TextBox : System.Windows.Controls.TextBox
{
    static TextBox() => DefaultStyleKeyProperty.OverrideMetadata(typeof(TextBox), new FrameworkPropertyMetadata(typeof(TextBox)));

    public static readonly DependencyProperty PlaceholderTextProperty = DependencyProperty.Register(
        nameof(PlaceholderText), typeof(string), typeof(TextBox), new PropertyMetadata(""));
    public static readonly DependencyProperty IconProperty = DependencyProperty.Register(
        nameof(Icon), typeof(object), typeof(TextBox), new PropertyMetadata(null));

    public string PlaceholderText { get => (string)GetValue(PlaceholderTextProperty); set => SetValue(PlaceholderTextProperty, value); }
    public object? Icon { get => GetValue(IconProperty); set => SetValue(IconProperty, value); }
}

/// <summary>A glyph of the Segoe Fluent Icons font.</summary>
public class SymbolIcon : TextBlock
{
    public static readonly DependencyProperty SymbolProperty = DependencyProperty.Register(
        nameof(Symbol), typeof(SymbolRegular), typeof(SymbolIcon),
        new PropertyMetadata(SymbolRegular.Search20, (d, _) => ((SymbolIcon)d).Text = Glyph(((SymbolIcon)d).Symbol)));

    public SymbolIcon()
    {
        FontFamily = new System.Windows.Media.FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets");
        VerticalAlignment = VerticalAlignment.Center;
        Text = Glyph(Symbol);
    }

    public SymbolRegular Symbol { get => (SymbolRegular)GetValue(SymbolProperty); set => SetValue(SymbolProperty, value); }

    private static string Glyph(SymbolRegular s) => s == SymbolRegular.Search20 ? "\uE721" : "";
}

/// <summary>The place in a window where snackbars appear, one at a time.</summary>
public class SnackbarPresenter : ContentControl
{
    private DispatcherTimer? _timer;

    internal void Show(Snackbar bar)
    {
        // A new snackbar replaces the one showing at once and restarts the timer, where WPF-UI's
        // presenter queues snackbars and shows them in turn.
        _timer?.Stop();
        Content = bar;
        _timer = new DispatcherTimer { Interval = bar.Timeout };
        _timer.Tick += (_, _) => { _timer.Stop(); if (Content == bar) Content = null; };
        _timer.Start();
    }
}

/// <summary>A short message with a title, shown in its presenter until its timeout passes.</summary>
public class Snackbar : ContentControl
{
    private readonly SnackbarPresenter _presenter;

    static Snackbar() => DefaultStyleKeyProperty.OverrideMetadata(typeof(Snackbar), new FrameworkPropertyMetadata(typeof(Snackbar)));

    public Snackbar(SnackbarPresenter presenter) => _presenter = presenter;

    public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(
        nameof(Title), typeof(string), typeof(Snackbar), new PropertyMetadata(""));

    public string Title { get => (string)GetValue(TitleProperty); set => SetValue(TitleProperty, value); }
    public TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(2);
    public ControlAppearance Appearance { get; set; } = ControlAppearance.Secondary;

    public void Show() => _presenter.Show(this);
}

/// <summary>A modal dialog with a primary and a close button; tells which one was pressed.</summary>
public class MessageBox : Window
{
    private MessageBoxResult _result;

    static MessageBox() => DefaultStyleKeyProperty.OverrideMetadata(typeof(MessageBox), new FrameworkPropertyMetadata(typeof(MessageBox)));

    public static readonly DependencyProperty PrimaryButtonTextProperty = DependencyProperty.Register(
        nameof(PrimaryButtonText), typeof(string), typeof(MessageBox), new PropertyMetadata(""));
    public static readonly DependencyProperty CloseButtonTextProperty = DependencyProperty.Register(
        nameof(CloseButtonText), typeof(string), typeof(MessageBox), new PropertyMetadata(""));

    public string PrimaryButtonText { get => (string)GetValue(PrimaryButtonTextProperty); set => SetValue(PrimaryButtonTextProperty, value); }
    public string CloseButtonText { get => (string)GetValue(CloseButtonTextProperty); set => SetValue(CloseButtonTextProperty, value); }

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        if (GetTemplateChild("PART_Primary") is Button p) p.Click += (_, _) => { _result = MessageBoxResult.Primary; Close(); };
        if (GetTemplateChild("PART_Close") is Button c) c.Click += (_, _) => Close();
    }

    public Task<MessageBoxResult> ShowDialogAsync()
    {
        Owner ??= Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive && w != this);
        WindowStartupLocation = Owner != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen;
        _result = MessageBoxResult.None;
        ShowDialog();
        return Task.FromResult(_result);
    }
}
