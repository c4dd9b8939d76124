using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using DriveArchiverGui.Documentation;

namespace DriveArchiverGui;

/// <summary>
/// The in-app help: lists <see cref="HelpDocumentCatalog.All"/> and shows the chosen document
/// rendered from its Markdown.
/// </summary>
public partial class HelpWindow : Window
{
    public HelpWindow()
    {
        InitializeComponent();
        DocumentList.ItemsSource = HelpDocumentCatalog.All;
        DocumentList.SelectedIndex = 0;
    }

    private void ShowDocument(object sender, SelectionChangedEventArgs e)
    {
        if (DocumentList.SelectedItem is not HelpDocument document) return;
        try
        {
            Viewer.Document = MarkdownFlowDocumentRenderer.Render(HelpDocumentCatalog.LoadText(document));
        }
        catch (InvalidOperationException ex)
        {
            // A missing document is reported in the window instead of escaping.
            Viewer.Document = new FlowDocument(new Paragraph(new Run(ex.Message)));
        }
    }
}
