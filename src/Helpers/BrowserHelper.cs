using System;
using Microsoft.Maui.ApplicationModel;

namespace RenbeMex.Helpers;

public static class BrowserHelper
{
    public static async Task<bool> OpenUrlAsync(string url)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(url))
            {
                return false;
            }

            // Add https:// if no protocol is specified
            if (!Uri.TryCreate(url, UriKind.Absolute, out _))
            {
                url = "https://" + url;
            }

            await Launcher.OpenAsync(url);
            return true;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Error opening URL: {ex.Message}");
            return false;
        }
    }

    public static async Task<bool> OpenInBrowserAsync(string url, BrowserLaunchMode launchMode = BrowserLaunchMode.SystemPreferred)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(url))
            {
                return false;
            }

            // Add https:// if no protocol is specified
            if (!Uri.TryCreate(url, UriKind.Absolute, out _))
            {
                url = "https://" + url;
            }

            await Microsoft.Maui.ApplicationModel.Browser.Default.OpenAsync(url, new BrowserLaunchOptions
            {
                LaunchMode = launchMode,
                TitleMode = BrowserTitleMode.Show
            });
            // True means only that OpenAsync completed without throwing.
            return true;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Error opening browser: {ex.Message}");
            return false;
        }
    }

    public static Task<bool> OpenInExternalBrowserAsync(string url)
    {
        // External opens a separate browser app rather than a view inside this app.
        return OpenInBrowserAsync(url, BrowserLaunchMode.External);
    }

    public static Task<bool> OpenInAppBrowserAsync(string url)
    {
        // Same as calling OpenInBrowserAsync with its default mode.
        return OpenInBrowserAsync(url, BrowserLaunchMode.SystemPreferred);
    }
}
