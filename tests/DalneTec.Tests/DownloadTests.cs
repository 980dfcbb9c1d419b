/*
 * Tests BuildInstaller against FakeFiles, which serves the test's own strings and records each
 * request. The cases cover: a full install with progress, a second install that downloads nothing,
 * resuming a part file with a Range request, refusing a file nobody declared, refusing a wrong
 * host, a body that is too long or a bad hash, and checking a Forge-prepared derived file against
 * its signed entry.
 */
using System.Security.Cryptography;
using DalneTec.Downloads;
using DalneTec.Shared;

namespace DalneTec.Tests;

public class DownloadTests
{
    /// <summary>
    /// Collects every progress report in order. The lock makes Add safe if reports arrive from more
    /// than one thread.
    /// </summary>
    sealed class Reports : IProgress<TransferProgress>
    {
        public List<TransferProgress> Items { get; } = [];
        public void Report(TransferProgress value) { lock (Items) Items.Add(value); }
    }

    [Fact]
    public async Task InstallDownloadsOnceWithProgress()
    {
        var files = TestData.Basic();
        var manifest = TestData.Manifest(TestData.Entries(files));
        var fake = new FakeFiles(files);
        var root = TestData.NewFolder();
        var progress = new Reports();
        // Basic() has two files, so this install makes two requests.
        await TestData.Installer(fake).InstallAsync(manifest, root, progress, default);

        Assert.Equal("game", File.ReadAllText(Path.Combine(root, "libraries/game.jar")));
        // The last report must count every byte of the manifest: the script's length plus 4 for
        // "game".
        Assert.Equal(manifest.Files.Sum(f => f.Size), progress.Items[^1].Completed);
        Assert.Equal(100, progress.Items[^1].Percent);
        // Same manifest and folder again, with no progress sink: nothing is downloaded, so the
        // request count stays at 2.
        await TestData.Installer(fake).InstallAsync(manifest, root, null, default);
        Assert.Equal(2, fake.Requests.Count);
    }

    [Fact]
    public async Task DownloadResumesPartFileWithRange()
    {
        var files = new Dictionary<string, string> { ["libraries/game.jar"] = "0123456789" };
        var fake = new FakeFiles(files);
        var part = Path.Combine(TestData.NewFolder(), "game.part");
        File.WriteAllText(part, "0123");
        // The part file already holds 4 of the 10 bytes. The installer asks for Range 4-,
        // FakeFiles answers 206 with "456789", and the appended result is the whole file.
        await TestData.Installer(fake).DownloadAsync(TestData.Entries(files)[0], part, default);

        Assert.Equal("0123456789", File.ReadAllText(part));
        Assert.Equal(4, fake.Requests.Single().Headers.Range!.Ranges.Single().From);
    }

    [Fact]
    public async Task InstallRefusesForeignFileAndKeepsIt()
    {
        var files = TestData.Basic();
        var root = TestData.NewFolder();
        Directory.CreateDirectory(Path.Combine(root, "libraries"));
        File.WriteAllText(Path.Combine(root, "libraries/mine.jar"), "mine");
        // mine.jar sits under the controlled "libraries" folder but is not in the manifest, so the
        // install refuses and names the file.
        var error = await Assert.ThrowsAsync<InvalidDataException>(() => TestData.Installer(new FakeFiles(files)).InstallAsync(TestData.Manifest(TestData.Entries(files)), root, null, default));

        Assert.Contains("libraries/mine.jar", error.Message);
        // A refusal must leave the unknown file in place.
        Assert.True(File.Exists(Path.Combine(root, "libraries/mine.jar")));
    }

    [Fact]
    public async Task DownloadRefusesOtherHostLongerBodyAndWrongHash()
    {
        var part = Path.Combine(TestData.NewFolder(), "a.part");
        var installer = TestData.Installer(new FakeFiles(new() { ["libraries/a.jar"] = "abcdef", ["libraries/b.jar"] = "xyz" }));

        // other.test is not the allowed host files.test, so the download is refused.
        await Assert.ThrowsAsync<InvalidDataException>(() => installer.DownloadAsync(TestData.Entry("libraries/a.jar", "abc") with { Url = "https://other.test/libraries/a.jar" }, part, default));
        // The entry declares 3 bytes ("abc") but the server sends 6 ("abcdef"), so the body is
        // refused as too long.
        await Assert.ThrowsAsync<InvalidDataException>(() => installer.DownloadAsync(TestData.Entry("libraries/a.jar", "abc"), part, default));
        // Removes what the refused download left, so the next call starts a new file rather than
        // resuming.
        File.Delete(part);
        // "xyz" has the declared length 3 but the wrong SHA-256. The hash failure throws
        // CryptographicException and the part file is deleted.
        await Assert.ThrowsAsync<CryptographicException>(() => installer.DownloadAsync(TestData.Entry("libraries/b.jar", "abc"), part, default));
        Assert.False(File.Exists(part));
    }

    const string Version = "{\"id\":\"1.20.1\"}";
    /// <summary>
    /// Run by TestData.Java's -jar branch, with the script's $1 taken from the runner's fourth
    /// argument. It copies a version JSON into libraries/forge/forge.json, which the manifest lists
    /// as a derived file.
    /// </summary>
    const string ForgeInstaller = "mkdir -p \"$1/libraries/forge\" && cp \"$1/versions/1.20.1/1.20.1.json\" \"$1/libraries/forge/forge.json\"\n";

    [Theory]
    [InlineData(Version, true)]
    [InlineData("{}", false)]
    public async Task ForgeDerivedFileIsPreparedOnlyWhenItMatches(string signed, bool accepted)
    {
        var files = TestData.Basic();
        files["versions/1.20.1/version.json"] = Version;
        files["installers/forge.jar"] = ForgeInstaller;
        // The derived entry is added separately with derived: true, and the ClientPreparation
        // names the Forge installer. The signed content is either the same JSON the script copies
        // or "{}".
        var manifest = TestData.Manifest([.. TestData.Entries(files), TestData.Entry("libraries/forge/forge.json", signed, derived: true)], new("forge", "installers/forge.jar"));
        var root = TestData.NewFolder();
        // Started without awaiting, so each branch can observe the same task either succeeding or
        // throwing.
        var install = TestData.Installer(new FakeFiles(files)).InstallAsync(manifest, root, null, default);

        if (accepted) await install;
        else Assert.Contains("different from the signed build", (await Assert.ThrowsAsync<InvalidDataException>(() => install)).Message);
        Assert.Equal(accepted, File.Exists(Path.Combine(root, "libraries/forge/forge.json")));
        // The .mng-prepare-* working folders must be gone whether the prepared file was accepted
        // or refused.
        Assert.Empty(Directory.GetDirectories(root, ".mng-prepare-*"));
    }
}
