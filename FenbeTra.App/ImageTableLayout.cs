/*
 * Two layout choices for an image table: a grid, or an image with notes.
 */
namespace FenbeTra.App;

public enum ImageTableLayout
{
    Grid,
    ImageWithNotes
}
