using System.Text.Json;

namespace EventPlayerDesktop.Core.Update;

/// <summary>
/// The latest release as the backend's /api/app/latest describes it. DownloadUrl may be relative
/// to the backend; Sha256 (lower-case hex) and FileSize are checked after download when present.
/// </summary>
public sealed record AppUpdateInfo(
    int VersionCode,
    string VersionName,
    string DownloadUrl,
    string? Sha256,
    long? FileSize,
    string? Changelog,
    bool ForceUpdate)
{
    /// <summary>
    /// Null when the text is not a JSON object or lacks a positive versionCode or a downloadUrl.
    /// </summary>
    public static AppUpdateInfo? Parse(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("versionCode", out var code) || code.ValueKind != JsonValueKind.Number || !code.TryGetInt32(out var versionCode) || versionCode <= 0
                || Text(root, "downloadUrl") is not { Length: > 0 } url)
                return null;
            long? size = root.TryGetProperty("fileSize", out var sizeEl) && sizeEl.ValueKind == JsonValueKind.Number && sizeEl.TryGetInt64(out var s) ? s : null;
            var force = root.TryGetProperty("forceUpdate", out var forceEl) && forceEl.ValueKind == JsonValueKind.True;
            return new AppUpdateInfo(versionCode, Text(root, "versionName") ?? string.Empty, url,
                Text(root, "sha256")?.ToLowerInvariant(), size, Text(root, "changelog"), force);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static string? Text(JsonElement element, string name)
        => element.TryGetProperty(name, out var item) && item.ValueKind == JsonValueKind.String ? item.GetString() : null;
}

/// <summary>Ok carries Info; a failure carries the message to show.</summary>
public sealed record UpdateCheckResult(bool Ok, AppUpdateInfo? Info, string Message)
{
    public static UpdateCheckResult Success(AppUpdateInfo info) => new(true, info, string.Empty);

    public static UpdateCheckResult Failure(string message) => new(false, null, message);
}
