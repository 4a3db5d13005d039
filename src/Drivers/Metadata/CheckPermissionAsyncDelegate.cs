using System.Threading;
using System.Threading.Tasks;
using Dalrazo.Box.AccessControl;

namespace Dalrazo.Box.Drivers.Metadata;

/// <summary>Permissions check function delegate.</summary>
/// <param name="user">Current user identifier.</param>
/// <param name="path">Path to check permission for.</param>
/// <param name="permissions">Permissions to check.</param>
public delegate Task CheckPermissionAsyncDelegate(string user, string path, PermissionFlags permissions, CancellationToken cancellationToken);
