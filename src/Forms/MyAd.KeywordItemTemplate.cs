/*
 * Builds the view for one keyword item: a grid holding a button that shows the keyword, uses the
 * "TagButton" style and calls the page's keyword-removal handler when clicked.
 */
namespace RenbeMex.Forms {
    using Microsoft.Maui.Controls;
    
    
    public partial class MyAd : ContentPage {
        
        private sealed partial class KeywordItemTemplate {
            
            internal object LoadDataTemplate() {
                Button button = new Button();
                Grid grid = new Grid();
                button.SetBinding(Button.TextProperty, new Binding("."));
                button.Style = FindStyle("TagButton");
                button.Clicked += root.OnKeywordRemoveClicked;
                // Binds the button's context to the item itself, so the clicked button carries its
                // keyword.
                button.SetBinding(BindableObject.BindingContextProperty, new Binding("."));
                grid.Children.Add(button);
                return grid;
            }
            
            private Style FindStyle(string key) {
                // Looks in the page's resources first, then the application's; returns null if
                // neither has the key or the value is not a Style.
                if (root.Resources.TryGetValue(key, out var value)
                    || Application.Current?.Resources.TryGetValue(key, out value) == true) {
                    return value as Style;
                }
                return null;
            }
        }
    }
}
