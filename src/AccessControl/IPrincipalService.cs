using System.Threading;
using System.Threading.Tasks;

namespace Dalrazo.Box.AccessControl;

/// <summary>
/// Represents the entry point for resolving the current user for a request.
/// </summary>
/// <param name="cancellationToken">Cancellation token.</param>
/// <returns>The resolved current user.</returns>
public delegate Task<IPrincipal> GetCurrentUserAsync(CancellationToken cancellationToken = default);

/// <summary>
/// Represents the entry point for resolving the current user ID for a request.
/// </summary>
/// <param name="cancellationToken">Cancellation token.</param>
/// <returns>Resolved current user ID.</returns>
public delegate Task<string> GetCurrentUserIdAsync(CancellationToken cancellationToken = default);
