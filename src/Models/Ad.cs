/*
 * Holds one ad as the backend's JSON gives it. The same object goes back inside AdEdit's body, and
 * ApiService matches its keys to these properties without regard to case.
 */
namespace RenbeMex.Models
{
    public class Ad
    {
        public int AdId { get; set; }
        public string Title { get; set; }
        public string Note { get; set; }
        public string Phone { get; set; }
        public string Mobile { get; set; }
        public bool Email { get; set; }
        public string Facebook { get; set; }
        public string Twitter { get; set; }
        public string LinkedIn { get; set; }
        public string Youtube { get; set; }
        public string GPS { get; set; }
        public string Instagram { get; set; }
        // Keywords joined by ';'.
        public string Keyword { get; set; }
        public string Firstname { get; set; }
        public string Lastname { get; set; }
        public string UEmail { get; set; }
        public string City { get; set; }
        public int? CityId { get; set; }
        public int? ParentCityId { get; set; }
        public bool Show { get; set; }
        public decimal Rate { get; set; }
        public int Count { get; set; }
        public int Rank { get; set; }
    }
}
