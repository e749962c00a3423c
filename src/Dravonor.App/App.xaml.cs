/*
 * Starts the app by loading its XAML-defined resources and opening one window.
 */
namespace Dravonor.App;

public partial class App : Microsoft.Maui.Controls.Application
{
    public App()
    {
        InitializeComponent();
    }

    protected override Microsoft.Maui.Controls.Window? CreateWindow(Microsoft.Maui.IActivationState? activationState)
    {
        // Wrapping WorkspacePage in a NavigationPage gives it a navigation stack for later pushes.
        return new Microsoft.Maui.Controls.Window(new Microsoft.Maui.Controls.NavigationPage(new WorkspacePage()));
    }
}
