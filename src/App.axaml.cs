/*
 * Loads the app's XAML markup, then, under a classic desktop lifetime only, opens a main window
 * whose data context is a new installer view model.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;

namespace SelteDex;

public class App : Application
{
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        // Any other lifetime gets no window from this method.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.MainWindow = new MainWindow { DataContext = new InstallerViewModel() };
        }

        base.OnFrameworkInitializationCompleted();
    }
}
