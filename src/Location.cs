namespace Tempores
{
    /// <summary>
    /// The position sent with a start or end of work, as text.
    /// </summary>
    public class Location
    {
        public string latitude { get; set; }
        public string longitude { get; set; }
        public string address { get; set; }
    }
}
