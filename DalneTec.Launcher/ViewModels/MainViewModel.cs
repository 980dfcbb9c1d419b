/*
 * The view model reads its endpoint, optional development TLS root and public key from config
 * files beside the program, then starts an unawaited LoadAsync that fills News and Projects.
 * SelectProject marks one ProjectItem and stores it in Selected. Play then takes that item through
 * a fixed chain: fetch the signed build envelope, verify it with the public key, install it into
 * ApplicationData/DalneTec/games/<project>, write the graphics settings, fetch a session and start
 * the game. Failures are not thrown to the UI. Play reports them in the project's Status, and the
 * other methods report them in BackgroundStatus.
 */
using System.Collections.ObjectModel;
using System.Net.Http.Json;
using System.Text.Json;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DalneTec.Downloads;
using DalneTec.Minecraft;
using DalneTec.Shared;

namespace DalneTec.Launcher.ViewModels;

public partial class ProjectItem(string project, string name, string host, int port) : ObservableObject
{
    public string Project => project;
    public string Name => name;
    public string Host => host;
    public int Port => port;
    /// <summary>
    /// Stays null until LoadAsync has downloaded and decoded the cover bytes; projects without a
    /// cover keep null.
    /// </summary>
    [ObservableProperty] private Bitmap? cover;
    /// <summary>
    /// Starts as the server address, for example "Сервер localhost:25565". Play then overwrites it
    /// with progress text, the final state or an exception message.
    /// </summary>
    [ObservableProperty] private string status = $"Сервер {host}:{port}";
    [ObservableProperty] private bool isSelected;
}

public sealed record NewsItem(string Category, string Date, string Title, string Text);

/// <summary>
/// Lists the backend's projects and news, and on Play installs the selected project's signed build
/// into its game folder and starts the game.
/// </summary>
public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Per-user root holding background.png and games/&lt;project&gt;. On Unix, .NET resolves
    /// ApplicationData from XDG_CONFIG_HOME when it is set, which the launcher tests rely on.
    /// </summary>
    static string Data => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DalneTec");
    readonly HttpClient http;
    /// <summary>
    /// Base for every request: relative paths such as "api/news" are resolved with new
    /// Uri(endpoint, path). The base therefore needs a trailing slash, or its last segment is
    /// replaced.
    /// </summary>
    readonly Uri endpoint;
    /// <summary>
    /// PEM text of the manifest public key; Play verifies each build envelope against it before
    /// using the manifest.
    /// </summary>
    readonly string publicKey;

    public ObservableCollection<ProjectItem> Projects { get; } = [];
    public ObservableCollection<NewsItem> News { get; } = [];
    [ObservableProperty] private Bitmap? background;
    [ObservableProperty] private string? backgroundStatus;
    [ObservableProperty] private ProjectItem? selected;
    /// <summary>
    /// Passed to GameRunner as the memory size; the tests show 512 being refused with "Invalid
    /// launch settings".
    /// </summary>
    [ObservableProperty] private int ramMb = 4096;
    [ObservableProperty] private int renderDistance = 12;
    [ObservableProperty] private int maxFps = 120;
    [ObservableProperty] private bool fullscreen;

    public MainViewModel()
    {
        // Settings beside the program, as the updater's first install reads them.
        var source = AppContext.BaseDirectory;
        // A missing or unreadable config file throws here, so the view model cannot be built
        // without it.
        using var settings = JsonDocument.Parse(File.ReadAllText(SafePath.Under(source, "config/launcher.json")));
        var address = settings.RootElement.GetProperty("endpoint").GetString()!;
        endpoint = ManifestRules.RequireHttps(address);
        // An absent, null or empty developmentTlsRoot gives null. Otherwise the path must be a
        // plain relative path under the program folder, or SafePath throws.
        string? development = settings.RootElement.TryGetProperty("developmentTlsRoot", out var root) && !string.IsNullOrEmpty(root.GetString()) ? SafePath.Under(source, root.GetString()!) : null;
        publicKey = File.ReadAllText(SafePath.Under(source, "config/manifest-public.pem"));
        // The tests show DevelopmentTls.Handler refusing a development root for a non-localhost
        // address.
        http = new HttpClient(DevelopmentTls.Handler(address, development));
        var saved = SafePath.Under(Data, "background.png");
        // persist: false only decodes the saved image; it skips copying it back onto itself.
        if (File.Exists(saved)) LoadCustomBackground(saved, persist: false);
        // Not awaited, so the constructor returns before any news or project arrives. LoadAsync
        // catches its own exceptions, so none escape unobserved.
        _ = LoadAsync();
    }

    /// <summary>
    /// Requests run one after another: all news first, then each project, and each cover is
    /// downloaded before the next project is added. The first failure stops the loop, keeping
    /// whatever was already added, and shows the message in BackgroundStatus.
    /// </summary>
    async Task LoadAsync()
    {
        try
        {
            // A null JSON body counts as an empty array.
            foreach (var news in await http.GetFromJsonAsync<NewsItem[]>(new Uri(endpoint, "api/news"), Wire.Json) ?? []) News.Add(news);
            foreach (var p in await http.GetFromJsonAsync<JsonElement[]>(new Uri(endpoint, "api/projects"), Wire.Json) ?? [])
            {
                var item = new ProjectItem(p.GetProperty("project").GetString()!, p.GetProperty("name").GetString()!, p.GetProperty("host").GetString()!, p.GetProperty("port").GetInt32());
                Projects.Add(item);
                // GetString gives null for a JSON null, which skips the cover. A cover path is
                // resolved against the endpoint.
                if (p.GetProperty("cover").GetString() is { } cover)
                    item.Cover = new Bitmap(new MemoryStream(await http.GetByteArrayAsync(new Uri(endpoint, cover))));
            }
        }
        catch (Exception e)
        {
            BackgroundStatus = e.Message;
        }
    }

    [RelayCommand]
    private void SelectProject(ProjectItem project)
    {
        // Clears every other item, so at most one item in Projects stays selected. The item passed
        // in is stored in Selected even if it is not in the list.
        foreach (var item in Projects) item.IsSelected = item == project;
        Selected = project;
    }

    /// <summary>
    /// On failure the previous Background stays and only the status text changes.
    /// </summary>
    public void LoadCustomBackground(string path, bool persist)
    {
        try
        {
            // Decoding comes before the copy, so a file that is not an image throws here and is
            // never persisted over the saved background.
            Background = new Bitmap(path);
            if (persist)
            {
                Directory.CreateDirectory(Data);
                File.Copy(path, SafePath.Under(Data, "background.png"), true);
            }
            BackgroundStatus = null;
        }
        catch
        {
            BackgroundStatus = "Не удалось открыть изображение";
        }
    }

    [RelayCommand]
    private async Task Play()
    {
        // With nothing selected Play does nothing, not even a status change.
        if (Selected is not { } project) return;
        try
        {
            project.Status = "Проверка сборки…";
            // A null body becomes an InvalidDataException, which lands in Status like any other
            // failure.
            var envelope = await http.GetFromJsonAsync<SignedEnvelope>(new Uri(endpoint, "api/builds/" + project.Project), Wire.Json) ?? throw new InvalidDataException("Нет подписанной сборки");
            // Verify throws when the payload or key does not match the signature, so nothing below
            // runs on an unverified manifest.
            var manifest = ManifestSigner.Verify<BuildManifest>(envelope, publicKey);
            // The project id goes through SafePath. An id with a "..", "." or empty segment, a
            // backslash or a colon throws before any file is written.
            var folder = SafePath.Under(Data, "games/" + project.Project);
            // Downloads are limited to the endpoint's host; the download tests show a file URL on
            // another host being refused.
            var installer = new BuildInstaller(http, new HashSet<string> { endpoint.Host });
            // Progress<T> posts each report to the context captured here, so Status changes run on
            // the UI thread when Play is started from the UI.
            await installer.InstallAsync(manifest, folder, new Progress<TransferProgress>(p => project.Status = $"Загрузка: {p.Percent:0}%"), CancellationToken.None);
            // Settings are written only after a complete install, into the same folder the game
            // runs from; out-of-range values throw.
            GraphicsSettings.Save(folder, RenderDistance, MaxFps, Fullscreen);
            var session = await http.GetFromJsonAsync<MinecraftSession>(new Uri(endpoint, "api/session"), Wire.Json) ?? throw new InvalidDataException("Нет сессии");
            // The last argument asks the backend for a launch permit; EnsureSuccessStatusCode
            // turns a refusal into an exception. The game tests show Java being checked before
            // this callback runs.
            await new GameRunner().StartAsync(manifest, folder, session, RamMb, project.Host, project.Port, installer,
                async ct => (await http.PostAsync(new Uri(endpoint, "api/permits/" + project.Project), null, ct)).EnsureSuccessStatusCode(), CancellationToken.None);
            project.Status = "Игра запущена";
        }
        catch (Exception e)
        {
            // Every failure ends here as text. For example, 512 MB of RAM shows "Invalid launch
            // settings".
            project.Status = e.Message;
        }
    }
}
