/*
 * Maps normalized virtual paths onto registered drivers, so that one tree can span several storage
 * backends. Each mount point pairs a path pattern with a driver and one value discoverer per
 * pattern parameter. FindMountPointAsync resolves a path to a mount point, the parameters
 * extracted from the path, and a path relative to that mount. Every file, directory, metadata and
 * permission operation goes through that lookup before handing off to the driver. Paths that lie
 * above registered mounts resolve to a synthetic directory that lists those mounts, and
 * cross-mount moves and copies stream files and recreate directories on the destination driver.
 */
using Dalrazo.Box.AccessControl;
using Dalrazo.Box.Drivers;
using Dalrazo.Box.Drivers.Metadata;
using Dalrazo.Box.Exceptions;

namespace Dalrazo.Box;

public class VirtualFileSystem : IVirtualFileSystem
{
    /// <summary>
    /// The only state of the file system; FindMountPointAsync and the fallback scan walk it in its
    /// enumeration order, and every operation re-resolves its path against it, so mounting or
    /// unmounting takes effect on the next call.
    /// </summary>
    private readonly MountPointList _mountPoints = new();

    /// <summary>
    /// MountPath is the original text of the parsed pattern, so the string comparisons in
    /// MountDriver, UnmountDriver and GetMountPoint compare against the normalized path the mount
    /// was created with.
    /// </summary>
    private class MountPoint : IMountPoint
    {
        public string MountPath => PathPattern.OriginalPattern;
        public IDriver Driver { get; }
        public MountPathPattern PathPattern { get; }
        public IReadOnlyDictionary<string, IParameterValueDiscoverer> ParameterDiscoverers { get; }

        public MountPoint(string mountPath, IDriver driver, IDictionary<string, IParameterValueDiscoverer>? discoverers = null)
        {
            Driver = driver;
            PathPattern = MountPathPattern.Parse(mountPath);
            // The caller's dictionary is copied, so later changes to it do not affect the mount;
            // null gives an empty map, as for the synthetic mount built in FindMountPointAsync.
            if (discoverers != null)
                ParameterDiscoverers = new Dictionary<string, IParameterValueDiscoverer>(discoverers);
            else
                ParameterDiscoverers = new Dictionary<string, IParameterValueDiscoverer>();
        }

        /// <summary>
        /// Turns the live mount back into a serializable description: the factory names the driver
        /// type and its config, and each discoverer is described per parameter name.
        /// </summary>
        public MountPointConfig GetConfig(IDriverFactory factory)
        {
            var (type, config) = factory.DescribeDriver(Driver);
            
            IReadOnlyDictionary<string, ParameterDiscovererConfig>? discovererConfigs = null;
            // A mount without discoverers yields null rather than an empty map, so parameterless
            // mounts produce no discoverer section in the config.
            if (ParameterDiscoverers is { Count: > 0 })
            {
                var items = new Dictionary<string, ParameterDiscovererConfig>();
                foreach (var (parameter, discoverer) in ParameterDiscoverers)
                {
                    // Discoverers that can describe themselves supply their own type and config;
                    // any other discoverer is recorded under its runtime type name with a default
                    // config.
                    if (discoverer is IDescribableParameterValueDiscoverer describable)
                    {
                        var (discType, discConfig) = describable.Describe();
                        items[parameter] = new ParameterDiscovererConfig(discType, discConfig);
                    }
                    else
                        items[parameter] = new ParameterDiscovererConfig(discoverer.GetType().Name, default);
                }
                discovererConfigs = items;
            }
            
            return new MountPointConfig(MountPath, type, config, discovererConfigs);
        }
    }

    /// <summary>
    /// Registration fails before anything is stored if the normalized path is already mounted, if
    /// the discoverer count differs from the pattern's parameter count, or if the driver does not
    /// list every pattern parameter.
    /// </summary>
    public void MountDriver(IDriver driver, string mountPath, params IParameterValueDiscoverer[] parameterDiscoverers)
    {
        // Normalize the mount path
        mountPath = VirtualPath.Normalize(mountPath);

        // Validate mount path is not already used
        if (_mountPoints.Any(mp => mp.MountPath == mountPath))
        {
            throw new InvalidOperationException("Mount path already in use");
        }

        var mountPointPattern = MountPathPattern.Parse(mountPath);
        
        // Validate parameter discoverers count matches path parameters
        if (mountPointPattern.ParameterNames.Count != parameterDiscoverers.Length)
        {
            throw new InvalidOperationException("Number of parameter discoverers does not match number of defined parameters");
        }

        // Validate driver supports all required path parameters
        var supportedParams = driver.SupportedPathParameters;
        // Except yields the pattern parameters missing from the driver's list; for example,
        // parameters (tenant, user) against a driver supporting only tenant leave user, which then
        // appears in the exception message.
        var unsupportedParams = mountPointPattern.ParameterNames.Except(supportedParams);
        if (unsupportedParams.Any())
        {
            throw new InvalidOperationException($"Driver does not support required path parameters: {string.Join(", ", unsupportedParams)}");
        }

        // Create and store the mount point
        var mountPoint = new MountPoint(
            mountPath,
            driver, 
            discoverers: mountPointPattern.ParameterNames.Zip(parameterDiscoverers, (parameterName, discoverer) => KeyValuePair.Create(parameterName, discoverer))
                .ToDictionary());
        // The discoverers were paired with parameter names by position, so callers must pass them
        // in the order the parameters appear in the path: for parameters a then b, passing (d1,
        // d2) maps a to d1 and b to d2.
        _mountPoints.Add(mountPoint);
    }

    /// <summary>
    /// Removal is found by exact normalized path text, not by pattern matching, and throws
    /// InvalidOperationException when nothing matches.
    /// </summary>
    public void UnmountDriver(string mountPath)
    {
        // Normalize the mount path
        mountPath = VirtualPath.Normalize(mountPath);
        
        // Find and remove the mount point
        var mountPoint = _mountPoints.FirstOrDefault(mp => mp.MountPath == mountPath);
        if (mountPoint == null)
        {
            throw new InvalidOperationException("Mount path not found");
        }
        _mountPoints.Remove(mountPoint);
    }

    /// <summary>
    /// Looks up the pattern text itself, not a concrete path that would match it, and throws
    /// NotFoundException when absent, unlike UnmountDriver.
    /// </summary>
    public IMountPoint GetMountPoint(string mountPath)
    {
        mountPath = VirtualPath.Normalize(mountPath);
        return _mountPoints.FirstOrDefault(mountPoint => mountPoint.MountPath == mountPath)
            ?? throw new NotFoundException($"Mount path '{mountPath}' not found");
    }
    
    /// <summary>
    /// limit is an end index, not a count: offset 10 and limit 30 give a page size of 20; with 25
    /// mounts left after skipping, HasMore is true and TotalItems is 10 + 25 = 35.
    /// </summary>
    public Page<IMountPoint> ListMountPoints(int offset, int limit)
    {
        var pageSize = limit - offset;
        var items = _mountPoints.Skip(offset);
        var count = items.Count();
        var hasMore = count > pageSize;
        return new Page<IMountPoint>(
            items.Take(pageSize).ToArray(),
            Offset: offset,
            Limit: limit,
            HasMore: hasMore,
            TotalItems: offset + count);
    }

    public record MatchedMountPoint(IMountPoint MountPoint, PathParameters Parameters);
    
    /// <summary>
    /// A parameter is checked only when the match produced a value for it and the mount has a
    /// discoverer for it; otherwise it is skipped. The first value a discoverer rejects makes the
    /// whole match fail.
    /// </summary>
    private static async Task<bool> ParametersAreValidAsync(
        IMountPoint mountPoint, PathParameters parameters, string fullPath, CancellationToken cancellationToken)
    {
        foreach (var parameterName in mountPoint.PathPattern.ParameterNames)
        {
            if (parameters.TryGetValue(parameterName, out var parameterValue) 
                && mountPoint.ParameterDiscoverers.TryGetValue(parameterName, out var parameterValueDiscoverer))
            {
                if (!await parameterValueDiscoverer.IsValidValueAsync(
                    parameterName, mountPoint.MountPath, parameters, parameterValue, cancellationToken))
                    return false;
            }
        }
        return true;
    }
    
    /// <summary>
    /// Resolution runs in two stages. Direct pattern matches win; if none exist, any mount that
    /// lies below the path is gathered into a synthetic directory. NotFoundException is thrown only
    /// when both stages come up empty.
    /// </summary>
    public async Task<(IMountPoint MountPoint, PathParameters Parameters, string RelativePath)> 
        FindMountPointAsync(string path, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(path);
        path = VirtualPath.Normalize(path);

        var candidates = new List<(IMountPoint MountPoint, PathParameters Parameters, string RelativePath)>();

        // 1. Exact or pattern matches
        foreach (var mountPoint in _mountPoints)
        {
            if (mountPoint.PathPattern.TryMatch(path, out var parameters, out var relativePath))
            {
                // A path equal to the pattern text needs no discoverer checks, so only
                // parameterized matches pay for IsValidValueAsync calls.
                var isMatch =  mountPoint.MountPath == path;
                if (!isMatch)
                {
                    isMatch = await ParametersAreValidAsync(mountPoint, parameters!, path, cancellationToken);
                }
                if (isMatch)
                {
                    // The first accepted match fixes the segment count. Later matches are kept
                    // only if their count is equal, so a later match with a different count is
                    // ignored rather than reported as ambiguous.
                    if (candidates.Count == 0 ||
                        mountPoint.PathPattern.SegmentCount == candidates[0].MountPoint.PathPattern.SegmentCount)
                        candidates.Add((mountPoint, parameters!, relativePath!));
                }
            }
        }

        // Two or more equally deep matches are treated as ambiguous, so the exception is thrown
        // instead of one mount being picked.
        switch (candidates.Count)
        {
            case 0:
                break;
            case 1:
                return candidates[0];
            default:
                throw new InvalidOperationException("Multiple mount points match the path.");
        }

        // 2. Pseudo-directory fallback: only true sub-mount points (not the path itself)
        var subMountInfos = new List<(IMountPoint MountPoint, string MountPath)>();
        // Each mount is offered the path as a possible parent; several mounts may match, and all
        // of them become entries of the synthetic directory.
        foreach (var mountPoint in _mountPoints)
        {
            // Only match strict sub-mounts, not the same path
            var matchedMount = await TryMatchIfSubMountAsync(path, mountPoint, cancellationToken);
            if (matchedMount != null)
            {
                subMountInfos.Add((mountPoint, matchedMount));
            }
        }
        if (subMountInfos.Count > 0)
        {
            // Synthesize a driver object that the user can list the virtual directory
            var subMounts = subMountInfos.Select(info => info.MountPoint).ToArray();
            var virtualMountDriver = new VirtualMountDriver(new VirtualMountDriver.DirectoryObject(path, subMounts));
            // The synthetic mount takes the virtual path matched for the first sub-mount and gets
            // no discoverers. Because it is built anew on each call, reference comparisons between
            // two resolutions of such a path never match.
            var syntheticMountPoint = new MountPoint(subMountInfos[0].MountPath, virtualMountDriver);
            return (syntheticMountPoint, PathParameters.Empty, "/");
        }

        throw new NotFoundException($"No mount point found for path '{path}'");
        
        // TryMatchParent yields the virtual path at which the mount appears under candidatePath,
        // plus any parameter values captured on the way. Each value must pass its discoverer
        // before the mount is listed.
        async Task<string?> TryMatchIfSubMountAsync(
            string candidatePath, 
            IMountPoint mountPoint, 
            CancellationToken cancellationToken)
        {
            if (!mountPoint.PathPattern.TryMatchParent(
                    candidatePath, out var virtualMountPath, out var parameters, out var relativePath))
                return null;
            // validate the parameters along the way
            foreach (var (parameterName, value) in parameters!)
            {
                // Unlike ParametersAreValidAsync, a captured parameter without a discoverer is an
                // error here rather than being skipped.
                if (!mountPoint.ParameterDiscoverers.TryGetValue(parameterName, out var discoverer))
                    throw new NotSupportedException($"No parameter discoverer for parameter {parameterName}");
                if (!await discoverer.IsValidValueAsync(parameterName, mountPoint.MountPath, parameters, value, cancellationToken))
                    return null;
            }
            return virtualMountPath;
        }
        
    }

    /// <summary>
    /// This and the following file operations share one shape: resolve the path once, then pass the
    /// relative path and extracted parameters to the owning driver.
    /// </summary>
    public async Task UploadFileAsync(string path, Stream content, string? checksum, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(path);
        var (mountPoint, parameters, rel) = await FindMountPointAsync(path, cancellationToken);
        await mountPoint.Driver.UploadFileAsync(rel, parameters, content, checksum, cancellationToken);
    }
    
    public async Task<ChunkedUploadResult> UploadFileChunkAsync(string path, Stream content, ChunkedUploadInfo uploadInfo, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(path);
        var (mountPoint, parameters, rel) = await FindMountPointAsync(path, cancellationToken);
        return await mountPoint.Driver.UploadFileChunkAsync(rel, parameters, content, uploadInfo);
    }

    public async Task<Stream> DownloadFileAsync(string path, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(path);
        var (mountPoint, parameters, rel) = await FindMountPointAsync(path, cancellationToken);
        return await mountPoint.Driver.DownloadFileAsync(rel, parameters, cancellationToken);
    }

    public async Task CreateDirectoryAsync(string path, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(path);
        var (mountPoint, parameters, rel) = await FindMountPointAsync(path, cancellationToken);
        await mountPoint.Driver.CreateDirectoryAsync(rel, parameters, cancellationToken);
    }

    public async Task DeleteObjectAsync(string path, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(path);
        var (mountPoint, parameters, rel) = await FindMountPointAsync(path, cancellationToken);
        await mountPoint.Driver.DeleteObjectAsync(rel, parameters, cancellationToken);
    }

    public async Task<IObject> GetObjectAsync(string path, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(path);
        var (mountPoint, parameters, rel) = await FindMountPointAsync(path, cancellationToken);
        return await mountPoint.Driver.GetObjectAsync(rel, parameters, cancellationToken);
    }

    public async Task<Page<(string Name, IObject Object)>> ListDirectoryAsync(string path, int offset, int limit, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(path);
        var (mountPoint, parameters, rel) = await FindMountPointAsync(path, cancellationToken);
        return await mountPoint.Driver.ListDirectoryAsync(rel, offset, limit, parameters, cancellationToken);
    }

    public async Task RenameObjectAsync(string path, string newName, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(path);
        ArgumentNullException.ThrowIfNull(newName);
        var (mountPoint, parameters, rel) = await FindMountPointAsync(path, cancellationToken);
        await mountPoint.Driver.RenameObjectAsync(rel, newName, parameters, cancellationToken);
    }

    /// <summary>
    /// When source and destination resolve to the same mount, the driver moves the object itself;
    /// otherwise the object is carried across mounts, either child by child for a mount root or by
    /// copy-then-delete.
    /// </summary>
    public async Task MoveObjectAsync(string sourcePath, string destPath, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(sourcePath);
        ArgumentNullException.ThrowIfNull(destPath);
        var (sourceMount, sourceParameters, sourceRel) = await FindMountPointAsync(sourcePath, cancellationToken);
        var (destMount, destParameters, destRel) = await FindMountPointAsync(destPath, cancellationToken);
        // This is reference equality on mount point objects, so it holds only for the same
        // registered mount, never for two synthetic ones.
        if (sourceMount == destMount)
        {
            await sourceMount.Driver.MoveObjectAsync(sourceRel, sourceParameters, destRel, destParameters, cancellationToken);
        }
        else if (sourceRel == "/")
        {
            // move a whole directory recursively (DFS)
            // 1. Gather all children recursively
            var allNames = new List<string>();
            // All child names are collected before any move starts, so moving children cannot
            // shift the pages still being read; the limit passed is offset + pageSize because
            // ListDirectoryAsync treats it as an end index.
            int offset = 0;
            const int pageSize = 100;
            Page<(string Name, IObject Object)> page;
            do
            {
                page = await ListDirectoryAsync(sourcePath, offset, offset + pageSize, cancellationToken);
                allNames.AddRange(page.Items.Select(x => x.Name));
                // Advancing by the number of items returned, rather than by pageSize, keeps the
                // offset correct when a driver returns a short page that still reports more.
                offset += page.Items.Length;
            } while (page.HasMore);

            // 2. For each child, recursively move
            foreach (var name in allNames)
            {
                // Each child path goes back through MoveObjectAsync and FindMountPointAsync, so a
                // child may resolve to a different mount than its parent and take any of the three
                // branches.
                var childSourcePath = VirtualPath.Combine(sourcePath, "/" + name);
                var childDestPath = VirtualPath.Combine(destPath, "/" + name);
                await MoveObjectAsync(childSourcePath, childDestPath, cancellationToken);
            }
        }
        else
        {
            // move file to another driver
            var sourceObject = await sourceMount.Driver.GetObjectAsync(sourceRel, sourceParameters, cancellationToken);
            // The source is deleted only after the copy completes, so an exception during the copy
            // leaves the source in place.
            await CopyObjectToDriverAsync(sourceObject, destMount.Driver, destRel, destParameters, cancellationToken);
            await sourceMount.Driver.DeleteObjectAsync(sourceRel, sourceParameters, cancellationToken);
        }
    }

    /// <summary>
    /// Copying follows the same resolution as MoveObjectAsync; across mounts it uses
    /// CopyObjectToDriverAsync, which rebuilds the tree on the destination driver.
    /// </summary>
    public async Task CopyObjectAsync(string sourcePath, string destPath, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(sourcePath);
        ArgumentNullException.ThrowIfNull(destPath);
        var (sourceMount, sourceParameters, sourceRel) = await FindMountPointAsync(sourcePath, cancellationToken);
        var (destMount, destParameters, destRel) = await FindMountPointAsync(destPath, cancellationToken);
        if (sourceMount == destMount)
        {
            await sourceMount.Driver.CopyObjectAsync(sourceRel, sourceParameters, destRel, destParameters, cancellationToken);
        }
        else
        {
            var sourceObject = await sourceMount.Driver.GetObjectAsync(sourceRel, sourceParameters, cancellationToken);
            await CopyObjectToDriverAsync(sourceObject, destMount.Driver, destRel, destParameters, cancellationToken);
        }
    }

    // Helper to recursively copy an object to another driver
    private static async Task CopyObjectToDriverAsync(
        IObject obj, 
        IDriver destDriver, 
        string destPath, 
        PathParameters destParameters, 
        CancellationToken cancellationToken)
    {
        // The source stream is disposed after the destination upload finishes; no checksum is
        // passed, since none is known for the source.
        if (obj is IFile file)
        {
            await using var stream = await file.GetContentAsync(cancellationToken);
            await destDriver.UploadFileAsync(destPath, destParameters, stream, null, cancellationToken);
        }
        else if (obj is IDirectory dir)
        {
            // The directory is created before its children, so each child upload lands under an
            // existing parent.
            await destDriver.CreateDirectoryAsync(destPath, destParameters, cancellationToken);
            // Children are read a page of 100 at a time until none are left; the limit is an end
            // index.
            Page<(string Name, IObject Object)> page;
            var offset = 0;
            do
            {
                page = await dir.GetChildrenAsync(offset, offset + 100, cancellationToken);
                foreach (var (childName, childObj) in page.Items)
                {
                    var childDestPath = VirtualPath.Combine(destPath, "/" + childName);
                    // Every descendant is written with the same destination parameters, since only
                    // the path changes while descending.
                    await CopyObjectToDriverAsync(childObj, destDriver, childDestPath, destParameters, cancellationToken);
                }
                offset += page.Items.Length;
            } while (page.HasMore);
        }
        else
        {
            // Objects that are neither files nor directories stop the copy here, after any earlier
            // siblings have already been written.
            throw new NotSupportedException("Unsupported object type in copy.");
        }
    }

    /// <summary>
    /// The metadata service is requested with the path's parameters, and a driver that returns none
    /// makes the call fail with NotSupportedException.
    /// </summary>
    public async Task<IMetadata> GetObjectMetadataAsync(string path, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(path);
        var (mountPoint, parameters, rel) = await FindMountPointAsync(path, cancellationToken);
        return await (mountPoint.Driver.GetMetadataService(parameters) 
                      ?? throw new NotSupportedException("Driver does not support metadata."))
            .GetObjectMetadataAsync(rel, cancellationToken);
    }
    
    /// <summary>
    /// Produces one config entry per mount, in list order; synthetic mounts never appear because
    /// they are not stored.
    /// </summary>
    public VirtualFileSystemConfig GetConfig(IDriverFactory factory)
    {
        ArgumentNullException.ThrowIfNull(factory);
        return new VirtualFileSystemConfig(_mountPoints.Select(mountPoint => mountPoint.GetConfig(factory)).ToArray());
    }
    
    /// <summary>
    /// Rebuilds mounts by running each config entry through MountDriver, so all of its checks
    /// apply; one invalid entry aborts construction with the exception MountDriver throws.
    /// </summary>
    public static VirtualFileSystem FromConfigAsync(
        VirtualFileSystemConfig config, 
        IDriverFactory factory, 
        IParameterDiscovererFactory? discovererFactory = null,     
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(config);
        ArgumentNullException.ThrowIfNull(factory);
        var vfs = new VirtualFileSystem();
        if (config.MountPoints is not null)
        {
            foreach (var (mountPath, driverType, parameters, parameterDiscoverers) in config.MountPoints)
            {
                var driver = factory.CreateDriver(mountPath, driverType, parameters);
                IDictionary<string, IParameterValueDiscoverer>? discoverers = null;
                // Without a discoverer factory, or without discoverer configs, an empty array
                // reaches MountDriver, which then rejects any pattern that has parameters.
                if (parameterDiscoverers != null && discovererFactory != null)
                {
                    discoverers = new Dictionary<string, IParameterValueDiscoverer>();
                    foreach (var (parameter, discoverer) in parameterDiscoverers)
                    {
                        var instance = discovererFactory.Create(discoverer.Type, discoverer.Config);
                        discoverers[parameter] = instance;
                    }
                }
                // The dictionary's values are passed in enumeration order and paired with pattern
                // parameters by position in MountDriver, so the config must list discoverers in
                // the order the parameters appear.
                vfs.MountDriver(driver, mountPath, discoverers?.Values.ToArray() ?? []);
            }
        }
        return vfs;
    }
    
    /// <summary>
    /// Returns null when the resolved driver has no access control service, so callers can tell
    /// "unsupported" from a false result.
    /// </summary>
    public async Task<bool?> HasPermissionAsync(string principalId, string path, PermissionFlags permission, CancellationToken cancellationToken)
    {
        var (mountPoint, _, rel) = await FindMountPointAsync(path, cancellationToken);
        var accessControl = mountPoint.Driver.GetAccessControlService();
        if (accessControl == null) 
            return null;
        return await accessControl.HasPermissionAsync(principalId, rel, permission, cancellationToken);
    }

    /// <summary>
    /// Permissions are listed per mount, found by exact pattern text through GetMountPoint, so an
    /// unknown mount path throws NotFoundException rather than returning null.
    /// </summary>
    public async Task<Page<PermissionEntry>?> ListPermissionsAsync(string principalId, string mountPath, int offset, int limit, CancellationToken cancellationToken)
    {
        var mountPoint = GetMountPoint(mountPath);
        var accessControl = mountPoint.Driver.GetAccessControlService();
        if (accessControl == null) 
            return null;
        return await accessControl.ListPermissionsAsync(principalId, offset, limit, cancellationToken);
    }
    
    public async Task<(PermissionFlags Allow, PermissionFlags Deny, bool BreakInheritance)?> GetPermissionsAsync(string principalId, string path, CancellationToken cancellationToken)
    {
        var (mountPoint, _, rel) = await FindMountPointAsync(path, cancellationToken);
        var accessControl = mountPoint.Driver.GetAccessControlService();
        if (accessControl == null) 
            return null;
        return await accessControl.GetPermissionsAsync(principalId, rel, cancellationToken);
    }

    /// <summary>
    /// Write operations throw NotSupportedException when the driver lacks access control, unlike
    /// the query methods, which return null.
    /// </summary>
    public async Task SetPermissionAsync(string principalId, string path, PermissionFlags allow, PermissionFlags deny, bool breakInheritance, CancellationToken cancellationToken)
    {
        var (mountPoint, _, rel) = await FindMountPointAsync(path, cancellationToken);
        var accessControl = mountPoint.Driver.GetAccessControlService();
        if (accessControl == null) 
            throw new NotSupportedException();
        await accessControl.SetPermissionAsync(principalId, rel, allow, deny, breakInheritance, cancellationToken);
    }
    
    public async Task RemovePermissionAsync(string principalId, string path, CancellationToken cancellationToken)
    {
        var (mountPoint, _, rel) = await FindMountPointAsync(path, cancellationToken);
        var accessControl = mountPoint.Driver.GetAccessControlService();
        if (accessControl == null) 
            throw new NotSupportedException();
        await accessControl.RemovePermissionAsync(principalId, rel, cancellationToken);
    }

    public async Task<PermissionFlags?> GetEffectivePermissionsAsync(string principalId, string path, CancellationToken cancellationToken)
    {
        var (mountPoint, _, rel) = await FindMountPointAsync(path, cancellationToken);
        var accessControl = mountPoint.Driver.GetAccessControlService();
        if (accessControl == null) 
            return null;
        return await accessControl.GetEffectivePermissionsAsync(principalId, rel, cancellationToken);
    }
}
