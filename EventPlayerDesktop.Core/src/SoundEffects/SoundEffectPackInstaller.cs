/*
 * Installs a sound-effect bundle in one pass. It fetches a JSON manifest, downloads the whole zip
 * into a resumable .part file under workDir, checks the zip's SHA-256, then extracts only the
 * files the manifest lists into a staging folder and checks each one's hash. It copies the
 * verified files into targetDir, asking once through a caller-supplied callback whether existing
 * files should be overwritten. Progress goes out as SoundEffectPackState reports. Temporary files
 * are removed only after a successful run, so a failure after download leaves the .part file for
 * the next attempt.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;

namespace EventPlayerDesktop.Core.SoundEffects;

/// <summary>
/// 音效包安装器：整包整包一次性下载与更新（不走逐文件下载）。
/// 流程：取清单 → HTTP Range 续传下载整包 zip → 校验、解压、覆盖询问 → 复制进系统音效目录 → 清理临时文件。
/// </summary>
public sealed class SoundEffectPackInstaller
{
    /// <summary>音效包 CDN 地址。
    /// 清单是单一真相：声明版本 / 地址 / 大小 / 整包 SHA-256；含各音效文件名 + SHA-256。</summary>
    public const string CdnBase = "https://cdn.eventplayer.example/sfx";

    /// <summary>当前支持的清单版本号。</summary>
    public const int PackVersion = 1;

    /// <summary>
    /// The callback gets the number of name clashes in targetDir; one answer applies to every
    /// clash.
    /// </summary>
    private readonly Func<int, Task<bool>> _resolveOverwrite;

    /// <summary>resolveOverwrite 在系统目录已有同名文件时被询问：传入重名数量，返回 true = 覆盖 false = 跳过。</summary>
    public SoundEffectPackInstaller(Func<int, Task<bool>> resolveOverwrite)
    {
        _resolveOverwrite = resolveOverwrite;
    }

    /// <summary>The CDN in use: EP_SFX_CDN_BASE when set (a stand-in or test server), else CdnBase.</summary>
    public static string EffectiveCdnBase
        => Environment.GetEnvironmentVariable("EP_SFX_CDN_BASE") is { Length: > 0 } url ? url.TrimEnd('/') : CdnBase;

    /// <summary>
    /// The file name embeds the version, so each version has its own manifest under the same CDN
    /// base.
    /// </summary>
    public static string ManifestUrl(int version = PackVersion)
        => $"{EffectiveCdnBase}/EventPlayer-SoundEffects-v{version}.manifest.json";

    /// <summary>
    /// Every failure surfaces as an InvalidOperationException or a cancellation. The result counts
    /// files written and files left untouched because they already existed.
    /// </summary>
    public async Task<(int Copied, int Skipped)> InstallAsync(
        string targetDir,
        string workDir,
        IProgress<SoundEffectPackState>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // workDir is created first, so the free-space probe below finds it directly.
        Directory.CreateDirectory(workDir);
        // The initial report has zero bytes and zero total, so listeners can show an indeterminate
        // state before the manifest arrives.
        progress?.Report(new SoundEffectPackState.Downloading(0, 0, false));

        // 1) 取轻量清单
        string manifestJson = await HttpGetTextAsync(ManifestUrl(), cancellationToken).ConfigureAwait(false);
        // Parse returns null for empty, malformed or incomplete manifests; that null turns into
        // this single error.
        SoundEffectPackManifest manifest = SoundEffectPackManifest.Parse(manifestJson)
            ?? throw new InvalidOperationException("音效包清单格式不正确或下载失败");

        // 2) 整包下载（HTTP Range 续传到 .part，断网中断可接着下）
        string partFile = Path.Combine(workDir, $"EventPlayer-SoundEffects-v{manifest.PackVersion}.zip.part");
        // The zip and its extraction go to workDir, the copies to targetDir; each check adds a fixed
        // 16 MB margin. For example, a 100 MB bundle needs about 216 MB free near workDir and 116 MB
        // near targetDir.
        EnsureFreeSpace(workDir, 2 * manifest.Size + 16 * 1024 * 1024); // zip + 解压 + 余量
        // targetDir may not exist yet; EnsureFreeSpace walks up to its nearest existing ancestor.
        EnsureFreeSpace(targetDir, manifest.Size + 16 * 1024 * 1024);
        await DownloadWithResumeAsync(manifest.Url, partFile, manifest.Size, progress, cancellationToken).ConfigureAwait(false);

        // 3) 整包 SHA-256 校验
        progress?.Report(new SoundEffectPackState.Verifying());
        // A manifest hash differing only in letter case still matches, because ComputeSha256
        // yields lowercase hex and the comparison ignores case.
        if (!string.Equals(ComputeSha256(partFile), manifest.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            // Deleting the corrupt .part file makes the next run download from byte zero instead
            // of resuming bad data.
            TryDelete(partFile);
            throw new InvalidOperationException("整包校验失败（SHA-256 不一致），已删除损坏文件");
        }

        // 4) 解压到临时区，逐文件 SHA-256 校验
        string staging = Path.Combine(workDir, "staging");
        // A staging folder left by an earlier failed run is cleared so stale files cannot be
        // copied.
        if (Directory.Exists(staging)) Directory.Delete(staging, true);
        Directory.CreateDirectory(staging);

        // If the manifest lists a name twice, only the first hash is kept, so each name is
        // extracted and counted once.
        var wanted = manifest.Files
            .GroupBy(f => f.FileName, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.First().Sha256, StringComparer.Ordinal);
        // The trailing separator stops a sibling folder such as "staging2" from passing the prefix
        // test below.
        string stagingRoot = Path.GetFullPath(staging) + Path.DirectorySeparatorChar;

        int extracted = 0;
        int total = wanted.Count;
        using (ZipArchive archive = ZipFile.OpenRead(partFile))
        {
            foreach (ZipArchiveEntry entry in archive.Entries)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Directory entries have an empty Name, and entries the manifest does not list are
                // ignored entirely.
                if (string.IsNullOrEmpty(entry.Name) || !wanted.TryGetValue(entry.FullName, out string? expectedSha)) continue;

                string entryDest = Path.GetFullPath(Path.Combine(staging, entry.FullName));
                // An entry whose resolved path falls outside staging aborts the install before
                // anything is written for it.
                if (!entryDest.StartsWith(stagingRoot, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("压缩包条目路径非法：" + entry.FullName);

                Directory.CreateDirectory(Path.GetDirectoryName(entryDest)!);
                entry.ExtractToFile(entryDest, true);

                if (!string.Equals(ComputeSha256(entryDest), expectedSha, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("文件校验失败：" + entry.FullName);

                extracted++;
                progress?.Report(new SoundEffectPackState.Extracting(extracted, total));
            }
        }
        // If the zip lacks any listed file, the count falls short and the install aborts before
        // targetDir is touched.
        if (extracted != total) throw new InvalidOperationException($"压缩包内文件数不符：{extracted}/{total}");

        // 5) 复制进系统音效目录
        Directory.CreateDirectory(targetDir);
        var names = wanted.Keys.ToList();
        // Example: the manifest lists 10 files and 3 already exist in targetDir, so the callback
        // is asked once with 3.
        int existing = names.Count(n => File.Exists(Path.Combine(targetDir, n)));
        bool overwrite = false;
        if (existing > 0)
        {
            progress?.Report(new SoundEffectPackState.NeedChoice(existing));
            // When nothing clashes the callback is never called and overwrite stays false, which
            // has no effect.
            overwrite = await _resolveOverwrite(existing).ConfigureAwait(false);
        }

        int copied = 0, skipped = 0;
        foreach (string name in names.OrderBy(n => n, StringComparer.Ordinal))
        {
            cancellationToken.ThrowIfCancellationRequested();
            string dest = Path.Combine(targetDir, name);
            // Continuing the example, a "skip" answer gives 7 copied and 3 skipped; an "overwrite"
            // answer gives 10 copied.
            if (File.Exists(dest) && !overwrite)
            {
                skipped++;
                continue;
            }
            // Names may contain subfolders, so each destination folder is created before copying.
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            File.Copy(Path.Combine(staging, name), dest, true);
            copied++;
        }

        // 6) 清理临时
        TryDeleteDirectory(staging);
        // Cleanup is best-effort; a file that cannot be deleted does not fail an install that
        // otherwise succeeded.
        TryDelete(partFile);
        return (copied, skipped);
    }

    /// <summary>HTTP Range 续传；传输过程不校验，由 InstallAsync 统一在完整下载后校验一次。</summary>
    private static async Task DownloadWithResumeAsync(
        string url,
        string partFile,
        long expectedTotal,
        IProgress<SoundEffectPackState>? progress,
        CancellationToken cancellationToken)
    {
        long existing = File.Exists(partFile) ? new FileInfo(partFile).Length : 0;
        // A complete .part file kept from a run that failed later is reused without any request.
        // If the manifest gave no size, expectedTotal is 0 and the download always runs.
        if (expectedTotal > 0 && existing >= expectedTotal)
        {
            progress?.Report(new SoundEffectPackState.Downloading(existing, expectedTotal, true));
            return;
        }

        using HttpClient http = new() { Timeout = Timeout.InfiniteTimeSpan };
        using HttpRequestMessage request = new(HttpMethod.Get, url);
        // The open-ended range asks for everything from the first missing byte to the end.
        if (existing > 0) request.Headers.Range = new RangeHeaderValue(existing, null);

        using HttpResponseMessage response = await http
            .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
            .ConfigureAwait(false);

        // A 200 reply to a Range request carries the whole body, so the partial file is discarded
        // and rewritten from zero. Appending that body would corrupt the zip. An error reply keeps
        // it for the next run.
        bool resumed = response.StatusCode == HttpStatusCode.PartialContent && existing > 0;
        if (!resumed && existing > 0 && response.IsSuccessStatusCode)
        {
            TryDelete(partFile);
            existing = 0;
        }
        // 206 is itself a success code, so this throws only on real error statuses.
        if (!response.IsSuccessStatusCode && response.StatusCode != HttpStatusCode.PartialContent)
            throw new InvalidOperationException($"下载失败：HTTP {(int)response.StatusCode}");

        // Example: with 40 MB already on disk, a 206 reply whose Content-Range reports a 100 MB
        // complete length sets total to 100 MB while written starts at 40 MB.
        long total = resumed
            ? (response.Content.Headers.ContentRange?.Length ?? expectedTotal)
            : (response.Content.Headers.ContentLength is { } cl && cl > 0 ? cl : expectedTotal);
        progress?.Report(new SoundEffectPackState.Downloading(existing, total, resumed));

        await using Stream source = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        // Append continues the partial file after a 206; Create truncates it on a fresh 200
        // download.
        await using FileStream target = new(partFile, resumed ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024, true);

        byte[] buffer = new byte[64 * 1024];
        long written = existing;
        long lastReport = written;
        while (true)
        {
            int read = await source.ReadAsync(buffer, cancellationToken).ConfigureAwait(false);
            if (read <= 0) break;
            await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
            written += read;
            // Reports are throttled to one per 256 KB or more of new data.
            if (written - lastReport > 256 * 1024)
            {
                lastReport = written;
                progress?.Report(new SoundEffectPackState.Downloading(written, total, resumed));
            }
        }
        // The final report always carries the exact byte count, even when the last chunk fell
        // below the throttle.
        progress?.Report(new SoundEffectPackState.Downloading(written, total, resumed));
    }

    private static async Task<string> HttpGetTextAsync(string url, CancellationToken cancellationToken)
    {
        using HttpClient http = new() { Timeout = TimeSpan.FromSeconds(30) };
        using HttpResponseMessage response = await http.GetAsync(url, cancellationToken).ConfigureAwait(false);
        // A 30-second timeout applies here only; the bundle download has no timeout and relies on
        // the cancellation token.
        if (!response.IsSuccessStatusCode) throw new InvalidOperationException($"获取清单失败：HTTP {(int)response.StatusCode}");
        return await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The check is advisory. Only a measured shortfall throws; probe errors are swallowed so the
    /// real write can report them.
    /// </summary>
    private static void EnsureFreeSpace(string targetDir, long needed)
    {
        try
        {
            string existing = targetDir;
            while (!Directory.Exists(existing))
            {
                string? parent = Path.GetDirectoryName(existing);
                // A relative path with no existing ancestor ends the walk, and no check is made.
                if (string.IsNullOrEmpty(parent)) return;
                existing = parent;
            }
            // Free space is read for the volume root of the nearest existing folder.
            long free = new DriveInfo(Path.GetPathRoot(existing) ?? existing).AvailableFreeSpace;
            if (free < needed)
                throw new InvalidOperationException($"存储空间不足：需要约 {needed / 1024 / 1024} MB，可用 {free / 1024 / 1024} MB");
        }
        catch (InvalidOperationException) { throw; }
        catch { /* 探测失败不阻断，交给后续真实写入失败报错 */ }
    }

    public static string ComputeSha256(string path)
    {
        using FileStream fs = File.OpenRead(path);
        // Hashes are streamed from disk and returned as lowercase hex.
        return Convert.ToHexString(SHA256.HashData(fs)).ToLowerInvariant();
    }

    private static void TryDelete(string path) { try { if (File.Exists(path)) File.Delete(path); } catch { } }
    private static void TryDeleteDirectory(string path) { try { if (Directory.Exists(path)) Directory.Delete(path, true); } catch { } }
}

/// <summary>整包清单里的单个音效文件条目（文件名 + SHA-256）。</summary>
public sealed record SoundEffectPackFile(string FileName, string Sha256);

/// <summary>整包清单：声明包版本、地址、大小、整包 SHA-256，以及每个音效文件的校验值。</summary>
public sealed record SoundEffectPackManifest(int PackVersion, long Size, string Url, string Sha256, IReadOnlyList<SoundEffectPackFile> Files)
{
    /// <summary>
    /// The result is null for blank input, invalid JSON, a missing "pack" object, a blank pack URL
    /// or hash, or no usable file entries.
    /// </summary>
    public static SoundEffectPackManifest? Parse(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            using JsonDocument doc = JsonDocument.Parse(json);
            JsonElement root = doc.RootElement;
            if (!root.TryGetProperty("pack", out JsonElement pack) || pack.ValueKind != JsonValueKind.Object) return null;

            string? url = GetString(pack, "url");
            string? sha = GetString(pack, "sha256");
            if (string.IsNullOrWhiteSpace(url) || string.IsNullOrWhiteSpace(sha)) return null;
            // A missing or non-numeric size becomes 0, which makes the downloader always fetch
            // instead of trusting an existing .part file.
            long size = GetLong(pack, "size");
            // packVersion is read from the root object, not from "pack"; if it is absent, 0 ends
            // up in the .part file name.
            int packVersion = GetInt(root, "packVersion");

            List<SoundEffectPackFile> files = new();
            if (root.TryGetProperty("files", out JsonElement filesEl) && filesEl.ValueKind == JsonValueKind.Array)
            {
                foreach (JsonElement item in filesEl.EnumerateArray())
                {
                    string? name = GetString(item, "fileName");
                    string? fileSha = GetString(item, "sha256");
                    // Entries without both a file name and a hash are silently dropped.
                    if (!string.IsNullOrWhiteSpace(name) && !string.IsNullOrWhiteSpace(fileSha))
                        files.Add(new SoundEffectPackFile(name, fileSha));
                }
            }
            return files.Count == 0 ? null : new SoundEffectPackManifest(packVersion, size, url, sha, files);
        }
        catch (JsonException) { return null; }
    }

    private static string? GetString(JsonElement element, string name)
        => element.TryGetProperty(name, out JsonElement v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
    private static long GetLong(JsonElement element, string name)
        => element.TryGetProperty(name, out JsonElement v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out long n) ? n : 0;
    /// <summary>
    /// A non-number, or a number outside the int range, falls back to 0 rather than throwing.
    /// </summary>
    private static int GetInt(JsonElement element, string name)
        => element.TryGetProperty(name, out JsonElement v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out int n) ? n : 0;
}
