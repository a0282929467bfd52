/*
 * Holds one partner's id and display name, both as strings.
 */
namespace Tempores.Services
{
    public class Partner
    {
        public string Id { get; set; }
        public string Name { get; set; }
    }
}
