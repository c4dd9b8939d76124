/*
 * Checks that every document in HelpDocumentCatalog.All loads and parses to Markdown beginning
 * with a heading. A copy of Recovery with a resource name that does not exist must throw
 * InvalidOperationException naming RECOVERY.md.
 */
using DriveArchiverGui.Documentation;
using Xunit;

namespace DriveArchiverGui.Tests;

public class HelpDocumentCatalogTests
{
    [Fact]
    public void LoadText_ReadsEachEmbeddedDocumentAndReportsAMissingOne()
    {
        foreach (var document in HelpDocumentCatalog.All)
        {
            var text = HelpDocumentCatalog.LoadText(document);
            Assert.IsType<MarkdownHeading>(MarkdownParser.Parse(text)[0]);
        }

        Assert.True(HelpDocumentCatalog.Recovery.IsRecovery);
        var missing = HelpDocumentCatalog.Recovery with { ResourceName = "ArchiveHive.Documentation.MISSING.md" };
        Assert.Contains("RECOVERY.md", Assert.Throws<InvalidOperationException>(() => HelpDocumentCatalog.LoadText(missing)).Message);
    }
}
