/*
 * Installs the files a build manifest lists under a root directory and checks that they match
 * their declared size and SHA-256. InstallAsync validates the manifest and holds an exclusive lock
 * file for the whole run. It refuses to start if the controlled directories hold unlisted files,
 * then collects the files that fail the hash check. Those are downloaded in parallel into a
 * staging folder and moved into place. Derived files are then produced by ClientPreparer, and
 * VerifyAsync rechecks everything at the end. Downloads accept only HTTPS URLs on permitted hosts
 * and can resume a partial file with a Range request.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Net;
using DalneTec.Shared;
namespace DalneTec.Downloads;
public sealed class BuildInstaller(HttpClient http, IReadOnlySet<string> downloadHosts) {
    /// <summary>
    /// Walks each controlled directory with an explicit stack instead of recursion, rejecting links
    /// on every directory and entry. It returns the root-relative paths of files the manifest does
    /// not list. Controlled directories that do not exist are skipped.
    /// </summary>
    public async Task<string[]> ForeignFilesAsync(BuildManifest manifest, string root, CancellationToken ct) {
        ManifestRules.Validate(manifest, DateTimeOffset.UtcNow);
        // Case-insensitive, so "Bin/A.jar" on disk counts as the listed "bin/a.jar".
        var expected = manifest.Files.Select(f => f.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var extra = new List<string>();
        foreach (var dir in manifest.ControlledDirectories) {
            var controlled = SafePath.Under(root, dir);
            if (Directory.Exists(controlled)) {
                var pending = new Stack<string>();
                pending.Push(controlled);
                while (pending.Count > 0) {
                    ct.ThrowIfCancellationRequested();
                    var current = pending.Pop();
                    SafePath.AssertNoLinks(current);
                    foreach (var path in Directory.EnumerateFileSystemEntries(current)) {
                        SafePath.AssertNoLinks(path);
                        if (Directory.Exists(path)) pending.Push(path); else {
                            // For root C:\g and entry C:\g\mods\x.jar this yields "mods/x.jar",
                            // with forward slashes like the manifest paths.
                            var p = Path.GetRelativePath(root, path).Replace('\\', '/');
                            if (!expected.Contains(p)) extra.Add(p);
                        }
                    }
                }
            }
        }
        await Task.CompletedTask;
        return [.. extra];
    }
    /// <summary>
    /// Foreign files are checked before any hash, and the message names at most eight of them.
    /// Hashing then stops at the first file that fails.
    /// </summary>
    public async Task VerifyAsync(BuildManifest manifest, string root, CancellationToken ct) {
        var extra = await ForeignFilesAsync(manifest, root, ct);
        if (extra.Length > 0) throw new InvalidDataException("Посторонние управляемые файлы: " + string.Join(", ", extra.Take(8)) + ". Переместите их вручную; они не удалены.");
        foreach (var f in manifest.Files)
            if (!(await MatchesAsync(SafePath.Under(root, f.Path), f, ct))) throw new InvalidDataException("Integrity check failed: " + f.Path);
    }
    public async Task InstallAsync(BuildManifest manifest, string root, IProgress<TransferProgress>? progress, CancellationToken ct) {
        ManifestRules.Validate(manifest, DateTimeOffset.UtcNow);
        SafePath.AssertNoLinks(root); Directory.CreateDirectory(root);
        // FileShare.None keeps the lock until the method returns, so a second install on the same
        // root fails to open it.
        await using var installLock = new FileStream(SafePath.Under(root, ".mng-install.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        var extra = await ForeignFilesAsync(manifest, root, ct);
        if (extra.Length > 0) throw new InvalidDataException("Неизвестные файлы блокируют запуск: " + string.Join(", ", extra.Take(8)) + ". Личные файлы не удалены.");
        // The total counts derived files too, and checked arithmetic throws on overflow rather
        // than wrapping.
        long missing = 0; var todo = new List<ManagedFile>();
        foreach (var f in manifest.Files) {
            if (!(await MatchesAsync(SafePath.Under(root, f.Path), f, ct))) { missing = checked(missing + f.Size); todo.Add(f); }
        }
        var drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(root))!);
        // Keeps 256 MiB of headroom: 1 GiB still missing requires at least 1.25 GiB free.
        if (drive.AvailableFreeSpace < missing + 256L*1024*1024) throw new IOException("Недостаточно свободного места");
        var stage = SafePath.Under(root, ".mng-stage"); Directory.CreateDirectory(stage);
        long completed = 0;
        var timer = Stopwatch.StartNew();
        await Parallel.ForEachAsync(todo.Where(f => !f.Derived), new ParallelOptions { MaxDegreeOfParallelism = 4, CancellationToken = ct }, async (f, token) => {
            // The name joins the expected hash with twelve characters of Wire.Hash of the path.
            // Two entries with equal content but different paths therefore get separate .part
            // files, and a rerun finds the same file to resume.
            var partial = SafePath.Under(stage, f.Sha256 + "-" + Wire.Hash(System.Text.Encoding.UTF8.GetBytes(f.Path))[..12] + ".part");
            await DownloadAsync(f, partial, token, b => {
                // The counter is shared by up to four workers, hence Interlocked. The rate is
                // bytes per second, with elapsed time floored at 0.1 s to avoid dividing by zero.
                var done = Interlocked.Add(ref completed, b); progress?.Report(new(done, missing, done / Math.Max(0.1, timer.Elapsed.TotalSeconds)));
            });
            var final = SafePath.Under(root, f.Path); Directory.CreateDirectory(Path.GetDirectoryName(final)!); SafePath.AssertNoLinks(final);
            File.Move(partial, final, true);
        });
        // ClientPreparer runs only when some derived file is missing or wrong, and only after all
        // downloads finish.
        if (todo.Any(f => f.Derived)) await ClientPreparer.RunAsync(manifest, root, ct);
        await VerifyAsync(manifest, root, ct);
        progress?.Report(new(missing, missing, missing / Math.Max(0.1, timer.Elapsed.TotalSeconds)));
    }
    public async Task DownloadAsync(ManagedFile file, string partial, CancellationToken ct, Action<long>? transferred = null) {
        var uri = ManifestRules.RequireHttps(file.Url);
        if (!downloadHosts.Contains(uri.Host)) throw new InvalidDataException("Download host not permitted");
        SafePath.AssertNoLinks(partial); Directory.CreateDirectory(Path.GetDirectoryName(partial)!);
        // A partial file longer than the declared size is discarded. One of exactly that size is
        // hashed and reused if it matches.
        long existing = File.Exists(partial) ? new FileInfo(partial).Length : 0;
        if (existing > file.Size) { File.Delete(partial); existing = 0; }
        if (existing == file.Size)
        {
            if (await MatchesAsync(partial, file, ct)) { transferred?.Invoke(existing); return; }
            File.Delete(partial); existing = 0;
        }
        using var request = new HttpRequestMessage(HttpMethod.Get, uri);
        if (existing > 0) request.Headers.Range = new(existing, null);
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();
        // Requiring the final URI to equal the requested one keeps redirects from reaching a host
        // outside downloadHosts.
        if (response.RequestMessage?.RequestUri is { } final && final != uri) throw new InvalidDataException("Redirect rejected");
        var resumed = response.StatusCode == HttpStatusCode.PartialContent;
        // A 206 answer must start at the existing length and report the declared total. A 200
        // answer means the server ignored the Range, so the file is rewritten from the start with
        // FileMode.Create.
        if (resumed && (response.Content.Headers.ContentRange?.From != existing || response.Content.Headers.ContentRange?.Length != file.Size)) throw new InvalidDataException("Invalid resume range");
        if (!resumed && response.StatusCode != HttpStatusCode.OK) throw new InvalidDataException("Unexpected download status");
        long total = resumed ? existing : 0;
        // Counts bytes already on disk, so progress includes a resumed prefix.
        transferred?.Invoke(total);
        await using (var output = new FileStream(partial, resumed ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None, 128*1024, true))
        await using (var input = await response.Content.ReadAsStreamAsync(ct)) {
            var buffer = new byte[128*1024];
            for (int read; (read = await input.ReadAsync(buffer, ct)) > 0;) {
                // Stops as soon as the stream goes past the declared size instead of writing it
                // all first.
                total = checked(total + read); if (total > file.Size) throw new InvalidDataException("Download exceeded declared size");
                await output.WriteAsync(buffer.AsMemory(0, read), ct); transferred?.Invoke(read);
            }
            await output.FlushAsync(ct);
        }
        // A mismatched file is deleted, so the next attempt starts from zero instead of resuming
        // bad bytes.
        if (!(await MatchesAsync(partial, file, ct))) { File.Delete(partial); throw new CryptographicException("Download SHA-256 mismatch"); }
        // Downloaded programs (a Java runtime, the launcher) must be startable outside Windows too.
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(partial, File.GetUnixFileMode(partial) | UnixFileMode.UserExecute);
    }
    /// <summary>
    /// The size check avoids hashing files that cannot match. The digest is compared as lowercase
    /// hex, so a manifest hash in uppercase never matches.
    /// </summary>
    public static async Task<bool> MatchesAsync(string path, ManagedFile file, CancellationToken ct) {
        SafePath.AssertNoLinks(path);
        if (!File.Exists(path) || new FileInfo(path).Length != file.Size) return false;
        await using var stream = File.OpenRead(path);
        var hash = await SHA256.HashDataAsync(stream, ct);
        return Convert.ToHexStringLower(hash) == file.Sha256;
    }
}
