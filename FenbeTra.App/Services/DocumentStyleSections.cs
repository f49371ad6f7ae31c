/*
 * Holds immutable document style settings: heading font sizes by level, colour strings for text
 * and blocks, border and background pairs for each admonition kind, and a style profile's name
 * with its file path. Every property has an init-only default, so a record made with new() is
 * complete. Callers change single values through object initializers or with-expressions.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FenbeTra.App.Services;

public sealed record DocumentStyleHeadingSizes
{
    public float H1  { get; init; } = 22f;
    public float H2  { get; init; } = 18f;
    public float H3  { get; init; } = 15f;
    public float H4  { get; init; } = 13f;
    public float H5  { get; init; } = 12f;
    public float H6  { get; init; } = 11f;

    /// <summary>
    /// Levels 1 to 5 map to H1 to H5, and any other value falls to H6, including 0, negatives and
    /// 7; with defaults, ForLevel(9) returns 11.
    /// </summary>
    public float ForLevel(int level) => level switch
    {
        1 => H1, 2 => H2, 3 => H3, 4 => H4, 5 => H5, _ => H6
    };
}

/// <summary>
/// Colours are hex strings such as "#RRGGBB", and nothing here checks their format.
/// </summary>
public sealed record DocumentStyleColors
{
    public string BodyText          { get; init; } = "#000000";
    public string HeadingText       { get; init; } = "#000000";
    public string PageBackground    { get; init; } = "#FFFFFF";
    public string Accent            { get; init; } = "#000000";
    public string LinkText          { get; init; } = "#0563C1";
    public string CodeText          { get; init; } = "#000000";
    public string CodeBackground    { get; init; } = "#EEEEEE";
    public string TableBorder       { get; init; } = "#E0E0E0";
    public string TableHeaderBackground { get; init; } = "#FFFFFF";
    public string FigureBackground  { get; init; } = "#FFFFFF";
    public string QuoteBorder       { get; init; } = "#BDBDBD";
    public string QuoteText         { get; init; } = "#696969";
    public string DividerLine       { get; init; } = "#BDBDBD";
    public string CaptionText       { get; init; } = "#757575";
}

/// <summary>
/// Defaults to a black border on white, so all five admonition kinds look the same until they are
/// set.
/// </summary>
public sealed record DocumentStyleAdmonitionColor
{
    public string Border     { get; init; } = "#000000";
    public string Background { get; init; } = "#FFFFFF";
}

public sealed record DocumentStyleAdmonitions
{
    public DocumentStyleAdmonitionColor Note      { get; init; } = new();
    public DocumentStyleAdmonitionColor Tip       { get; init; } = new();
    public DocumentStyleAdmonitionColor Warning   { get; init; } = new();
    public DocumentStyleAdmonitionColor Caution   { get; init; } = new();
    public DocumentStyleAdmonitionColor Important { get; init; } = new();
}

public sealed record DocumentStyleProfileInfo(string Name, string FilePath);
