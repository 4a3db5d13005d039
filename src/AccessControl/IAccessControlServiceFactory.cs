namespace Dalrazo.Box.AccessControl;

/// <summary>
/// Defines a contract for creating instances of access control services based on a specified mount path.
/// </summary>
public interface IAccessControlServiceFactory
{
    /// <summary>Creates an access control service for the given mount path.</summary>
    /// <param name="mountPath">Mount path.</param>
    /// <returns>Access control service.</returns>
    IAccessControlService Create(string mountPath);
}
