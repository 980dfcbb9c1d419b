/*
 * Runs an external installer jar with the manifest's Java runtime to generate the manifest's
 * derived files, then moves them into root. Non-derived inputs are verified first, and those under
 * versions/ and libraries/ are copied into a uniquely named stage directory inside root, with
 * renamed version files and a minimal launcher profile. The installer runs in the stage; after a
 * zero exit code, each derived file is verified before it replaces its copy in root.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DalneTec.Shared;

namespace DalneTec.Downloads;

public static class ClientPreparer
{
    public static async Task RunAsync(BuildManifest manifest, string root, CancellationToken ct)
    {
        var recipe = manifest.Preparation ?? throw new InvalidDataException("Missing client installer recipe");
        // Every non-derived input is checked before the stage exists, so a mismatch throws with
        // nothing written to disk.
        foreach (var input in manifest.Files.Where(f => !f.Derived))
            if (!await BuildInstaller.MatchesAsync(SafePath.Under(root, input.Path), input, ct)) throw new InvalidDataException("Installer input failed integrity check");
        var stage = SafePath.Under(root, ".mng-prepare-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(stage);
        // The stage is removed whether the run succeeds, fails or is cancelled.
        try
        {
            // Other non-derived inputs stay only in root; they were verified above but are not
            // staged.
            foreach (var input in manifest.Files.Where(f => !f.Derived && (f.Path.StartsWith("versions/") || f.Path.StartsWith("libraries/"))))
            {
                var target = SafePath.Under(stage, input.Path);
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                File.Copy(SafePath.Under(root, input.Path), target);
            }
            var version = SafePath.Under(stage, "versions/" + manifest.MinecraftVersion);
            var json = SafePath.Under(version, "version.json");
            // For version 1.20.1, version.json is also copied to 1.20.1.json, overwriting any
            // existing file; client.jar gets the same treatment below.
            if (File.Exists(json)) File.Copy(json, SafePath.Under(version, manifest.MinecraftVersion + ".json"), true);
            var jar = SafePath.Under(version, "client.jar");
            if (File.Exists(jar)) File.Copy(jar, SafePath.Under(version, manifest.MinecraftVersion + ".jar"), true);
            await File.WriteAllTextAsync(SafePath.Under(stage, "launcher_profiles.json"), "{\"profiles\":{},\"version\":3}", ct);
            var start = new ProcessStartInfo(SafePath.Under(root, manifest.Launch.JavaPath)){UseShellExecute=false,WorkingDirectory=stage,RedirectStandardOutput=true,RedirectStandardError=true,CreateNoWindow=true};
            foreach (var arg in new[]{"-jar", SafePath.Under(root, recipe.InstallerPath), "--installClient", stage}) start.ArgumentList.Add(arg);
            using var process = Process.Start(start) ?? throw new IOException("Client installer failed to start");
            // Both streams are drained concurrently with the wait, so a full output pipe cannot
            // stall the installer.
            var output = process.StandardOutput.ReadToEndAsync(ct);
            var error = process.StandardError.ReadToEndAsync(ct);
            // On timeout or cancellation, the process tree is killed if still running and the
            // exception is rethrown.
            try { await process.WaitForExitAsync(ct).WaitAsync(TimeSpan.FromMinutes(20), ct); } catch { if (!process.HasExited) process.Kill(true); throw; }
            await output; await error;
            if (process.ExitCode != 0) throw new InvalidDataException("Official client installer failed. Retry with an available official repository.");
            foreach (var file in manifest.Files.Where(f => f.Derived))
            {
                var source = SafePath.Under(stage, file.Path);
                // Files are checked and moved one at a time, so a later mismatch leaves earlier
                // derived files already in root.
                if (!await BuildInstaller.MatchesAsync(source, file, ct)) throw new InvalidDataException("Generated file is different from the signed build: " + file.Path);
                var target = SafePath.Under(root, file.Path);
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                File.Move(source, target, true);
            }
        }
        finally
        {
            Directory.Delete(stage, true);
        }
    }
}
