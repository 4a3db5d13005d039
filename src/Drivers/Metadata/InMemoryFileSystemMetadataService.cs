namespace Dalrazo.Box.Drivers.Metadata
{
    public class InMemoryFileSystemMetadataService : IMetadataService
    {
        // In-memory store; key = path
        private readonly Dictionary<string, Dictionary<string, object>> _store =
             new() { };

        public async Task<IMetadata> GetObjectMetadataAsync(string path, CancellationToken cancellationToken)
        {
            // An unknown path yields an empty metadata set instead of an error.
            _store.TryGetValue(path, out var values);
            // The empty dictionary is not put into _store, so values written to an unknown path
            // are not kept by this service.
            return new InMemoryFileSystemMetadata(path, values ?? new Dictionary<string, object>());
        }
    }
}
