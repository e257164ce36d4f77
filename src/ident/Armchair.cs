using System.Data;
using Microsoft.Data.SqlClient;

namespace PriteNix.ident;

/// <summary>
/// Works with the catalog of armchairs - chairs in a dentist's office.
/// Reads chair names from the table "Armchairs" of the IDENT database;
/// they are used as values of the deal field «Кресло».
/// </summary>
public class Armchair
{
    private readonly Database _db;
    private readonly Logger _log;

    /// <summary>
    /// Column of the table "Armchairs" containing the armchair name:
    /// the first of Name, NameArmchair, Number, Code that exists in the database.
    /// </summary>
    private string? _nameColumn;

    public Armchair(Database db, Logger log)
    {
        _db = db ?? throw new ArgumentNullException(nameof(db));
        _log = log ?? throw new ArgumentNullException(nameof(log));
    }

    /// <summary>
    /// Returns the unique armchair names from the database table.
    /// </summary>
    public List<string> GetNames()
    {
        string? column = GetNameColumn();
        if (column is null)
        {
            return new List<string>();
        }

        try
        {
            // column only ever comes from the fixed candidate list in GetNameColumn and is wrapped
            // in brackets.
            DataTable table = _db.Query($@"SELECT DISTINCT LTRIM(RTRIM([{column}])) AS [Name] FROM [dbo].[Armchairs] " +
                $"WHERE [{column}] IS NOT NULL AND LTRIM(RTRIM([{column}])) <> ''");

            // Whether the SQL DISTINCT ignores case depends on the column collation. The
            // client-side Distinct always merges names that differ only in case, keeping the first
            // one met.
            List<string> result = table.AsEnumerable()
                .Select(row => row.Field<string>("Name") ?? string.Empty)
                .Where(n => !string.IsNullOrWhiteSpace(n))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase)
                .ToList();

            _log.DoLog($"Кресла: прочитано уникальных названий - {result.Count} (колонка {column})", Logger.Types.INFO);
            return result;
        }
        catch (Exception ex)
        {
            _log.DoLog("Не удалось прочитать справочник кресел: " + ex.Message, Logger.Types.INFO);
            return new List<string>();
        }
    }

    /// <summary>
    /// Returns the name of the column from the table "Armchairs", containing the name of the Armchair.
    /// </summary>
    /// <returns></returns>
    private string? GetNameColumn()
    {
        // Only a found column is cached. When no candidate exists, the schema is queried again on
        // every GetNames call.
        if (_nameColumn is not null)
        {
            return _nameColumn;
        }

        // Order matters: the first existing column wins, so a table with both Name and Code uses
        // Name.
        string[] candidates = { "Name", "NameArmchair", "Number", "Code" };
        foreach (string candidate in candidates)
        {
            if (ColumnExists("Armchairs", candidate))
            {
                _nameColumn = candidate;
                return _nameColumn;
            }
        }

        _log.DoLog("В таблице Armchairs нет ни Name, ни NameArmchair, ни Number, ни Code - " +
            "поле сделки «Кресло» останется без значений", Logger.Types.INFO);
        return null;
    }

    /// <summary>
    /// Checks if column exists in the specified table
    /// </summary>
    private bool ColumnExists(string table, string column)
    {
        try
        {
            // The check matches the table name in any schema, while GetNames reads
            // [dbo].[Armchairs].
            return _db.GetCount(
                "SELECT COUNT(*) FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = @t AND COLUMN_NAME = @c",
                new SqlParameter("@t", SqlDbType.NVarChar) { Value = table },
                new SqlParameter("@c", SqlDbType.NVarChar) { Value = column }) > 0;
        }
        catch (Exception ex)
        {
            _log.DoLog($"Не удалось проверить колонку {table}.{column}: {ex.Message}", Logger.Types.INFO);
            // A failed check counts as "column missing", so the next candidate is tried.
            return false;
        }
    }
}
