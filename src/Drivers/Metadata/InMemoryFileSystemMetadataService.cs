namespace Dalrazo.Box.Drivers.Metadata
{
    public class InMemoryFileSystemMetadataService : IMetadataService
    {
        // In-memory store; key = path
        private readonly Dictionary<string, Dictionary<string, object>> _store =
             new() { };

        public async Task<IMetadata> GetObjectMetadataAsync(string path, CancellationToken cancellationToken)
        {
            // An unknown path yields an empty metadata set instead of an error. The set is put into
            // _store, so values written to it are read back on the next call.
            if (!_store.TryGetValue(path, out var values))
                _store[path] = values = new Dictionary<string, object>();
            return new InMemoryFileSystemMetadata(path, values);
        }
    }
}
