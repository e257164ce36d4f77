namespace PriteNix.Models
{
  /// <summary>Тип используемой CRM-системы.</summary>
  public enum CrmType
  {
    /// <summary>
    /// Values start at 1, so default(CrmType), which is 0, matches no member.
    /// </summary>
    AmoCRM = 1,
    Bitrix24 = 2
  }

  /// <summary>Режим создания сущностей при обращении клиента.</summary>
  public enum PrimaryReceptionMode
  {
    /// <summary>Создаётся только сделка (или контакт+сделка если контакт не найден).</summary>
    DealOnly = 0,
    /// <summary>Создаётся лид на сопровождение + сделка в этапе первичного приёма.</summary>
    LeadAndDeal = 1
  }
}
