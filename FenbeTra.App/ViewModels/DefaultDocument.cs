/*
 * Holds the starter Markdown text as a single constant string. It exercises YAML frontmatter, {{
 * }} variables filled from that frontmatter and %% %% editorial notes. It also shows admonitions,
 * a column-aligned table, a highlighted code block, inline and block math, a Mermaid diagram, a
 * \pagebreak and a footnote.
 */
namespace FenbeTra.App.ViewModels;

internal static class DefaultDocument
{
    /// <summary>
    /// In this raw string literal, the closing quotes' indentation is stripped from every line, so
    /// each content line must be indented at least that far or the code will not compile. The
    /// frontmatter keys Author, Project and Revision must keep the same spelling as the {{ }}
    /// placeholders that refer to them. The [^1] reference must also keep its matching definition
    /// at the end.
    /// </summary>
    public const string Text = """
        ---
        Author: Jane Doe
        Project: FenbeTra
        Revision: 1.0
        ---

        # FenbeTra

        Welcome to **FenbeTra** — a two-pane Markdown editor with a live preview.

        **New here?** Save this document first (**Ctrl+S**) — inserted files resolve relative to it. **F1** opens
        the manual, **About FenbeTra** has version info. Docs & examples:
        [docs.example/mdvizor](https://docs.example/mdvizor/).

        Document by {{ Author }} — project {{ Project }}, revision {{ Revision }}. Variables come from the
        YAML frontmatter above.

        This paragraph has an editorial note %%TODO: double-check this claim with engineering%% right in the
        middle of it — visible here in the preview, but always left out of PDF export/print.

        ## Supported features

        - Bold and *italic*
        - Links and `inline code`
        - Lists (bulleted and numbered)
        - Tables
        - Code blocks
        - Quotes
        - Footnotes[^1]

        1. First item
        2. Second item

        > This is a quote.

        > [!NOTE]
        > This is a note admonition, with **bold** and a [link](https://example.com) still working normally.

        > [!WARNING]
        > This is a warning admonition.

        | Left | Center | Right |
        |:---|:---:|---:|
        | 1 | 2 | 3 |
        | four | five | six |

        ```csharp
        public static int Square(int x)
        {
            // Syntax highlighting is native (ColorCode.Core) - no browser involved.
            return x * x;
        }
        ```

        ---

        ## Formulas

        Inline formula: $E = mc^2$ right in the text.

        Block formula:

        $$
        x = \frac{-b \pm \sqrt{b^2 - 4ac}}{2a}
        $$

        ## Mermaid diagram

        ```mermaid
        flowchart LR
            A[Start] --> B{Is it OK?}
            B -- Yes --> C[Done]
            B -- No --> D[Fix]
            D --> B
        ```

        \pagebreak

        ## Second page

        This text is on the second page of the PDF export because of the `\pagebreak` above.

        [^1]: Footnote definitions can appear anywhere in the source; they're collected and numbered here.
        """;
}
