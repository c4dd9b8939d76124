/*
 * Supplies the About screen's text: a version string built from the assembly version, and
 * third-party notices read from an embedded resource, with a fallback message when the resource is
 * absent.
 */
using System.IO;
using System.Reflection;
using System.Windows;

namespace DriveArchiverGui.ViewModels;

public sealed class AboutViewModel
{
    private const string NoticesResource = "ArchiveHive.Legal.THIRD-PARTY-NOTICES.txt";

    public string VersionText { get; } = BuildVersionText();

    /// <summary>
    /// Computed on every read, so each get opens and reads the embedded resource again.
    /// </summary>
    public string ThirdPartyNotices => LoadNotices();

    private static string BuildVersionText()
    {
        Version? version = typeof(AboutViewModel).Assembly.GetName().Version;
        string core = version is null ? "unknown" : $"{version.Major}.{version.Minor}.{version.Build}";
        return "ArchiveHive " + core;
    }

    private static string LoadNotices()
    {
        using Stream? stream = typeof(AboutViewModel).Assembly
            .GetManifestResourceStream(NoticesResource);
        if (stream is null)
        {
            return "Third-party notices are unavailable in this build. See licenses/THIRD-PARTY-NOTICES.txt beside ArchiveHive.";
        }

        using StreamReader reader = new(stream);
        return reader.ReadToEnd();
    }
}
