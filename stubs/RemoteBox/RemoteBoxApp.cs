// RemoteBox: a stand-in of the remote storage HTTP API, for tests and the example. It keeps files
// under the folder given by --data (a new temp folder when none), chunks and permissions in memory.
using System.Collections.Concurrent;
using System.Text.Json;
using Dalrazo.Box;
using Dalrazo.Box.AccessControl;
using Dalrazo.Box.Drivers;

namespace RemoteBox;

public static class RemoteBoxApp
{
    public record RenameRequest(string NewName);
    public record MoveRequest(string DestPath);
    public record PermissionRequest(string[] PrincipalId, string Path, string[] Allow, string[] Deny, bool BreakInheritance);

    public static WebApplication Build(string[] args)
    {
        var app = WebApplication.CreateBuilder(args).Build();
        var data = app.Configuration["data"] ?? Directory.CreateTempSubdirectory("remotebox").FullName;
        var chunks = new ConcurrentDictionary<Guid, SortedDictionary<int, byte[]>>();
        // Permissions are kept by the library's own service; with no users known, each principal id
        // gets its own entries only.
        var principals = new InMemoryPrincipalsService();
        var permissions = new InMemoryAccessControlService(principals);

        string Disk(string path) => Path.Combine(data, VirtualPath.Normalize(path).TrimStart('/'));
        bool Exists(string path) => File.Exists(Disk(path)) || Directory.Exists(Disk(path));

        Dictionary<string, object> Metadata(string path)
        {
            var info = new FileInfo(Disk(path));
            var values = new Dictionary<string, object>
            {
                ["createdOn"] = info.CreationTimeUtc,
                ["modifiedOn"] = info.LastWriteTimeUtc
            };
            if (info.Exists)
                values["size"] = info.Length;
            return values;
        }

        object Describe(string path)
        {
            var isDirectory = Directory.Exists(Disk(path));
            return new
            {
                path = VirtualPath.Normalize(path),
                name = VirtualPath.FileName(path),
                isDirectory,
                mimeType = isDirectory ? null : MimeType.FromPath(path).ToString(),
                metadata = Metadata(path)
            };
        }

        async Task WriteAsync(string path, Stream content)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Disk(path))!);
            await using var file = File.Create(Disk(path));
            await content.CopyToAsync(file);
        }

        void Move(string source, string dest)
        {
            if (File.Exists(source))
                File.Move(source, dest);
            else
                Directory.Move(source, dest);
        }

        void Copy(string source, string dest)
        {
            if (File.Exists(source))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                File.Copy(source, dest, overwrite: true);
                return;
            }
            Directory.CreateDirectory(dest);
            foreach (var entry in Directory.EnumerateFileSystemEntries(source))
                Copy(entry, Path.Combine(dest, Path.GetFileName(entry)));
        }

        void Paging(HttpResponse response, int total, int next)
        {
            response.Headers["X-Total-Items"] = total.ToString();
            if (next < total)
                response.Headers["X-Next-Page"] = next.ToString();
        }

        app.MapPost("/files", async (HttpRequest request, string path) =>
        {
            var form = await request.ReadFormAsync();
            await WriteAsync(path, form.Files["file"]!.OpenReadStream());
            return Results.Ok();
        });

        app.MapPost("/files/chunks", async (HttpRequest request, string path, string chunkInfo) =>
        {
            var info = JsonSerializer.Deserialize<ChunkedUploadInfo>(chunkInfo)!;
            var form = await request.ReadFormAsync();
            using var content = new MemoryStream();
            await form.Files["file"]!.CopyToAsync(content);
            var held = chunks.GetOrAdd(info.UploadId!.Value, _ => new SortedDictionary<int, byte[]>());
            int count;
            lock (held)
            {
                held[info.ChunkIndex] = content.ToArray();
                count = held.Count;
            }
            if (count == info.ChunkCount && chunks.TryRemove(info.UploadId.Value, out _))
                await WriteAsync(path, new MemoryStream(held.Values.SelectMany(chunk => chunk).ToArray()));
            return Results.Json(count);
        });

        app.MapGet("/files/download", (string path) =>
            File.Exists(Disk(path)) ? Results.File(Disk(path), MimeType.FromPath(path).ToString()) : Results.NotFound());

        app.MapGet("/objects", (string path) => Exists(path) ? Results.Json(Describe(path)) : Results.NotFound());

        app.MapGet("/metadata", (string path) => Exists(path) ? Results.Json(Metadata(path)) : Results.NotFound());

        app.MapDelete("/objects", (string path) =>
        {
            if (File.Exists(Disk(path)))
                File.Delete(Disk(path));
            else if (Directory.Exists(Disk(path)))
                Directory.Delete(Disk(path), recursive: true);
            else
                return Results.NotFound();
            return Results.Ok();
        });

        app.MapPost("/objects/rename", (string path, RenameRequest body) =>
        {
            if (!Exists(path))
                return Results.NotFound();
            Move(Disk(path), Path.Combine(Path.GetDirectoryName(Disk(path))!, body.NewName));
            return Results.Ok();
        });

        app.MapPost("/objects/move", (string path, MoveRequest body) =>
        {
            if (!Exists(path))
                return Results.NotFound();
            Directory.CreateDirectory(Path.GetDirectoryName(Disk(body.DestPath))!);
            Move(Disk(path), Disk(body.DestPath));
            return Results.Ok();
        });

        app.MapPost("/objects/copy", (string path, MoveRequest body) =>
        {
            if (!Exists(path))
                return Results.NotFound();
            Copy(Disk(path), Disk(body.DestPath));
            return Results.Ok();
        });

        app.MapPost("/directories", (string path) =>
        {
            Directory.CreateDirectory(Disk(path));
            return Results.Ok();
        });

        app.MapGet("/directories", (HttpResponse response, string path, int offset, int limit) =>
        {
            if (!Directory.Exists(Disk(path)))
                return Results.NotFound();
            // Folders first, then files, each by name; limit is an end index, as in the library.
            var entries = Directory.GetDirectories(Disk(path)).Order()
                .Concat(Directory.GetFiles(Disk(path)).Order())
                .Select(entry => VirtualPath.Combine(path, Path.GetFileName(entry)))
                .ToArray();
            var page = entries.Skip(offset).Take(Math.Max(0, limit - offset)).Select(Describe).ToArray();
            Paging(response, entries.Length, offset + page.Length);
            return Results.Json(page);
        });

        app.MapPost("/permissions", async (PermissionRequest body) =>
        {
            foreach (var principalId in body.PrincipalId)
                await permissions.SetPermissionAsync(principalId, body.Path,
                    PermissionUtils.FromArray(body.Allow), PermissionUtils.FromArray(body.Deny), body.BreakInheritance, default);
            return Results.Ok();
        });

        app.MapGet("/permissions", async (string principalId, string path) =>
        {
            var (allow, deny, breakInheritance) = await permissions.GetPermissionsAsync(principalId, path, default);
            return Results.Json(new { allow = allow.ToArray(), deny = deny.ToArray(), @break = breakInheritance });
        });

        app.MapGet("/permissions/effective", async (string principalId, string path) =>
            (await permissions.GetEffectivePermissionsAsync(principalId, path, default)).ToArray());

        // Lists the principal's entries at or under path; limit is an end index, as in the library.
        app.MapGet("/permissions/list", async (HttpResponse response, string principalId, string path, int offset, int limit) =>
        {
            var under = VirtualPath.Combine(path, "/").TrimEnd('/') + "/";
            var entries = (await permissions.ListPermissionsAsync(principalId, 0, int.MaxValue, default)).Items
                .Where(entry => (entry.Path + "/").StartsWith(under)).ToArray();
            var page = entries.Skip(offset).Take(Math.Max(0, limit - offset)).ToArray();
            Paging(response, entries.Length, offset + page.Length);
            return page.Select(entry => new { principalId = entry.PrincipalId, path = entry.Path, allow = entry.Allow.ToArray() });
        });

        return app;
    }
}
