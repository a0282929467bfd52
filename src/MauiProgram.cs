/*
 * Builds the MAUI app with App as its entry class and the Community Toolkit registered.
 */
using CommunityToolkit.Maui;

namespace Tempores;

public static class MauiProgram
{
    public static MauiApp CreateMauiApp()
    {
        var builder = MauiApp.CreateBuilder();
        builder
            .UseMauiApp<App>()
            .UseMauiCommunityToolkit();

        return builder.Build();
    }
}
