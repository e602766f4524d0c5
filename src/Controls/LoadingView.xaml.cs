/*
 * Loading overlay whose Show and Hide just toggle IsVisible.
 */
using Microsoft.Maui.Controls;

namespace RenbeMex.Controls;

public partial class LoadingView : ContentView
{
    public LoadingView()
    {
        InitializeComponent();
    }

    public void Show()
    {
        IsVisible = true;
    }

    public void Hide()
    {
        IsVisible = false;
    }
}
