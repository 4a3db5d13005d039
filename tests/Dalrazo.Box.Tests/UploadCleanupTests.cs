/*
 * Checks that the upload cleanup service, run over a temporary base directory, deletes only upload
 * folders whose ".last_updated" stamp is old enough, keeping fresh and unstamped folders.
 */
using Dalrazo.Box.Configuration;
using Dalrazo.Box.Drivers;

namespace Dalrazo.Box.Tests;

public class UploadCleanupTests
{
    [Fact]
    public async Task Cleanup_RemovesOnlyUploadsStampedTooLongAgo()
    {
        // BaseTempDir is combined with the system temp path, so the test's temp directory is
        // turned into a path relative to it.
        var options = new UploadCleanupOptions { BaseTempDir = Path.GetRelativePath(Path.GetTempPath(), Helpers.TempDir()) };
        var baseDir = Path.Combine(Path.GetTempPath(), options.BaseTempDir);
        string Upload(string name, DateTime? stamp)
        {
            var dir = Directory.CreateDirectory(Path.Combine(baseDir, name)).FullName;
            if (stamp is { } time)
                File.WriteAllText(Path.Combine(dir, ".last_updated"), time.ToString("o"));
            return dir;
        }
        var old = Upload("old", DateTime.UtcNow.AddHours(-1));
        var fresh = Upload("fresh", DateTime.UtcNow);
        var unstamped = Upload("unstamped", null);

        using var cancellation = new CancellationTokenSource();
        var run = new UploadCleanupService(options).RunAsync(cancellation.Token);
        // Cancelling right after start still expects one sweep to finish, as the assertions below
        // require.
        await cancellation.CancelAsync();
        await run;

        Assert.False(Directory.Exists(old));
        Assert.True(Directory.Exists(fresh));
        Assert.True(Directory.Exists(unstamped));
    }
}
