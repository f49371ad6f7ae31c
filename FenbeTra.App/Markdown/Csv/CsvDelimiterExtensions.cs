/*
 * Maps each delimiter setting to its separator character; any unlisted value falls back to a
 * comma.
 */
namespace FenbeTra.App.Markdown.Csv;

public static class CsvDelimiterExtensions
{
    public static char ToChar(this CsvDelimiter delimiter) => delimiter switch
    {
        CsvDelimiter.Semicolon => ';',
        CsvDelimiter.Tab => '\t',
        CsvDelimiter.Pipe => '|',
        _ => ','
    };
}
