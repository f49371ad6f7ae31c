/*
 * Checks the folder tree shown for a workspace and the scan that lists the files a document refers
 * to. Each test gets a fresh temporary folder, which Dispose deletes with everything in it.
 */
using FenbeTra.App.Files;
using FenbeTra.App.Markdown;
using FenbeTra.App.Markdown.Assets;
using Xunit;

namespace FenbeTra.Tests;

public sealed class FilesAndAssetsTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("fenbetra-files-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public void FileTree_SkipsToolAndBuildFoldersAndStopsAtTheDepthLimit()
    {
        foreach (var skipped in new[] { ".git", "bin", "obj", "node_modules", Path.Combine("docs", "bin") })
        {
            Directory.CreateDirectory(Path.Combine(_dir, skipped));
        }

        File.WriteAllText(Path.Combine(_dir, "README.md"), "");
        var deep = Path.Combine(_dir, "a", "b", "c", "d", "e", "f", "g");
        Directory.CreateDirectory(deep);
        File.WriteAllText(Path.Combine(deep, "deep.md"), "");

        var tree = FileTreeBuilder.Build(_dir);

        // Tool and build folders are left out at the root, and docs/bin shows the rule also holds
        // one level down.
        Assert.Equal(["a", "docs", "README.md"], tree.Select(i => i.Name));
        // tree[1] is docs, which is empty once its bin folder is skipped.
        Assert.Empty(tree[1].Children);
        // The root is depth 0, so folders a to f are listed and f's contents are not.
        var names = new List<string>();
        // The loop follows the only child down until a folder shows no children.
        for (var item = tree[0]; ; item = item.Children[0])
        {
            names.Add(item.Name);
            if (item.Children.Count == 0)
            {
                break;
            }
        }

        Assert.Equal(["a", "b", "c", "d", "e", "f"], names);
    }

    [Fact]
    public void AssetScanner_ListsImagesAndDataFilesOnceWithFrontMatterFilledIn()
    {
        const string markdown = """
            ---
            Folder: img
            ---
            ![a]({{ Folder }}/a.png) ![again](IMG/A.PNG) ![web](https://example.com/b.png)

            ```csv
            data/table.csv
            ```

            ```chart
            x: Month
            y: Sales
            data: data/sales.csv
            ```

            ```chart
            x: Month
            ```
            """;

        // Front matter fills in {{ Folder }}, and "IMG/A.PNG" is dropped as a case-insensitive
        // repeat of the first image. Paths in a csv fence and in a chart's data key count, and a
        // chart with no data key adds nothing. The flag is true for images and false for data
        // files.
        var assets = DocumentAssetScanner.Scan(markdown, new MarkdownPipelineFactory().Pipeline);

        Assert.Equal(
            [
                new DocumentAsset("img/a.png", true),
                new DocumentAsset("https://example.com/b.png", true),
                new DocumentAsset("data/table.csv", false),
                new DocumentAsset("data/sales.csv", false),
            ],
            assets);
    }
}
