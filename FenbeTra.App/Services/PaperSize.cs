/*
 * The three paper sizes on offer: A4, Letter and Legal.
 */
namespace FenbeTra.App.Services;

public enum PaperSize
{
    A4,
    Letter,
    Legal
}
