/*
 * Pairs a URL that a document refers to with whether it is an image.
 */
namespace FenbeTra.App.Markdown.Assets;

public sealed record DocumentAsset(string Url, bool IsImage);
