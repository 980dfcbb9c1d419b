/*
 * Brings a machine to the signed launcher release named by the package's config/launcher.json. It
 * reads the HTTPS endpoint, fetches the signed envelope from api/updates, verifies it against the
 * packaged public key, and compares it with the sequence and version in current.json under the
 * install root. If the release equals the installed one, each file is checked and the launcher is
 * started, returning null. If it is newer, matching package files are seeded into its version
 * folder and the method returns the argument list that Program.Main passes to
 * UpdateEngine.StageAsync.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using DalneTec.Downloads;
using DalneTec.Shared;

namespace DalneTec.Updater;

public static class FirstInstall
{
    public static async Task<string[]?> PrepareAsync(string? installationRoot = null, string? packageDirectory = null)
    {
        Console.WriteLine("RENROTRO PLAY: проверка и установка лаунчера…");
        // Config, key and the optional development TLS root are all resolved under this folder,
        // which defaults to the directory the updater runs from.
        var source = packageDirectory ?? AppContext.BaseDirectory;
        using var settings = JsonDocument.Parse(await File.ReadAllTextAsync(SafePath.Under(source, "config/launcher.json")));
        string endpoint = settings.RootElement.GetProperty("endpoint").GetString()!;
        ManifestRules.RequireHttps(endpoint);
        var uri = new Uri(endpoint);
        string key = SafePath.Under(source, "config/manifest-public.pem");
        string? development = settings.RootElement.TryGetProperty("developmentTlsRoot", out var rootElement) && !string.IsNullOrEmpty(rootElement.GetString()) ? SafePath.Under(source, rootElement.GetString()!) : null;
        using var http = new HttpClient(DevelopmentTls.Handler(endpoint, development));
        string metadata = new Uri(uri, "api/updates").ToString();
        var envelope = await http.GetFromJsonAsync<SignedEnvelope>(metadata, Wire.Json) ?? throw new InvalidDataException("Нет подписанного выпуска");
        var release = ManifestSigner.Verify<LauncherRelease>(envelope, await File.ReadAllTextAsync(key));
        // Rejects expired releases, sequences below 1, and versions that are not exactly three
        // dot-separated numbers: 1.4.12 passes, while 1.4 and 1.4.12-beta fail.
        if (release.ExpiresAt <= DateTimeOffset.UtcNow || release.Sequence < 1 || !Regex.IsMatch(release.Version, @"\A[0-9]+\.[0-9]+\.[0-9]+\z"))
        {
            throw new InvalidDataException("Недействительный выпуск");
        }

        string root = installationRoot ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DalneTec", "launcher");
        SafePath.AssertNoLinks(root);
        Directory.CreateDirectory(root);
        // With no current.json the installed sequence stays 0, so any release with sequence 1 or
        // more counts as newer.
        long current = 0;
        string? active = null;
        string pointer = SafePath.Under(root, "current.json");
        if (File.Exists(pointer))
        {
            using var currentDocument = JsonDocument.Parse(await File.ReadAllTextAsync(pointer));
            current = currentDocument.RootElement.GetProperty("sequence").GetInt64();
            active = currentDocument.RootElement.GetProperty("version").GetString();
        }
        // For example, an installed sequence 7 against a fetched 5 stops here instead of
        // downgrading.
        if (current > release.Sequence)
        {
            throw new InvalidDataException("Откат выпуска запрещён");
        }

        string directory = SafePath.Under(root, $"versions/{release.Version}");
        // An equal sequence means this release is already active, so only verification and launch
        // remain.
        if (current == release.Sequence)
        {
            if (active != release.Version)
            {
                throw new InvalidDataException("Версия установки отличается");
            }
            foreach (var file in release.Files)
            {
                if (!await BuildInstaller.MatchesAsync(SafePath.Under(directory, file.Path), file, CancellationToken.None))
                {
                    throw new InvalidDataException("Установленный лаунчер повреждён; запустите восстановление обновления");
                }
            }
            Process.Start(new ProcessStartInfo(SafePath.Under(directory, release.Executable)) { UseShellExecute = false });
            return null;
        }

        Directory.CreateDirectory(directory);
        foreach (var file in release.Files)
        {
            string incoming = SafePath.Under(source, file.Path);
            // Only package files whose size and hash already match are copied, and never into the
            // active version's folder; the rest are left for the staging step to download.
            if (active != release.Version && await BuildInstaller.MatchesAsync(incoming, file, CancellationToken.None))
            {
                string target = SafePath.Under(directory, file.Path);
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                SafePath.AssertNoLinks(target);
                // Skips the copy when the package file already is the target, since copying a file
                // onto itself would fail.
                if (!string.Equals(Path.GetFullPath(incoming), Path.GetFullPath(target), StringComparison.OrdinalIgnoreCase))
                {
                    File.Copy(incoming, target, true);
                }
            }
        }
        // Positions match what Main reads: 0 is the metadata URL, 1 the key path, 2 the install
        // root, 3 the installed sequence, 5 the host placed in the downloader's host set, and 6
        // the optional development TLS root.
        var restart = new List<string> { metadata, key, root, current.ToString(), "2147483646", uri.Host };
        if (development is not null)
        {
            restart.Add(development);
        }
        return restart.ToArray();
    }
}
