// Stand-in for WPF-UI (Wpf.Ui), which is not served here: the window and title bar that FenbeTra's
// windows use, with only the members they call. Plain WPF underneath.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.lepo.co/wpfui/2022/xaml", "Wpf.Ui.Controls")]
[assembly: XmlnsDefinition("http://schemas.lepo.co/wpfui/2022/xaml", "Wpf.Ui.Appearance")]

namespace Wpf.Ui.Controls;

public enum WindowBackdropType
{
    None,
    Mica,
}

/// <summary>A window whose content may extend into the title bar area.</summary>
public class FluentWindow : Window
{
    public static readonly DependencyProperty ExtendsContentIntoTitleBarProperty = DependencyProperty.Register(
        nameof(ExtendsContentIntoTitleBar), typeof(bool), typeof(FluentWindow), new PropertyMetadata(false));

    public bool ExtendsContentIntoTitleBar
    {
        get => (bool)GetValue(ExtendsContentIntoTitleBarProperty);
        set => SetValue(ExtendsContentIntoTitleBarProperty, value);
    }
}

/// <summary>A plain title row: the title text and, where shown, minimise, maximise and close buttons.</summary>
public class TitleBar : DockPanel
{
    private readonly TextBlock _title = new() { Margin = new Thickness(12, 8, 12, 8), VerticalAlignment = VerticalAlignment.Center };
    private readonly Button _minimize = new() { Content = "\u2013", Width = 40 };
    private readonly Button _maximize = new() { Content = "\u25A1", Width = 40 };

    public TitleBar()
    {
        var close = new Button { Content = "\u2715", Width = 40 };
        close.Click += (_, _) => Window.GetWindow(this)?.Close();
        _minimize.Click += (_, _) => SetState(WindowState.Minimized);
        _maximize.Click += (_, _) => SetState(Window.GetWindow(this)?.WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized);
        foreach (var button in new[] { close, _maximize, _minimize })
        {
            SetDock(button, Dock.Right);
            Children.Add(button);
        }

        Children.Add(_title);
    }

    public string Title
    {
        get => _title.Text;
        set => _title.Text = value;
    }

    public bool ShowMinimize
    {
        get => _minimize.Visibility == Visibility.Visible;
        set => _minimize.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
    }

    public bool ShowMaximize
    {
        get => _maximize.Visibility == Visibility.Visible;
        set => _maximize.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
    }

    private void SetState(WindowState state)
    {
        if (Window.GetWindow(this) is { } window)
        {
            window.WindowState = state;
        }
    }
}
