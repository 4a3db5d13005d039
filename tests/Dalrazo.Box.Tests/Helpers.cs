/*
 * Shared test helpers: a discoverer with a fixed list of values, unique temporary folders, UTF-8
 * streams, reading a stream to text, and listing child names.
 */
using Dalrazo.Box.Drivers;

namespace Dalrazo.Box.Tests;

/// <summary>A discoverer as a host would hand one in: it knows a fixed list of values.</summary>
public class ListDiscoverer(params string[] values) : IDescribableParameterValueDiscoverer
{
    /// <summary>
    /// Skips offset values and takes limit minus offset more; with 101 values, offset 100 and limit
    /// 200 this gives only "u100". Every page reports no more items and the full list length as the
    /// total.
    /// </summary>
    public Task<Page<string>> DiscoverValuesAsync(string parameterName, string mountPath, PathParameters knownParameters,
        int offset = 0, int limit = 100, CancellationToken cancellationToken = default) =>
        Task.FromResult(new Page<string>(values.Skip(offset).Take(limit - offset).ToArray(), offset, limit, false, values.Length));

    public Task<bool> IsValidValueAsync(string parameterName, string mountPath, PathParameters knownParameters, string value,
        CancellationToken cancellationToken = default) => Task.FromResult(values.Contains(value));

    /// <summary>
    /// Describes itself as type "list" with its values under "values", the shape that the registry
    /// in the config test reads back.
    /// </summary>
    public (string type, IReadOnlyDictionary<string, object> config) Describe() =>
        ("list", new Dictionary<string, object> { ["values"] = values });
}

public static class Helpers
{
    public static string TempDir()
    {
        // A fresh GUID per call gives every test its own folder; nothing deletes it afterwards.
        var dir = Path.Combine(Path.GetTempPath(), "dalrazo-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    public static MemoryStream Text(string text) => new(System.Text.Encoding.UTF8.GetBytes(text));

    /// <summary>
    /// Disposes the stream after reading, so callers must not use it again.
    /// </summary>
    public static async Task<string> ReadAsync(Stream stream)
    {
        await using (stream)
            return await new StreamReader(stream).ReadToEndAsync();
    }

    /// <summary>
    /// Reads one page of at most 100 entries, so larger folders are cut short.
    /// </summary>
    public static async Task<string[]> NamesAsync(this IVirtualFileSystem vfs, string path) =>
        (await vfs.ListDirectoryAsync(path, 0, 100)).Items.Select(item => item.Name).ToArray();
}
