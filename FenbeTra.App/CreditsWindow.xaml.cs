/*
 * Shows a fixed list of third-party credits. The static Entries list becomes the window's
 * DataContext once the markup is loaded, and clicking a link hands that entry's address to the
 * Windows shell to open.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Documents;
using Wpf.Ui.Controls;

namespace FenbeTra.App;

/// <summary>
/// Shows the open-source libraries FenbeTra is built on, each linking to its project page.
/// </summary>
public partial class CreditsWindow : FluentWindow
{
    /// <summary>
    /// A positional record, so each entry's four values are get-only public properties that data
    /// binding can read.
    /// </summary>
    private sealed record CreditEntry(string Name, string Version, string License, string Url);

    /// <summary>
    /// Static, so every CreditsWindow instance shares this one list instead of building its own.
    /// </summary>
    private static readonly IReadOnlyList<CreditEntry> Entries =
    [
        new("AvalonEdit", "6.3.0.90", "MIT License", "http://www.avalonedit.net/"),
        new("ColorCode.Core", "2.0.15", "MIT License", "https://github.com/CommunityToolkit/ColorCode-Universal"),
        new("CommunityToolkit.Mvvm", "8.4.2", "MIT License", "https://github.com/CommunityToolkit/dotnet"),
        new("Markdig", "0.37.0", "BSD 2-Clause License", "https://github.com/lunet-io/markdig"),
        new("Microsoft.Extensions.DependencyInjection", "9.0.0", "MIT License", "https://dot.net/"),
        new("Microsoft.Web.WebView2", "1.0.4078.44", "BSD 3-Clause-style License (Microsoft)", "https://aka.ms/webview"),
        new("QuestPDF", "2026.7.1", "QuestPDF Community License (free for individuals/small businesses - see questpdf.com/pricing)", "https://www.questpdf.com/"),
        new("ScottPlot", "5.0.55", "MIT License", "https://scottplot.net/"),
        new("WPF-UI", "4.3.0", "MIT License", "https://github.com/lepoco/wpfui"),
        new("WpfMath", "1.0.0", "MIT License", "https://github.com/ForNeVeR/xaml-math"),
        new("Mermaid.js", "10.9.1 (vendored)", "MIT License", "https://github.com/mermaid-js/mermaid"),
        new("Inter", "bundled font", "SIL Open Font License 1.1", "https://github.com/rsms/inter"),
        new("IBM Plex Sans", "bundled font", "SIL Open Font License 1.1", "https://github.com/IBM/plex"),
        new("IBM Plex Serif", "bundled font", "SIL Open Font License 1.1", "https://github.com/IBM/plex"),
        new("Cascadia Code", "bundled font", "SIL Open Font License 1.1", "https://github.com/microsoft/cascadia-code"),
        new("Courier Prime", "bundled font", "SIL Open Font License 1.1", "https://github.com/quoteunquoteapps/CourierPrime"),
        new("Latin Modern Roman", "bundled font", "GUST Font License (= LPPL 1.3c+)", "https://www.gust.org.pl/projects/e-foundry/latin-modern"),
    ];

    public CreditsWindow()
    {
        InitializeComponent();
        // Set after InitializeComponent, so the elements created from the markup already exist and
        // inherit this list as their DataContext.
        DataContext = Entries;
    }

    private void OnCreditLinkClick(object sender, RoutedEventArgs e)
    {
        // Acts only when the sender is a Hyperlink whose Tag holds a string. Any other sender, or
        // a missing or non-string Tag, is ignored.
        if (sender is Hyperlink { Tag: string url })
        {
            // UseShellExecute defaults to false on .NET Core, and starting a URL as a process
            // fails without it. With it set, the shell opens the address in the default browser.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
    }

    private void OnCloseClick(object sender, RoutedEventArgs e) => Close();
}
