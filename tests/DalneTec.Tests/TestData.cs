using System.Security.Cryptography;
using System.Text;
using DalneTec.Shared;

namespace DalneTec.Tests;

/// <summary>Builds manifests from the test's own bytes.</summary>
static class TestData
{
    public static string NewFolder() => Directory.CreateTempSubdirectory("dalnetec-").FullName;

    public static (string Private, string Public) NewKey()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        return (key.ExportPkcs8PrivateKeyPem(), key.ExportSubjectPublicKeyInfoPem());
    }

    public static ManagedFile Entry(string path, string content, bool derived = false)
    {
        var bytes = Encoding.UTF8.GetBytes(content);
        return new(path, bytes.Length, Wire.Hash(bytes), "https://files.test/" + path, derived);
    }

    public static BuildManifest Manifest(ManagedFile[] files, ClientPreparation? preparation = null, int javaMajor = 17) =>
        new("demo", "b1", 1, DateTimeOffset.UtcNow.AddHours(1), "1.20.1", preparation is null ? "vanilla" : "forge",
            ["runtime", "libraries", "versions", "installers"], files,
            new("runtime/bin/java", javaMajor, "net.minecraft.client.main.Main", ["libraries/game.jar"],
                ["-Djava.library.path=${natives_directory}", "-cp", "${classpath}"],
                ["--username", "${auth_player_name}", "--server", "${server_host}", "--port", "${server_port}"]),
            preparation);

    public static ManagedFile[] Basic => [Entry("runtime/bin/java", "#!/bin/sh\n"), Entry("libraries/game.jar", "game")];
}
