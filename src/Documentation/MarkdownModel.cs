namespace DriveArchiverGui.Documentation;

public abstract record MarkdownBlock;

public sealed record MarkdownHeading(int Level, IReadOnlyList<MarkdownInline> Content) : MarkdownBlock;

public sealed record MarkdownParagraph(IReadOnlyList<MarkdownInline> Content) : MarkdownBlock;

/// <summary>
/// Language is carried through but never used when rendering, and may be null.
/// </summary>
public sealed record MarkdownCodeBlock(string Code, string? Language) : MarkdownBlock;

public sealed record MarkdownListBlock(
    bool Ordered,
    IReadOnlyList<MarkdownListItem> Items) : MarkdownBlock;

/// <summary>
/// An item holds a single run of inline content, so nested lists cannot be represented.
/// </summary>
public sealed record MarkdownListItem(IReadOnlyList<MarkdownInline> Content);
