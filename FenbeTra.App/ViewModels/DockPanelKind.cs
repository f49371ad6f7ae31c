/*
 * The dock panels that can be shown, with None among the choices.
 */
namespace FenbeTra.App.ViewModels;

public enum DockPanelKind
{
    None,
    Files,
    Assets,
    Snippets,
    Settings
}
