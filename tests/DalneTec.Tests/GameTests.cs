/*
 * Tests GameRunner.Prepare's argument list and refusals, the order in StartAsync between the Java
 * version check and the permit callback, and how GraphicsSettings.Save rewrites options.txt while
 * keeping unrelated lines.
 */
using DalneTec.Minecraft;

namespace DalneTec.Tests;

public class GameTests
{
    /// <summary>
    /// Valid for an hour. Test 412 shows a session expiring exactly now being refused.
    /// </summary>
    static readonly MinecraftSession Session = new("token", "0000-uuid", "Steve", DateTimeOffset.UtcNow.AddHours(1));

    [Fact]
    public void PrepareResolvesPlaceholdersAfterMemoryFlags()
    {
        var manifest = TestData.Manifest(TestData.Entries(TestData.Basic()));
        var root = TestData.NewFolder();
        // ${classpath} becomes the absolute path of libraries/game.jar under root. The game
        // arguments end with the resolved name, host and port, the port as text.
        var args = GameRunner.Prepare(manifest, root, Session, 2048, "play.test", 25566).ArgumentList.ToList();

        // The memory flag built from 2048 must come before the main class, so the JVM reads it.
        Assert.True(args.IndexOf("-Xmx2048M") < args.IndexOf(manifest.Launch.MainClass));
        Assert.Equal(Path.Combine(root, "libraries/game.jar"), args[args.IndexOf("-cp") + 1]);
        Assert.Equal(["--username", "Steve", "--server", "play.test", "--port", "25566"], args[^6..]);
    }

    [Fact]
    public void PrepareRefusesUnknownPlaceholderExpiredSessionAndRam()
    {
        var manifest = TestData.Manifest(TestData.Entries(TestData.Basic()));
        var root = TestData.NewFolder();
        var unknown = manifest with { Launch = manifest.Launch with { GameArguments = ["${unknown}"] } };

        Assert.Throws<InvalidDataException>(() => GameRunner.Prepare(unknown, root, Session, 2048, "play.test", 25565));
        // An expired session throws InvalidOperationException, while bad placeholders and a bad
        // RAM size throw InvalidDataException.
        Assert.Throws<InvalidOperationException>(() => GameRunner.Prepare(manifest, root, Session with { ExpiresAt = DateTimeOffset.UtcNow }, 2048, "play.test", 25565));
        Assert.Throws<InvalidDataException>(() => GameRunner.Prepare(manifest, root, Session, 512, "play.test", 25565));
    }

    /// <summary>
    /// The script always reports Java 17. A manifest needing 17 starts and uses one permit, while
    /// one needing 8 throws before the permit callback runs and launched.txt is never written.
    /// </summary>
    [Theory]
    [InlineData(17, 1)]
    [InlineData(8, 0)]
    public async Task StartChecksJavaBeforePermit(int javaMajor, int permits)
    {
        var files = TestData.Basic();
        var manifest = TestData.Manifest(TestData.Entries(files), javaMajor: javaMajor);
        var root = TestData.NewFolder();
        var installer = TestData.Installer(new FakeFiles(files));
        await installer.InstallAsync(manifest, root, null, default);
        var consumed = 0;
        var start = new GameRunner().StartAsync(manifest, root, Session, 2048, "play.test", 25565, installer, _ => { consumed++; return Task.CompletedTask; }, default);

        // On success the returned process is awaited, so launched.txt is complete before it is
        // read.
        if (permits == 0) await Assert.ThrowsAsync<InvalidDataException>(() => start);
        else await (await start).WaitForExitAsync();
        Assert.Equal(permits, consumed);
        Assert.Equal(permits == 1, File.Exists(Path.Combine(root, "launched.txt")) && File.ReadAllLines(Path.Combine(root, "launched.txt")).Contains("Steve"));
    }

    [Fact]
    public void GraphicsSettingsKeepOtherLinesAndRefuseRanges()
    {
        var folder = TestData.NewFolder();
        // Old renderDistance and both maxFps lines, including the duplicate, are removed. "lang"
        // stays first, and the three new values follow in a fixed order.
        File.WriteAllLines(Path.Combine(folder, "options.txt"), ["lang:en_us", "maxFps:60", "renderDistance:5", "maxFps:30"]);
        GraphicsSettings.Save(folder, 12, 120, true);

        Assert.Equal(["lang:en_us", "renderDistance:12", "maxFps:120", "fullscreen:true"], File.ReadAllLines(Path.Combine(folder, "options.txt")));
        // Render distance 1 and 500 FPS are each out of range and must throw.
        Assert.Throws<InvalidDataException>(() => GraphicsSettings.Save(folder, 1, 120, true));
        Assert.Throws<InvalidDataException>(() => GraphicsSettings.Save(folder, 12, 500, true));
    }
}
