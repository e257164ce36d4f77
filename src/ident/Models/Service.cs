/*
 * Data holder for a priced service, linked by integer IDs to a price group, category and folder;
 * string fields default to empty.
 */
namespace PriteNix.ident.Models
{
    public class Service
    {
        public int ID { get; set; }
        public string Name { get; set; } = string.Empty;
        public decimal Price { get; set; }
        public int PriceGroupID { get; set; }
        public string PriceGroup { get; set; } = string.Empty;
        public int ServiceCategory { get; set; }
        public string Code { get; set; } = string.Empty;
        public int FolderId { get; set; }
        public bool HasActivePlacement { get; set; }
    }
}
