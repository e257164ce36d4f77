/*
 * Reads appointment rows from a SQL Server database through the Database helper and turns them
 * into ReceptionRecord lists for sync-style queries and CardReceptionRecord lists for one
 * patient's card. The three list methods (by change time, by planned start, and "changes") share
 * one path: build a WHERE clause, run a paged SELECT, map each row with MapReceptionRecord, turn
 * cancelled receptions into transfers with MarkTransferredReceptions, then let ManualTicket attach
 * appeals. Which optional columns and joins go into the SELECT depends on INFORMATION_SCHEMA
 * probes. Those probes are cached in static dictionaries shared by every instance. The branch-name
 * column, the optional-column fragment and per-patient payment totals are cached per instance.
 * Smaller helpers answer patient-level questions: the first completed visit, future visits of
 * returning patients, and medical-card text.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;
using Microsoft.Data.SqlClient;
using PriteNix.ident;
using PriteNix.ident.Models;

namespace PriteNix.ident
{
    /// <summary>
    /// Each instance keeps its own lazily built SQL fragments and payment cache, so reusing one
    /// instance across calls avoids repeating the schema probes and payment lookups; a new instance
    /// starts these caches empty, but the static schema caches carry over.
    /// </summary>
    public class Reception
    {
        private readonly Database _db;
        private readonly Logger _log;
        /// <summary>
        /// Keyed by patient ID; the value maps that patient's order IDs to the paid sum.
        /// MapReceptionRecord fills it on the first row for a patient that has an order, and
        /// nothing here ever removes entries, so totals stay as first read for the instance's
        /// lifetime.
        /// </summary>
        private readonly ConcurrentDictionary<int, Dictionary<int, decimal>> _orderPaymentsCache = new ConcurrentDictionary<int, Dictionary<int, decimal>>();

        /// <summary>
        /// Both dependencies are required; a null for either throws ArgumentNullException before
        /// any field is set.
        /// </summary>
        public Reception(Database db, Logger log)
        {
            _db = db ?? throw new ArgumentNullException(nameof(db));
            _log = log ?? throw new ArgumentNullException(nameof(log));
        }
        /// <summary>
        /// Filters on DateTimeChanged, with both bounds inclusive, plus optional branch, single ID
        /// and ID-list filters. A zero or non-positive FilialID or id, a null date or a null or
        /// empty ids collection turns that filter off. Paging applies only when limit &gt; 0. This
        /// is the only list query that adds the schema-dependent optional columns, the patient
        /// FirstTreat join and the cancel-reason join.
        /// </summary>
        public ReceptionList GetReceptionsByChangeTime(DateTime? from, DateTime? dueto, int FilialID = 0, int limit = 0, int offset = 0, int id = 0, IReadOnlyCollection<int>? ids = null)
        {
            var outReceptions = new List<ReceptionRecord>();
            var qparams = new List<SqlParameter>();

            try
            {
                // Every fragment starts with " AND " so that the first one can be cut off in one
                // step when the WHERE clause is assembled.
                var whereBuilder = new StringBuilder();
                if (from.HasValue) { whereBuilder.Append(" AND r.DateTimeChanged >= @from "); qparams.Add(new SqlParameter("@from", SqlDbType.DateTime2) { Value = from.Value }); }
                // IDs are not bound as parameters. They are deduplicated and written as
                // invariant-culture integers into an IN list, so [3,3,7] becomes "r.ID IN (3,7)".
                if (ids != null && ids.Count > 0)
                {
                    whereBuilder.Append(" AND r.ID IN (" + string.Join(",", ids.Distinct().Select(i => i.ToString(CultureInfo.InvariantCulture))) + ") ");
                }
                if (dueto.HasValue) { whereBuilder.Append(" AND r.DateTimeChanged <= @dueto "); qparams.Add(new SqlParameter("@dueto", SqlDbType.DateTime2) { Value = dueto.Value }); }
                if (FilialID > 0) { whereBuilder.Append(" AND arm.ID_OwnCompanies = @filialId "); qparams.Add(new SqlParameter("@filialId", FilialID)); }
                if (id > 0) { whereBuilder.Append(" AND r.ID = @receptionId "); qparams.Add(new SqlParameter("@receptionId", id)); }

                // Substring(5) drops the leading " AND ", which is five characters. For example, "
                // AND r.ID = @receptionId " becomes " WHERE r.ID = @receptionId ". When no filter
                // was added, the query has no WHERE at all.
                var whereSql = whereBuilder.Length > 0 ? " WHERE " + whereBuilder.ToString().Substring(5) : string.Empty;

                var total = _db.GetCount("SELECT count(*) FROM Receptions r LEFT JOIN Orders o ON o.ID_Receptions=r.ID INNER JOIN Armchairs arm ON arm.ID=r.ID_Armchairs INNER JOIN Persons p ON p.ID=r.ID_Staffs LEFT JOIN Persons pa ON pa.ID=r.ID_StaffsReceptionAdded " + whereSql, qparams.ToArray());

                var sb = new StringBuilder();
                // Computed on the first call and reused afterwards. Select is either empty or
                // starts with a comma, so it can be appended directly after the CancelReason
                // column in the next line.
                var optionalCols = BuildOptionalReceptionColumns();
                // Orders is LEFT JOINed, so a reception without an order gives a NULL [Order],
                // which the mapper turns into 0. Armchairs and Persons (doctor) are INNER JOINed,
                // so receptions lacking either never appear.
                sb.Append($"SELECT r.ID,r.DateTimeChanged,o.ID as [Order],arm.ID_OwnCompanies as FilialID,{BranchNameSelect()} as BranchName,r.ID_ReceptionCancelReasons,r.PlanStart,r.PlanEnd,r.PatientAppeared,r.ReceptionStarted,r.ReceptionEnded,r.IsNotified,r.ID_Patients,r.ID_ReceptionsTransferFrom,CONCAT(p.Surname,' ',p.Name,' ',p.Patronymic) as Doctor,CONCAT(pa.Surname,' ',pa.Name,' ',pa.Patronymic) as ReceptionManager,r.DateTimeAdded,pt.[FirstTreat] AS [FirstTreat],r.ID_Staffs as DoctorID,r.ID_StaffsReceptionAdded as ManagerID,cr.Reason as CancelReason{optionalCols.Select} ");
                // Patients is joined on ID_Persons only to supply FirstTreat. Because that column
                // exists in this result, the mapper takes FirstTreat from the row instead of from
                // the loaded Patient object.
                sb.Append("FROM Receptions r LEFT JOIN Orders o ON o.ID_Receptions=r.ID LEFT JOIN ReceptionCancelReasons cr ON cr.ID=r.ID_ReceptionCancelReasons INNER JOIN Armchairs arm ON arm.ID=r.ID_Armchairs LEFT JOIN OwnCompanies oc ON oc.ID=arm.ID_OwnCompanies INNER JOIN Persons p ON p.ID=r.ID_Staffs LEFT JOIN Persons pa ON pa.ID=r.ID_StaffsReceptionAdded LEFT JOIN Patients pt ON pt.ID_Persons=r.ID_Patients ");
                // The optional joins go after the fixed joins and before WHERE. The payment
                // subquery refers to the Orders alias and the diary OUTER APPLY refers to the
                // Receptions alias, so both must follow those tables.
                sb.Append(optionalCols.Join);
                sb.Append(whereSql);

                // SQL Server requires ORDER BY for OFFSET/FETCH. Ordering by ID keeps pages stable
                // between calls. When limit is 0, offset is ignored and every matching row is
                // returned.
                if (limit > 0)
                {
                    sb.Append($" ORDER BY r.[ID] ASC OFFSET {offset} ROWS FETCH NEXT {limit} ROWS ONLY");
                }
                else
                {
                    sb.Append(" ORDER BY r.[ID] ASC");
                }

                var dt = _db.Query(sb.ToString(), qparams.ToArray());

                _log.DoLog("Получены записи по приемам - " + dt.Rows.Count.ToString(), Logger.Types.INFO);

                // Each row goes through MapReceptionRecord, which runs its own patient and
                // order-service lookups. The cost of a page therefore grows with the number of
                // rows, not just with this one query.
                if (dt.Rows.Count > 0)
                {
                    foreach (DataRow row in dt.Rows)
                    {
                        outReceptions.Add(MapReceptionRecord(row));
                    }
                }

                // Must run after mapping, because it reads each record's resolved Status and
                // ID_ReceptionsTransferFrom and may overwrite Status.
                MarkTransferredReceptions(outReceptions);

                // CRM: привязать обращение (ManualTicket) к каждой записи.
                try
                {
                    // A failure while binding appeals is logged and swallowed, so the receptions
                    // are still returned without appeal data rather than losing the whole page.
                    new ManualTicket(_db, _log).FillAppeals(outReceptions);
                }
                catch (Exception tEx)
                {
                    _log.DoLog("Привязка обращений пропущена: " + tEx.Message, Logger.Types.INFO);
                }

                // The first argument is the number of rows in this page, not a total across all
                // pages.
                return new ReceptionList(dt.Rows.Count, outReceptions);

            }
            catch (Exception ex)
            {
                // Logs the full exception text and rethrows with the original stack trace, so
                // callers still see the failure.
                _log.DoLog("Ошибка в GetReceptions: " + ex.ToString(), Logger.Types.INFO);
                throw;
            }
        }

        /// <summary>
        /// Первый по дате успешный приём для каждого пациента.
        /// "Успешный" = приём отмечен завершённым (ReceptionEnded) и не отменён (ID_ReceptionCancelReasons IS NULL).
        /// </summary>
        public Dictionary<int, int> GetFirstSuccessfulReceptionIds(IReadOnlyCollection<int> patientIds)
        {
            var result = new Dictionary<int, int>();
            // A null or empty input returns an empty dictionary without touching the database.
            if (patientIds == null || patientIds.Count == 0) return result;

            var ids = patientIds.Distinct().ToList();
            // IDs are sent in IN lists of at most 400 to keep each statement bounded. For example,
            // 1000 distinct IDs give offsets 0, 400 and 800, so three queries of 400, 400 and 200
            // IDs.
            const int chunkSize = 400;
            for (int offset = 0; offset < ids.Count; offset += chunkSize)
            {
                var slice = ids.Skip(offset).Take(chunkSize);
                var idList = string.Join(",", slice);
                // ROW_NUMBER ranks each patient's completed, non-cancelled receptions by the first
                // non-null of ReceptionStarted, PlanStart and DateTimeAdded, with ID as the
                // tie-breaker; rn = 1 is the earliest. For example, if a reception has no start
                // time, its PlanStart is used in the ordering. Patients with no such reception are
                // absent from the result.
                var dt = _db.Query(
                    "SELECT ID_Patients, ID FROM ( " +
                    "SELECT r.ID_Patients, r.ID, " +
                    "ROW_NUMBER() OVER (PARTITION BY r.ID_Patients ORDER BY COALESCE(r.ReceptionStarted, r.PlanStart, r.DateTimeAdded), r.ID) AS rn " +
                    "FROM Receptions r WHERE r.ID_Patients IN (" + idList + ") AND r.ReceptionEnded IS NOT NULL AND r.ID_ReceptionCancelReasons IS NULL" +
                    ") ranked WHERE ranked.rn = 1");
                foreach (DataRow row in dt.Rows)
                {
                    // Each patient has at most one rn = 1 row, and chunks hold distinct IDs, so
                    // every key is written once.
                    result[row.Field<int>("ID_Patients")] = row.Field<int>("ID");
                }
            }
            return result;
        }

        /// <summary>
        /// Будущие приёмы «повторных»: у пациента уже есть приём, который СОСТОЯЛСЯ (пришёл / выполнен,
        /// не отменён), а этот приём ещё в будущем.
        /// Критерий «уже был состоявшийся приём»: не отменён И (PatientAppeared не NULL ИЛИ ReceptionEnded не NULL).
        /// </summary>
        public List<FutureRepeatReception> GetFutureRepeatReceptions(IReadOnlyCollection<int> patientIds)
        {
            var result = new List<FutureRepeatReception>();
            // A null or empty input returns an empty list without querying.
            if (patientIds == null || patientIds.Count == 0) return result;
            var ids = patientIds.Distinct().ToList();
            const int chunkSize = 400;
            for (int offset = 0; offset < ids.Count; offset += chunkSize)
            {
                // Same chunking as in GetFirstSuccessfulReceptionIds: up to 400 distinct patient
                // IDs per IN list.
                var idList = string.Join(",", ids.Skip(offset).Take(chunkSize));
                // TOP 1 ... ORDER BY: первый (по дате) состоявшийся приём пациента.
                var dt = _db.Query(
                    "SELECT r.ID, r.ID_Patients, t.ID AS TriggerId, " +
                    "      t.PlanStart AS TriggerPlanStart, t.ReceptionEnded AS TriggerEnded " +
                    "FROM Receptions r " +
                    "CROSS APPLY (SELECT TOP 1 a.ID, a.PlanStart, a.ReceptionEnded " +
                    "             FROM Receptions a " +
                    "            WHERE a.ID_Patients = r.ID_Patients " +
                    "              AND a.ID <> r.ID " +
                    "              AND a.ID_ReceptionCancelReasons IS NULL " +
                    "              AND (a.PatientAppeared IS NOT NULL OR a.ReceptionEnded IS NOT NULL) " +
                    "            ORDER BY COALESCE(a.ReceptionStarted, a.PlanStart, a.DateTimeAdded), a.ID) t " +
                    "WHERE r.ID_Patients IN (" + idList + ")" +
                    " AND r.PlanStart > @now" +
                    " AND r.ID_ReceptionCancelReasons IS NULL" +
                    " AND r.PatientAppeared IS NULL AND r.ReceptionEnded IS NULL",
                    new SqlParameter("@now", SqlDbType.DateTime2) { Value = DateTime.Now });
                foreach (DataRow row in dt.Rows)
                {
                    // TriggerEnded becomes true only when the trigger visit has ReceptionEnded. A
                    // trigger that qualified through PatientAppeared alone gives false.
                    result.Add(new FutureRepeatReception
                    {
                        ReceptionId = row.Field<int>("ID"),
                        PatientId = row.Field<int>("ID_Patients"),
                        TriggerReceptionId = row.Field<int>("TriggerId"),
                        TriggerPlanStart = row.Field<DateTime?>("TriggerPlanStart"),
                        TriggerEnded = row.Field<DateTime?>("TriggerEnded").HasValue
                    });
                }
            }

            // Logs only when something was found.
            if (result.Count > 0)
                _log.DoLog($"Будущие приёмы повторных (пациент уже приходил): {result.Count}", Logger.Types.INFO);

            return result;
        }

        /// <summary>Загрузка приёмов по списку ReceptionID (один батч вместо N запросов).</summary>
        public ReceptionList GetReceptionsByIds(IReadOnlyCollection<int> ids)
        {
            // An empty or null ID list returns an empty ReceptionList with count 0 and does not
            // query.
            if (ids == null || ids.Count == 0)
            {
                return new ReceptionList(0, Array.Empty<ReceptionRecord>());
            }

            // Delegates with every other filter off and limit 0, so all requested IDs come back in
            // one unpaged query and get the optional columns too.
            return GetReceptionsByChangeTime(null, null, 0, 0, 0, 0, ids);
        }

        /// <summary>
        /// Resolved on the first BranchNameSelect call and then reused for this instance.
        /// </summary>
        private string? _branchNameColumn;
        private string BranchNameColumn() => _branchNameColumn ?? (_branchNameColumn = ResolveBranchNameColumn());
        /// <summary>
        /// The column name always comes from ResolveBranchNameColumn's fixed candidates, never from
        /// caller input. It is bracketed and trimmed on both sides in SQL.
        /// </summary>
        private string BranchNameSelect() => "LTRIM(RTRIM(oc.[" + BranchNameColumn() + "]))";

        /// <summary>
        /// Shared by all instances for the process lifetime, with keys like "Armchairs.Name"
        /// compared case-insensitively. Every read and write happens under a lock on the dictionary
        /// itself.
        /// </summary>
        private static readonly Dictionary<string, bool> _receptionColumnCache = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, bool> _receptionTableCache = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Per-instance memo of the SELECT and JOIN fragments built by
        /// BuildOptionalReceptionColumns.
        /// </summary>
        private OptionalReceptionColumns? _optionalColumns;

        /// <summary>
        /// Prefers OwnCompanies.BranchName, then OwnCompanies.Name. When neither probe finds a
        /// column, "BranchName" is returned anyway.
        /// </summary>
        private string ResolveBranchNameColumn()
        {
            foreach (var name in new[] { "BranchName", "Name" })
            {
                if (ReceptionColumnExists("OwnCompanies", name)) return name;
            }
            return "BranchName";
        }

        /// <summary>
        /// The cache is checked under the lock, but the database probe runs outside it. Two threads
        /// can therefore probe the same key at once; both store the same kind of answer, and the
        /// last write stands.
        /// </summary>
        private bool ReceptionColumnExists(string table, string column)
        {
            var key = table + "." + column;
            lock (_receptionColumnCache)
            {
                if (_receptionColumnCache.TryGetValue(key, out var cached)) return cached;
            }
            bool exists;
            try
            {
                // The INFORMATION_SCHEMA lookup matches on table and column name only, not on
                // schema, so a same-named table in any schema counts.
                exists = _db.GetCount("SELECT COUNT(*) FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = @t AND COLUMN_NAME = @c",
                    new SqlParameter("@t", SqlDbType.NVarChar) { Value = table },
                    new SqlParameter("@c", SqlDbType.NVarChar) { Value = column }) > 0;
            }
            catch (Exception ex)
            {
                _log.DoLog("Не удалось проверить колонку " + key + " в базе IDENT: " + ex.Message, Logger.Types.INFO);
                // A failed probe is recorded as "absent" and cached like a real answer. That
                // column then stays excluded for the rest of the process.
                exists = false;
            }
            lock (_receptionColumnCache)
            {
                _receptionColumnCache[key] = exists;
            }
            return exists;
        }

        /// <summary>
        /// Same cache-then-probe pattern as ReceptionColumnExists, over INFORMATION_SCHEMA.TABLES
        /// and the separate table cache.
        /// </summary>
        private bool ReceptionTableExists(string table)
        {
            lock (_receptionTableCache)
            {
                if (_receptionTableCache.TryGetValue(table, out var cached)) return cached;
            }

            bool exists;
            try
            {
                exists = _db.GetCount("SELECT COUNT(*) FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME = @t",
                    new SqlParameter("@t", SqlDbType.NVarChar) { Value = table }) > 0;
            }
            catch (Exception ex)
            {
                _log.DoLog("Не удалось проверить наличие таблицы " + table + " в базе IDENT: " + ex.Message, Logger.Types.INFO);
                exists = false;
            }

            lock (_receptionTableCache)
            {
                _receptionTableCache[table] = exists;
            }

            return exists;
        }

        /// <summary>Коды услуг приёма через запятую; дедупликация из Services.</summary>
        private static string BuildServiceCodes(ReceptionRecord reception)
        {
            // No services, or a null list, gives an empty string rather than null.
            if (reception.Services == null || reception.Services.Count == 0) return string.Empty;
            var codes = new List<string>();
            // Deduplication is case-insensitive and keeps the first spelling in its original
            // order. For example, codes "A1", "a1", "B2" and an empty code give "A1, B2".
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var svc in reception.Services)
            {
                if (string.IsNullOrEmpty(svc.Code)) continue;
                if (seen.Add(svc.Code)) codes.Add(svc.Code);
            }
            return string.Join(", ", codes);
        }

        private OptionalReceptionColumns BuildOptionalReceptionColumns()
        {
            // Only the first call probes the schema; later calls on this instance return the same
            // object.
            if (_optionalColumns != null) return _optionalColumns;

            var selectParts = new List<string>();
            var joinParts = new List<string>();

            // The first existing column in this order wins, and the break ensures that at most one
            // [Chair] column is emitted.
            foreach (var candidate in new[] { "Name", "NameArmchair", "Number", "Code" })
            {
                if (ReceptionColumnExists("Armchairs", candidate))
                {
                    selectParts.Add("ISNULL(LTRIM(RTRIM(arm.[" + candidate + "])),'') as [Chair]");
                    break;
                }
            }

            // Both columns must exist. The subquery pre-sums payments per order so that the LEFT
            // JOIN adds at most one row per order, and a reception without payments gets 0.
            if (ReceptionColumnExists("PaymentsIn", "ID_Orders") && ReceptionColumnExists("PaymentsIn", "Payment"))
            {
                joinParts.Add("LEFT JOIN (SELECT ID_Orders, SUM([Payment]) AS [PaidByOrder] FROM [dbo].[PaymentsIn] GROUP BY ID_Orders) pay ON pay.ID_Orders = o.ID");
                selectParts.Add("ISNULL(pay.[PaidByOrder],0) as [PaidAmount]");
            }

            if (ReceptionColumnExists("Receptions", "Comment"))
            {
                selectParts.Add("ISNULL(r.[Comment],'') as [ReceptionComment]");
            }

            var diaryCte = BuildDiaryApply();
            // An empty string from BuildDiaryApply means a required table or column is missing, so
            // neither text column nor the join is added.
            if (diaryCte.Length > 0)
            {
                selectParts.Add("ISNULL(d.[RecommendText],'') as [RecommendText]");
                selectParts.Add("ISNULL(d.[NoteText],'') as [NoteText]");
                joinParts.Add(diaryCte);
            }

            // Select carries a leading comma and Join a leading space, so both can be appended
            // as-is; with no parts, both stay empty.
            _optionalColumns = new OptionalReceptionColumns
            {
                Select = selectParts.Count > 0 ? "," + string.Join(",", selectParts) : string.Empty,
                Join = joinParts.Count > 0 ? " " + string.Join(" ", joinParts) : string.Empty
            };
            return _optionalColumns;
        }

        /// <summary>Медкарта с текстовыми полями «Рекомендации» и «Примечание» по TagName. Требует FOR XML PATH, TYPE и MedicalCustomValueStrings.</summary>
        private string BuildDiaryApply()
        {
            // Builds a correlated subquery for one TagName. It collects the distinct trimmed
            // non-blank values of that field for the current reception, each prefixed with a
            // space, and concatenates them through FOR XML PATH('') TYPE. .value() reads the
            // result back as text, and STUFF removes the first character. For example, values "x"
            // and "y" become " x y", then "x y". No receptions match gives NULL.
            string TextFor(string tagName, string alias) =>
                "\r\n                STUFF((\r\n                    SELECT DISTINCT ' ' + LTRIM(RTRIM(s.[Value]))\r\n                    FROM [dbo].[MedicalRecords] mr\r\n                    INNER JOIN [dbo].[MedicalRecordTeethAreas] ta ON ta.[ID_MedicalRecords] = mr.[ID]\r\n                    INNER JOIN [dbo].[MedicalRecordCustomValues] cv ON cv.[ID_MedicalRecordTeethAreas] = ta.[ID]\r\n                    INNER JOIN [dbo].[MedicalCustomValueStrings] s ON s.[ID] = cv.[ID_MedicalCustomValueStrings]\r\n                    INNER JOIN [dbo].[MedicalCardFormCustoms] f ON f.[ID] = cv.[ID_MedicalCardFormCustoms]\r\n                    WHERE mr.[ID_Receptions] = r.[ID]\r\n                      AND f.[TagName] = N'" + tagName + "'\r\n                      AND LTRIM(RTRIM(s.[Value])) <> ''\r\n                    FOR XML PATH(''), TYPE\r\n                ).value('.', 'NVARCHAR(MAX)'), 1, 1, '') AS [" + alias + "]";

            // All five tables must exist. The first missing one makes the method return an empty
            // string, which callers treat as "no diary columns".
            const string prefix = "MedicalRecords,MedicalRecordTeethAreas,MedicalRecordCustomValues,MedicalCustomValueStrings,MedicalCardFormCustoms";
            foreach (var t in prefix.Split(','))
            {
                var table = t.Trim();
                if (!ReceptionTableExists(table)) return string.Empty;
            }
            if (!ReceptionColumnExists("MedicalRecordCustomValues", "ID_MedicalCustomValueStrings")) return string.Empty;
            if (!ReceptionColumnExists("MedicalRecordCustomValues", "ID_MedicalRecordTeethAreas")) return string.Empty;

            // OUTER APPLY keeps receptions that have no medical record. Their RecommendText and
            // NoteText are NULL here and become '' through ISNULL in the outer SELECT. The tag
            // names are fixed literals.
            return "OUTER APPLY (SELECT " + TextFor("Рекомендации", "RecommendText") + "," + TextFor("Примечание", "NoteText") + ") d";
        }

        /// <summary>
        /// Полная история приёмов пациента в формате карты пациента:
        /// приёмы + статус/отмена/перенос, санации по каждому приёму,
        /// услуги приёма и их суммы.
        /// </summary>
        public List<CardReceptionRecord> GetCardReceptionsByPatient(int patientId)
        {
            // A non-positive patient ID returns an empty list without querying.
            if (patientId <= 0) return new List<CardReceptionRecord>();

            // Unlike the list queries, Armchairs and Persons are LEFT JOINed here, so receptions
            // missing a chair or doctor still appear, with FilialID 0. The five Sanations joins
            // each resolve one sanation column of the order.
            var sql = @"
                SELECT
                    r.ID, r.ID_Patients, r.DateTimeChanged, r.DateTimeAdded,
                    r.PlanStart, r.PlanEnd, r.PatientAppeared,
                    r.ReceptionStarted, r.ReceptionEnded, r.IsNotified,
                    r.ID_ReceptionCancelReasons, r.ID_ReceptionsTransferFrom,
                    cr.Reason as CancelReason,
                    o.ID as [Order],
                    ISNULL(arm.ID_OwnCompanies, 0) as FilialID,
                    " + BranchNameSelect() + @" as BranchName,
                    ISNULL(CONCAT(p.Surname, ' ', p.Name, ' ', p.Patronymic), 'Не определено') as Doctor,
                    ISNULL(CONCAT(pa.Surname, ' ', pa.Name, ' ', pa.Patronymic), 'Не определено') as ReceptionManager,
                    ts.Name as TherapeuticSanation,
                    ss.Name as SurgicalSanation,
                    ps.Name as ProstheticSanation,
                    osx.Name as OrthodonticSanation,
                    par.Name as ParodontolalSanation
                FROM Receptions r
                LEFT JOIN Orders o ON o.ID_Receptions = r.ID
                LEFT JOIN Armchairs arm ON arm.ID = r.ID_Armchairs
                LEFT JOIN OwnCompanies oc ON oc.ID = arm.ID_OwnCompanies
                LEFT JOIN Persons p ON p.ID = r.ID_Staffs
                LEFT JOIN Persons pa ON pa.ID = r.ID_StaffsReceptionAdded
                LEFT JOIN [dbo].[Sanations] ts  ON ts.ID  = o.ID_TherapeuticSanations
                LEFT JOIN [dbo].[Sanations] ss  ON ss.ID  = o.ID_SurgicalSanations
                LEFT JOIN [dbo].[Sanations] ps  ON ps.ID  = o.ID_ProstheticSanations
                LEFT JOIN [dbo].[Sanations] osx ON osx.ID = o.ID_OrthodonticSanations
                LEFT JOIN [dbo].[Sanations] par ON par.ID = o.ID_ParodontolalSanations
                LEFT JOIN [dbo].[ReceptionCancelReasons] cr ON cr.ID = r.ID_ReceptionCancelReasons
                WHERE r.ID_Patients = @patientId
                ORDER BY r.PlanStart ASC";

            try
            {
                var qparams = new[] { new SqlParameter("@patientId", SqlDbType.Int) { Value = patientId } };
                var dt = _db.Query(sql, qparams);

                var records = new List<CardReceptionRecord>();

                // Предварительно собираем ID заявок, которые указаны
                // как «перенесено из» хотя бы в одной другой записи —
                // такие заявки должны получить статус TRANSFERED.
                var transferFromIds = new HashSet<int>();
                // First pass: collect every reception this patient's rows name as "transferred
                // from". Only this patient's rows are searched; there is no database lookup as in
                // MarkTransferredReceptions.
                foreach (DataRow row in dt.Rows)
                {
                    var transferFrom = row.Field<int?>("ID_ReceptionsTransferFrom");
                    if (transferFrom.HasValue)
                        transferFromIds.Add(transferFrom.Value);
                }

                foreach (DataRow row in dt.Rows)
                {
                    var cancelReasonId = row.Field<int?>("ID_ReceptionCancelReasons");
                    var patientAppeared = row.Field<DateTime?>("PatientAppeared");
                    // Field<bool> and the non-nullable Field<DateTime> reads below throw if
                    // IsNotified, PlanStart or DateTimeAdded is NULL, so these columns must be
                    // non-null for every row.
                    var isNotified = row.Field<bool>("IsNotified");
                    var planStart = row.Field<DateTime>("PlanStart");
                    var receptionEnded = row.Field<DateTime?>("ReceptionEnded");
                    var dateTimeAdded = row.Field<DateTime>("DateTimeAdded");

                    var status = MapCardStatus(cancelReasonId, receptionEnded, patientAppeared, isNotified, planStart, dateTimeAdded);

                    var receptionId = row.Field<int>("ID");
                    // Помечаем отменённую заявку как TRANSFERED,
                    // если по ней был оформлен перенос (есть новая заявка, у которой
                    // ID_ReceptionsTransferFrom = этот ReceptionID).
                    if (status == ReceptionRecord.Statuses.DELETED && transferFromIds.Contains(receptionId))
                    {
                        status = ReceptionRecord.Statuses.TRANSFERED;
                    }

                    var card = new CardReceptionRecord
                    {
                        ID = row.Field<int>("ID"),
                        Order = row.Field<int?>("Order") ?? 0,
                        FilialID = row.Field<int?>("FilialID") ?? 0,
                        BranchName = TextNormalize.NormalizeName(row.Field<string?>("BranchName")),
                        Status = status,
                        ReceptionStartPlan = row.Field<DateTime?>("PlanStart"),
                        ReceptionEndedPlan = row.Field<DateTime?>("PlanEnd"),
                        ReceptionStarted = row.Field<DateTime?>("ReceptionStarted"),
                        ReceptionEnded = receptionEnded,
                        DateTimeAdded = row.Field<DateTime>("DateTimeAdded"),
                        Doctor = row.Field<string?>("Doctor") ?? "Не определено",
                        Manager = row.Field<string?>("ReceptionManager") ?? "Не определено",
                        CancelReason = row.Field<string?>("CancelReason") ?? string.Empty,
                        Sanation = new SanationRecord
                        {
                            Therapeutic = row.Field<string?>("TherapeuticSanation") ?? string.Empty,
                            Surgical = row.Field<string?>("SurgicalSanation") ?? string.Empty,
                            Prosthetic = row.Field<string?>("ProstheticSanation") ?? string.Empty,
                            Orthodontic = row.Field<string?>("OrthodonticSanation") ?? string.Empty,
                            Parodontolal = row.Field<string?>("ParodontolalSanation") ?? string.Empty
                        }
                    };

                    records.Add(card);
                }

                // Runs after all cards are built, so a single query covers every order of the
                // patient.
                AttachCardServices(records);

                return records;
            }
            catch (Exception ex)
            {
                // Only the message is logged, not the stack; the exception is rethrown for the
                // caller.
                _log.DoLog($"Ошибка получения приёмов пациента {patientId}: {ex.Message}", Logger.Types.INFO);
                throw;
            }
        }

        /// <summary>
        /// Card status uses exactly the same rules as list records, so both views agree before
        /// transfer handling.
        /// </summary>
        private static ReceptionRecord.Statuses MapCardStatus(int? cancelReasonId, DateTime? receptionEnded, DateTime? patientAppeared, bool isNotified, DateTime planStart, DateTime dateTimeAdded)
        {
            return ReceptionStatusRules.ResolveStatus(cancelReasonId, receptionEnded, patientAppeared, isNotified, planStart, dateTimeAdded);
        }

        /// <summary>
        /// Подтягивает услуги приёмов (по ID_Orders) и проставляет
        /// им стоимость и итоги. Пакетный запрос — без N+1.
        /// </summary>
        private void AttachCardServices(List<CardReceptionRecord> receptions)
        {
            // An Order of 0 means no order and is skipped. Distinct keeps the IN list free of
            // repeats when receptions share an order.
            var orderIds = receptions
                .Where(r => r.Order > 0)
                .Select(r => r.Order)
                .Distinct()
                .ToList();

            // With no orders there is nothing to query, and each card keeps its default Services.
            if (orderIds.Count == 0) return;

            var idList = string.Join(",", orderIds);

            // TotalPrice is Price × CountService minus DiscountSum, with a NULL discount treated
            // as 0. For example, price 1500, count 2 and discount 300 give 2700. The INNER JOINs
            // drop lines whose price or service item is missing.
            var sql = @"
                SELECT o.[ID_Orders] as OrderId, si.Name, s.Price, o.CountService, o.TeethLong,
                       (s.Price * o.CountService)
                         - (CASE WHEN o.DiscountSum IS NULL THEN 0 ELSE o.DiscountSum END) as TotalPrice
                FROM [dbo].[OrderServiceRelation] o
                INNER JOIN [dbo].[ServiceItemPrices] s ON s.ID = o.ID_ServicePrices
                INNER JOIN [dbo].[ServiceItemContents] sc ON o.ID_ServiceCodes = sc.ID
                INNER JOIN [dbo].[ServiceItems] si ON sc.ID_ServiceItems = si.ID
                WHERE o.ID_Orders IN (" + idList + ")";

            var dt = _db.Query(sql);

            var servicesByOrder = new Dictionary<int, List<CardServiceRecord>>();
            // Groups rows by order while keeping query order within each group.
            foreach (DataRow row in dt.Rows)
            {
                var orderId = row.Field<int>("OrderId");
                if (!servicesByOrder.TryGetValue(orderId, out var list))
                {
                    list = new List<CardServiceRecord>();
                    servicesByOrder[orderId] = list;
                }

                list.Add(new CardServiceRecord
                {
                    Name = row.Field<string?>("Name") ?? string.Empty,
                    Price = row.Field<decimal?>("Price") ?? 0,
                    Count = row.Field<int?>("CountService") ?? 0,
                    TotalPrice = row.Field<decimal?>("TotalPrice") ?? 0,
                    TeethLong = row.Field<long?>("TeethLong") ?? 0
                });
            }

            foreach (var reception in receptions)
            {
                // Receptions on the same order receive the same list instance, so changing one
                // card's Services list changes the others too.
                if (servicesByOrder.TryGetValue(reception.Order, out var services))
                {
                    reception.Services = services;
                }
            }
        }

        /// <summary>
        /// Same pipeline as GetReceptionsByChangeTime, but it filters on PlanStart and adds no
        /// optional columns or joins. The mapper therefore falls back for these rows: FirstTreat
        /// comes from the loaded Patient, PaidAmount from the per-patient payment cache, and Chair,
        /// CancelReason, DoctorID and ManagerID come out empty or 0.
        /// </summary>
        public ReceptionList GetReceptions(DateTime? from, DateTime? dueto, int FilialID = 0, int limit = 0, int offset = 0, int id = 0)
        {
            var outReceptions = new List<ReceptionRecord>();
            var qparams = new List<SqlParameter>();

            try
            {
                var whereBuilder = new StringBuilder();
                // Both PlanStart bounds are inclusive. Each fragment starts with " AND " for the
                // Substring(5) trim below.
                if (from.HasValue) { whereBuilder.Append(" AND r.PlanStart >= @from "); qparams.Add(new SqlParameter("@from", SqlDbType.DateTime2) { Value = from.Value }); }
                if (dueto.HasValue) { whereBuilder.Append(" AND r.PlanStart <= @dueto "); qparams.Add(new SqlParameter("@dueto", SqlDbType.DateTime2) { Value = dueto.Value }); }
                if (FilialID > 0) { whereBuilder.Append(" AND arm.ID_OwnCompanies = @filialId "); qparams.Add(new SqlParameter("@filialId", FilialID)); }
                if (id > 0) { whereBuilder.Append(" AND r.ID = @receptionId "); qparams.Add(new SqlParameter("@receptionId", id)); }

                var whereSql = whereBuilder.Length > 0 ? " WHERE " + whereBuilder.ToString().Substring(5) : string.Empty;

                var total = _db.GetCount("SELECT count(*) FROM Receptions r LEFT JOIN Orders o ON o.ID_Receptions=r.ID INNER JOIN Armchairs arm ON arm.ID=r.ID_Armchairs INNER JOIN Persons p ON p.ID=r.ID_Staffs LEFT JOIN Persons pa ON pa.ID=r.ID_StaffsReceptionAdded " + whereSql, qparams.ToArray());

                var sb = new StringBuilder();
                sb.Append($"SELECT r.ID,r.DateTimeChanged,o.ID as [Order],arm.ID_OwnCompanies as FilialID,{BranchNameSelect()} as BranchName,r.ID_ReceptionCancelReasons,r.PlanStart,r.PlanEnd,r.PatientAppeared,r.ReceptionStarted,r.ReceptionEnded,r.IsNotified,r.ID_Patients,r.ID_ReceptionsTransferFrom,CONCAT(p.Surname,' ',p.Name,' ',p.Patronymic) as Doctor,CONCAT(pa.Surname,' ',pa.Name,' ',pa.Patronymic) as ReceptionManager,r.DateTimeAdded ");
                sb.Append("FROM Receptions r LEFT JOIN Orders o ON o.ID_Receptions=r.ID INNER JOIN Armchairs arm ON arm.ID=r.ID_Armchairs LEFT JOIN OwnCompanies oc ON oc.ID=arm.ID_OwnCompanies INNER JOIN Persons p ON p.ID=r.ID_Staffs LEFT JOIN Persons pa ON pa.ID=r.ID_StaffsReceptionAdded ");
                sb.Append(whereSql);

                // Paging works as in GetReceptionsByChangeTime: ID order, and offset only counts
                // when limit > 0.
                if (limit > 0)
                {
                    sb.Append($" ORDER BY r.[ID] ASC OFFSET {offset} ROWS FETCH NEXT {limit} ROWS ONLY");
                }
                else
                {
                    sb.Append(" ORDER BY r.[ID] ASC");
                }

                var dt = _db.Query(sb.ToString(), qparams.ToArray());

                _log.DoLog("Получены записи по приемам - " + dt.Rows.Count.ToString(), Logger.Types.INFO);

                if (dt.Rows.Count > 0)
                {
                    foreach (DataRow row in dt.Rows)
                    {
                        outReceptions.Add(MapReceptionRecord(row));
                    }
                }

                // Transfer detection and the appeal binding below follow the same order and
                // failure handling as GetReceptionsByChangeTime.
                MarkTransferredReceptions(outReceptions);

                // CRM: привязать обращение (ManualTicket) к каждой записи.
                try
                {
                    new ManualTicket(_db, _log).FillAppeals(outReceptions);
                }
                catch (Exception tEx)
                {
                    _log.DoLog("Привязка обращений пропущена: " + tEx.Message, Logger.Types.INFO);
                }

                return new ReceptionList(dt.Rows.Count, outReceptions);

            }
            catch (Exception ex)
            {
                _log.DoLog("Ошибка в GetReceptions: " + ex.ToString(), Logger.Types.INFO);
                throw;
            }
        }

        /// <summary>
        /// Filters only on PlanStart &gt;= from, with no upper bound, plus optional branch and
        /// single-ID filters. It shares GetReceptions' column list, so the same mapper fallbacks
        /// apply.
        /// </summary>
        public ReceptionList GetReceptionsChanges(DateTime? from, int FilialID = 0, int limit = 0, int offset = 0, int id = 0)
        {
            var outReceptions = new List<ReceptionRecord>();
            var qparams = new List<SqlParameter>();

            try
            {
                var whereBuilder = new StringBuilder();
                if (from.HasValue) { whereBuilder.Append(" AND r.PlanStart >= @from "); qparams.Add(new SqlParameter("@from", SqlDbType.DateTime2) { Value = from.Value }); }
                if (FilialID > 0) { whereBuilder.Append(" AND arm.ID_OwnCompanies = @filialId "); qparams.Add(new SqlParameter("@filialId", FilialID)); }
                if (id > 0) { whereBuilder.Append(" AND r.ID = @receptionId "); qparams.Add(new SqlParameter("@receptionId", id)); }

                var whereSql = whereBuilder.Length > 0 ? " WHERE " + whereBuilder.ToString().Substring(5) : string.Empty;

                var total = _db.GetCount("SELECT count(*) FROM Receptions r LEFT JOIN Orders o ON o.ID_Receptions=r.ID INNER JOIN Armchairs arm ON arm.ID=r.ID_Armchairs INNER JOIN Persons p ON p.ID=r.ID_Staffs LEFT JOIN Persons pa ON pa.ID=r.ID_StaffsReceptionAdded " + whereSql, qparams.ToArray());

                var sb = new StringBuilder();
                sb.Append($"SELECT r.ID,r.DateTimeChanged,o.ID as [Order],arm.ID_OwnCompanies as FilialID,{BranchNameSelect()} as BranchName,r.ID_ReceptionCancelReasons,r.PlanStart,r.PlanEnd,r.PatientAppeared,r.ReceptionStarted,r.ReceptionEnded,r.IsNotified,r.ID_Patients,r.ID_ReceptionsTransferFrom,CONCAT(p.Surname,' ',p.Name,' ',p.Patronymic) as Doctor,CONCAT(pa.Surname,' ',pa.Name,' ',pa.Patronymic) as ReceptionManager,r.DateTimeAdded ");
                sb.Append("FROM Receptions r LEFT JOIN Orders o ON o.ID_Receptions=r.ID INNER JOIN Armchairs arm ON arm.ID=r.ID_Armchairs LEFT JOIN OwnCompanies oc ON oc.ID=arm.ID_OwnCompanies INNER JOIN Persons p ON p.ID=r.ID_Staffs LEFT JOIN Persons pa ON pa.ID=r.ID_StaffsReceptionAdded ");
                sb.Append(whereSql);

                if (limit > 0)
                {
                    sb.Append($" ORDER BY r.[ID] ASC OFFSET {offset} ROWS FETCH NEXT {limit} ROWS ONLY");
                }
                else
                {
                    sb.Append(" ORDER BY r.[ID] ASC");
                }

                var dt = _db.Query(sb.ToString(), qparams.ToArray());

                // Unlike the other list methods, this log line does not include the row count.
                _log.DoLog("Получены записи по приемам", Logger.Types.INFO);

                if (dt.Rows.Count > 0)
                {
                    foreach (DataRow row in dt.Rows)
                    {
                        outReceptions.Add(MapReceptionRecord(row));
                    }

                }

                // Runs after mapping for the same reason as in the other list methods: it reads
                // and may overwrite each record's Status.
                MarkTransferredReceptions(outReceptions);

                // CRM: привязать обращение (ManualTicket) к каждой записи.
                try
                {
                    new ManualTicket(_db, _log).FillAppeals(outReceptions);
                }
                catch (Exception tEx)
                {
                    _log.DoLog("Привязка обращений пропущена: " + tEx.Message, Logger.Types.INFO);
                }

                return new ReceptionList(dt.Rows.Count, outReceptions);

            }
            catch (Exception ex)
            {
                _log.DoLog("Ошибка в GetReceptions: " + ex.ToString(), Logger.Types.INFO);
                throw;
            }
        }

        private void MarkTransferredReceptions(List<ReceptionRecord> receptions)
        {
            // A null or empty list needs no work.
            if (receptions == null || receptions.Count == 0) return;

            // Отменённые записи — кандидаты на статус переноса.
            var receptionIds = receptions
                .Where(r => r.Status == ReceptionRecord.Statuses.DELETED)
                .Select(r => r.ID)
                .Distinct()
                .ToList();

            // With no cancelled records there is nothing to upgrade, so no database lookup is
            // made.
            if (receptionIds.Count == 0) return;

            // Записи, на которые другая запись выборки сослалась через ID_ReceptionsTransferFrom.
            var sourceReceptionIds = new HashSet<int>();
            // References inside the batch are resolved in memory first. For example, if reception
            // 11 in the batch has ID_ReceptionsTransferFrom = 10, then 10 is a known source
            // without a query.
            foreach (var r in receptions)
            {
                if (r.ID_ReceptionsTransferFrom.HasValue)
                    sourceReceptionIds.Add(r.ID_ReceptionsTransferFrom.Value);
            }

            // Для остальных отменённых записей ссылку на перенос ищем в базе.
            var unresolvedNewIds = receptionIds
                .Where(id => !sourceReceptionIds.Contains(id))
                .ToList();
            // Only cancelled IDs not already referenced in the batch go to the database. For
            // example, a cancelled reception 12 whose replacement lies outside this page is found
            // there.
            sourceReceptionIds.UnionWith(GetTransferredSourceIds(unresolvedNewIds));

            // The status change itself and the count it returns come from ReceptionStatusRules,
            // which receives the combined set of source IDs.
            var updated = ReceptionStatusRules.ApplyTransferStatus(receptions, sourceReceptionIds);
            if (updated > 0)
            {
                _log.DoLog($"Перенос: {updated} отменённых приёмов помечено статусом {ReceptionRecord.Statuses.TRANSFERED}", Logger.Types.INFO);
            }
        }

        private HashSet<int> GetTransferredSourceIds(IReadOnlyCollection<int> receptionIds)
        {
            var sourceIds = new HashSet<int>();
            // A null or empty input returns an empty set without querying.
            if (receptionIds == null || receptionIds.Count == 0) return sourceIds;

            // одним батчем IN(...) вместо запроса на каждую отменённую запись
            const int chunkSize = 500;
            // Enumerable.Chunk splits the IDs into groups of up to 500, so 1200 IDs run as three
            // queries of 500, 500 and 200.
            foreach (var chunk in receptionIds.Chunk(chunkSize))
            {
                var inClause = string.Join(",", chunk);
                // The IN list restricts results to the candidate IDs themselves. The returned set
                // is therefore the subset of input IDs that some reception names as its transfer
                // source.
                var checkSql = "SELECT DISTINCT ID_ReceptionsTransferFrom FROM Receptions WHERE ID_ReceptionsTransferFrom IS NOT NULL AND ID_ReceptionsTransferFrom IN (" + inClause + ")";

                var dt = _db.Query(checkSql);
                foreach (DataRow row in dt.Rows)
                {
                    var transferFromId = row.Field<int?>("ID_ReceptionsTransferFrom");
                    if (transferFromId.HasValue)
                    {
                        sourceIds.Add(transferFromId.Value);
                    }
                }
            }
            return sourceIds;
        }

        /// <summary>
        /// Maps one row and runs extra lookups for it: the patient by ID, order services when an
        /// order exists, and payments once per patient. Optional columns are read only when the
        /// result contains them, so the same mapper serves queries with and without them.
        /// </summary>
        private ReceptionRecord MapReceptionRecord(DataRow row)
        {
            var cancelReasonId = row.Field<int?>("ID_ReceptionCancelReasons");
            var patientAppeared = row.Field<DateTime?>("PatientAppeared");
            // IsNotified, PlanStart and DateTimeAdded are read as non-nullable, so a NULL in any
            // of them throws InvalidCastException.
            var isNotified = row.Field<bool>("IsNotified");
            var planStart = row.Field<DateTime>("PlanStart");

            var receptionEnded = row.Field<DateTime?>("ReceptionEnded");

            ReceptionRecord.Statuses statusRecord = ReceptionStatusRules.ResolveStatus(cancelReasonId, receptionEnded, patientAppeared, isNotified, planStart, row.Field<DateTime>("DateTimeAdded"));

            // A NULL order from the LEFT JOIN becomes 0, and 0 means "no order" throughout the
            // rest of this method.
            var orderId = row.Field<int?>("Order") ?? 0;
            var patientId = row.Field<int>("ID_Patients");

            var patientClass = new Patient(_db, _log);
            var patient = patientClass.GetById(patientId);

            var service = new OrderService(_db, _log);
            // With no order, an empty list is used instead of querying services.
            var services = orderId == 0 ? new List<OrderServiceRecord>(0) : service.GetOrderServices(orderId);

            decimal paidAmount = 0m;   // оплаты по заказам пациента кэшируются на экземпляр
            if (orderId > 0)
            {
                // GetOrAdd loads every order's paid sum for the patient once per instance. For
                // example, two receptions of patient 5 on orders 100 and 101 share a single
                // OrderPayments call. TryGetValue leaves paidAmount at 0 when the order has no
                // payments.
                var paidByOrder = _orderPaymentsCache.GetOrAdd(patientId, pid => new OrderPayments(_db, _log).GetPaidByOrder(pid));
                paidByOrder.TryGetValue(orderId, out paidAmount);
            }

            var recordClass = new ReceptionRecord
            {
                ID = row.Field<int>("ID"),
                PatientID = patientId,
                FilialID = row.Field<int>("FilialID"),
                Order = orderId,
                Status = statusRecord,
                Changed = row.Field<DateTime?>("DateTimeChanged"),
                DateTimeAdded = row.Field<DateTime>("DateTimeAdded"),
                ReceptionStartPlan = row.Field<DateTime?>("PlanStart"),
                ReceptionEndedPlan = row.Field<DateTime?>("PlanEnd"),
                ReceptionStarted = row.Field<DateTime?>("ReceptionStarted"),
                ReceptionEnded = receptionEnded,
                Manager = row.Field<string?>("ReceptionManager") ?? "Не определено",
                Doctor = row.Field<string?>("Doctor") ?? "Не определено",
                ID_ReceptionsTransferFrom = row.Field<int?>("ID_ReceptionsTransferFrom"),
                FirstTreat = row.Table.Columns.Contains("FirstTreat") ? row.Field<DateTime?>("FirstTreat") : patient.FirstTreat,
                DoctorID = row.Table.Columns.Contains("DoctorID") ? row.Field<int?>("DoctorID") ?? 0 : 0,
                ManagerID = row.Table.Columns.Contains("ManagerID") ? row.Field<int?>("ManagerID") ?? 0 : 0,
                BranchName = TextNormalize.NormalizeName(row.Field<string?>("BranchName")),
                CancelReason = row.Table.Columns.Contains("CancelReason") ? row.Field<string?>("CancelReason") ?? string.Empty : string.Empty,
                CancelReasonID = cancelReasonId,
                Chair = TextNormalize.NormalizeName(row.Table.Columns.Contains("Chair") ? row.Field<string?>("Chair") : null),
                PaidAmount = row.Table.Columns.Contains("PaidAmount") ? row.Field<decimal?>("PaidAmount") ?? 0m : paidAmount,
                ReceptionComment = row.Table.Columns.Contains("ReceptionComment")
                    ? row.Field<string?>("ReceptionComment") ?? string.Empty
                    : string.Empty,
                Recommendations = row.Table.Columns.Contains("RecommendText")
                    ? row.Field<string?>("RecommendText") ?? string.Empty
                    : string.Empty,
                ReceptionNote = row.Table.Columns.Contains("NoteText")
                    ? row.Field<string?>("NoteText") ?? string.Empty
                    : string.Empty,
                Services = services,
                Patient = patient
            };

            // Computed after the initializer, because it reads the Services just assigned to the
            // record.
            recordClass.ServiceCodes = BuildServiceCodes(recordClass);

            return recordClass;
        }

        public List<(int Id, string Name, string TagName)> GetMedicalCardFormCustoms()
        {
            var result = new List<(int, string, string)>();
            try
            {
                // A missing table gives an empty list. The query and mapping run inside the try
                // block, so any rows added before an error are still returned after it is logged.
                if (!ReceptionTableExists("MedicalCardFormCustoms")) return result;
                var sql = "SELECT [ID], [Name], [TagName] FROM [dbo].[MedicalCardFormCustoms] ORDER BY [Name]";
                var dt = _db.Query(sql);
                foreach (DataRow row in dt.Rows)
                {
                    result.Add((row.Field<int>("ID"), row.Field<string?>("Name") ?? string.Empty, row.Field<string?>("TagName") ?? string.Empty));
                }
            }
            catch (Exception ex)
            {
                _log.DoLog("Ошибка получения MedicalCardFormCustoms: " + ex.Message, Logger.Types.INFO);
            }
            return result;
        }

        public string GetMedicalCardTextByCustomsIds(List<int> customsIds, int receptionId)
        {
            // Empty or null form IDs, or a non-positive reception ID, return an empty string
            // without querying.
            if (customsIds == null || customsIds.Count == 0 || receptionId <= 0) return string.Empty;

            try
            {
                // Unlike BuildDiaryApply, MedicalCardFormCustoms is not required here, because
                // values are filtered directly by form-field ID rather than by TagName.
                var requiredTables = new[] { "MedicalRecords", "MedicalRecordTeethAreas", "MedicalRecordCustomValues", "MedicalCustomValueStrings" };
                foreach (var table in requiredTables)
                {
                    if (!ReceptionTableExists(table)) return string.Empty;
                }

                if (!ReceptionColumnExists("MedicalRecordCustomValues", "ID_MedicalCustomValueStrings")) return string.Empty;
                if (!ReceptionColumnExists("MedicalRecordCustomValues", "ID_MedicalRecordTeethAreas")) return string.Empty;

                // Form IDs are written into the SQL as integer text; only the reception ID is a
                // bound parameter.
                var customsIdsClause = string.Join(", ", customsIds.Select(id => id.ToString()));

                // DISTINCT applies to the raw values before trimming, and ORDER BY sorts them by
                // value. For example, "b " and "a" come back as "a", "b" and join to "a b", while
                // " a" and "a" both survive and join to "a a".
                var sql = @"
                    SELECT DISTINCT s.[Value]
                    FROM [dbo].[MedicalRecords] mr
                    INNER JOIN [dbo].[MedicalRecordTeethAreas] ta ON ta.[ID_MedicalRecords] = mr.[ID]
                    INNER JOIN [dbo].[MedicalRecordCustomValues] cv ON cv.[ID_MedicalRecordTeethAreas] = ta.[ID]
                    INNER JOIN [dbo].[MedicalCustomValueStrings] s ON s.[ID] = cv.[ID_MedicalCustomValueStrings]
                    WHERE mr.[ID_Receptions] = @receptionId
                      AND cv.[ID_MedicalCardFormCustoms] IN (" + customsIdsClause + @")
                      AND LTRIM(RTRIM(s.[Value])) <> ''
                    ORDER BY s.[Value]";

                var qparams = new SqlParameter[] { new SqlParameter("@receptionId", receptionId) };
                var dt = _db.Query(sql, qparams);

                var result = new List<string>();
                foreach (DataRow row in dt.Rows)
                {
                    var value = row.Field<string?>("Value");
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        result.Add(value.Trim());
                    }
                }

                return string.Join(" ", result);
            }
            catch (Exception ex)
            {
                _log.DoLog("Ошибка получения текста медицинской карты по customs IDs: " + ex.Message, Logger.Types.INFO);
                // Any failure, including a schema probe error, is logged and turned into an empty
                // string instead of being thrown.
                return string.Empty;
            }
        }

        /// <summary>
        /// Holds the memoized SQL fragments: Select is either empty or starts with a comma, and
        /// Join is either empty or starts with a space, both ready to append.
        /// </summary>
        private sealed class OptionalReceptionColumns
        {
            public string Select { get; init; } = string.Empty;
            public string Join { get; init; } = string.Empty;
        }
    }
}
