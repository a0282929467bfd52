namespace Tempores
{
    /// <summary>
    /// One worked day as get_hours_employee.php sends it: date as "dd.MM.yy", start, end and pause
    /// as text, seconds worked less the pause, paid "1" or "0".
    /// </summary>
    public class Hours
    {
        public string date { get; set; }
        public string start { get; set; }
        public string end { get; set; }
        public string pause { get; set; }
        public double seconds { get; set; }
        public string paid { get; set; }
    }
}
