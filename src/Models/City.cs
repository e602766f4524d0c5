namespace RenbeMex.Models
{
    /// <summary>
    /// A country has no ParentCityId; a city names its country there.
    /// </summary>
    public class City
    {
        public int CityId { get; set; }
        public int? ParentCityId { get; set; }
        public string Name { get; set; }
    }
}
