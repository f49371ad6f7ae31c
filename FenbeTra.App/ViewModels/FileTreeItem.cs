/*
 * A file or directory node for a tree, with its child nodes.
 */
namespace FenbeTra.App.ViewModels;

public sealed record FileTreeItem(
    string Name,
    string FullPath,
    bool IsDirectory,
    IReadOnlyList<FileTreeItem> Children);
