/*
 * Holds upload cleanup settings with defaults: directory "uploads", 60-minute checks, 30-minute
 * maximum age.
 */
namespace Dalrazo.Box.Configuration;

public class UploadCleanupOptions
{
    public string BaseTempDir { get; set; } = "uploads";

    public int CleanupCheckIntervalMinutes { get; set; } = 60;

    public int CleanupMaxAgeMinutes { get; set; } = 30;
}
