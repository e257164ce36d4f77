/*
 * Looks up staff members through the Persons and Staffs tables and maps their columns into names
 * and StaffRecord objects. GetStaffFullName logs errors and returns an empty string, while List
 * logs and rethrows. The private As* helpers return defaults instead of throwing, so a NULL,
 * missing or badly typed column does not stop a row from mapping.
 */
using System.Data;
using PriteNix.ident.Models;

namespace PriteNix.ident;

public class Staff(Database db, Logger log)
{
    private readonly Database _db = db ?? throw new ArgumentNullException(nameof(db));
    private readonly Logger   _log = log ?? throw new ArgumentNullException(nameof(log));

    public string GetStaffFullName(int staffId)
    {
        try
        {
            var prm = new[] { new Microsoft.Data.SqlClient.SqlParameter("@staffId", staffId) };
            var dt  = _db.Query(@"SELECT p.Name, p.Surname, p.Patronymic FROM Persons p RIGHT JOIN Staffs s ON s.ID_Persons = p.ID WHERE p.ID = @staffId", prm);
            // No matching row gives an empty string, as does any exception below.
            if (dt.Rows.Count == 0) return string.Empty;
            var row = dt.Rows[0];
            var surname = row["Surname"]?.ToString() ?? string.Empty;
            var name    = row["Name"]?.ToString() ?? string.Empty;
            var patr    = row["Patronymic"]?.ToString() ?? string.Empty;
            // Parts are joined as surname, name, patronymic. A NULL part converts to an empty
            // string, so Trim removes the outer spaces, but a missing middle part leaves two
            // spaces between the others.
            return $"{surname} {name} {patr}".Trim();
        }
        catch (Exception ex)
        {
            _log.DoLog($"Ошибка получения ФИО сотрудника {staffId}: {ex.Message}");
            return string.Empty;
        }
    }

    public StaffList List()
    {
        try
        {
            // The RIGHT JOIN keeps staff rows that have no matching person. The total counts every
            // staff row, and such rows map to 0, empty strings and a null birthday.
            var total = _db.GetCount($@"select count(*) FROM Persons p RIGHT JOIN Staffs s ON s.ID_Persons = p.ID");
            var sql = @"SELECT p.ID,p.Name,p.Surname,p.Patronymic,p.Email,p.PhoneInt,p.MobilePhone,p.Sex,p.Birthday FROM Persons p RIGHT JOIN Staffs s ON s.ID_Persons=p.ID";
            var dt  = _db.Query(sql);
            if (dt.Rows.Count == 0) return new StaffList(total, Enumerable.Empty<StaffRecord>());
            var list = dt.AsEnumerable().Select(row => new StaffRecord
            {
                ID             = AsInt(row, "ID"),
                Sex            = AsByte(row, "Sex"),
                Name           = AsString(row, "Name"),
                Surname        = AsString(row, "Surname"),
                Patronymic     = AsString(row, "Patronymic"),
                Email          = AsString(row, "Email"),
                Mobile         = AsString(row, "MobilePhone"),
                InternalPhone  = AsString(row, "PhoneInt"),
                Birthday       = AsDate(row, "Birthday")
            }).ToList();
            return new StaffList(total, list);
        }
        catch (Exception ex)
        {
            _log.DoLog("Ошибка получения списка сотрудников: " + ex.Message);
            throw;
        }
    }

    /// <summary>
    /// A column missing from the table is treated the same as DBNull; both give null.
    /// </summary>
    private static object? RawValue(System.Data.DataRow row, string column)
    {
        if (!row.Table.Columns.Contains(column)) return null;
        var raw = row[column];
        return raw is DBNull ? null : raw;
    }

    private static string AsString(System.Data.DataRow row, string column)
    {
        var raw = RawValue(row, column);
        if (raw is null) return string.Empty;
        if (raw is string s) return s.Trim();
        try
        {
            // Values that are not strings, such as numbers, are converted with Convert.ToString
            // and then trimmed.
            return Convert.ToString(raw)?.Trim() ?? string.Empty;
        }
        catch
        {
            return raw.ToString()?.Trim() ?? string.Empty;
        }
    }

    private static int AsInt(System.Data.DataRow row, string column)
    {
        var raw = RawValue(row, column);
        if (raw is null) return 0;
        try
        {
            return Convert.ToInt32(raw);
        }
        catch
        {
            // Values that cannot be converted or do not fit in an int become 0.
            return 0;
        }
    }

    private static byte AsByte(System.Data.DataRow row, string column)
    {
        var raw = RawValue(row, column);
        if (raw is null) return 0;
        try
        {
            // A value outside 0 to 255, such as 300, throws inside Convert.ToByte and so yields 0.
            return Convert.ToByte(raw);
        }
        catch
        {
            return 0;
        }
    }

    private static DateTime? AsDate(System.Data.DataRow row, string column)
    {
        var raw = RawValue(row, column);
        if (raw is null) return null;
        if (raw is DateTime dt) return dt;
        // Keeps the clock time and drops the offset.
        if (raw is DateTimeOffset dto) return dto.DateTime;
        var str = Convert.ToString(raw)?.Trim();
        if (string.IsNullOrEmpty(str)) return null;
        // Other values are parsed from their string form with current-culture rules; text that
        // does not parse gives null.
        return DateTime.TryParse(str, out var parsed) ? parsed : null;
    }
}
