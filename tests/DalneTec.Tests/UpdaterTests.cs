/*
 * Tests for the updater, run end to end against a backend started in process. Each test begins
 * with a first install of release 1.0.0, taken from a package folder whose launcher is a shell
 * script; it then checks pointer files and launcher starts. The checks cover repeat installs,
 * damaged files, newer and older releases, a changed release of the active version, rollback, and
 * refusals while staging.
 */
using System.Text.Json;
using DalneTec.Server;
using DalneTec.Shared;
using DalneTec.Updater;
using Microsoft.AspNetCore.Builder;

namespace DalneTec.Tests;

/// <summary>Each test starts from a first install of release 1.0.0 from a package folder, served by the stand-in backend.</summary>
public sealed class UpdaterTests : IAsyncLifetime
{
    /// <summary>
    /// The package folder is the install source, root is the install target that holds
    /// current.json, previous.json and versions/, and data is handed to the backend.
    /// </summary>
    readonly string package = TestData.NewFolder(), root = TestData.NewFolder(), data = TestData.NewFolder();
    WebApplication server = null!;

    /// <summary>A launcher stand-in that records, beside current.json, that it was started.</summary>
    void WriteLauncher(string mark)
    {
        var path = Path.Combine(package, "DalneTec.Launcher.exe");
        // The script is placed at root/versions/<version>/, so two levels up from its own folder
        // is root. Each start appends one mark line to root/started.txt.
        File.WriteAllText(path, $"#!/bin/sh\necho {mark} >> \"$(dirname \"$0\")/../../started.txt\"\n");
        // Owner read, write and execute, and read and execute for group and others, so the script
        // can be run as the launcher.
        File.SetUnixFileMode(path, (UnixFileMode)0b111_101_101);
    }

    async Task Serve(int port, string version, long sequence)
    {
        // Only one backend runs at a time; the old one is disposed before the new one starts.
        if (server is not null) await server.DisposeAsync();
        server = await StandIn.StartAsync(package, TestData.NewFolder(), data, port, version, sequence);
    }

    async Task<string[]> Started(int count)
    {
        var file = Path.Combine(root, "started.txt");
        // The launcher starts asynchronously, so this polls every 100 ms, for at most about 10
        // seconds, until the file has count lines. If the file is still missing afterwards, the
        // read below throws.
        for (var i = 0; i < 100 && (!File.Exists(file) || File.ReadAllLines(file).Length < count); i++) await Task.Delay(100);
        return File.ReadAllLines(file);
    }

    string Pointer(string name) => JsonDocument.Parse(File.ReadAllText(Path.Combine(root, name))).RootElement.GetProperty("version").GetString()!;

    public async Task InitializeAsync()
    {
        WriteLauncher("first");
        File.WriteAllText(Path.Combine(package, "DalneTec.Updater.dll"), "updater");
        // Port 0 lets the system choose a free port; later calls to Serve reuse that same port.
        await Serve(0, "1.0.0", 1);
        // PrepareAsync returns the arguments for the updater's Program.Main, and a successful run
        // exits with 0.
        Assert.Equal(0, await Program.Main((await FirstInstall.PrepareAsync(root, package))!));
        await Started(1);
    }

    public async Task DisposeAsync() => await server.DisposeAsync();

    async Task UpdateAsync()
    {
        WriteLauncher("second");
        await Serve(new Uri(server.Urls.First()).Port, "1.1.0", 2);
        // This time the source is the installed 1.0.0 folder instead of the package, so the
        // installed updater performs the update.
        Assert.Equal(0, await Program.Main((await FirstInstall.PrepareAsync(root, Path.Combine(root, "versions/1.0.0")))!));
        await Started(2); // the launchers append in the order they start
    }

    [Fact]
    public async Task FirstInstallStartsLauncher()
    {
        Assert.Equal("1.0.0", Pointer("current.json"));
        Assert.Equal(["first"], await Started(1));
    }

    [Fact]
    public async Task SameReleaseStartsInstalledAndRefusesDamage()
    {
        // A null result means nothing needs to run; the installed launcher is started directly,
        // which adds a second "first" line.
        Assert.Null(await FirstInstall.PrepareAsync(root, package));
        Assert.Equal(["first", "first"], await Started(2));
        File.AppendAllText(Path.Combine(root, "versions/1.0.0/DalneTec.Updater.dll"), "!");
        Assert.Contains("повреждён", (await Assert.ThrowsAsync<InvalidDataException>(() => FirstInstall.PrepareAsync(root, package))).Message);
    }

    [Fact]
    public async Task NewerReleaseIsStagedAndOlderRefused()
    {
        await UpdateAsync();
        Assert.Equal(("1.1.0", "1.0.0"), (Pointer("current.json"), Pointer("previous.json")));
        Assert.Equal(["first", "second"], await Started(2));
        await Serve(new Uri(server.Urls.First()).Port, "1.0.0", 1);
        Assert.Contains("Откат", (await Assert.ThrowsAsync<InvalidDataException>(() => FirstInstall.PrepareAsync(root, package))).Message);
    }

    [Fact]
    public async Task ChangedReleaseOfActiveVersionLeavesItUntouched()
    {
        WriteLauncher("second");
        // Same version 1.0.0 with sequence 2, so the active version's release has changed.
        await Serve(new Uri(server.Urls.First()).Port, "1.0.0", 2);
        foreach (var source in new[] { Path.Combine(root, "versions/1.0.0"), package })
            Assert.Equal(1, await Program.Main((await FirstInstall.PrepareAsync(root, source))!));
        Assert.Contains("first", File.ReadAllText(Path.Combine(root, "versions/1.0.0/DalneTec.Launcher.exe")));
        Assert.Equal(1, JsonDocument.Parse(File.ReadAllText(Path.Combine(root, "current.json"))).RootElement.GetProperty("sequence").GetInt64());
    }

    [Fact]
    public async Task RollbackStartsPreviousLauncher()
    {
        await UpdateAsync();
        Assert.Equal(0, await Program.Main(["--rollback", root]));
        Assert.Equal("1.0.0", Pointer("current.json"));
        Assert.Equal(["first", "second", "first"], await Started(3));
    }

    [Fact]
    public async Task StageRefusesSameSequenceStrayFileAndMissingExecutable()
    {
        var files = new Dictionary<string, string> { ["DalneTec.Launcher.exe"] = "launcher" };
        var release = new LauncherRelease("2.0.0", 5, DateTimeOffset.UtcNow.AddHours(1), TestData.Entries(files), "DalneTec.Launcher.exe");
        var engine = new UpdateEngine(TestData.Installer(new FakeFiles(files)));
        var folder = TestData.NewFolder();

        // The current sequence passed in is 5, equal to the release's sequence.
        await Assert.ThrowsAsync<InvalidDataException>(() => engine.StageAsync(release, folder, 5, default));
        // The executable named by the release is not among its files.
        await Assert.ThrowsAsync<InvalidDataException>(() => engine.StageAsync(release with { Executable = "Other.exe" }, folder, 1, default));
        Directory.CreateDirectory(Path.Combine(folder, "versions/2.0.0"));
        File.WriteAllText(Path.Combine(folder, "versions/2.0.0/stray.dll"), "x");
        await Assert.ThrowsAsync<InvalidDataException>(() => engine.StageAsync(release, folder, 1, default));
    }
}
