using System.Threading;
using System.Threading.Tasks;

namespace Dalrazo.Box;

/// <summary>
/// Represents a virtual directory, which can contain other objects.
/// </summary>
public interface IDirectory : IObject
{
    /// <summary>Lists the direct children of this directory, paginated.</summary>
    /// <param name="offset">Zero-based index of the first child to return.</param>
    /// <param name="limit">Maximum number of children to return.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>A page of <c>(name, IObject)</c> pairs; the name is relative to this directory.</returns>
    Task<Page<(string Name, IObject Object)>> GetChildrenAsync(int offset = 0, int limit = 100, CancellationToken cancellationToken = default);
}
