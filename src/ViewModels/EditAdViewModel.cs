namespace RenbeMex.ViewModels
{
    /// <summary>
    /// Registered with the services, but MyAd binds to its own properties, so nothing resolves it.
    /// </summary>
    public class EditAdViewModel
    {
    }
}
