using Dalrazo.Box.Drivers;

namespace Dalrazo.Box;

/// <summary>
/// A mount path whose segments are literals or parameters written "[name]", such as
/// "/users/[userId]/docs". Literals are compared ordinally; a parameter takes any one segment.
/// </summary>
public class MountPathPattern
{
    private readonly string[] _segments;

    private MountPathPattern(string pattern)
    {
        OriginalPattern = VirtualPath.Normalize(pattern);
        _segments = VirtualPath.SplitSegments(OriginalPattern);
        ParameterNames = _segments.Select(ParameterName).OfType<string>().ToArray();
    }

    public string OriginalPattern { get; }

    /// <summary>Parameter names in the order they appear in the pattern.</summary>
    public IReadOnlyList<string> ParameterNames { get; }

    public int SegmentCount => _segments.Length;

    public static MountPathPattern Parse(string pattern) => new(pattern);

    /// <summary>
    /// Matches a path that starts with all of the pattern's segments. The relative path is "/"
    /// plus the segments left over, e.g. "/users/[id]" and "/users/alice/a.txt" give id=alice and
    /// "/a.txt".
    /// </summary>
    public bool TryMatch(string path, out PathParameters? parameters, out string? relativePath)
    {
        var segments = VirtualPath.SplitSegments(path);
        parameters = segments.Length >= _segments.Length ? MatchPrefix(segments, _segments.Length) : null;
        relativePath = parameters is null ? null : "/" + string.Join('/', segments[_segments.Length..]);
        return parameters is not null;
    }

    /// <summary>
    /// Matches a path that is a strict prefix of the pattern. The rest is "/" plus the pattern's
    /// remaining segments, e.g. "/users" against "/users/[id]/docs" gives "/[id]/docs".
    /// </summary>
    public bool TryMatchParent(string path, out string? parentPath, out PathParameters? parameters, out string? rest)
    {
        var segments = VirtualPath.SplitSegments(path);
        parameters = segments.Length < _segments.Length ? MatchPrefix(segments, segments.Length) : null;
        parentPath = parameters is null ? null : VirtualPath.Normalize(path);
        rest = parameters is null ? null : "/" + string.Join('/', _segments[segments.Length..]);
        return parameters is not null;
    }

    private PathParameters? MatchPrefix(string[] segments, int count)
    {
        var values = new Dictionary<string, string>();
        for (var i = 0; i < count; i++)
        {
            if (ParameterName(_segments[i]) is { } name)
                values[name] = segments[i];
            else if (_segments[i] != segments[i])
                return null;
        }
        return new PathParameters(values);
    }

    // The same "[name]" rule as the virtual parent folders use to list the mounts below them.
    private static string? ParameterName(string segment) =>
        VirtualMountDriver.DirectoryObject.IsParameterSegment(segment, out var name) ? name : null;
}
