namespace RenbeMex.Models
{
    // Returned by a route that no screen calls, so nothing reads its members.
    public class Fast
    {
    }
}
