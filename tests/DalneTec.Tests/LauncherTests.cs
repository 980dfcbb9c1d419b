/*
 * Headless Avalonia tests of MainViewModel and MainWindow against the local backend started by
 * StandIn.StartAsync. LauncherFixture points XDG_CONFIG_HOME at a temporary folder, so
 * ApplicationData/DalneTec lands there. It serves the repository's stubs/builds and has StandIn
 * write config/ into the test binaries' folder, where the view model's constructor reads it. The
 * assembly attribute makes BuildAvaloniaApp the headless application.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using DalneTec.Launcher;
using DalneTec.Launcher.ViewModels;
using DalneTec.Launcher.Views;
using DalneTec.Server;
using Microsoft.AspNetCore.Builder;

[assembly: AvaloniaTestApplication(typeof(DalneTec.Tests.LauncherTests))]

namespace DalneTec.Tests;

/// <summary>The stand-in backend, with its config written beside the launcher's program, and ApplicationData in a temporary folder.</summary>
public sealed class LauncherFixture : IAsyncLifetime
{
    /// <summary>
    /// Starts at the test binaries' folder and is walked upward until a folder holding DalneTec.sln
    /// is found.
    /// </summary>
    public string Repo { get; private set; } = AppContext.BaseDirectory;
    public string Config { get; } = TestData.NewFolder();
    WebApplication server = null!;

    public async Task InitializeAsync()
    {
        // Must be set before any MainViewModel reads ApplicationData, so every game and background
        // goes under Config.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Config);
        while (!File.Exists(Path.Combine(Repo, "DalneTec.sln"))) Repo = Path.GetDirectoryName(Repo)!;
        // Port 0 takes a free port. The package folder is AppContext.BaseDirectory, the same
        // folder MainViewModel reads its config from.
        server = await StandIn.StartAsync(AppContext.BaseDirectory, Path.Combine(Repo, "stubs/builds"), TestData.NewFolder(), 0, "1.0.0", 1);
    }

    public async Task DisposeAsync() => await server.DisposeAsync();
}

public class LauncherTests(LauncherFixture fixture) : IClassFixture<LauncherFixture>
{
    /// <summary>
    /// Skia with real drawing, so the cover and background Bitmaps are actually decoded.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UseSkia().UseHeadless(new() { UseHeadlessDrawing = false });

    static async Task<(MainWindow, MainViewModel)> OpenAsync()
    {
        var model = new MainViewModel();
        var window = new MainWindow { DataContext = model };
        window.Show();
        // LoadAsync is not awaited by the constructor. This polls up to 200 × 50 ms = 10 s for at
        // least two projects, all with covers.
        for (var i = 0; i < 200 && (model.Projects.Count < 2 || model.Projects.Any(p => p.Cover is null)); i++) await Task.Delay(50);
        // Runs pending UI-thread work so the bindings reflect the loaded items.
        Dispatcher.UIThread.RunJobs();
        return (window, model);
    }

    static string[] Texts(Window window) => [.. window.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text ?? "")];

    [AvaloniaFact]
    public async Task ProjectsAreListedAndSelectedByClick()
    {
        var (window, model) = await OpenAsync();
        Assert.All(model.Projects, p => Assert.NotNull(p.Cover));
        Assert.Contains("Выживание 1.20.1", Texts(window));
        Assert.Contains("Сервер localhost:25565", Texts(window));

        // Finds the project's button through its DataContext and runs its command with its
        // parameter, as a click would.
        var button = window.GetVisualDescendants().OfType<Button>().Single(b => b.DataContext is ProjectItem { Project: "survival" });
        button.Command!.Execute(button.CommandParameter);
        Dispatcher.UIThread.RunJobs();
        Assert.Equal("survival", model.Selected?.Project);
        // The view is expected to mark the chosen button with the "selected" class.
        Assert.Contains("selected", button.Classes);
        Assert.Single(model.Projects, p => p.IsSelected);
    }

    [AvaloniaFact]
    public async Task NewsAreListed()
    {
        var (window, _) = await OpenAsync();
        Assert.Contains("Открыт сезон выживания", Texts(window));
        Assert.Contains("Сервер", Texts(window));
    }

    [AvaloniaFact]
    public void ChosenBackgroundIsKeptAndNonImageRefused()
    {
        var model = new MainViewModel();
        model.LoadCustomBackground(Path.Combine(fixture.Repo, "stubs/builds/survival/cover.png"), persist: true);
        // A new view model loads the background.png persisted by the call above in its
        // constructor.
        Assert.NotNull(new MainViewModel().Background);

        // A text file with a .png name fails decoding and only sets the status.
        var text = Path.Combine(TestData.NewFolder(), "text.png");
        File.WriteAllText(text, "not an image");
        model.LoadCustomBackground(text, persist: true);
        Assert.Equal("Не удалось открыть изображение", model.BackgroundStatus);
    }

    [AvaloniaTheory]
    [InlineData("survival", "25565")]
    [InlineData("modded", "25566")]
    public async Task PlayInstallsAndStartsGame(string project, string port)
    {
        var (_, model) = await OpenAsync();
        model.SelectProjectCommand.Execute(model.Projects.Single(p => p.Project == project));
        // Play catches its own failures, so the Status text is the only sign of success or
        // failure.
        await model.PlayCommand.ExecuteAsync(null);
        Assert.Equal("Игра запущена", model.Selected!.Status);

        var game = Path.Combine(fixture.Config, "DalneTec/games", project);
        var launched = Path.Combine(game, "launched.txt");
        // The game process writes launched.txt on its own; this waits up to 100 × 50 ms = 5 s for
        // it to have content.
        for (var i = 0; i < 100 && !(File.Exists(launched) && new FileInfo(launched).Length > 0); i++) await Task.Delay(50);
        Assert.Contains("renderDistance:12", File.ReadAllLines(Path.Combine(game, "options.txt")));
        // Keeps only the player name, host and port from the recorded arguments, so their order is
        // checked as well.
        Assert.Equal(["Player", "localhost", port], File.ReadAllLines(launched).Where(a => a is "Player" or "localhost" || a == port));
        // Only "modded" is expected to produce the Forge library JSON.
        Assert.Equal(project == "modded", File.Exists(Path.Combine(game, "libraries/net/minecraftforge/forge/1.12.2/forge-1.12.2.json")));
    }

    [AvaloniaFact]
    public async Task PlayShowsLowMemoryRefusal()
    {
        var (_, model) = await OpenAsync();
        model.SelectProjectCommand.Execute(model.Projects[0]);
        // 512 MB must be refused, and the refusal message shown on the selected project.
        model.RamMb = 512;
        await model.PlayCommand.ExecuteAsync(null);
        Assert.Equal("Invalid launch settings", model.Selected!.Status);
    }
}
