namespace Dalrazo.Box;

/// <summary>
/// Helpers for the '/'-separated paths of the virtual file system. A normalized path starts with
/// '/', has no empty segments and no trailing '/', but for the root "/" itself.
/// </summary>
public static class VirtualPath
{
    public static string[] SplitSegments(string path) =>
        path.Split('/', StringSplitOptions.RemoveEmptyEntries);

    public static string Normalize(string path) => "/" + string.Join('/', SplitSegments(path));

    public static string Combine(string first, string second) => Normalize(first + "/" + second);

    /// <summary>
    /// Returns the parent path, or null for the root.
    /// </summary>
    public static string? GetDirectory(string path)
    {
        var segments = SplitSegments(path);
        return segments.Length == 0 ? null : "/" + string.Join('/', segments[..^1]);
    }

    public static string FileName(string path) => SplitSegments(path).LastOrDefault() ?? "";

    public static string FirstSegment(string path) => SplitSegments(path).FirstOrDefault() ?? "";
}
