/*
 * Two preview modes: a web view or a print layout.
 */
namespace FenbeTra.App.ViewModels;

public enum VisorMode
{
    WebView,
    PrintLayout
}
