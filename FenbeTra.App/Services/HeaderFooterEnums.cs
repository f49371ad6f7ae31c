/*
 * Choices for where header text comes from and for how page numbers are written.
 */
namespace FenbeTra.App.Services;

public enum HeaderTextMode
{
    Title,
    FirstHeading,
    LastEdited,
    Custom,
    Date
}

public enum PageNumberFormat
{
    Text,
    NumberOnly
}
