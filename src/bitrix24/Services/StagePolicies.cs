namespace PriteNix.bitrix24.Services;

/// <summary>Поле сделки, в котором хранится уровень её стадии.</summary>
public static class SuccessStageFilter
{
    public const string StageLevelField = "UF_CRM_STAGE_LEVEL";
}

/// <summary>Уровни стадий сделки.</summary>
public static class SuccessStagePolicy
{
    /// <summary>Уровень «в работе», когда у сделки он не указан.</summary>
    public const int LevelInWorkToday = 0;
}

/// <summary>Поле, по которому сделка связывается с записью IDENT.</summary>
public static class MajorStatusPolicy
{
    public const string OriginField = Bitrix24ApiService.OriginIdField;
}
