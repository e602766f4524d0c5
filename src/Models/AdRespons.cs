/*
 * Holds GetAdsAsync's answer; Ads stays an empty list when the reply has no ads key.
 */
namespace RenbeMex.Models
{
    public class AdRespons
    {
        public List<Ad> Ads { get; set; } = new();
        public string Message { get; set; }
        public string commImage { get; set; }
        public string commURL { get; set; }
    }
}
