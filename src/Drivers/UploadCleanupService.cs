using System.Globalization;
using Dalrazo.Box.Configuration;

namespace Dalrazo.Box.Drivers;

/// <summary>
/// Removes abandoned chunked uploads: each folder under the temp directory's BaseTempDir whose
/// ".last_updated" stamp, written with every chunk, is older than CleanupMaxAgeMinutes. A folder
/// without a stamp is left alone.
/// </summary>
public class UploadCleanupService(UploadCleanupOptions options)
{
    private readonly UploadCleanupOptions _options = options;

    private void RemoveAbandonedUploads()
    {
        var baseDir = Path.Combine(Path.GetTempPath(), _options.BaseTempDir);
        if (!Directory.Exists(baseDir))
            return;

        var oldest = DateTime.UtcNow.AddMinutes(-_options.CleanupMaxAgeMinutes);
        foreach (var uploadDir in Directory.GetDirectories(baseDir))
        {
            var stampPath = Path.Combine(uploadDir, ".last_updated");
            if (File.Exists(stampPath) &&
                DateTime.TryParse(File.ReadAllText(stampPath), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var lastUpdated) &&
                lastUpdated.ToUniversalTime() < oldest)
                Directory.Delete(uploadDir, recursive: true);
        }
    }

    /// <summary>
    /// Runs the check at once and then every CleanupCheckIntervalMinutes, until the token is
    /// cancelled.
    /// </summary>
    public async Task RunAsync(CancellationToken cancellationToken)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromMinutes(_options.CleanupCheckIntervalMinutes));
        try
        {
            do
                RemoveAbandonedUploads();
            while (await timer.WaitForNextTickAsync(cancellationToken));
        }
        catch (OperationCanceledException)
        {
            // Cancelled: the loop ends.
        }
    }
}
