/*
 * Immutable row describing one remote directory entry, with display helpers that pick an icon and
 * render the size, showing "-" for directories.
 */
namespace SmartTerminal.Models;

public sealed class ScpFileItem
{
    public string Name { get; init; } = string.Empty;

    public string FullPath { get; init; } = string.Empty;

    public bool IsDirectory { get; init; }

    public long Size { get; init; }

    public string ModifiedAt { get; init; } = string.Empty;

    public string TypeIcon => IsDirectory ? "📁" : "📄";

    public string SizeLabel => IsDirectory ? "-" : FormatBytes(Size);

    /// <summary>
    /// Scales by powers of 1024 and keeps one decimal place; for example 1536 becomes "1.5 KB" and
    /// 500 stays "500 B".
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        if (bytes < 1024)
        {
            return $"{bytes} B";
        }

        if (bytes < 1024L * 1024)
        {
            return $"{bytes / 1024d:0.0} KB";
        }

        if (bytes < 1024L * 1024 * 1024)
        {
            return $"{bytes / (1024d * 1024):0.0} MB";
        }

        return $"{bytes / (1024d * 1024 * 1024):0.0} GB";
    }
}
