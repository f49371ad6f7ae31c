/*
 * Lists the slash-command completion entries as one static, read-only collection. Each command
 * string includes its leading "/", because on commit the whole typed trigger is replaced by the
 * snippet. Aliases are joined into the entry's Text, so "/heading1" with alias "h1" becomes
 * "/heading1 /h1", and either name matches when filtering. The displayed content stays the bare
 * command.
 */
using System.Collections.Generic;

namespace FenbeTra.App.Editor;

/// <summary>
/// The catalogue offered when the user types "/" at the start of a line (handled by EditorView's
/// TextEntering/TextEntered handlers, not locally). "Heading 1/2/3" are deliberately separate
/// entries rather than one generic "Heading" command with the level as an argument - the user
/// never has to think about how many "#" they want, or count them.
/// </summary>
public static class SlashCommands
{
    /// <summary>
    /// Caret offsets are counted from the snippet start. "/codeblock" uses 4, which puts the caret
    /// on the blank line between the fences, and "/math" uses 3 for the same reason. "/table" uses
    /// 2, placing it before "Column 1". "/warning" uses 15, which is the 12-character "&gt;
    /// [!WARNING]", the newline, and "&gt; ". "/frontmatter" uses 11, right after "Title: ".
    /// Entries without an offset, such as "/mermaid" or "/divider", leave the caret at the end of
    /// the inserted snippet.
    /// </summary>
    public static IReadOnlyList<SlashCommandCompletionData> All { get; } =
    [
        new(
            "/heading1",
            "Insert a level 1 heading",
            "# ",
            aliases: ["h1"]),
        new(
            "/heading2",
            "Insert a level 2 heading",
            "## ",
            aliases: ["h2"]),
        new(
            "/heading3",
            "Insert a level 3 heading",
            "### ",
            aliases: ["h3"]),
        new(
            "/bulletlist",
            "Insert a bullet list",
            "- ",
            aliases: ["ul", "list", "bullet"]),
        new(
            "/numberedlist",
            "Insert a numbered list",
            "1. ",
            aliases: ["ol", "num"]),
        new(
            "/tasklist",
            "Insert a task list with checkboxes",
            "- [ ] ",
            aliases: ["task", "todo"]),
        new(
            "/codeblock",
            "Insert a fenced code block",
            "```\n\n```\n",
            caretOffsetInSnippet: 4,
            aliases: ["code", "cb"]),
        new(
            "/inlinecode",
            "Insert an inline code fragment",
            "``",
            caretOffsetInSnippet: 1,
            aliases: ["icode"]),
        new(
            "/blockquote",
            "Insert a blockquote",
            "> ",
            aliases: ["quote"]),
        new(
            "/table",
            "Insert a table",
            "| Column 1 | Column 2 |\n| --- | --- |\n| Value 1 | Value 2 |\n",
            caretOffsetInSnippet: 2,
            aliases: ["tbl"]),
        new(
            "/divider",
            "Insert a horizontal divider",
            "---\n",
            aliases: ["line", "hr", "divide"]),
        new(
            "/image",
            "Insert an image",
            "![]()",
            caretOffsetInSnippet: 2,
            aliases: ["img", "pic"]),
        new(
            "/link",
            "Insert a hyperlink",
            "[]()",
            caretOffsetInSnippet: 1),
        new(
            "/math",
            "Insert a block LaTeX formula",
            "$$\n\n$$\n",
            caretOffsetInSnippet: 3,
            aliases: ["eq"]),
        new(
            "/inlinemath",
            "Insert an inline LaTeX formula",
            "$$",
            caretOffsetInSnippet: 1,
            aliases: ["imath"]),
        new(
            "/mermaid",
            "Insert a Mermaid diagram",
            "```mermaid\nflowchart LR\n    A[Start] --> B[End]\n```\n",
            aliases: ["diag"]),
        new(
            "/warning",
            "Insert a warning admonition",
            "> [!WARNING]\n> \n",
            caretOffsetInSnippet: 15),
        // An opening and a closing "%%" pair; the caret lands between them.
        new(
            "/comment",
            "Insert an editorial comment",
            "%%%%",
            caretOffsetInSnippet: 2),
        new(
            "/pagebreak",
            "Insert a manual page break",
            "\\pagebreak\n"),
        new(
            "/frontmatter",
            "Insert document metadata (title page + {{variable}} values)",
            "---\nTitle: \nAuthor: \nDate: \n---\n",
            caretOffsetInSnippet: 11,
            aliases: ["yaml", "meta", "metadata"]),
    ];
}
