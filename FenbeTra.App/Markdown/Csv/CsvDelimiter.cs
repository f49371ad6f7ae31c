/*
 * The four separator characters that a CSV table's fields may be split on.
 */
namespace FenbeTra.App.Markdown.Csv;

public enum CsvDelimiter { Comma, Semicolon, Tab, Pipe }
