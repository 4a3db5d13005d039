/*
 * Guards metadata reads on another metadata service: it fetches the current user's id, runs the
 * permission check for the path with Traverse and ReadMetadata, and only then asks the inner
 * service for the metadata.
 */
using Dalrazo.Box.AccessControl;

namespace Dalrazo.Box.Drivers.Metadata
{
    public class AccessControlMetadataService(IMetadataService innerMetadataService, CheckPermissionAsyncDelegate checkPermissionAsyncDelegate,
     GetCurrentUserIdAsync getCurrentUserIdAsync) : IMetadataService
    {
        private readonly IMetadataService _innerMetadataService = innerMetadataService;
        private readonly CheckPermissionAsyncDelegate _checkPermissionAsyncDelegate = checkPermissionAsyncDelegate;
        private readonly GetCurrentUserIdAsync _getCurrentUserIdAsync = getCurrentUserIdAsync;

        public async Task<IMetadata> GetObjectMetadataAsync(string path, CancellationToken cancellationToken)
        {
            var currentUserId = await _getCurrentUserIdAsync(cancellationToken);
            // The check's outcome is not inspected here, so only an exception thrown by the check
            // keeps the inner call from running.
            await _checkPermissionAsyncDelegate(currentUserId, path, PermissionFlags.Traverse | PermissionFlags.ReadMetadata, cancellationToken);
            return await _innerMetadataService.GetObjectMetadataAsync(path, cancellationToken);
        }
    }
}
