/*
 * Whether the editor, the preview or both are shown.
 */
namespace FenbeTra.App.ViewModels;

public enum EditorPreviewLayout
{
    EditorOnly,
    Both,
    PreviewOnly
}
