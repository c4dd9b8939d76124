/*
 * Immutable records that form the parsed Markdown tree. Block records describe document-level
 * elements, and inline records describe text runs. Strong, link and table-cell content nest
 * further inline lists. The renderer pattern-matches on these concrete types, so each record here
 * needs a matching case there.
 */
namespace DriveArchiverGui.Documentation;

public abstract record MarkdownBlock;

/// <summary>
/// Level is not range-checked here. The renderer styles any level above 3 as level 4.
/// </summary>
public sealed record MarkdownHeading(int Level, IReadOnlyList<MarkdownInline> Content) : MarkdownBlock;

public sealed record MarkdownParagraph(IReadOnlyList<MarkdownInline> Content) : MarkdownBlock;

public sealed record MarkdownCodeBlock(string Code, string? Language) : MarkdownBlock;

public sealed record MarkdownListBlock(
    bool Ordered,
    IReadOnlyList<MarkdownListItem> Items) : MarkdownBlock;

public sealed record MarkdownListItem(IReadOnlyList<MarkdownInline> Content);

/// <summary>
/// Headers and each row hold one inline run per cell; rows may be shorter or longer than the
/// header.
/// </summary>
public sealed record MarkdownTableBlock(
    IReadOnlyList<IReadOnlyList<MarkdownInline>> Headers,
    IReadOnlyList<IReadOnlyList<IReadOnlyList<MarkdownInline>>> Rows) : MarkdownBlock;

public abstract record MarkdownInline;

public sealed record MarkdownText(string Text) : MarkdownInline;

public sealed record MarkdownStrong(IReadOnlyList<MarkdownInline> Content) : MarkdownInline;

public sealed record MarkdownCodeSpan(string Code) : MarkdownInline;

/// <summary>
/// Target is kept as the raw string, and the consumer decides whether it forms a usable URI.
/// </summary>
public sealed record MarkdownLink(IReadOnlyList<MarkdownInline> Content, string Target) : MarkdownInline;
