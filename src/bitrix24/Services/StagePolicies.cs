namespace PriteNix.bitrix24.Services;

/// <summary>Поле, по которому сделка связывается с записью IDENT.</summary>
public static class MajorStatusPolicy
{
    public const string OriginField = Bitrix24ApiService.OriginIdField;
}
