/*
 * Builds test inputs: temporary folders, new P-256 key pairs, manifest entries whose size and hash
 * come from UTF-8 strings, and a manifest with fixed launch settings. Installer ties these to
 * FakeFiles, which serves the same strings by URL path, honours a Range start and records each
 * request.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using DalneTec.Downloads;
using DalneTec.Shared;

namespace DalneTec.Tests;

/// <summary>Builds manifests from the test's own bytes.</summary>
static class TestData
{
    /// <summary>Java and game client in one: reports Java 17, runs an installer script, or records its arguments.</summary>
    public const string Java = "#!/bin/sh\ncase \"$1\" in\n-version) echo 'openjdk version \"17.0.2\"' >&2 ;;\n-jar) sh \"$2\" \"$4\" ;;\n*) printf '%s\\n' \"$@\" > launched.txt ;;\nesac\n";

    /// <summary>
    /// Each call makes a new folder with a "dalnetec-" prefix; nothing here deletes it.
    /// </summary>
    public static string NewFolder() => Directory.CreateTempSubdirectory("dalnetec-").FullName;

    public static (string Private, string Public) NewKey()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        return (key.ExportPkcs8PrivateKeyPem(), key.ExportSubjectPublicKeyInfoPem());
    }

    public static ManagedFile Entry(string path, string content, bool derived = false)
    {
        var bytes = Encoding.UTF8.GetBytes(content);
        // Every URL is on files.test, the one host Installer allows; FakeFiles looks only at the
        // path.
        return new(path, bytes.Length, Wire.Hash(bytes), "https://files.test/" + path, derived);
    }

    /// <summary>
    /// runtime/bin/java holds the Java script. With -version it prints a Java 17 version to stderr.
    /// With -jar it runs its second argument as a shell script, passing the fourth as $1. With
    /// anything else it writes each argument on its own line into launched.txt in its working
    /// folder.
    /// </summary>
    public static Dictionary<string, string> Basic() => new() { ["runtime/bin/java"] = Java, ["libraries/game.jar"] = "game" };

    public static ManagedFile[] Entries(Dictionary<string, string> files) => [.. files.Select(f => Entry(f.Key, f.Value))];

    /// <summary>
    /// Passing a preparation switches the loader from "vanilla" to "forge". javaMajor defaults to
    /// 17, which matches what the script reports.
    /// </summary>
    public static BuildManifest Manifest(ManagedFile[] files, ClientPreparation? preparation = null, int javaMajor = 17) =>
        new("demo", "b1", 1, DateTimeOffset.UtcNow.AddHours(1), "1.20.1", preparation is null ? "vanilla" : "forge",
            ["runtime", "libraries", "versions", "installers"], files,
            new("runtime/bin/java", javaMajor, "net.minecraft.client.main.Main", ["libraries/game.jar"],
                ["-Djava.library.path=${natives_directory}", "-cp", "${classpath}"],
                ["--username", "${auth_player_name}", "--server", "${server_host}", "--port", "${server_port}"]),
            preparation);

    /// <summary>
    /// Only files.test is allowed as a download host.
    /// </summary>
    public static BuildInstaller Installer(FakeFiles files) => new(new HttpClient(files), new HashSet<string> { "files.test" });
}

/// <summary>Answers downloads from the test's own bytes, with Range support, and records each request.</summary>
sealed class FakeFiles(Dictionary<string, string> files) : HttpMessageHandler
{
    public List<HttpRequestMessage> Requests { get; } = [];

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        // The lock keeps recording safe if requests are sent concurrently.
        lock (Requests) Requests.Add(request);
        // The URL path without its leading slash is the key; an unknown path throws
        // KeyNotFoundException.
        var bytes = Encoding.UTF8.GetBytes(files[request.RequestUri!.AbsolutePath[1..]]);
        var from = (int)(request.Headers.Range?.Ranges.First().From ?? 0);
        // A Range from 4 on "0123456789" gives 206 with "456789" and Content-Range 4-9/10. With no
        // Range, or a start of 0, it gives 200 with the whole body.
        var response = new HttpResponseMessage(from > 0 ? HttpStatusCode.PartialContent : HttpStatusCode.OK) { Content = new ByteArrayContent(bytes[from..]) };
        if (from > 0) response.Content.Headers.ContentRange = new(from, bytes.Length - 1, bytes.Length);
        return Task.FromResult(response);
    }
}
