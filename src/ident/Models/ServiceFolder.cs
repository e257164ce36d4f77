/*
 * Describes a service folder, with an archive flag and ParentId, Order and Level integers.
 */
namespace PriteNix.ident.Models
{
    public class ServiceFolder
    {
        public int ID { get; set; }
        public string Name { get; set; } = string.Empty;
        public bool Archive { get; set; }
        public int ParentId { get; set; }
        public int Order { get; set; }
        public int Level { get; set; }
    }
}
