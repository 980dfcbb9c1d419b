/*
 * Code-behind for the main window: it sizes itself to the current screen once opened, starts a
 * window drag on left presses outside buttons, and handles minimize, close and background-picker
 * actions. The picker passes one local PNG path to the view model with persist set, and any
 * failure is shown through the view model's background status text.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using DalneTec.Launcher.ViewModels;
using Avalonia.Platform.Storage;

namespace DalneTec.Launcher.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        Opened += (_, _) =>
        {
            var screen = Screens.ScreenFromWindow(this);
            if (screen is null)
                return;

            // WorkingArea is in physical pixels, so dividing by Scaling gives logical units before
            // the 24 margin; e.g. 1920 at 1.5 scaling gives 1256, so width stays 1180.
            Width = Math.Min(1180d, screen.WorkingArea.Width / screen.Scaling - 24d);
            Height = Math.Min(780d, screen.WorkingArea.Height / screen.Scaling - 24d);
        };
    }

    private void DragWindow(object? sender, PointerPressedEventArgs e)
    {
        // Presses on a button or its content are skipped so the button still receives its click
        // instead of starting a drag.
        if (e.Source is Control control
            && (control is Button || control.FindAncestorOfType<Button>() is not null))
            return;

        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            BeginMoveDrag(e);
            e.Handled = true;
        }
    }

    private void MinimizeWindow(object? sender, RoutedEventArgs e)
    {
        WindowState = WindowState.Minimized;
    }

    private async void ChooseBackground(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel viewModel)
            return;

        try
        {
            var result = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "Фон MNG PLAY · 1180 × 780",
                AllowMultiple = false,
                FileTypeFilter =
                [
                    new FilePickerFileType("PNG")
                    {
                        Patterns = ["*.png"]
                    }
                ]
            });

            // A cancelled picker returns an empty list, and a file without a local path is
            // ignored, so nothing changes.
            if (result.Count == 1 &&
                result[0].TryGetLocalPath() is { } path)
            {
                viewModel.LoadCustomBackground(path, persist: true);
            }
        }
        catch
        {
            // Any exception from the picker or the load ends up here.
            viewModel.BackgroundStatus = "Не удалось открыть изображение";
        }
    }

    private void CloseWindow(object? sender, RoutedEventArgs e)
    {
        Close();
    }
}
