/*
 * Builds and starts the game process from a build manifest. Prepare validates the manifest, the
 * session and the launch settings, maps each supported ${...} placeholder to its value, and
 * assembles the Java command line. StartAsync first has the installer verify the files under root,
 * then calls Prepare. It runs the chosen Java binary with -version and checks its major version
 * against the manifest. Only then does it consume the caller's permit and spawn the game, so a
 * failed check never uses up a permit.
 */
namespace DalneTec.Minecraft;
using System.Diagnostics;
using System.Text.RegularExpressions;
using DalneTec.Shared;
using DalneTec.Downloads;
public sealed class GameRunner
{
    public static ProcessStartInfo Prepare(BuildManifest m, string root, MinecraftSession account, int ramMb, string gameHost, int gamePort)
    {
        ManifestRules.Validate(m, DateTimeOffset.UtcNow);
        if (account.ExpiresAt <= DateTimeOffset.UtcNow || string.IsNullOrWhiteSpace(account.AccessToken))
            throw new InvalidOperationException("Minecraft session expired");
        // RAM must be 1024–32768 MB and the port 1–65535. The host may have at most 253
        // characters, with no whitespace or NUL, since it is passed as one argument.
        if (ramMb < 1024 || ramMb > 32768 || gamePort is< 1 or>65535 || gameHost.Length > 253 || gameHost.Any(c => char.IsWhiteSpace(c) || c == '\0')) throw new InvalidDataException("Invalid launch settings");
        var full = Path.GetFullPath(root);
        Directory.CreateDirectory(full);
        // Runs only after CreateDirectory, so the path exists when it is checked for links.
        SafePath.AssertNoLinks(full);
        // The account name and token are substituted as they are. If either contains "${", Resolve
        // rejects the argument it lands in.
        var vars = new Dictionary<string, string>
        {
            ["${auth_player_name}"] = account.Name,
            ["${auth_uuid}"] = account.Uuid,
            ["${auth_access_token}"] = account.AccessToken,
            ["${version_name}"] = m.MinecraftVersion,
            ["${game_directory}"] = full,
            ["${assets_root}"] = SafePath.Under(root, "assets"),
            ["${assets_index_name}"] = m.MinecraftVersion,
            ["${user_type}"] = "legacy",
            ["${version_type}"] = "release",
            ["${natives_directory}"] = SafePath.Under(root, "natives"),
            ["${launcher_name}"] = "RENROTRO PLAY",
            ["${launcher_version}"] = "0.1.0",
            ["${classpath}"] = string.Join(Path.PathSeparator, m.Launch.ClassPath.Select(p => SafePath.Under(root, p)))
        };
        vars["${library_directory}"] = SafePath.Under(root, "libraries");
        vars["${classpath_separator}"] = Path.PathSeparator.ToString();
        vars["${server_host}"] = gameHost;
        vars["${server_port}"] = gamePort.ToString();
        // The Java path and each classpath entry are resolved through SafePath.Under against root,
        // like the other directory values.
        var start = new ProcessStartInfo(SafePath.Under(root, m.Launch.JavaPath))
        {
            UseShellExecute = false,
            WorkingDirectory = full
        };
        // For example, ramMb 4096 gives "-Xmx4096M", while the initial heap stays fixed at 512 MB.
        start.ArgumentList.Add("-Xmx" + ramMb + "M");
        start.ArgumentList.Add("-Xms512M");
        foreach (var a in m.Launch.JvmArguments) start.ArgumentList.Add(Resolve(a, vars));
        // The main class goes between the JVM and game arguments and is not resolved, so it passes
        // only through the host and port replacement below.
        start.ArgumentList.Add(m.Launch.MainClass);
        foreach (var a in m.Launch.GameArguments) start.ArgumentList.Add(Resolve(a, vars));
        for (var i = 0; i < start.ArgumentList.Count; i++)
            start.ArgumentList[i] = start.ArgumentList[i].Replace("${server_host}", gameHost).Replace("${server_port}", gamePort.ToString());
        return start;
    }

    public async Task<Process> StartAsync(BuildManifest manifest, string root, MinecraftSession account, int ramMb, string host, int port, BuildInstaller installer, Func<CancellationToken, Task> consumePermit, CancellationToken ct)
    {
        await installer.VerifyAsync(manifest, root, ct);
        var start = Prepare(manifest, root, account, ramMb, host, port);
        // The probe uses the same executable as the launch but only its path. It redirects both
        // streams so the version text can be read.
        var probe = new ProcessStartInfo(start.FileName)
        {
            UseShellExecute = false,
            RedirectStandardError = true,
            RedirectStandardOutput = true,
            CreateNoWindow = true
        };
        probe.ArgumentList.Add("-version");
        using (var java = Process.Start(probe) ?? throw new IOException("Java version probe failed"))
        {
            // Both streams are read before waiting. Otherwise a full pipe buffer could block the
            // child process and the wait would never finish.
            var err = java.StandardError.ReadToEndAsync(ct);
            var output = java.StandardOutput.ReadToEndAsync(ct);
            // On timeout or cancellation the probe is killed before rethrowing.
            try { await java.WaitForExitAsync(ct).WaitAsync(TimeSpan.FromSeconds(15), ct); } catch { if (!java.HasExited) java.Kill(true); throw; }
            // Java may print its version to either stream, so both are searched together.
            var text = await err + await output;
            var match = Regex.Match(text, "version \"([0-9]+)(?:\\.([0-9]+))?");
            // "1.8.0_392" reads as major 8 through group 2, and "17.0.2" reads as 17. Text with no
            // match gives 0.
            var major = match.Success ? int.Parse(match.Groups[1].Value) : 0;
            if (major == 1 && match.Groups[2].Success) major = int.Parse(match.Groups[2].Value);
            if (java.ExitCode != 0 || major != manifest.Launch.JavaMajor)
                throw new InvalidDataException("Java runtime version mismatch");
        }
        // The permit stays reserved until after final pre-launch checks, then
        // is consumed immediately before spawn. There is no obtain-after-spawn race.
        await consumePermit(ct);
        // Checked after the permit is taken, so a cancellation raised during consumePermit still
        // stops the spawn.
        ct.ThrowIfCancellationRequested();
        return Process.Start(start) ?? throw new IOException("Minecraft process could not start");
    }

    static string Resolve(string arg, Dictionary<string, string> vars)
    {
        // Every pair is replaced in order. Anything still containing "${" afterwards is treated as
        // an unknown placeholder.
        foreach (var pair in vars) arg = arg.Replace(pair.Key, pair.Value, StringComparison.Ordinal);
        if (arg.Contains("${")) throw new InvalidDataException("Unsupported argument placeholder");
        return arg;
    }
}
