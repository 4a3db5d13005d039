/*
 * Implements access control by calling an HTTP service, combining a fixed root in front of each
 * caller path before it is sent. Permission flags travel as arrays of names and are converted with
 * PermissionUtils on the way out and back in. Listing reads its paging data from response headers
 * and strips the root back off the returned paths, so callers see paths relative to the root.
 * Removing a permission is not supported and throws.
 */
using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace Dalrazo.Box.AccessControl;

public class RemoteAccessControlService : IAccessControlService
{
    private readonly HttpClient _http;
    private readonly string _baseUrl;
    private readonly string _root;

    /// <summary>
    /// baseUrl is joined to endpoint paths by string interpolation, and root is combined in front
    /// of each path passed to the permission calls.
    /// </summary>
    public RemoteAccessControlService(HttpClient httpClient, string baseUrl, string root)
    {
        _http = httpClient;
        _baseUrl = baseUrl;
        _root = root;
    }

    /// <summary>
    /// Escapes a value for a query string; it is applied to principal ids as well as paths.
    /// </summary>
    string EscapePath(string path) => Uri.EscapeDataString(path);
    
    public async Task<PermissionFlags> GetEffectivePermissionsAsync(string principalId, string path,
        CancellationToken cancellationToken)
    {
        path = VirtualPath.Combine(_root, path);

        var requestUri = $"{_baseUrl}/permissions/effective?path={EscapePath(path)}&principalId={EscapePath(principalId)}";
        
        // The response body is an array of flag names; a failing status surfaces as an exception
        // from GetFromJsonAsync.
        var result = await _http.GetFromJsonAsync<string[]>(requestUri, cancellationToken);
        return PermissionUtils.FromArray(result);
    }

    public async Task<bool> HasPermissionAsync(string principalId, string path, PermissionFlags permission,
        CancellationToken cancellationToken)
    {
        var permissions = await GetEffectivePermissionsAsync(principalId, path, cancellationToken);
        // HasFlag is true only when every bit of the requested value is in the effective set, so
        // asking for two flags needs both.
        return permissions.HasFlag(permission);
    }

    public async Task<Page<PermissionEntry>> ListPermissionsAsync(string principalId, int offset, int limit,
        CancellationToken cancellationToken)
    {
        // The list is of the entries under the root, as in the other calls; offset and limit go
        // to the server unchanged.
        var requestUri = $"{_baseUrl}/permissions/list?principalId={EscapePath(principalId)}&path={EscapePath(VirtualPath.Combine(_root, "/"))}&offset={offset}&limit={limit}";
        
        var response = await _http.GetAsync(requestUri, cancellationToken);
        
        response.EnsureSuccessStatusCode();

        var assignments = await response.Content.ReadFromJsonAsync<PermissionAssignment[]>();
        
        
        // The current-page header is only written to the console and does not affect the result.
        if (response.Headers.TryGetValues("X-Current-Page", out var currentPages))
        {
          var currentPage = currentPages.FirstOrDefault();
            if (currentPage is not null)
            {
                Console.WriteLine($"Current page {currentPage}");
            }

        }
        
        // HasMore comes from whether X-Next-Page is present at all, whatever its value.
        var hasNext = response.Headers.Contains("X-Next-Page");
        
        // The total comes from X-Total-Items; a missing or non-integer header throws instead of
        // returning a page.
        if (response.Headers.TryGetValues("X-Total-Items", out var totalItems))
        {
            if(!int.TryParse(totalItems.FirstOrDefault(), out var count))
            {
                throw new Exception("Invalid page count");
            }

            // Each entry drops as many leading segments as the root has: with a two-segment root,
            // a returned four-segment path keeps its last two, prefixed with "/". Deny and Break
            // stay at their defaults because the response carries only allowed flags.
            return new Page<PermissionEntry>([
                ..(assignments??[]).Select(assignment => new PermissionEntry
                {
                    PrincipalId = assignment.PrincipalId,
                    // Paths come back relative to the root, as callers pass them in.
                    Path = "/" + string.Join('/', VirtualPath.SplitSegments(assignment.Path).Skip(VirtualPath.SplitSegments(_root).Length)),
                    Allow = PermissionUtils.FromArray(assignment.Allow),
                })
            ], offset, limit, hasNext, count);
        }
        else
        {
            throw new Exception("Invalid page count");
        }
    }

    public Task RemovePermissionAsync(string principalId, string path, CancellationToken cancellationToken)
    {
        throw new NotSupportedException();
    }

    public async Task SetPermissionAsync(string principalId, string path, PermissionFlags allow, PermissionFlags deny,
      bool breakInheritance, CancellationToken cancellationToken)
    {
        path = VirtualPath.Combine(_root, path);
        var requestUri = $"{_baseUrl}/permissions";
        // The server receives the principal as a one-element array.
        var body = new { principalId = new[] { principalId }, path, allow = PermissionUtils.ToArray(allow), deny = PermissionUtils.ToArray(deny), breakInheritance };
        var response = await _http.PostAsJsonAsync(requestUri, body, cancellationToken);
        
        response.EnsureSuccessStatusCode();
    }

    public async Task<(PermissionFlags Allow, PermissionFlags Deny, bool Break)> GetPermissionsAsync(
        string principalId, string path, CancellationToken cancellationToken)
    {
        path = VirtualPath.Combine(_root, path);

        var requestUri = $"{_baseUrl}/permissions?principalId={EscapePath(principalId)}&path={EscapePath(path)}";
        
        var result = await _http.GetFromJsonAsync<PermissionRecord<string[], bool>>(requestUri, cancellationToken);
        
        
        // Assumes the body is not null; both flag arrays are converted back to PermissionFlags.
        return (PermissionUtils.FromArray(result!.Allow), PermissionUtils.FromArray(result.Deny), result.Break);
    }

    /// <summary>
    /// One item of the list response, bound by the JSON names below.
    /// </summary>
    public class PermissionAssignment
    {
        [JsonPropertyName("principalId")]
        public required string PrincipalId { get; set; }
        
        [JsonPropertyName("path")]
        public required string Path { get; set; }
        
        [JsonPropertyName("allow")]
        public required string[] Allow { get; set; }
    }
}
