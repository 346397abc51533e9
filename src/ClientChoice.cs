/*
 * Holds a chosen client folder path and derives its final folder name.
 */
namespace QuaviNo.Launcher;

/// <summary>A chosen Aion client folder.</summary>
public sealed record ClientChoice(string FullPath)
{
    public string FolderName => Path.GetFileName(FullPath.TrimEnd(Path.DirectorySeparatorChar));
}
