/*
 * Checks MarkdownParser.Parse by parsing one Markdown string and comparing each block's kind and
 * content. Inline content is flattened by Show into a tagged string, so nested strong, code and
 * link runs can be compared in a single assertion. The first test covers every block and inline
 * kind, and the second covers where blocks end and how unfinished markup is kept.
 */
using DriveArchiverGui.Documentation;
using Xunit;

namespace DriveArchiverGui.Tests;

public class MarkdownParserTests
{
    [Fact]
    public void Parse_ReadsEachBlockAndInlineKindTheRendererDraws()
    {
        var blocks = MarkdownParser.Parse("""
            # Title
            ## Sub **bold** ##

            Text with `code`, **strong `x`** and [a **link**](https://example.org/).
            next line

            ```toml
            a = 1

            b = 2
            ```

                indented code

            - one
            - two
              continued
            1. first
            2. second

            | A | `B` |
            |---|:-:|
            | 1 | 2 | 3 |
            | x |
            """);

        Assert.Equal(8, blocks.Count);
        var title = Assert.IsType<MarkdownHeading>(blocks[0]);
        Assert.Equal((1, "Title"), (title.Level, Show(title.Content)));
        var sub = Assert.IsType<MarkdownHeading>(blocks[1]);
        Assert.Equal((2, "Sub <strong:bold>"), (sub.Level, Show(sub.Content)));
        // The paragraph's two source lines are joined with a single space.
        Assert.Equal("Text with <code:code>, <strong:strong <code:x>> and <link https://example.org/:a <strong:link>>. next line",
            Show(Assert.IsType<MarkdownParagraph>(blocks[2]).Content));
        // Fenced lines are joined with \n and get no trailing newline, the blank line inside is
        // kept, and the info string becomes the language.
        Assert.Equal(new MarkdownCodeBlock("a = 1\n\nb = 2", "toml"), blocks[3]);
        Assert.Equal(new MarkdownCodeBlock("indented code", null), blocks[4]);

        var bullets = Assert.IsType<MarkdownListBlock>(blocks[5]);
        Assert.False(bullets.Ordered);
        Assert.Equal(["one", "two continued"], bullets.Items.Select(item => Show(item.Content)));
        var numbers = Assert.IsType<MarkdownListBlock>(blocks[6]);
        Assert.True(numbers.Ordered);
        Assert.Equal(["first", "second"], numbers.Items.Select(item => Show(item.Content)));

        var table = Assert.IsType<MarkdownTableBlock>(blocks[7]);
        Assert.Equal(["A", "<code:B>"], table.Headers.Select(Show));
        // Body rows keep their own cell counts: the three-cell row is not cut to two and the
        // one-cell row is not padded.
        Assert.Equal(["1|2|3", "x"], table.Rows.Select(row => string.Join("|", row.Select(Show))));
    }

    [Fact]
    public void Parse_EndsBlocksWhereTheNextStartsAndLeavesUnmatchedMarkupAsText()
    {
        var blocks = MarkdownParser.Parse(
            "a ** b `c [d](\r\n- one\r\n\r\n- two\r\n#not a heading\r\n## H\r\n    a\r\n\r\n    b\r\n\r\n\r\n```\r\nopen");

        Assert.Equal(5, blocks.Count);
        Assert.Equal("a ** b `c [d](", Show(Assert.IsType<MarkdownParagraph>(blocks[0]).Content));
        // The blank line does not end the list, and "#not a heading" lacks the space after #, so
        // it continues item two.
        Assert.Equal(["one", "two #not a heading"],
            Assert.IsType<MarkdownListBlock>(blocks[1]).Items.Select(item => Show(item.Content)));
        Assert.Equal("H", Show(Assert.IsType<MarkdownHeading>(blocks[2]).Content));
        // The blank line between the indented lines stays in the code, while the two trailing
        // blank lines are dropped.
        Assert.Equal(new MarkdownCodeBlock("a\n\nb", null), blocks[3]);
        Assert.Equal(new MarkdownCodeBlock("open", null), blocks[4]);
    }

    /// <summary>
    /// Any inline type other than these four throws, so a new inline kind fails these tests instead
    /// of being skipped.
    /// </summary>
    private static string Show(IReadOnlyList<MarkdownInline> content) => string.Concat(content.Select(inline => inline switch
    {
        MarkdownText text => text.Text,
        MarkdownCodeSpan code => $"<code:{code.Code}>",
        MarkdownStrong strong => $"<strong:{Show(strong.Content)}>",
        MarkdownLink link => $"<link {link.Target}:{Show(link.Content)}>",
        _ => throw new InvalidOperationException(inline.GetType().Name),
    }));
}
