using System.Text;

namespace FenbeTra.App.Markdown.Csv;

/// <summary>
/// RFC 4180-style CSV parsing, including quoted fields and escaped doubled-quotes. Deliberately minimal -
/// a configurable delimiter but no culture-sensitive number parsing, just what table rendering and charting need.
/// </summary>
public static class CsvParser
{
    /// <summary>
    /// Returns rows of fields. Empty text gives no rows, and a trailing newline does not add an
    /// empty final row.
    /// </summary>
    public static IReadOnlyList<IReadOnlyList<string>> Parse(string csvText, char delimiter = ',')
    {
        var rows = new List<IReadOnlyList<string>>();
        var currentRow = new List<string>();
        var field = new StringBuilder();
        bool inQuotes = false;
        // Tracked separately from inQuotes because a quoted field keeps its whitespace and must not be trimmed.
        bool fieldWasQuoted = false;

        void FlushField()
        {
            currentRow.Add(fieldWasQuoted ? field.ToString() : field.ToString().Trim());
            field.Clear();
            fieldWasQuoted = false;
        }

        int i = 0;
        while (i < csvText.Length)
        {
            char c = csvText[i];

            if (inQuotes)
            {
                if (c == '"')
                {
                    // Inside quotes, a doubled quote is a literal quote. A single quote ends the
                    // quoted section but not the field.
                    if (i + 1 < csvText.Length && csvText[i + 1] == '"')
                    {
                        field.Append('"');
                        i += 2;
                    }
                    else
                    {
                        inQuotes = false;
                        i++;
                    }
                }
                else
                {
                    field.Append(c);
                    i++;
                }

                continue;
            }

            if (c == delimiter)
            {
                FlushField();
                i++;
            }
            else if (c == '\r')
            {
                i++;
            }
            else if (c == '\n')
            {
                FlushField();
                rows.Add(currentRow);
                currentRow = new List<string>();
                i++;
            }
            else if (c == '"')
            {
                inQuotes = true;
                fieldWasQuoted = true;
                i++;
            }
            else
            {
                field.Append(c);
                i++;
            }
        }

        // Flushes a final row that has no trailing newline. A blank last line produces no extra
        // row.
        if (field.Length > 0 || currentRow.Count > 0)
        {
            FlushField();
            rows.Add(currentRow);
        }

        return rows;
    }
}
