using System.Text.Json;

namespace Dalrazo.Box.Drivers;

/// <summary>
/// ToQueryString serializes every property, so renaming one changes the query value's shape.
/// </summary>
public record ChunkedUploadInfo(Guid? UploadId, int ChunkIndex, int? ChunkCount, string ChunkChecksum, string FileChecksum)
{
    /// <summary>
    /// The whole record as escaped JSON, safe to put in a URL query as is.
    /// </summary>
    public string ToQueryString() => Uri.EscapeDataString(JsonSerializer.Serialize(this));
}

public record ChunkedUploadResult(Guid UploadId, bool Done);
