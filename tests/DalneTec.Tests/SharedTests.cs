/*
 * Tests SafePath's refusal of escaping paths and of paths through links, ManifestSigner's round
 * trip and tamper detection, ManifestRules' refusals of faulty manifests, and the localhost-only
 * rule of DevelopmentTls.
 */
using System.Security.Cryptography;
using DalneTec.Shared;

namespace DalneTec.Tests;

public class SharedTests
{
    /// <summary>
    /// A parent segment, a rooted path and a backslash; Under calls Relative, so it must refuse all
    /// three as well.
    /// </summary>
    [Theory]
    [InlineData("../escape")]
    [InlineData("/etc/passwd")]
    [InlineData("a\\b")]
    public void SafePathRefusesEscapes(string path)
    {
        Assert.Throws<InvalidDataException>(() => SafePath.Relative(path));
        Assert.Throws<InvalidDataException>(() => SafePath.Under("/tmp", path));
    }

    [Fact]
    public void SafePathRefusesPathThroughLink()
    {
        var root = TestData.NewFolder();
        Directory.CreateDirectory(Path.Combine(root, "real"));
        Directory.CreateSymbolicLink(Path.Combine(root, "link"), Path.Combine(root, "real"));
        // A path through a real folder passes even though "file" does not exist. The same path
        // through the symlinked folder throws.
        SafePath.AssertNoLinks(SafePath.Under(root, "real/file"));
        Assert.Throws<IOException>(() => SafePath.AssertNoLinks(SafePath.Under(root, "link/file")));
    }

    [Fact]
    public void SignedManifestRoundTripsAndRefusesTampering()
    {
        var (privatePem, publicPem) = TestData.NewKey();
        var manifest = TestData.Manifest(TestData.Entries(TestData.Basic()));
        var envelope = ManifestSigner.Sign(manifest, privatePem);
        var read = ManifestSigner.Verify<BuildManifest>(envelope, publicPem);
        Assert.Equal(manifest.Version, read.Version);
        Assert.Equal(manifest.Files, read.Files);

        // Pairs the original signature with another manifest's payload, so the signature check
        // must fail.
        var changed = envelope with { Payload = ManifestSigner.Sign(manifest with { Version = "b2" }, privatePem).Payload };
        Assert.Throws<CryptographicException>(() => ManifestSigner.Verify<BuildManifest>(changed, publicPem));
        // A freshly made key cannot verify an envelope signed with another key.
        Assert.Throws<CryptographicException>(() => ManifestSigner.Verify<BuildManifest>(envelope, TestData.NewKey().Public));
    }

    /// <summary>
    /// Each fault changes the valid manifest once. "duplicate" differs only in letter case;
    /// "outside" uses mods/, which is not a controlled folder; "java" drops runtime/bin/java;
    /// "derived" adds a derived file to a manifest with no preparation.
    /// </summary>
    public static TheoryData<string> Refusals => ["expired", "duplicate", "outside", "java", "derived"];

    [Theory]
    [MemberData(nameof(Refusals))]
    public void ManifestRulesRefuse(string fault)
    {
        var valid = TestData.Manifest(TestData.Entries(TestData.Basic()));
        // The unchanged manifest must pass first, so each throw below comes from its single
        // change.
        ManifestRules.Validate(valid, DateTimeOffset.UtcNow);
        var manifest = fault switch
        {
            "expired" => valid with { ExpiresAt = DateTimeOffset.UtcNow.AddMinutes(-1) },
            "duplicate" => valid with { Files = [.. valid.Files, TestData.Entry("Libraries/Game.jar", "other")] },
            "outside" => valid with { Files = [.. valid.Files, TestData.Entry("mods/extra.jar", "x")] },
            "java" => valid with { Files = [TestData.Entry("libraries/game.jar", "game")] },
            _ => valid with { Files = [.. valid.Files, TestData.Entry("libraries/derived.jar", "d", derived: true)] },
        };
        Assert.Throws<InvalidDataException>(() => ManifestRules.Validate(manifest, DateTimeOffset.UtcNow));
    }

    [Fact]
    public void DevelopmentTrustIsOnlyForLocalhost()
    {
        // A development root with a non-localhost address must throw.
        Assert.Throws<InvalidOperationException>(() => DevelopmentTls.Handler("https://example.com/", "root.pem"));
    }
}
