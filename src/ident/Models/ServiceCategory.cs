/*
 * Holds a service category's integer ID and its name, which defaults to empty.
 */
namespace PriteNix.ident.Models
{
    public class ServiceCategory
    {
        public int ID { get; set; }
        public string Name { get; set; } = string.Empty;
    }
}
