/*
 * Plain data holders that AmoCrmApiService fills from AmoCRM JSON responses: leads found by
 * search, custom fields with their list values, pipelines and statuses. They hold no behaviour,
 * and their string properties start as empty strings.
 */
namespace PriteNix.amocrm.Dto
{
    /// <summary>Сделка AmoCRM из поиска.</summary>
    public class AmoLead
    {
        public int Id { get; set; }
        public string Name { get; set; } = "";
        public int Price { get; set; }
        public int StatusId { get; set; }
    }

    /// <summary>Пользовательское поле сущности AmoCRM со значениями списка.</summary>
    public class AmoCustomField
    {
        public int Id { get; set; }
        /// <summary>
        /// Starts empty, and the service leaves it empty for a field whose response has no enums
        /// array.
        /// </summary>
        public List<AmoEnum> Enums { get; set; } = new();
    }

    public class AmoEnum
    {
        public int Id { get; set; }
        public string Value { get; set; } = "";
    }

    /// <summary>Воронка или статус воронки AmoCRM.</summary>
    public class AmoPipeline
    {
        public int Id { get; set; }
        public string Name { get; set; } = "";
    }

    public class AmoStatus
    {
        public int Id { get; set; }
        public string Name { get; set; } = "";
    }
}
