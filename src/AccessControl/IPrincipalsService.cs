using System.Threading;
using System.Threading.Tasks;

namespace Dalrazo.Box.AccessControl;

/// <summary>
/// Types of principal supported by the access control subsystem.
/// </summary>
public enum PrincipalType
{
    /// <summary>A user account.</summary>
    User,

    /// <summary>A group of users.</summary>
    Group
}

/// <summary>
/// Represents a single principal, either a user or a group.
/// </summary>
public interface IPrincipal
{
    /// <summary>Unique identifier of the principal.</summary>
    string Id { get; }

    /// <summary>Human-readable name of the principal.</summary>
    string Name { get; }
}

/// <summary>
/// Principal backed by a user account; adds an email address.
/// </summary>
public interface IUser : IPrincipal
{
    /// <summary>Email address of the user.</summary>
    string Email { get; }
}

/// <summary>
/// Represents the service responsible for managing principals (users and groups).
/// </summary>
public interface IPrincipalsService
{
    /// <summary>Retrieves a user by ID.</summary>
    /// <param name="id">Identifier of the user to retrieve.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <exception cref="Dalrazo.Box.Exceptions.NotFoundException">Thrown when the user with the specified ID does not exist.</exception>
    Task<IUser> GetUserAsync(string id, CancellationToken cancellationToken = default);

    /// <summary>Lists all users, paginated.</summary>
    /// <param name="offset">How many users to skip.</param>
    /// <param name="limit">How many users to take after skipping.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    Task<Page<IUser>> ListUsersAsync(int offset, int limit, CancellationToken cancellationToken = default);

    /// <summary>Adds a new user with an auto-generated ID.</summary>
    /// <param name="email">Email address of the user to add.</param>
    /// <param name="name">Name of the user to add.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Identifier of the newly created user.</returns>
    Task<string> AddUserAsync(string email, string name, CancellationToken cancellationToken = default);

    /// <summary>Updates a user's email and name.</summary>
    /// <param name="id">Identifier of the user to update.</param>
    /// <param name="email">New email address of the user.</param>
    /// <param name="name">New name of the user.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <exception cref="Dalrazo.Box.Exceptions.NotFoundException">Thrown when the user with the specified ID does not exist.</exception>
    Task UpdateUserAsync(string id, string email, string name, CancellationToken cancellationToken = default);

    /// <summary>Deletes a user.</summary>
    /// <param name="id">Identifier of the user to delete.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <exception cref="Dalrazo.Box.Exceptions.NotFoundException">Thrown when the user with the specified ID does not exist.</exception>
    Task DeleteUserAsync(string id, CancellationToken cancellationToken = default);

    /// <summary>Retrieves a group by ID.</summary>
    /// <param name="id">Identifier of the group to retrieve.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <exception cref="Dalrazo.Box.Exceptions.NotFoundException">Thrown when the group with the specified ID does not exist.</exception>
    Task<IPrincipal> GetGroupAsync(string id, CancellationToken cancellationToken = default);

    /// <summary>Lists all groups, paginated.</summary>
    /// <param name="offset">How many groups to skip.</param>
    /// <param name="limit">How many groups to take after skipping.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    Task<Page<IPrincipal>> ListGroupsAsync(int offset, int limit, CancellationToken cancellationToken = default);

    /// <summary>Adds a new group with the specified ID.</summary>
    /// <param name="id">Identifier of the group to add.</param>
    /// <param name="name">Name of the group to add.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <exception cref="Dalrazo.Box.Exceptions.ConflictException">Thrown when a group with the specified ID already exists.</exception>
    Task AddGroupAsync(string id, string name, CancellationToken cancellationToken = default);

    /// <summary>Updates a group's name.</summary>
    /// <param name="id">Identifier of the group to update.</param>
    /// <param name="name">New name of the group.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <exception cref="Dalrazo.Box.Exceptions.NotFoundException">Thrown when the group with the specified ID does not exist.</exception>
    Task UpdateGroupAsync(string id, string name, CancellationToken cancellationToken = default);

    /// <summary>Deletes a group.</summary>
    /// <param name="id">Identifier of the group to delete.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <exception cref="Dalrazo.Box.Exceptions.NotFoundException">Thrown when the group with the specified ID does not exist.</exception>
    Task DeleteGroupAsync(string id, CancellationToken cancellationToken = default);

    /// <summary>Gets all groups the user with the specified ID belongs to.
    /// If the user does not belong to any groups, or such user does not exist, an empty list is returned.</summary>
    /// <param name="userId">Identifier of the user whose groups are to be listed.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    Task<IPrincipal[]> GetUserGroupsAsync(string userId, CancellationToken cancellationToken = default);

    /// <summary>Lists all groups the user with the specified ID belongs to, paginated.</summary>
    /// <param name="id">Identifier of the user whose groups are to be found.</param>
    /// <param name="offset">How many groups to skip.</param>
    /// <param name="limit">How many groups to take after skipping.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <exception cref="Dalrazo.Box.Exceptions.NotFoundException">Thrown when the user with the specified ID does not exist.</exception>
    Task<Page<IPrincipal>> ListUserGroupsAsync(string id, int offset, int limit, CancellationToken cancellationToken = default);

    /// <summary>Adds the user to the specified group.</summary>
    /// <param name="userId">Identifier of the user whose groups are to be modified.</param>
    /// <param name="groupId">Identifier of the group to add the user to.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <exception cref="Dalrazo.Box.Exceptions.NotFoundException">Thrown when neither the user with the specified ID nor the group with the specified ID exists.</exception>
    Task AddUserToGroupAsync(string userId, string groupId, CancellationToken cancellationToken = default);

    /// <summary>Removes the user from the specified group.</summary>
    /// <param name="userId">Identifier of the user whose groups are to be modified.</param>
    /// <param name="groupId">Identifier of the group to remove the user from.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <exception cref="Dalrazo.Box.Exceptions.NotFoundException">Thrown when neither the user with the specified ID nor the group with the specified ID exists.</exception>
    Task RemoveUserFromGroupAsync(string userId, string groupId, CancellationToken cancellationToken = default);

    /// <summary>Searches for groups whose name contains the specified string, paginated.</summary>
    /// <param name="query">Case-insensitive string to search for within group names. If empty, all groups are returned.</param>
    /// <param name="offset">How many groups to skip.</param>
    /// <param name="limit">How many groups to take after skipping.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>The requested page of groups whose names contain the specified string.</returns>
    Task<Page<IPrincipal>> SearchGroupsAsync(string query, int offset, int limit, CancellationToken cancellationToken = default);

    /// <summary>Searches for users and groups alike by name, paginated.</summary>
    /// <param name="query">Case-insensitive string to search for within principal names. If empty, all principals are returned.</param>
    /// <param name="offset">How many principals to skip.</param>
    /// <param name="limit">How many principals to take after skipping.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>The requested page of principals whose names contain the specified string, with their <see cref="PrincipalType"/>.</returns>
    Task<Page<(IPrincipal Principal, PrincipalType Type)>> SearchPrincipalsAsync(string query, int offset, int limit, CancellationToken cancellationToken = default);
}
