/*
 * Four page sides on which a gutter can be placed: left, right, top or bottom.
 */
namespace FenbeTra.App.Services;

public enum GutterSide
{
    Left,
    Right,
    Top,
    Bottom
}
