/*
 * Builds the MAUI app: sets App as the entry point, loads three fonts under aliases and registers
 * the services and pages the container constructs, including the IAuthService that App's
 * constructor requires.
 */
using Microsoft.Extensions.Logging;
using RenbeMex.Services;
using RenbeMex.APIs;
using RenbeMex.Converters;
using RenbeMex.Forms;
using RenbeMex.Classes;
using RenbeMex.ViewModels;
using System.Net.Http;

namespace RenbeMex
{
    public static class MauiProgram
    {
        public static MauiApp CreateMauiApp()
        {
            var builder = MauiApp.CreateBuilder();
            builder
                .UseMauiApp<App>()
                .ConfigureFonts(fonts =>
                {
                    // The second argument is the alias that FontFamily values use; renaming it
                    // breaks controls that refer to the old one.
                    fonts.AddFont("/Tajawal/Tajawal-ExtraBold.ttf", "Tajawal-ExtraBold");
                    fonts.AddFont("Font Awesome 7 Free-Solid-900.otf", "FontAwesomeSolid");
                    fonts.AddFont("Font Awesome 7 Brands-Regular-400.otf", "FontAwesomeBrands");
                });

            // Singletons give every consumer, App included, one shared instance.
            builder.Services.AddSingleton<IAuthService, AuthService>();
            builder.Services.AddSingleton<IApiService, ApiService>();
            builder.Services.AddSingleton<NotNullConverter>();
            builder.Services.AddSingleton<MainPage>();
            // Transient registrations create a new object on each resolution.
            builder.Services.AddTransient<LoginPage>();
            builder.Services.AddTransient<MyAccount>();
            builder.Services.AddTransient<AdDetail>();
            builder.Services.AddTransient<AppShell>();
            builder.Services.AddTransient<EditAdViewModel>();
            builder.Services.AddTransient<MyAd>();
            builder.Services.AddTransient<SetNewPassword>();
            return builder.Build();
        }
    }
}
