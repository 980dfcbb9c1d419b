/*
 * Loads the XAML-defined application. Under a classic desktop lifetime it then opens the main
 * window, bound to a new MainViewModel, before the base start-up completes.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using DalneTec.Launcher.ViewModels;
using DalneTec.Launcher.Views;

namespace DalneTec.Launcher;

public partial class App : Application
{
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            desktop.MainWindow = new MainWindow { DataContext = new MainViewModel() };
        base.OnFrameworkInitializationCompleted();
    }
}
