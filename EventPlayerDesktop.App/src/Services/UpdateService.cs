/*
 * Downloads a release's installer into a temp "update" folder, streaming it to disk while
 * reporting percent progress, then checks its size and SHA-256 against the release info. The
 * result record carries either the installer's path or a string key for the UI to show.
 * LaunchInstaller then hands that path to the OS. CurrentVersionCode is the number a release's
 * VersionCode is compared against.
 */
using System.Diagnostics;
using EventPlayerDesktop.Core.Network;
using EventPlayerDesktop.Core.SoundEffects;
using EventPlayerDesktop.Core.Update;

namespace EventPlayerDesktop.App.Services;

/// <summary>Ok carries the downloaded installer's path; a failure carries a string key to show.</summary>
public sealed record UpdateDownloadResult(bool Ok, string? Path, string? ErrorKey);

/// <summary>Downloads a release's installer (checking size and SHA-256) and starts it.</summary>
public sealed class UpdateService
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(10) };

    /// <summary>The app's own version as the backend counts it: major·10000 + minor·100 + build.</summary>
    public static int CurrentVersionCode
    {
        get
        {
            var version = typeof(UpdateService).Assembly.GetName().Version ?? new Version(1, 0, 0);
            // Example: version 2.3.15 gives 20315. An unset Build reads as -1, so Math.Max turns
            // it into 0; the 1.0.0 fallback gives 10000.
            return version.Major * 10000 + version.Minor * 100 + Math.Max(0, version.Build);
        }
    }

    public async Task<UpdateDownloadResult> DownloadAsync(AppUpdateInfo info, IProgress<int>? progress, CancellationToken cancellationToken = default)
    {
        // A relative DownloadUrl is joined to the backend base URL, while an absolute one replaces
        // it.
        var url = new Uri(new Uri(ApiClient.EffectiveBaseUrl), info.DownloadUrl);
        var folder = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "EventPlayerDesktop", "update");
        Directory.CreateDirectory(folder);
        var name = System.IO.Path.GetFileName(url.LocalPath);
        // A URL path with no file name falls back to EventPlayerSetup-{VersionCode}.exe, for
        // example EventPlayerSetup-20315.exe.
        var path = System.IO.Path.Combine(folder, string.IsNullOrWhiteSpace(name) ? $"EventPlayerSetup-{info.VersionCode}.exe" : name);
        try
        {
            using var response = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            if (!response.IsSuccessStatusCode)
                return new UpdateDownloadResult(false, null, "update_download_failed");
            // The header length is used first, then the release's FileSize. When neither is known,
            // total stays 0 and the loop sends no progress reports, which avoids dividing by zero.
            var total = response.Content.Headers.ContentLength ?? info.FileSize ?? 0;
            await using (var source = await response.Content.ReadAsStreamAsync(cancellationToken))
            await using (var target = File.Create(path))
            {
                var buffer = new byte[81920];
                long written = 0;
                int read;
                while ((read = await source.ReadAsync(buffer, cancellationToken)) > 0)
                {
                    await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                    written += read;
                    // Example: 40 MB written of 80 MB reports 50.
                    if (total > 0)
                        progress?.Report((int)(written * 100 / total));
                }
            }
            // Each check runs only when its value is given: the size when FileSize is set, the
            // hash when Sha256 is non-empty. The hash is compared without regard to letter case.
            if ((info.FileSize is { } size && new FileInfo(path).Length != size)
                || (info.Sha256 is { Length: > 0 } sha && !string.Equals(SoundEffectPackInstaller.ComputeSha256(path), sha, StringComparison.OrdinalIgnoreCase)))
            {
                // A file that fails either check is deleted rather than left in the folder.
                File.Delete(path);
                return new UpdateDownloadResult(false, null, "update_verify_failed");
            }
            progress?.Report(100);
            return new UpdateDownloadResult(true, path, null);
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or TaskCanceledException)
        {
            // Only these three exception types become a failed result; any other exception
            // propagates to the caller.
            return new UpdateDownloadResult(false, null, "update_download_failed");
        }
    }

    /// <summary>Starts the installer through the OS; false when it cannot be started.</summary>
    public static bool LaunchInstaller(string path)
    {
        try
        {
            // Shell execution lets the OS decide how to open the file, and a null process counts
            // as failure.
            return Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }) is not null;
        }
        catch
        {
            return false;
        }
    }
}
