/*
 * Reads branches from dbo.OwnCompanies for a picker and looks up a single branch name by ID.
 * Before either query runs, the name column is resolved by probing INFORMATION_SCHEMA for
 * BranchName, then Name, and the first match is cached on the instance. If neither column exists,
 * both lookups return empty results without touching the table. Listing logs and rethrows query
 * errors, while the single-name lookup logs them and returns an empty string.
 */
using Microsoft.Data.SqlClient;
using PriteNix.ident.Models;
using System;
using System.Data;
using System.Linq;

namespace PriteNix.ident
{
    /// <summary>
    /// Филиалы из dbo.OwnCompanies. В разных выпусках базы колонка с названием
    /// филиала называется то BranchName, то просто Name - поэтому имя находим
    /// через INFORMATION_SCHEMA, а не хардкодим.
    /// </summary>
    public class Branch
    {
        private readonly Database _db;
        private readonly Logger _log;
        /// <summary>
        /// The order here is the priority: if both columns exist, BranchName wins.
        /// </summary>
        private static readonly string[] NameColumns = { "BranchName", "Name" };
        /// <summary>
        /// Set only on a successful probe, so a missing column is probed again on every call.
        /// </summary>
        private string? _nameColumn;

        public Branch(Database db, Logger log)
        {
            _db = db ?? throw new ArgumentNullException(nameof(db));
            _log = log ?? throw new ArgumentNullException(nameof(log));
        }

        /// <summary>
        /// Список филиалов для пикера. Total - все строки в справочнике,
        /// Branches - это только непустые названия, попадающие в пикер.
        /// </summary>
        public BranchList GetBranches()
        {
            string? nameCol = GetNameColumn();
            if (nameCol == null)
                return new BranchList(0, Enumerable.Empty<BranchRecord>());

            try
            {
                // Counts every row, including blank names, so Total can exceed the picker count: 5
                // rows with 2 blank names give Total 5 and 3 branches.
                int total = _db.GetCount("SELECT COUNT(*) FROM [dbo].[OwnCompanies]");

                // The column name is spliced into the SQL in brackets, and only values from
                // NameColumns ever reach it. Trimming inside the WHERE drops names made only of
                // spaces.
                DataTable dt = _db.Query(
                    $"SELECT [ID], LTRIM(RTRIM([{nameCol}])) AS [BranchName] FROM [dbo].[OwnCompanies] " +
                    $"WHERE [{nameCol}] IS NOT NULL AND LTRIM(RTRIM([{nameCol}])) <> ''");

                // An empty picker still reports the full row count.
                if (dt.Rows.Count == 0)
                    return new BranchList(total, Enumerable.Empty<BranchRecord>());

                var branches = dt.AsEnumerable().Select(row => new BranchRecord
                {
                    ID = row.Field<int>("ID"),
                    Name = row.Field<string>("BranchName") ?? string.Empty
                }).ToList();

                _log.DoLog($"Филиалы: прочитано {branches.Count} (колонка {nameCol})", Logger.Types.INFO);
                return new BranchList(total, branches);
            }
            catch (Exception ex)
            {
                _log.DoLog("Ошибка получения филиалов: " + ex.Message, Logger.Types.INFO);
                throw;
            }
        }

        public string GetBranchNameById(int branchId)
        {
            string? nameCol = GetNameColumn();
            // Non-positive IDs return an empty string without a database round trip.
            if (nameCol == null || branchId <= 0)
                return string.Empty;

            try
            {
                var sql = $"SELECT LTRIM(RTRIM([{nameCol}])) AS [BranchName] FROM [dbo].[OwnCompanies] WHERE [ID] = @id";
                DataTable dt = _db.Query(sql, new SqlParameter("@id", SqlDbType.Int) { Value = branchId });
                if (dt.Rows.Count == 0)
                    return string.Empty;

                // The name is already trimmed in SQL, and a NULL name converts to an empty string.
                return dt.Rows[0]["BranchName"]?.ToString() ?? string.Empty;
            }
            catch (Exception ex)
            {
                _log.DoLog($"Ошибка получения названия филиала {branchId}: {ex.Message}", Logger.Types.INFO);
                return string.Empty;
            }
        }

        /// <summary>
        /// В разных выпусках название филиала живёт в разных колонках -
        /// берём первую из знакомых. Нет ни одной - null.
        /// </summary>
        private string? GetNameColumn()
        {
            if (_nameColumn != null)
                return _nameColumn;

            foreach (string column in NameColumns)
            {
                if (ColumnExists(column))
                {
                    _nameColumn = column;
                    return _nameColumn;
                }
            }

            _log.DoLog("В таблице OwnCompanies нет ни Name, ни BranchName - поля филиала останутся без значений", Logger.Types.INFO);
            return null;
        }

        private bool ColumnExists(string column)
        {
            try
            {
                string sql = "SELECT COUNT(*) FROM INFORMATION_SCHEMA.COLUMNS " +
                    "WHERE TABLE_NAME = 'OwnCompanies' AND COLUMN_NAME = @c";
                // A failing probe returns false below, so it looks like a missing column and the
                // next candidate is tried.
                int count = _db.GetCount(sql, new SqlParameter("@c", SqlDbType.NVarChar) { Value = column });
                return count > 0;
            }
            catch (Exception ex)
            {
                _log.DoLog($"Не удалось проверить колонку OwnCompanies.{column}: {ex.Message}", Logger.Types.INFO);
                return false;
            }
        }
    }
}
