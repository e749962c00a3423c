namespace Dravonor.App;

public static class MauiProgram
{
    /// <summary>
    /// Builds the MAUI host, registering App as the application class and two bundled font files
    /// under short aliases.
    /// </summary>
    public static Microsoft.Maui.Hosting.MauiApp CreateMauiApp()
    {
        var builder = Microsoft.Maui.Hosting.MauiApp.CreateBuilder();
        builder
            .UseMauiApp<App>()
            .ConfigureFonts(fonts =>
            {
                // The second argument is the alias that pages use as FontFamily.
                fonts.AddFont("OpenSans-Regular.ttf", "OpenSansRegular");
                fonts.AddFont("OpenSans-Semibold.ttf", "OpenSansSemibold");
            });
        return builder.Build();
    }
}
