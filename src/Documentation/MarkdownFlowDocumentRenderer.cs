/*
 * Turns Markdown text into a WPF FlowDocument. Render passes the text to MarkdownParser.Parse and
 * maps each parsed block to a WPF Block through RenderBlock. Headings, paragraphs, list items and
 * table cells all fill their paragraphs through AddInlines, which recurses into bold and link
 * content. Frozen static brushes supply the colours for every element, and absolute link targets
 * get a handler that opens them through the Windows shell.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Navigation;

namespace DriveArchiverGui.Documentation;

public static class MarkdownFlowDocumentRenderer
{
    /// <summary>
    /// Each brush is built once and frozen by Brush, so the same instances can be shared by every
    /// document this class renders.
    /// </summary>
    private static readonly Brush TextPrimary = Brush("#18332F");
    private static readonly Brush TextSubtle = Brush("#61736F");
    private static readonly Brush Accent = Brush("#0F766E");
    private static readonly Brush AccentSoft = Brush("#E3F3F0");
    private static readonly Brush CodeBackground = Brush("#EDF4F2");
    private static readonly Brush Border = Brush("#D6E4E1");

    public static FlowDocument Render(string markdown)
    {
        var document = new FlowDocument
        {
            FontFamily = new FontFamily("Segoe UI"),
            FontSize = 14,
            Foreground = TextPrimary,
            LineHeight = 22,
            PagePadding = new Thickness(34, 28, 42, 40)
        };

        // Blocks are added in the order the parser yields them. A block type with no case in
        // RenderBlock stops rendering with NotSupportedException.
        foreach (var block in MarkdownParser.Parse(markdown))
            document.Blocks.Add(RenderBlock(block));

        return document;
    }

    /// <summary>
    /// Dispatches on the concrete record type, so any new MarkdownBlock subtype needs a case here
    /// or Render throws.
    /// </summary>
    private static Block RenderBlock(MarkdownBlock block) => block switch
    {
        MarkdownHeading heading => RenderHeading(heading),
        MarkdownParagraph paragraph => RenderParagraph(paragraph.Content),
        MarkdownCodeBlock code => RenderCode(code),
        MarkdownListBlock list => RenderList(list),
        MarkdownTableBlock table => RenderTable(table),
        _ => throw new NotSupportedException("Unsupported Markdown block " + block.GetType().Name + ".")
    };

    private static Paragraph RenderHeading(MarkdownHeading heading)
    {
        // Levels 1 to 3 get their own sizes, and every other level, including 0 or anything above
        // 3, falls back to 15. For example, level 2 gives 21pt SemiBold text in TextPrimary with
        // 24 above and 9 below.
        var fontSize = heading.Level switch { 1 => 28.0, 2 => 21.0, 3 => 17.0, _ => 15.0 };
        // KeepWithNext keeps a heading on the same page as the block that follows it.
        var paragraph = new Paragraph
        {
            FontSize = fontSize,
            FontWeight = heading.Level <= 3 ? FontWeights.SemiBold : FontWeights.Bold,
            Foreground = heading.Level == 1 ? Accent : TextPrimary,
            Margin = heading.Level switch
            {
                1 => new Thickness(0, 0, 0, 18),
                2 => new Thickness(0, 24, 0, 9),
                _ => new Thickness(0, 17, 0, 7)
            },
            KeepWithNext = true
        };
        AddInlines(paragraph.Inlines, heading.Content);
        return paragraph;
    }

    private static Paragraph RenderParagraph(IReadOnlyList<MarkdownInline> content)
    {
        var paragraph = new Paragraph { Margin = new Thickness(0, 0, 0, 12) };
        AddInlines(paragraph.Inlines, content);
        return paragraph;
    }

    /// <summary>
    /// The whole code text becomes a single monospaced Run with no per-token styling.
    /// </summary>
    private static Paragraph RenderCode(MarkdownCodeBlock code)
    {
        return new Paragraph
        {
            FontFamily = new FontFamily("Consolas"),
            FontSize = 12.5,
            LineHeight = 19,
            Background = CodeBackground,
            BorderBrush = Border,
            BorderThickness = new Thickness(1),
            Padding = new Thickness(14, 11, 14, 11),
            Margin = new Thickness(0, 3, 0, 15),
            Inlines = { new Run(code.Code) }
        };
    }

    private static System.Windows.Documents.List RenderList(MarkdownListBlock list)
    {
        // Each item becomes one paragraph inside a ListItem. Ordered lists get decimal markers and
        // unordered lists get discs.
        var result = new System.Windows.Documents.List
        {
            MarkerStyle = list.Ordered ? TextMarkerStyle.Decimal : TextMarkerStyle.Disc,
            MarkerOffset = 18,
            Margin = new Thickness(18, 0, 0, 13),
            Padding = new Thickness(5, 0, 0, 0)
        };

        foreach (var item in list.Items)
        {
            var paragraph = new Paragraph { Margin = new Thickness(0, 0, 0, 5) };
            AddInlines(paragraph.Inlines, item.Content);
            result.ListItems.Add(new ListItem(paragraph));
        }

        return result;
    }

    private static Table RenderTable(MarkdownTableBlock table)
    {
        // The column count is the widest of the header and every row, so ragged rows still fit.
        // For example, a 2-cell header with rows of 3 and 1 cells gives 3 columns. The empty check
        // is needed because Max throws on an empty sequence.
        var columnCount = Math.Max(table.Headers.Count, table.Rows.Count == 0 ? 0 : table.Rows.Max(row => row.Count));
        var result = new Table { CellSpacing = 0, Margin = new Thickness(0, 5, 0, 18) };

        for (var index = 0; index < columnCount; index++)
            result.Columns.Add(new TableColumn());

        // The header and body rows share one row group. The header is always the first row, even
        // when it has no cells.
        var group = new TableRowGroup();
        result.RowGroups.Add(group);
        group.Rows.Add(RenderTableRow(table.Headers, columnCount, isHeader: true));

        foreach (var row in table.Rows)
            group.Rows.Add(RenderTableRow(row, columnCount, isHeader: false));

        return result;
    }

    private static TableRow RenderTableRow(
        IReadOnlyList<IReadOnlyList<MarkdownInline>> cells,
        int columnCount,
        bool isHeader)
    {
        var row = new TableRow();
        for (var index = 0; index < columnCount; index++)
        {
            var paragraph = new Paragraph
            {
                Margin = new Thickness(0),
                FontSize = 12.5,
                FontWeight = isHeader ? FontWeights.SemiBold : FontWeights.Normal
            };
            // A short row is padded with empty paragraphs so that every row has columnCount cells
            // and the borders line up. For example, a 1-cell row in a 3-column table gets 2 empty
            // cells.
            if (index < cells.Count)
                AddInlines(paragraph.Inlines, cells[index]);

            // Only the right and bottom borders are drawn per cell. With CellSpacing 0,
            // neighbouring cells share those edges.
            row.Cells.Add(new TableCell(paragraph)
            {
                Padding = new Thickness(9, 7, 9, 7),
                Background = isHeader ? AccentSoft : Brushes.White,
                BorderBrush = Border,
                BorderThickness = new Thickness(0, 0, 1, 1)
            });
        }

        return row;
    }

    private static void AddInlines(InlineCollection destination, IReadOnlyList<MarkdownInline> content)
    {
        foreach (var inline in content)
        {
            // Inline types with no case here are skipped without output.
            switch (inline)
            {
                case MarkdownText text:
                    destination.Add(new Run(text.Text));
                    break;
                case MarkdownStrong strong:
                {
                    var bold = new Bold();
                    AddInlines(bold.Inlines, strong.Content);
                    destination.Add(bold);
                    break;
                }
                case MarkdownCodeSpan code:
                    destination.Add(new Span(new Run(code.Code))
                    {
                        FontFamily = new FontFamily("Consolas"),
                        FontSize = 12.5,
                        Background = CodeBackground,
                        Foreground = TextPrimary
                    });
                    break;
                case MarkdownLink link:
                {
                    var hyperlink = new Hyperlink { Foreground = Accent, TextDecorations = TextDecorations.Underline };
                    AddInlines(hyperlink.Inlines, link.Content);
                    // Only absolute URIs become navigable. A relative target such as
                    // "guide/setup.md" still renders as an underlined hyperlink, but it has no
                    // NavigateUri, tooltip or handler.
                    if (Uri.TryCreate(link.Target, UriKind.Absolute, out var uri))
                    {
                        hyperlink.NavigateUri = uri;
                        hyperlink.ToolTip = link.Target;
                        hyperlink.RequestNavigate += OpenLink;
                    }
                    destination.Add(hyperlink);
                    break;
                }
            }
        }
    }

    private static void OpenLink(object sender, RequestNavigateEventArgs e)
    {
        try
        {
            // UseShellExecute hands the URI to the shell so that its default handler opens it. Any
            // failure is shown in a message box instead of escaping the event handler.
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageBox.Show("Windows could not open this link.\n\n" + ex.Message, "ArchiveHive Help",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }
        // Set even when opening failed, so no further navigation handling takes place.
        e.Handled = true;
    }

    private static SolidColorBrush Brush(string color)
    {
        // ConvertFromString throws on an unparseable colour string, and since this runs from
        // static field initializers the class would then fail to initialize.
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
        brush.Freeze();
        return brush;
    }
}
