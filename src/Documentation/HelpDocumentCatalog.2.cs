/*
 * Defines the help documents that ship as embedded resources and loads their text from the
 * assembly manifest. A HelpDocument can also find a copy of itself on disk, but it returns that
 * path only when the file decodes as strict UTF-8 and matches the embedded text character for
 * character. FindPlainTextPath calls LoadText first, so a missing resource throws before any
 * directory is searched.
 */
using System.IO;
using System.Reflection;
using System.Text;

namespace DriveArchiverGui.Documentation;

public sealed record HelpDocument(
    string Key,
    string Title,
    string Summary,
    string FileName,
    string ResourceName,
    bool IsRecovery = false)
{
    public string? FindPlainTextPath(IEnumerable<string>? searchDirectories = null)
    {
        // The embedded text is loaded outside the try block, so if the resource is missing, the
        // InvalidOperationException from LoadText leaves this method instead of being swallowed.
        string expected = HelpDocumentCatalog.LoadText(this);
        // With throwOnInvalidBytes set, malformed bytes raise DecoderFallbackException, which is
        // caught below. A corrupt file is skipped rather than compared with replacement characters
        // substituted.
        UTF8Encoding strictUtf8 = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);
        // The default search is the application directory and then its Documentation subfolder,
        // and the first match wins. An empty sequence returns null at once.
        foreach (string directory in searchDirectories
            ?? [AppContext.BaseDirectory, Path.Combine(AppContext.BaseDirectory, "Documentation")])
        {
            string candidate = Path.Combine(directory, FileName);
            try
            {
                // The ordinal comparison rejects any difference, so a copy with CRLF where the
                // resource has LF is not returned. A file deleted between the Exists check and the
                // read raises IOException and is skipped.
                if (File.Exists(candidate) &&
                    string.Equals(
                        File.ReadAllText(candidate, strictUtf8),
                        expected,
                        StringComparison.Ordinal))
                {
                    return candidate;
                }
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
            catch (DecoderFallbackException)
            {
            }
        }

        return null;
    }
}

/// <summary>
/// User documentation lives in embedded Markdown resources, so the help window
/// opens by itself. <see cref="HelpDocument.FindPlainTextPath"/> finds a loose copy
/// next to the application (or in its Documentation folder) only when its text
/// matches the embedded copy exactly.
/// </summary>
public static class HelpDocumentCatalog
{
    /// <summary>
    /// Order matters: Recovery reads index 0.
    /// </summary>
    public static IReadOnlyList<HelpDocument> All { get; } =
    [
        new(
            Key: "recovery",
            Title: "Recover an archive",
            Summary: "Exact, tool-independent recovery steps and open file formats.",
            FileName: "RECOVERY.md",
            ResourceName: "ArchiveHive.Documentation.RECOVERY.md",
            IsRecovery: true),
        new(
            Key: "guide",
            Title: "Using ArchiveHive",
            Summary: "Create, check, copy, and care for an archival backup.",
            FileName: "USER-GUIDE.md",
            ResourceName: "ArchiveHive.Documentation.USER-GUIDE.md"),
        new(
            Key: "technical",
            Title: "Technical reference",
            Summary: "Archive layout, commands, safety model, and machine-readable protocol.",
            FileName: "README.md",
            ResourceName: "ArchiveHive.Documentation.README.md"),
    ];

    /// <summary>
    /// This is correct only while the recovery entry stays first in All.
    /// </summary>
    public static HelpDocument Recovery => All[0];

    public static string LoadText(HelpDocument document) =>
        LoadText(document, typeof(HelpDocumentCatalog).Assembly);

    /// <summary>
    /// The reader detects byte order marks, so a leading BOM in the resource does not end up in the
    /// returned text.
    /// </summary>
    public static string LoadText(HelpDocument document, Assembly assembly)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(assembly);

        using Stream stream = assembly.GetManifestResourceStream(document.ResourceName)
            ?? throw new InvalidOperationException(
                $"The built-in help document '{document.FileName}' is missing.");
        using StreamReader reader = new(stream, Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
        return reader.ReadToEnd();
    }
}
