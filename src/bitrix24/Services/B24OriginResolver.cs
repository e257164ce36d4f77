using System.Text.RegularExpressions;

namespace PriteNix.bitrix24.Services;

/// <summary>
/// Разбор ORIGIN_ID записей Битрикс24 для сопоставления с пациентами IDENT.
///
/// Сегменты ORIGIN_ID разделены "|". Сегмент "Prefix-PatientId" даёт ID пациента,
/// сегмент "Prefix-REC-ReceptionId" - ID посещения. Префикс инстанса обязателен:
/// без него чужие строки на портале давали бы ложные совпадения.
/// </summary>
public class B24OriginResolver
{
    /// <summary>
    /// PatientId stays 0 when the match comes from a reception segment. ReceptionId stays null when
    /// it comes from a patient segment.
    /// </summary>
    public class OriginMatch
    {
        /// <summary>ID пациента из сегмента "Prefix-PatientId".</summary>
        public int PatientId { get; init; }

        /// <summary>ID посещения из сегмента "Prefix-REC-ReceptionId". null - сегмента нет.</summary>
        public int? ReceptionId { get; init; }

        /// <summary>Префикс инстанса.</summary>
        public string Prefix { get; init; } = string.Empty;
    }

    /// <summary>
    /// Разбирает ORIGIN_ID пациента. Формат "Filial|Prefix-PatientId|...".
    /// Префикс защищён от регэкс-инъекций экранированием.
    /// </summary>
    public OriginMatch? ResolvePatient(string? originId, string prefix)
    {
        if (string.IsNullOrWhiteSpace(originId) || string.IsNullOrWhiteSpace(prefix))
        {
            return null;
        }

        // The segment needs "|" on both sides, and the leftmost match wins. With prefix "A",
        // "X|A-42|Y" gives 42, but "X|A-42" and "A-42|" do not match.
        string pattern = @"\|" + Regex.Escape(prefix) + @"-(\d+)\|";
        Match match = Regex.Match(originId, pattern);
        if (!match.Success)
        {
            return null;
        }

        // TryParse fails on digit runs that overflow int, so such ids are rejected rather than
        // wrapped. Zero is rejected as well.
        if (!int.TryParse(match.Groups[1].Value, out int patientId) || patientId <= 0)
        {
            return null;
        }

        return new OriginMatch
        {
            PatientId = patientId,
            Prefix = prefix
        };
    }

    /// <summary>
    /// Разбирает ORIGIN_ID сделки с посещением: сегмент "|Prefix-REC-ReceptionId|".
    /// Префикс защищён от регэкс-инъекций экранированием.
    /// </summary>
    public OriginMatch? ResolveReception(string? originId, string prefix)
    {
        if (string.IsNullOrWhiteSpace(originId) || string.IsNullOrWhiteSpace(prefix))
        {
            return null;
        }

        // "REC-" comes right after the prefix. Because \d+ needs a digit straight after the
        // hyphen, "|A-REC-7|" never matches the patient pattern, and "|A-42|" never matches this
        // one.
        string pattern = @"\|" + Regex.Escape(prefix) + @"-REC-(\d+)\|";
        Match match = Regex.Match(originId, pattern);
        if (!match.Success)
        {
            return null;
        }

        if (!int.TryParse(match.Groups[1].Value, out int receptionId) || receptionId <= 0)
        {
            return null;
        }

        return new OriginMatch
        {
            ReceptionId = receptionId,
            Prefix = prefix
        };
    }
}
