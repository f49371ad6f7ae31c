/*
 * The two application themes, one dark and one light.
 */
namespace FenbeTra.App.Theme;

public enum AppThemeKind
{
    StudioDark,
    BlueprintLight
}
