/*
 * Shows an ad image as an overlay that starts hidden and appears only after an image URL passes a
 * check and becomes the button's source. An image can arrive through the ImageUrl binding,
 * ShowCommercial or CheckAndDisplayCommercial. The link comes from TargetUrl or a url argument,
 * and each of these writes the shared _commercialUrl, so the last writer wins. Tapping the image
 * hides the view and reports the link through UrlClicked, the close button only hides it, and
 * every hide raises Closed.
 */
using System;
using System.Linq;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace RenbeMex.Controls;

public partial class CommercialImageView : ContentView
{
    public static readonly BindableProperty ImageUrlProperty = BindableProperty.Create(
        nameof(ImageUrl), typeof(string), typeof(CommercialImageView),
        null, BindingMode.OneWay,
        propertyChanged: OnImageUrlChanged);

    public static readonly BindableProperty TargetUrlProperty = BindableProperty.Create(
        nameof(TargetUrl), typeof(string), typeof(CommercialImageView),
        null, BindingMode.OneWay,
        propertyChanged: OnTargetUrlChanged);

    /// <summary>
    /// Link reported on tap; it is written by the TargetUrl callback, ShowCommercial and
    /// CheckAndDisplayCommercial, and read when loading to decide whether the button is enabled.
    /// </summary>
    private string _commercialUrl;
    /// <summary>
    /// Set only when an image is accepted and not cleared by Hide, so IsCommercialDisplayed also
    /// depends on IsVisible.
    /// </summary>
    private string _currentImageUrl;

    /// <summary>
    /// Raised by every Hide call, including hides caused by a cleared or rejected image, even when
    /// the view was already hidden.
    /// </summary>
    public event EventHandler Closed;
    /// <summary>
    /// Carries the target link after the view has hidden itself, so Closed handlers run before
    /// UrlClicked handlers on a tap.
    /// </summary>
    public event EventHandler<string> UrlClicked;

    public string ImageUrl
    {
        get => (string)GetValue(ImageUrlProperty);
        set => SetValue(ImageUrlProperty, value);
    }

    public string TargetUrl
    {
        get => (string)GetValue(TargetUrlProperty);
        set => SetValue(TargetUrlProperty, value);
    }

    public CommercialImageView()
    {
        InitializeComponent();
        // Starts hidden so nothing shows before an image URL has been accepted.
        IsVisible = false;
        Console.WriteLine("CommercialImageView initialized");
    }

    private static async void OnImageUrlChanged(BindableObject bindable, object oldValue, object newValue)
    {
        var view = (CommercialImageView)bindable;
        var imageUrl = newValue as string;
        Console.WriteLine($"ImageUrl changed to: {imageUrl}");
        // A null or empty URL hides the view and raises Closed instead of loading.
        if (!string.IsNullOrEmpty(imageUrl))
            await view.LoadAndDisplayImage(imageUrl);
        else
            view.Hide();
    }

    private static void OnTargetUrlChanged(BindableObject bindable, object oldValue, object newValue)
    {
        var view = (CommercialImageView)bindable;
        var targetUrl = newValue as string;
        Console.WriteLine($"TargetUrl changed to: {targetUrl}");
        view._commercialUrl = targetUrl;
        // Clearing the link only disables taps; an image already on screen stays visible.
        view.CommercialImageButton.IsEnabled = !string.IsNullOrEmpty(targetUrl);
    }

    private async System.Threading.Tasks.Task LoadAndDisplayImage(string imageUrl)
    {
        try
        {
            Console.WriteLine($"Loading image: {imageUrl}");
            // Only accepted URLs change the source; a rejected one hides the view but leaves the
            // previous source in place.
            if (await IsImageUrlValid(imageUrl))
            {
                _currentImageUrl = imageUrl;
                // new Uri throws for a relative or malformed string, which lands in the catch
                // below and hides the view.
                CommercialImageButton.Source = ImageSource.FromUri(new Uri(imageUrl));
                // Recomputed here because _commercialUrl may have been written after the TargetUrl
                // callback, as ShowCommercial and CheckAndDisplayCommercial do.
                CommercialImageButton.IsEnabled = !string.IsNullOrEmpty(_commercialUrl);
                IsVisible = true;
                // Draws the view above sibling elements with lower ZIndex values.
                ZIndex = 9999;
                Console.WriteLine($"Commercial displayed. Image: {imageUrl}, Target: {_commercialUrl}");
            }
            else
            {
                Console.WriteLine("Image URL is not valid or accessible");
                Hide();
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine("Error loading commercial image: " + ex.Message);
            Hide();
        }
    }

    private async System.Threading.Tasks.Task<bool> IsImageUrlValid(string url)
    {
        if (string.IsNullOrWhiteSpace(url))
            return false;

        try
        {
            Console.WriteLine($"Validating image URL: {url}");
            
            // Check if it's an image file extension
            var imageExtensions = new[] { ".jpg", ".jpeg", ".png", ".gif", ".bmp", ".webp", ".svg" };
            // The extension must end the string and case is ignored, so 'banner.PNG' passes while
            // 'banner.png?v=2' does not and falls through to the path checks.
            var isImageExtension = imageExtensions.Any(ext => url.EndsWith(ext, StringComparison.OrdinalIgnoreCase));
            Console.WriteLine($"Is image extension: {isImageExtension}");

            return isImageExtension || url.Contains("img/") || url.Contains("image/");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"URL validation error: {ex.Message}");
            return false;
        }
    }

    public void ShowCommercial(string imageUrl, string url = null, string message = null)
    {
        Console.WriteLine($"ShowCommercial called. Image: {imageUrl}, URL: {url}");
        if (!string.IsNullOrEmpty(imageUrl))
        {
            // Stored before loading so the button's enabled state is computed from this link; an
            // empty imageUrl leaves the previous link untouched.
            _commercialUrl = url;
            // Not awaited, so this method returns before the check and display finish.
            LoadAndDisplayImage(imageUrl);
        }
    }

    public void Hide()
    {
        Console.WriteLine("Hiding commercial");
        IsVisible = false;
        Closed?.Invoke(this, EventArgs.Empty);
    }

    private async void OnCommercialImageClicked(object sender, EventArgs e)
    {
        Console.WriteLine($"Commercial clicked. Internal URL: {_commercialUrl}");
        if (!string.IsNullOrEmpty(_commercialUrl))
        {
            // Hidden first, so Closed fires before UrlClicked.
            Hide();
            Console.WriteLine($"Invoking UrlClicked event with: {_commercialUrl}");
            UrlClicked?.Invoke(this, _commercialUrl);
        }
        else
        {
            Console.WriteLine("No target URL set for commercial");
            // Shows an alert on the app's main page instead of raising UrlClicked.
            await Application.Current.MainPage.DisplayAlert("Info", "لا يوجد رابط مرتبط بالإعلان", "موافق");
        }
    }

    private void OnCloseClicked(object sender, EventArgs e)
    {
        Hide();
    }

    public async System.Threading.Tasks.Task<bool> CheckAndDisplayCommercial(string imageUrl, string url = null)
    {
        Console.WriteLine($"CheckAndDisplayCommercial called. Image: {imageUrl}, URL: {url}");
        // Written before the check, so even a rejected image replaces the stored link.
        _commercialUrl = url;
        
        // A failed check returns false with visibility unchanged; a passing one runs the same
        // check again inside LoadAndDisplayImage.
        if (await IsImageUrlValid(imageUrl))
        {
            await LoadAndDisplayImage(imageUrl);
            return true;
        }
        return false;
    }

    /// <summary>
    /// True only while visible and after at least one image has been accepted since construction.
    /// </summary>
    public bool IsCommercialDisplayed => IsVisible && !string.IsNullOrEmpty(_currentImageUrl);
}
