namespace Dalrazo.Box.Drivers;

public record ChunkedUploadInfo(Guid? UploadId, int ChunkIndex, int? ChunkCount, string ChunkChecksum, string FileChecksum);

public record ChunkedUploadResult(Guid UploadId, bool Done);
