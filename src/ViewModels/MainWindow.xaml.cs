using System.Windows;

namespace DriveArchiverGui.ViewModels;

/// <summary>One entry in the button strip on the left edge.</summary>
public sealed class SectionItem
{
    public string Name { get; init; } = "";

    /// <summary>What this entry shows when it is selected.</summary>
    public object Content { get; init; } = new();
}
