/*
 * Declares an internal class with only an empty constructor, so it holds no state.
 */
using Microsoft.Maui.Controls;

namespace RenbeMex.Controls;

internal class StyledAlertPopup
{
    public StyledAlertPopup()
    {
    }
}
