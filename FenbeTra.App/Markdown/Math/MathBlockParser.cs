using Markdig.Parsers;
using Markdig.Syntax;

namespace FenbeTra.App.Markdown.Math;

public sealed class MathBlockParser : BlockParser
{
    public MathBlockParser()
    {
        OpeningCharacters = ['$'];
    }

    /// <summary>
    /// Indented $$ is left to the code-block parser.
    /// </summary>
    public override BlockState TryOpen(BlockProcessor processor)
    {
        if (processor.IsCodeIndent)
            return BlockState.None;

        var line = processor.Line;
        if (line.PeekChar(0) != '$' || line.PeekChar(1) != '$')
            return BlockState.None;

        var block = new MathBlock(this) { Column = processor.Column };

        // Skip the opening $$; whatever follows on this line is checked for a closing $$.
        line.Start += 2;
        // Opening line text after $$, with trailing whitespace removed.
        var rest = line.ToString().TrimEnd();

        // $$ on the same line — single-line block, content between them.
        if (rest.EndsWith("$$"))
        {
            // "$$x$$" gives "x". A bare "$$" line also ends in "$$", but its text after the fence
            // is empty, so it is not treated as closed here.
            block.Content = rest[..^2].Trim();
            processor.NewBlocks.Push(block);
            return BlockState.BreakDiscard;
        }

        // Otherwise text after the opening $$ is the first line, and the block stays open while
        // TryContinue collects its lines until a closing line.
        block.Content = rest.TrimStart();
        processor.NewBlocks.Push(block);
        return BlockState.ContinueDiscard;
    }

    public override BlockState TryContinue(BlockProcessor processor, Block block)
    {
        var line = processor.Line.ToString();
        // The closing line must be only "$$" plus trailing whitespace; leading spaces keep it as
        // content.
        if (line.TrimEnd() == "$$")
            return BlockState.BreakDiscard;

        var math = (MathBlock)block;
        // The first line is stored without a leading newline.
        math.Content = math.Content.Length == 0 ? line : math.Content + "\n" + line;
        return BlockState.ContinueDiscard;
    }
}
