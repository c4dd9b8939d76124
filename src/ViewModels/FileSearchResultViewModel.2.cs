/*
 * Wraps one file-search match for display. Every value is copied once in the constructor, and the
 * text properties are computed from those copies on each read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DriveArchiverGui.Core;

namespace DriveArchiverGui.ViewModels;

public sealed class FileSearchResultViewModel
{
    public FileSearchResultViewModel(FileEvent match)
    {
        ArchiveId = match.ArchiveId;
        Archive = match.Archive;
        Path = match.Path;
        Sha256 = match.Sha256;
        Partial = match.Partial;
        // When the match lists no replicas, the archive itself counts as the only copy. So
        // ReplicaCount is never below 1, and SearchDetailText never reads "0 archive copies".
        ReplicaPaths = match.Replicas.Count > 0 ? match.Replicas.ToArray() : [match.Archive];
    }

    public string ArchiveId { get; }
    public string Archive { get; }
    public string Path { get; }
    public string Sha256 { get; }
    public bool Partial { get; }
    public IReadOnlyList<string> ReplicaPaths { get; }
    public int ReplicaCount => ReplicaPaths.Count;
    /// <summary>
    /// The trailing separator is trimmed first so that a folder path such as "D:\Archives\Set1\"
    /// gives "Set1" rather than an empty name.
    /// </summary>
    public string ArchiveName => System.IO.Path.GetFileName(Archive.TrimEnd(System.IO.Path.DirectorySeparatorChar));
    public string SearchDetailText =>
        $"{ReplicaCount} archive cop{(ReplicaCount == 1 ? "y" : "ies")}{(Partial ? " · File list incomplete; some files could not be catalogued" : " · File list complete")}";
    public string ReplicaPathsText => string.Join(Environment.NewLine, ReplicaPaths);
}
