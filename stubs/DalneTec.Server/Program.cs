// Stand-in for the maker's backend (releases, projects, news, signed builds, the sign-in session,
// launch permits and the file host). It signs what it finds on disk with a development key that it
// makes once, and serves HTTPS on localhost with a development root it makes once too.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using DalneTec.Minecraft;
using DalneTec.Shared;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.FileProviders.Physical;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace DalneTec.Server;

/// <summary>What a build folder's build.json says; its files are found on disk.</summary>
public sealed record BuildSource(string Name, string Host, int Port, string? Cover, string Version, long Sequence, string MinecraftVersion, string Loader,
    string[] ControlledDirectories, string[] Derived, JavaLaunch Launch, ClientPreparation? Preparation = null);

public static class StandIn
{
    /// <summary>Arguments: package folder, builds folder, data folder, port, release version, release sequence.</summary>
    public static async Task Main(string[] args) =>
        await (await StartAsync(args[0], args[1], args[2], int.Parse(args[3]), args[4], long.Parse(args[5]))).WaitForShutdownAsync();

    /// <summary>Starts on localhost (port 0 takes a free one) and writes the package folder's config/.</summary>
    public static async Task<WebApplication> StartAsync(string package, string builds, string data, int port, string version, long sequence)
    {
        (package, builds) = (Path.GetFullPath(package), Path.GetFullPath(builds));
        Directory.CreateDirectory(data);
        var keyFile = Path.Combine(data, "signing.pem");
        if (!File.Exists(keyFile)) using (var key = ECDsa.Create(ECCurve.NamedCurves.nistP256)) File.WriteAllText(keyFile, key.ExportPkcs8PrivateKeyPem());
        var signing = File.ReadAllText(keyFile);
        var certificate = Certificate(data);

        var builder = WebApplication.CreateBuilder();
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port, listen => listen.UseHttps(certificate)));
        var app = builder.Build();
        app.UseStaticFiles(new StaticFileOptions { RequestPath = "/files/launcher", FileProvider = new PhysicalFileProvider(package, ExclusionFilters.None), ServeUnknownFileTypes = true });
        app.UseStaticFiles(new StaticFileOptions { RequestPath = "/files/builds", FileProvider = new PhysicalFileProvider(builds, ExclusionFilters.None), ServeUnknownFileTypes = true });
        var endpoint = "";
        BuildSource Source(string project) => JsonSerializer.Deserialize<BuildSource>(File.ReadAllText(Path.Combine(builds, SafePath.Relative(project), "build.json")), Wire.Json)!;
        var projects = () => Directory.GetDirectories(builds).Where(d => File.Exists(Path.Combine(d, "build.json"))).Select(Path.GetFileName).Order().ToArray();

        app.MapGet("api/updates", () => Results.Json(ManifestSigner.Sign(new LauncherRelease(version, sequence, DateTimeOffset.UtcNow.AddDays(1),
            Files(package, [""], endpoint + "files/launcher/", []), "DalneTec.Launcher.exe"), signing), Wire.Json));
        app.MapGet("api/projects", () => Results.Json(projects().Select(p =>
        {
            var s = Source(p!);
            return new { project = p, name = s.Name, cover = s.Cover is null ? null : "files/builds/" + s.Cover, host = s.Host, port = s.Port };
        }), Wire.Json));
        app.MapGet("api/news", () => Results.Json(JsonSerializer.Deserialize<JsonElement>(File.ReadAllText(Path.Combine(builds, "news.json"))), Wire.Json));
        app.MapGet("api/builds/{project}", (string project) =>
        {
            if (!projects().Contains(project)) return Results.NotFound();
            var s = Source(project);
            var folder = Path.Combine(builds, project);
            return Results.Json(ManifestSigner.Sign(new BuildManifest(project, s.Version, s.Sequence, DateTimeOffset.UtcNow.AddDays(1), s.MinecraftVersion, s.Loader,
                s.ControlledDirectories, Files(folder, s.ControlledDirectories, endpoint + "files/builds/" + project + "/", s.Derived), s.Launch, s.Preparation), signing), Wire.Json);
        });
        app.MapGet("api/session", () => Results.Json(new MinecraftSession(Wire.RandomToken(), Guid.NewGuid().ToString(), "Player", DateTimeOffset.UtcNow.AddHours(1)), Wire.Json));
        app.MapPost("api/permits/{project}", (string project) => projects().Contains(project) ? Results.NoContent() : Results.NotFound());
        await app.StartAsync();

        endpoint = $"https://localhost:{new Uri(app.Urls.First()).Port}/";
        Directory.CreateDirectory(Path.Combine(package, "config"));
        File.WriteAllText(Path.Combine(package, "config/launcher.json"), JsonSerializer.Serialize(new { endpoint, developmentTlsRoot = "config/development-root.pem" }, Wire.Json));
        File.WriteAllText(Path.Combine(package, "config/development-root.pem"), File.ReadAllText(Path.Combine(data, "root.pem")));
        using (var key = ECDsa.Create()) { key.ImportFromPem(signing); File.WriteAllText(Path.Combine(package, "config/manifest-public.pem"), key.ExportSubjectPublicKeyInfoPem()); }
        Console.WriteLine("Stand-in backend at " + endpoint);
        return app;
    }

    /// <summary>Every file under the folders, with its real size and SHA-256.</summary>
    static ManagedFile[] Files(string root, string[] folders, string url, string[] derived) =>
        [.. folders.Select(f => Path.Combine(root, f)).Where(Directory.Exists).SelectMany(f => Directory.EnumerateFiles(f, "*", SearchOption.AllDirectories))
            .Select(f => (path: Path.GetRelativePath(root, f).Replace('\\', '/'), bytes: File.ReadAllBytes(f)))
            .OrderBy(f => f.path, StringComparer.Ordinal)
            .Select(f => new ManagedFile(f.path, f.bytes.Length, Wire.Hash(f.bytes), url + f.path, derived.Contains(f.path)))];

    /// <summary>The localhost server certificate, signed by a development root; both made once.</summary>
    static X509Certificate2 Certificate(string data)
    {
        var file = Path.Combine(data, "localhost.pfx");
        if (!File.Exists(file))
        {
            var now = DateTimeOffset.UtcNow;
            using var rootKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            var rootRequest = new CertificateRequest("CN=DalneTec development root", rootKey, HashAlgorithmName.SHA256);
            rootRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            rootRequest.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign, true));
            using var root = rootRequest.CreateSelfSigned(now.AddDays(-1), now.AddYears(10));
            using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256);
            request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new("1.3.6.1.5.5.7.3.1")], false));
            var names = new SubjectAlternativeNameBuilder();
            names.AddDnsName("localhost");
            request.CertificateExtensions.Add(names.Build());
            using var server = request.Create(root, now.AddDays(-1), now.AddYears(5), RandomNumberGenerator.GetBytes(16));
            File.WriteAllText(Path.Combine(data, "root.pem"), root.ExportCertificatePem());
            File.WriteAllBytes(file, server.CopyWithPrivateKey(key).Export(X509ContentType.Pfx));
        }
        return X509CertificateLoader.LoadPkcs12FromFile(file, null);
    }
}
