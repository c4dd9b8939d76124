using System.Text;
using System.Text.RegularExpressions;

namespace DriveArchiverGui.Documentation;

/// <summary>
/// Reads the subset of Markdown the help documents use: ATX headings, paragraphs, fenced and
/// indented code, flat bullet and numbered lists, pipe tables, and inline code spans, **strong**
/// text and [links](target). Anything else stays plain text.
/// </summary>
public static class MarkdownParser
{
    private static readonly Regex Heading = new(@"^(#{1,6})\s+(.*?)(\s+#+)?\s*$");
    private static readonly Regex ListItem = new(@"^\s{0,3}(?:([-*+])|\d+[.)])\s+(.*)$");
    private static readonly Regex TableSeparator = new(@"^\s*\|?\s*:?-+:?\s*(\|\s*:?-+:?\s*)*\|?\s*$");
    private static readonly Regex Inline = new(
        @"`(?<code>[^`]+)`|\*\*(?<strong>.+?)\*\*|\[(?<text>[^\]]+)\]\((?<target>[^)\s]+)\)");

    public static IReadOnlyList<MarkdownBlock> Parse(string markdown)
    {
        var lines = markdown.Replace("\r\n", "\n").Split('\n');
        var blocks = new List<MarkdownBlock>();
        var index = 0;
        while (index < lines.Length)
        {
            var line = lines[index];
            if (IsBlank(line))
            {
                index++;
            }
            else if (IsFence(line))
            {
                var language = line.TrimStart()[3..].Trim();
                var code = new List<string>();
                // An unclosed fence runs to the end of the document.
                for (index++; index < lines.Length && !IsFence(lines[index]); index++)
                    code.Add(lines[index]);
                index++;
                blocks.Add(new MarkdownCodeBlock(string.Join("\n", code), language.Length == 0 ? null : language));
            }
            else if (IsIndentedCode(line))
            {
                var code = new List<string>();
                // Blank lines stay inside the block only when more indented code follows them.
                while (index < lines.Length && (IsIndentedCode(lines[index]) || IsBlank(lines[index])))
                    code.Add(lines[index++]);
                while (IsBlank(code[^1]))
                    code.RemoveAt(code.Count - 1);
                blocks.Add(new MarkdownCodeBlock(
                    string.Join("\n", code.Select(text => text.StartsWith('\t') ? text[1..] : text.Length > 4 ? text[4..] : "")),
                    null));
            }
            else if (Heading.Match(line) is { Success: true } heading)
            {
                blocks.Add(new MarkdownHeading(heading.Groups[1].Length, ParseInlines(heading.Groups[2].Value)));
                index++;
            }
            else if (line.Contains('|') && index + 1 < lines.Length && TableSeparator.IsMatch(lines[index + 1]))
            {
                var headers = Cells(line);
                var rows = new List<IReadOnlyList<IReadOnlyList<MarkdownInline>>>();
                for (index += 2; index < lines.Length && !IsBlank(lines[index]) && lines[index].Contains('|'); index++)
                    rows.Add(Cells(lines[index]));
                blocks.Add(new MarkdownTableBlock(headers, rows));
            }
            else if (ListItem.Match(line) is { Success: true } first)
            {
                var ordered = !first.Groups[1].Success;
                var items = new List<StringBuilder>();
                while (index < lines.Length)
                {
                    if (ListItem.Match(lines[index]) is { Success: true } item)
                    {
                        // A list of the other kind starts a new list.
                        if (item.Groups[1].Success == ordered) break;
                        items.Add(new StringBuilder(item.Groups[2].Value.Trim()));
                        index++;
                    }
                    else if (!IsBlank(lines[index]) && !StartsOtherBlock(lines[index]))
                    {
                        items[^1].Append(' ').Append(lines[index++].Trim());
                    }
                    else if (IsBlank(lines[index]) && index + 1 < lines.Length && ListItem.IsMatch(lines[index + 1]))
                    {
                        index++;
                    }
                    else
                    {
                        break;
                    }
                }
                blocks.Add(new MarkdownListBlock(
                    ordered, items.Select(item => new MarkdownListItem(ParseInlines(item.ToString()))).ToList()));
            }
            else
            {
                var text = new StringBuilder(line.Trim());
                for (index++; index < lines.Length && !IsBlank(lines[index]) && !StartsOtherBlock(lines[index]); index++)
                    text.Append(' ').Append(lines[index].Trim());
                blocks.Add(new MarkdownParagraph(ParseInlines(text.ToString())));
            }
        }

        return blocks;
    }

    private static bool IsBlank(string line) => line.Trim().Length == 0;

    private static bool IsFence(string line) => line.TrimStart().StartsWith("```", StringComparison.Ordinal);

    private static bool IsIndentedCode(string line) =>
        (line.StartsWith("    ", StringComparison.Ordinal) || line.StartsWith('\t')) && !IsBlank(line);

    // Indented code cannot interrupt a paragraph or a list item, so an indented line continues it.
    private static bool StartsOtherBlock(string line) => IsFence(line) || Heading.IsMatch(line) || ListItem.IsMatch(line);

    private static IReadOnlyList<IReadOnlyList<MarkdownInline>> Cells(string row) =>
        row.Trim().Trim('|').Split('|').Select(cell => ParseInlines(cell.Trim())).ToList();

    private static IReadOnlyList<MarkdownInline> ParseInlines(string text)
    {
        var inlines = new List<MarkdownInline>();
        var position = 0;
        foreach (Match match in Inline.Matches(text))
        {
            if (match.Index > position)
                inlines.Add(new MarkdownText(text[position..match.Index]));
            inlines.Add(
                match.Groups["code"].Success ? new MarkdownCodeSpan(match.Groups["code"].Value)
                : match.Groups["strong"].Success ? new MarkdownStrong(ParseInlines(match.Groups["strong"].Value))
                : new MarkdownLink(ParseInlines(match.Groups["text"].Value), match.Groups["target"].Value));
            position = match.Index + match.Length;
        }

        if (position < text.Length)
            inlines.Add(new MarkdownText(text[position..]));
        return inlines;
    }
}
