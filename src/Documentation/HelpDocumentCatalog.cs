using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;

namespace DriveArchiverGui.Documentation;

/// <summary>
/// ResourceName must match the embedded resource name exactly, otherwise LoadText throws.
/// </summary>
public sealed record HelpDocument(
    string Key,
    string Title,
    string Summary,
    string FileName,
    string ResourceName,
    bool IsRecovery = false)
{
    /// <summary>
    /// Find a plain-text copy of this document whose content equals the embedded document,
    /// looking in the application directory and its Documentation folder (or in the given
    /// directories). Comparing content, not only names, rejects an unrelated file that merely
    /// has the expected filename. Returns null when no such copy is found.
    /// </summary>
    public string? FindPlainTextPath(IEnumerable<string>? searchDirectories = null)
    {
        // Throws InvalidOperationException before any search if the embedded document is missing.
        string expected = HelpDocumentCatalog.LoadText(this);
        // Invalid bytes throw instead of being replaced, so a damaged copy cannot be read as text
        // and match.
        var utf8 = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

        foreach (string directory in searchDirectories ?? new[]
        {
            AppContext.BaseDirectory,
            Path.Combine(AppContext.BaseDirectory, "Documentation"),
        })
        {
            string candidate = Path.Combine(directory, FileName);
            try
            {
                // The ordinal comparison requires an exact match, so even a copy whose line
                // endings differ is rejected.
                if (File.Exists(candidate) &&
                    string.Equals(File.ReadAllText(candidate, utf8), expected, StringComparison.Ordinal))
                {
                    return candidate;
                }
            }
            catch (IOException)
            {
                // A copy that cannot be read is skipped.
            }
            catch (UnauthorizedAccessException)
            {
            }
            catch (DecoderFallbackException)
            {
                // A copy that is not valid UTF-8 cannot match and is skipped.
            }
        }

        return null;
    }
}

public static class HelpDocumentCatalog
{
    /// <summary>
    /// This relies on the recovery document staying first in All.
    /// </summary>
    public static HelpDocument Recovery => All[0];

    public static string LoadText(HelpDocument document)
        => LoadText(document, typeof(HelpDocumentCatalog).Assembly);

    public static string LoadText(HelpDocument document, Assembly assembly)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(assembly);

        using var stream = assembly.GetManifestResourceStream(document.ResourceName)
            ?? throw new InvalidOperationException($"The built-in help document '{document.FileName}' is missing.");
        // Detecting the byte order mark keeps a leading BOM out of the returned text.
        using var reader = new StreamReader(stream, Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
        return reader.ReadToEnd();
    }

    public static IReadOnlyList<HelpDocument> All { get; } = new[]
    {
        new HelpDocument(
            "recovery",
            "Recover an archive",
            "Exact, tool-independent recovery steps and open file formats.",
            "RECOVERY.md",
            "ArchiveHive.Documentation.RECOVERY.md",
            IsRecovery: true),
        new HelpDocument(
            "guide",
            "Using ArchiveHive",
            "Create, check, copy, and care for an archival backup.",
            "USER-GUIDE.md",
            "ArchiveHive.Documentation.USER-GUIDE.md"),
        new HelpDocument(
            "technical",
            "Technical reference",
            "Archive layout, commands, safety model, and machine-readable protocol.",
            "README.md",
            "ArchiveHive.Documentation.README.md"),
    };
}
