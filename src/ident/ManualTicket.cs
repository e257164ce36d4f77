/*
 * Reads IDENT appeals (the ManualTickets table) and ties them to patients and receptions.
 * GetTickets builds one parameterised filter from contact groups, date and branch. It uses that
 * filter both for a total count and for a page ordered by ID, and gets branch names through
 * Branch. InList is the shared helper that turns an ID list into numbered SQL parameters,
 * appending them to a list the caller then passes to the query. Phone matching runs
 * NormalizePhoneDigits on both sides, and FillAppeals writes its results into the reception
 * objects it is given instead of returning them.
 */
using Microsoft.Data.SqlClient;
using PriteNix.ident.Models;
using System.Data;
using System.Data.SqlTypes;
using System.Globalization;
using System.Text;

namespace PriteNix.ident
{
    /// <summary>
    /// Обращения (ручные тикеты) IDENT: таблица ManualTickets со справочниками AdChannels,
    /// CommunicationTopics и CommunicationContactGroups. ID_CommunicationPatients - пациент
    /// (Persons.ID), если обращение к нему привязано.
    /// </summary>
    public class ManualTicket
    {
        /// <summary>
        /// The LEFT JOINs keep tickets whose channel, staff, patient, topic or group is unset. SQL
        /// Server's CONCAT turns NULL parts into empty strings, so a missing person yields two
        /// spaces, which the mapping trims to "". The string ends in a space so that the WHERE
        /// clause can be appended directly.
        /// </summary>
        private const string TicketSelect =
            "SELECT t.ID, t.ID_AdChannels, ac.Name AS AdChannelName, t.DateTimeTicket, t.ID_Staffs, " +
            "CONCAT(s.Surname,' ',s.Name,' ',s.Patronymic) AS StaffName, t.ID_OwnCompanies, t.ID_CommunicationPatients, " +
            "CONCAT(p.Surname,' ',p.Name,' ',p.Patronymic) AS CommunicationName, t.Phone, t.ID_CommunicationTopics, " +
            "ct.Name AS TopicName, t.ID_CommunicationContactGroups, cg.Name AS ContactGroupName, t.Comment, t.NeedCall, t.DateTimeAdded " +
            "FROM ManualTickets t LEFT JOIN AdChannels ac ON ac.ID = t.ID_AdChannels " +
            "LEFT JOIN Persons s ON s.ID = t.ID_Staffs LEFT JOIN Persons p ON p.ID = t.ID_CommunicationPatients " +
            "LEFT JOIN CommunicationTopics ct ON ct.ID = t.ID_CommunicationTopics " +
            "LEFT JOIN CommunicationContactGroups cg ON cg.ID = t.ID_CommunicationContactGroups ";

        private readonly Database _db;
        private readonly Logger _log;

        /// <summary>
        /// Both dependencies are required; a null argument fails here with ArgumentNullException
        /// rather than on the first query.
        /// </summary>
        public ManualTicket(Database db, Logger log)
        {
            _db = db ?? throw new ArgumentNullException(nameof(db));
            _log = log ?? throw new ArgumentNullException(nameof(log));
        }

        /// <summary>
        /// Обращения выбранных групп контактов, добавленные начиная с from (null или дата раньше
        /// 1753 года - все). Без выбранных групп обращений нет.
        /// </summary>
        public ManualTicketList GetTickets(DateTime? from, List<int> groupIds, int FilialID = 0, int limit = 0, int offset = 0)
        {
            // A null list counts as empty, and ids of zero or less and duplicates are dropped. For
            // example, [3, 3, 0, -1] becomes [3].
            var groups = (groupIds ?? new List<int>()).Where(id => id > 0).Distinct().ToList();
            // Returns before any SQL is built, because an empty group list would produce "IN ()",
            // which SQL Server rejects; the result has total 0 and no records.
            if (groups.Count == 0) return new ManualTicketList(0, Enumerable.Empty<ManualTicketRecord>());

            var qparams = new List<SqlParameter>();
            // The same WHERE text is used for the count and for the page query, so the total
            // always reflects exactly the filters of the rows being paged.
            var where = new StringBuilder(" WHERE t.ID_CommunicationContactGroups IN (" + InList("group", groups, qparams) + ")");
            // Dates at or before SqlDateTime.MinValue, such as DateTime.MinValue, cannot be sent
            // as SQL datetime, so such a date simply leaves out the date filter.
            if (from.HasValue && from.Value > SqlDateTime.MinValue.Value) { where.Append(" AND t.DateTimeAdded >= @from"); qparams.Add(new SqlParameter("@from", from.Value)); }
            if (FilialID > 0) { where.Append(" AND t.ID_OwnCompanies = @filialId"); qparams.Add(new SqlParameter("@filialId", FilialID)); }

            try
            {
                // The count query joins nothing, which works only because every filter column
                // belongs to alias t.
                var total = _db.GetCount("SELECT COUNT(*) FROM ManualTickets t" + where, qparams.ToArray());
                // ORDER BY is required by OFFSET/FETCH in SQL Server. Ordering by the unique ID
                // keeps the pages stable and non-overlapping.
                var sql = TicketSelect + where + " ORDER BY t.ID ASC";
                if (limit > 0)
                {
                    // With limit 0 there is no paging and offset is ignored. With limit 50 and
                    // offset 100, the query returns the 101st to 150th tickets by ID.
                    sql += " OFFSET @offset ROWS FETCH NEXT @limit ROWS ONLY";
                    // The paging parameters are added after the count call, so the count query
                    // never receives parameters it does not reference.
                    qparams.AddRange(new[] { new SqlParameter("@offset", offset), new SqlParameter("@limit", limit) });
                }
                var dt = _db.Query(sql, qparams.ToArray());

                // The branch list is loaded once per call and looked up for each row. ToDictionary
                // throws if two branches share an ID, which would reach the catch below.
                var branches = new Branch(_db, _log).GetBranches().Branches.ToDictionary(b => b.ID, b => b.Name);
                // Nullable ids become 0, text becomes "", NeedCall becomes false, and the two
                // dates stay nullable.
                var tickets = dt.AsEnumerable().Select(row => new ManualTicketRecord
                {
                    ID = row.Field<int>("ID"),
                    ID_AdChannels = row.Field<int?>("ID_AdChannels") ?? 0,
                    AdChannelName = row.Field<string?>("AdChannelName") ?? string.Empty,
                    DateTimeTicket = row.Field<DateTime?>("DateTimeTicket"),
                    ID_Staffs = row.Field<int?>("ID_Staffs") ?? 0,
                    StaffName = (row.Field<string?>("StaffName") ?? string.Empty).Trim(),
                    ID_OwnCompanies = row.Field<int?>("ID_OwnCompanies") ?? 0,
                    BranchName = branches.TryGetValue(row.Field<int?>("ID_OwnCompanies") ?? 0, out var branch) ? branch : string.Empty,
                    ID_CommunicationPatients = row.Field<int?>("ID_CommunicationPatients") ?? 0,
                    CommunicationName = (row.Field<string?>("CommunicationName") ?? string.Empty).Trim(),
                    Phone = row.Field<string?>("Phone") ?? string.Empty,
                    ID_CommunicationTopics = row.Field<int?>("ID_CommunicationTopics") ?? 0,
                    TopicName = row.Field<string?>("TopicName") ?? string.Empty,
                    ID_CommunicationContactGroups = row.Field<int?>("ID_CommunicationContactGroups") ?? 0,
                    ContactGroupName = row.Field<string?>("ContactGroupName") ?? string.Empty,
                    Comment = row.Field<string?>("Comment") ?? string.Empty,
                    NeedCall = row.Field<bool?>("NeedCall") ?? false,
                    DateTimeAdded = row.Field<DateTime?>("DateTimeAdded"),
                }).ToList();
                _log.DoLog($"Получены обращения - {tickets.Count} из {total}", Logger.Types.INFO);
                return new ManualTicketList(total, tickets);
            }
            catch (Exception ex)
            {
                // Failures are logged at the INFO level; the bare throw rethrows the original
                // exception with its stack.
                _log.DoLog("Ошибка получения обращений: " + ex.Message, Logger.Types.INFO);
                throw;
            }
        }

        /// <summary>"@name0,@name1,…" для списка IN: каждое значение - свой параметр в parameters.</summary>
        private static string InList(string name, IEnumerable<int> ids, List<SqlParameter> parameters) =>
            string.Join(",", ids.Select((id, i) =>
            {
                // Parameters are added as a side effect while string.Join enumerates the lazy
                // Select, once per id. For name "group" and ids [5, 9], it returns
                // "@group0,@group1" and appends two parameters. The names depend only on position,
                // so one query must not call this twice with the same name, and an empty id list
                // yields "".
                parameters.Add(new SqlParameter($"@{name}{i}", id));
                return $"@{name}{i}";
            }));

        /// <summary>Число записей на приём у каждого из пациентов (пациенты без записей - 0).</summary>
        public Dictionary<int, int> GetReceptionCounts(IEnumerable<int> patientIds)
        {
            // Every requested positive id gets an entry of 0 first, so patients without receptions
            // still appear in the result. With no valid ids, no query is run.
            var ids = patientIds.Where(id => id > 0).Distinct().ToList();
            var result = ids.ToDictionary(id => id, _ => 0);
            if (ids.Count == 0) return result;

            var qparams = new List<SqlParameter>();
            var dt = _db.Query("SELECT ID_Patients, COUNT(*) AS Cnt FROM Receptions WHERE ID_Patients IN (" +
                InList("patient", ids, qparams) + ") GROUP BY ID_Patients", qparams.ToArray());
            // Rows from the grouped count overwrite the zeros; every returned ID_Patients comes
            // from the IN list, so it is already a key.
            foreach (DataRow row in dt.Rows) result[row.Field<int>("ID_Patients")] = row.Field<int>("Cnt");
            return result;
        }

        /// <summary>
        /// Пациенты по телефонам: ключ - цифры номера (<see cref="NormalizePhoneDigits"/>),
        /// значение - ID пациента с таким мобильным или обычным телефоном.
        /// </summary>
        public Dictionary<long, int> GetPatientIdsByPhones(IEnumerable<string> phones)
        {
            // Input numbers that normalise to 0 (no digits, or more than 18) are dropped, so they
            // can never match a patient.
            var keys = new HashSet<long>(phones.Select(NormalizePhoneDigits).Where(k => k > 0));
            var result = new Dictionary<long, int>();
            if (keys.Count == 0) return result;

            // Every patient with any phone is read and matched in memory after normalisation, so
            // stored numbers in different formats still match.
            var dt = _db.Query("SELECT p.ID, p.MobilePhone, p.Phone FROM Patients pt INNER JOIN Persons p ON p.ID = pt.ID_Persons " +
                "WHERE p.MobilePhone IS NOT NULL OR p.Phone IS NOT NULL ORDER BY p.ID");
            foreach (DataRow row in dt.Rows)
            {
                foreach (var column in new[] { "MobilePhone", "Phone" })
                {
                    long key = NormalizePhoneDigits(row.Field<string?>(column) ?? string.Empty);
                    // TryAdd keeps the first match. Because rows are ordered by p.ID and the
                    // mobile number is checked before the plain phone, the lowest patient ID wins
                    // when several patients share a number.
                    if (keys.Contains(key)) result.TryAdd(key, row.Field<int>("ID"));
                }
            }
            return result;
        }

        /// <summary>
        /// Цифры номера как число; ведущая восьмёрка российского номера равна семёрке
        /// («8 (999) 123-45-67» и «+7 999 1234567» дают 79991234567). 0 - цифр нет.
        /// </summary>
        public static long NormalizePhoneDigits(string phone)
        {
            var digits = new string((phone ?? string.Empty).Where(char.IsDigit).ToArray());
            // Only an 11-digit string starting with 8 is rewritten. For example, 89991234567
            // becomes 79991234567, while a 10-digit 9991234567 stays as it is.
            if (digits.Length == 11 && digits[0] == '8') digits = "7" + digits.Substring(1);
            // The 18-digit cap keeps every accepted string within the range of long, so long.Parse
            // cannot overflow. An empty string returns 0 before parsing.
            if (digits.Length == 0 || digits.Length > 18) return 0;
            return long.Parse(digits, CultureInfo.InvariantCulture);
        }

        /// <summary>Последние обращения пациента, новые первыми.</summary>
        public IEnumerable<int> GetTicketIdsByPatientId(int patientId, int limit)
        {
            // Non-positive arguments return an empty sequence without touching the database.
            if (patientId <= 0 || limit <= 0) return Enumerable.Empty<int>();
            // Tickets added at the same moment are ordered by descending ID, so the result is
            // deterministic.
            var dt = _db.Query("SELECT TOP (@limit) ID FROM ManualTickets WHERE ID_CommunicationPatients = @patientId ORDER BY DateTimeAdded DESC, ID DESC",
                new SqlParameter("@limit", limit), new SqlParameter("@patientId", patientId));
            return dt.AsEnumerable().Select(row => row.Field<int>("ID")).ToList();
        }

        /// <summary>Группы контактов обращений.</summary>
        public List<ContactGroupRecord> GetContactGroups()
        {
            // Groups are ordered by name; a NULL name becomes "".
            var dt = _db.Query("SELECT ID, Name FROM CommunicationContactGroups ORDER BY Name");
            return dt.AsEnumerable().Select(row => new ContactGroupRecord(row.Field<int>("ID"), row.Field<string?>("Name") ?? string.Empty)).ToList();
        }

        /// <summary>
        /// Обращение записи на приём - последнее обращение её пациента, сделанное не позже, чем
        /// запись добавлена. Записи получают его ID и тему.
        /// </summary>
        public void FillAppeals(List<ReceptionRecord> receptions)
        {
            // Receptions without a patient are left unchanged. If no reception has a patient, no
            // query is run.
            var patientIds = receptions.Select(r => r.PatientID).Where(id => id > 0).Distinct().ToList();
            if (patientIds.Count == 0) return;

            var qparams = new List<SqlParameter>();
            var dt = _db.Query("SELECT t.ID, t.ID_CommunicationPatients, t.DateTimeAdded, ct.Name AS TopicName FROM ManualTickets t " +
                "LEFT JOIN CommunicationTopics ct ON ct.ID = t.ID_CommunicationTopics WHERE t.ID_CommunicationPatients IN (" +
                InList("patient", patientIds, qparams) + ") ORDER BY t.DateTimeAdded, t.ID", qparams.ToArray());
            var byPatient = dt.AsEnumerable().ToLookup(row => row.Field<int>("ID_CommunicationPatients"));
            foreach (var reception in receptions)
            {
                // A patient without tickets gets an empty group from the lookup, not an error. For
                // tickets added at 10:00 and 12:00 and a reception added at 11:00, the 10:00
                // ticket is chosen.
                var appeal = byPatient[reception.PatientID]
                    .LastOrDefault(row => (row.Field<DateTime?>("DateTimeAdded") ?? DateTime.MinValue) <= reception.DateTimeAdded);
                // A reception with no qualifying ticket keeps whatever AppealID and Topic it
                // already had.
                if (appeal == null) continue;
                reception.AppealID = appeal.Field<int>("ID");
                reception.Topic = appeal.Field<string?>("TopicName") ?? string.Empty;
            }
        }
    }
}
