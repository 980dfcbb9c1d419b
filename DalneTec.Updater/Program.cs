/*
 * Stages signed launcher releases into versioned folders and switches between them by replacing
 * current.json. Main takes one of three paths: no arguments runs FirstInstall, "--rollback root"
 * restores previous.json, and any other argument list fetches and verifies a release and hands it
 * to UpdateEngine.StageAsync. StageAsync validates the manifest, audits the target folder,
 * downloads mismatched files and re-verifies everything. It then saves the old current.json as
 * previous.json, which Rollback later copies back, and writes the new one. On each path the
 * resolved launcher executable is then started.
 */
using DalneTec.Downloads;
using DalneTec.Shared;
using System.Diagnostics;
using System.IO;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace DalneTec.Updater;

/// <summary>
/// Prepares complete update installations.  An active installation is replaced
/// at only one mutable point: the current.json complete-file rename.
/// </summary>
public sealed class UpdateEngine(BuildInstaller downloads)
{

    /// <summary>Stages a release in its own directory, leaving the current installation intact.</summary>
    public async Task<string> StageAsync(LauncherRelease release, string root, long installedSequence, CancellationToken ct, bool activate = true)
    {
        if (release.ExpiresAt <= DateTimeOffset.UtcNow || release.Sequence <= installedSequence || release.Files.Length is < 1 or > 10000)
        {
            throw new InvalidDataException("Expired update or rollback");
        }
        if (!Regex.IsMatch(release.Version, @"\A[0-9]+\.[0-9]+\.[0-9]+\z")) throw new InvalidDataException("Invalid launcher version");
        SafePath.Relative(release.Version);
        Directory.CreateDirectory(root);
        // Held with FileShare.None until the method returns, so a second updater staging into the
        // same root fails to open this file while the first is running.
        await using var processLock = new FileStream(SafePath.Under(root, ".update.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        string directory = SafePath.Under(root, "versions/" + release.Version);
        Directory.CreateDirectory(directory);
        // A release that reuses the active version may not change that folder in place.
        string marker = SafePath.Under(root, "current.json");
        // True when current.json already names this version, meaning the folder being staged is
        // the one the pointer uses.
        bool inPlace = File.Exists(marker) && JsonDocument.Parse(await File.ReadAllTextAsync(marker, ct)).RootElement.GetProperty("version").GetString() == release.Version;
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in release.Files)
        {
            // Paths must be unique ignoring case, sizes must be 0 to 1 GiB, and hashes must be 64
            // lowercase hex characters; App.dll listed next to app.dll is rejected as a duplicate.
            if (!paths.Add(SafePath.Relative(file.Path)) || file.Size is < 0 or > 1L << 30 || !Regex.IsMatch(file.Sha256, @"\A[0-9a-f]{64}\z"))
            {
                throw new InvalidDataException("Invalid update file");
            }
        }
        if (!paths.Contains(SafePath.Relative(release.Executable)) || !release.Executable.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("Missing updater executable");
        }
        // Depth-first walk of the version folder: every file found must be listed in the release
        // or be a .part file left for a listed file, and anything else aborts staging.
        var pending = new Stack<string>();
        pending.Push(directory);
        while (pending.Count > 0)
        {
            string probe = pending.Pop();
            SafePath.AssertNoLinks(probe);
            foreach (string entry in Directory.EnumerateFileSystemEntries(probe))
            {
                SafePath.AssertNoLinks(entry);
                if (Directory.Exists(entry)) { pending.Push(entry); continue; }
                string relative = Path.GetRelativePath(directory, entry).Replace('\\', '/');
                if (!paths.Contains(relative) && !(relative.EndsWith(".part") && paths.Contains(relative[..^5]))) throw new InvalidDataException("Unexpected file in staged launcher version");
            }
        }
        // The staged and active files can remain side by side during verification.
        if (new DriveInfo(Path.GetPathRoot(Path.GetFullPath(directory))!).AvailableFreeSpace <
            release.Files.Sum(f => f.Size) + (256L << 20)) throw new IOException("Недостаточно места для обновления");
        // Only files whose size and hash do not already match are fetched, each into a .part file
        // that then replaces the target, so a partial download never sits at the final path.
        foreach (var file in release.Files)
        {
            string target = SafePath.Under(directory, file.Path);
            if (!await BuildInstaller.MatchesAsync(target, file, ct))
            {
                // When the folder is the active one, every file must already match; any difference
                // is refused instead of being overwritten.
                if (inPlace) throw new InvalidDataException("Update would change the active launcher version");
                string temp = target + ".part";
                await downloads.DownloadAsync(file, temp, ct);
                SafePath.AssertNoLinks(target);
                File.Move(temp, target, true);
            }
        }
        // A second full pass checks every file again before anything points at this version.
        foreach (var file in release.Files)
        {
            if (!await BuildInstaller.MatchesAsync(SafePath.Under(directory, file.Path), file, ct)) throw new InvalidDataException("Update integrity failed");
        }
        // With activate false, the staged executable is returned while current.json keeps naming
        // the old version.
        if (!activate)
        {
            return SafePath.Under(directory, release.Executable);
        }
        // The outgoing current.json is saved as previous.json, through a temporary file and a
        // replacing move, before the new pointer is written.
        if (File.Exists(marker))
        {
            string previous = SafePath.Under(root, "previous.json");
            string previousTemp = SafePath.Under(root, "previous.json.new");
            await File.WriteAllTextAsync(previousTemp, await File.ReadAllTextAsync(marker, ct), ct);
            File.Move(previousTemp, previous, true);
        }
        string temporary = marker + ".new";
        SafePath.AssertNoLinks(temporary);
        // Writes version, sequence and executable, the fields that FirstInstall and the rollback
        // path read back.
        await File.WriteAllTextAsync(temporary, JsonSerializer.Serialize(new { version = release.Version, sequence = release.Sequence, executable = release.Executable }, Wire.Json), ct);
        File.Move(temporary, marker, true);
        return SafePath.Under(directory, release.Executable);
    }
    /// <summary>
    /// Copies previous.json over current.json through a temporary file. previous.json stays in
    /// place, so repeating the rollback gives the same result, and no sequence check is made.
    /// </summary>
    public static void Rollback(string root)
    {
        string previous = SafePath.Under(root, "previous.json");
        string marker = SafePath.Under(root, "current.json");
        if (!File.Exists(previous)) throw new IOException("No previous launcher");
        string temporary = marker + ".new";
        SafePath.AssertNoLinks(temporary);
        File.Copy(previous, temporary, true);
        File.Move(temporary, marker, true);
    }
}

/// <summary>
/// The updater's start: first install from the package folder, staging of a signed release, or
/// rollback to the previous launcher.
/// </summary>
public static class Program
{
    public static async Task<int> Main(string[] args)
    {
        try
        {
            // PrepareAsync returning null or an empty list means the installed launcher was
            // verified and started, so the updater exits with 0; otherwise its list replaces args.
            if (args.Length == 0 && (args = await FirstInstall.PrepareAsync() ?? []).Length == 0) return 0;
            string executable;
            if (args is ["--rollback", var root])
            {
                UpdateEngine.Rollback(root);
                using var current = JsonDocument.Parse(await File.ReadAllTextAsync(SafePath.Under(root, "current.json")));
                // The executable path is rebuilt from the restored pointer as
                // versions/<version>/<executable> under the root.
                executable = SafePath.Under(root, "versions/" + current.RootElement.GetProperty("version").GetString() + "/" + current.RootElement.GetProperty("executable").GetString());
            }
            else
            {
                // A seventh argument, when present, is passed as the development TLS root.
                using var http = new HttpClient(DevelopmentTls.Handler(args[0], args.Length > 6 ? args[6] : null));
                var envelope = await http.GetFromJsonAsync<SignedEnvelope>(args[0], Wire.Json) ?? throw new InvalidDataException("Нет подписанного выпуска");
                var release = ManifestSigner.Verify<LauncherRelease>(envelope, await File.ReadAllTextAsync(args[1]));
                // args[3] is parsed as the installed sequence, and StageAsync rejects any release
                // that is not strictly newer.
                executable = await new UpdateEngine(new BuildInstaller(http, new HashSet<string> { args[5] })).StageAsync(release, args[2], long.Parse(args[3]), CancellationToken.None);
            }
            Process.Start(new ProcessStartInfo(executable) { UseShellExecute = false });
            return 0;
        }
        catch (Exception e)
        {
            // Any failure, including too few arguments, prints only the message and exits with 1.
            Console.Error.WriteLine(e.Message);
            return 1;
        }
    }
}
