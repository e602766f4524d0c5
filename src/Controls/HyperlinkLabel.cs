/*
 * Label styled as a link, white and underlined, that opens its Url through BrowserHelper when
 * tapped.
 */
using System;
using Microsoft.Maui.Controls;
using RenbeMex.Helpers;

namespace RenbeMex.Controls
{
    public class HyperlinkLabel : Label
    {
        public static readonly BindableProperty UrlProperty =
            BindableProperty.Create(
                nameof(Url),
                typeof(string),
                typeof(HyperlinkLabel),
                default(string),
                propertyChanged: OnUrlChanged);

        public static readonly BindableProperty LaunchModeProperty =
            BindableProperty.Create(
                nameof(LaunchMode),
                typeof(BrowserLaunchMode),
                typeof(HyperlinkLabel),
                BrowserLaunchMode.SystemPreferred);

        public string Url
        {
            get => (string)GetValue(UrlProperty);
            set => SetValue(UrlProperty, value);
        }

        public BrowserLaunchMode LaunchMode
        {
            get => (BrowserLaunchMode)GetValue(LaunchModeProperty);
            set => SetValue(LaunchModeProperty, value);
        }

        public HyperlinkLabel()
        {
            // Style it like a hyperlink
            TextColor = Colors.White;
            TextDecorations = TextDecorations.Underline;

            // Add tap gesture
            var tapGesture = new TapGestureRecognizer();
            // Each instance adds its own tap recognizer, so no gesture setup is needed in XAML.
            tapGesture.Tapped += OnTapped;
            GestureRecognizers.Add(tapGesture);
        }

        private async void OnTapped(object? sender, EventArgs e)
        {
            if (!string.IsNullOrWhiteSpace(Url))
            {
                await BrowserHelper.OpenUrlAsync(Url);
            }
        }

        private static void OnUrlChanged(BindableObject bindable, object oldValue, object newValue)
        {
        }
    }
}
