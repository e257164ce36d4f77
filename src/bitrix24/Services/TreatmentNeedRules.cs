using System;
using System.Collections.Generic;

namespace PriteNix.bitrix24.Services;

/// <summary>
/// Правило разделения плана лечения по "Потребности лечения" (СанацияПациента):
/// направление учитывается, только если по нему есть потребность в лечении.
/// </summary>
public static class TreatmentNeedRules
{
    /// <summary>
    /// IsNeeded accepts only these two values, compared after trimming and ignoring case.
    /// </summary>
    public const string NeedTreatment = "Требуется лечение";
    public const string NeedConsultation = "Требуется консультация";
    public const string DirectionTherapy = "Терапия";
    public const string DirectionSurgery = "Хирургия";
    public const string DirectionProsthetics = "Ортопедия";
    public const string DirectionOrthodontics = "Ортодонтия";
    public const string DirectionPeriodontology = "Пародонтология";

    /// <summary>
    /// Есть ли потребность лечения в данном значении СанацияПациента.
    /// Потребность есть только при значениях "Требуется лечение" и "Требуется консультация".
    /// </summary>
    public static bool IsNeeded(string? sanationValue)
    {
        if (string.IsNullOrWhiteSpace(sanationValue)) return false;
        // Surrounding spaces and letter case are ignored; any other text means no need.
        string v = sanationValue.Trim();
        return string.Equals(v, NeedTreatment, StringComparison.OrdinalIgnoreCase)
            || string.Equals(v, NeedConsultation, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// По пяти значениям СанацияПациента возвращает ровно те направления,
    /// у которых есть потребность лечения.
    /// </summary>
    public static List<string> ResolveDirections(string? therapeutic, string? surgical,
        string? prosthetic, string? orthodontic, string? parodontolal)
    {
        // The order is fixed: therapy, surgery, prosthetics, orthodontics, periodontology.
        // Example: a need only in surgical and orthodontic gives [Хирургия, Ортодонтия]. No needs
        // give an empty list, never null.
        var directions = new List<string>(5);
        if (IsNeeded(therapeutic)) directions.Add(DirectionTherapy);
        if (IsNeeded(surgical)) directions.Add(DirectionSurgery);
        if (IsNeeded(prosthetic)) directions.Add(DirectionProsthetics);
        if (IsNeeded(orthodontic)) directions.Add(DirectionOrthodontics);
        if (IsNeeded(parodontolal)) directions.Add(DirectionPeriodontology);
        return directions;
    }
}
