/*
 * Lets the user pick an install folder and mirrors the installer view model's state onto the
 * taskbar progress indicator. When the window opens, it stores the native handle, subscribes to
 * view model changes and pushes the current state. Closing unsubscribes and clears the indicator.
 * Every taskbar call uses the handle that OnOpened stored.
 */
using System;
using System.IO;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;

namespace SelteDex;

public partial class MainWindow : Window
{
    private nint _hwnd;
    private readonly TaskbarProgress _taskbar = new();

    public MainWindow()
    {
        InitializeComponent();
    }

    private async void OnBrowseClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not InstallerViewModel vm) return;

        var folders = await StorageProvider.OpenFolderPickerAsync(
            new FolderPickerOpenOptions { Title = "Escolher a pasta de instalação", AllowMultiple = false });
        if (folders.Count == 0) return;
        var folder = folders[0].TryGetLocalPath();
        if (folder is null) return;

        // Trailing separators are trimmed so GetFileName sees the last folder, e.g.
        // "C:\Games\Devaron\" yields "Devaron" and is kept as is, while "C:\Games" becomes
        // "C:\Games\Devaron".
        var name = Path.GetFileName(folder.TrimEnd('\\', '/'));
        vm.InstallPath = string.Equals(name, "Devaron", StringComparison.OrdinalIgnoreCase)
            ? folder
            : Path.Combine(folder, "Devaron");
    }

    protected override void OnOpened(EventArgs e)
    {
        base.OnOpened(e);
        // Falls back to 0 when the platform gives no handle.
        _hwnd = TryGetPlatformHandle()?.Handle ?? 0;
        if (DataContext is InstallerViewModel vm)
        {
            vm.PropertyChanged += OnVmPropertyChanged;
            UpdateTaskbar(vm);
        }
    }

    protected override void OnClosed(EventArgs e)
    {
        if (DataContext is InstallerViewModel vm)
            vm.PropertyChanged -= OnVmPropertyChanged;
        // Runs even when no view model was attached.
        _taskbar.Clear(_hwnd);
        base.OnClosed(e);
    }

    private void OnVmPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (sender is not InstallerViewModel vm) return;
        // Only properties that UpdateTaskbar reads trigger a refresh.
        if (e.PropertyName is nameof(InstallerViewModel.Progress)
            or nameof(InstallerViewModel.IsBusy)
            or nameof(InstallerViewModel.IsDone)
            or nameof(InstallerViewModel.IsError)
            or nameof(InstallerViewModel.IsForm))
        {
            UpdateTaskbar(vm);
        }
    }

    // Mapeia o progresso do instalador pra barra de tarefas: indeterminado
    // quando não conhece a duração ainda, determinado quando sim.
    private void UpdateTaskbar(InstallerViewModel vm)
    {
        // Error wins over busy and shows a full bar; while busy, Progress 0 or below shows
        // indeterminate, and Progress 40 shows normal at 40.
        if (vm.IsError)
            _taskbar.Set(_hwnd, 100, TaskbarState.Error);
        else if (vm.IsBusy)
            _taskbar.Set(_hwnd, vm.Progress,
                vm.Progress <= 0 ? TaskbarState.Indeterminate : TaskbarState.Normal);
        else
            _taskbar.Clear(_hwnd);
    }
}
