/*
 * Contract for the update flow: checking, downloading and installing updates.
 */
namespace Talvotia.Core.Updates;

public interface IUpdateService
{
    string CurrentVersion { get; }
    Task<UpdateInfo?> CheckForUpdateAsync();
    /// <summary>
    /// The returned path, when present, is the one to pass to InstallUpdateAsync.
    /// </summary>
    Task<string?> DownloadUpdateAsync(UpdateInfo update, IProgress<double>? progress = null);
    Task<bool> InstallUpdateAsync(string installerPath);
    void OpenReleasesPage();
}
