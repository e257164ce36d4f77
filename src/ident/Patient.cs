/*
 * Reads IDENT patients from SQL Server, where a patient is a Persons row that has a Patients row,
 * and shapes them for list, lookup, statistics and card views. GetPatients and GetById build their
 * queries from the same select and from parts and pass each row to MapPatient. As a result, lists
 * and single lookups return the same PatientRecord shape and visit count. GetCardProfile is built
 * from GetById, GetContactStats and one more query, so it costs several round trips. Branch names
 * come from a Branch object built on the same Database and Logger; the class keeps no other state.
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
    /// Пациенты IDENT: Persons (ФИО, контакты, пол, дата рождения) и Patients (карта, комментарии,
    /// канал рекламы, куратор, представитель, статус).
    /// </summary>
    public class Patient
    {
        /// <summary>
        /// The Visits subquery counts receptions that have ended and have no cancel reason, the
        /// same rule GetContactStats uses for VisitsDone. Receptions.ID_Patients is compared with
        /// Persons.ID. The trailing space lets PatientFrom follow directly.
        /// </summary>
        private const string PatientSelect =
            "SELECT p.ID, p.Surname, p.Name, p.Patronymic, p.Sex, p.Email, p.Phone, p.MobilePhone, p.Birthday, " +
            "pt.CardNumber, pt.Comment, pt.AdditionalComment, pt.SMSRejection, ac.Name AS InfoSource, " +
            "pt.FirstConsultation, pt.FirstTreat, pt.DateTimeChanged, pt.ID_Agent, pt.ID_StaffSupervisor, " +
            "CONCAT(sp.Surname,' ',sp.Name,' ',sp.Patronymic) AS SupervisorName, pt.Status, pt.Passport, " +
            "pt.PassportDateOfIssue, pt.PassportWhoGiveOut, pt.OtherIdentityCard, pt.ID_OwnCompanies AS FilialID, " +
            "(SELECT COUNT(*) FROM Receptions r WHERE r.ID_Patients = p.ID AND r.ReceptionEnded IS NOT NULL " +
            "AND r.ID_ReceptionCancelReasons IS NULL) AS Visits ";

        /// <summary>
        /// The INNER JOIN limits results to persons with a Patients row. Ad channel and supervisor
        /// are optional and come back as NULL when unset.
        /// </summary>
        private const string PatientFrom =
            "FROM Patients pt INNER JOIN Persons p ON p.ID = pt.ID_Persons " +
            "LEFT JOIN AdChannels ac ON ac.ID = pt.ID_AdChannels " +
            "LEFT JOIN Persons sp ON sp.ID = pt.ID_StaffSupervisor ";

        private readonly Database _db;
        private readonly Logger _log;

        /// <summary>
        /// Both dependencies are required; a null argument fails here with ArgumentNullException.
        /// </summary>
        public Patient(Database db, Logger log)
        {
            _db = db ?? throw new ArgumentNullException(nameof(db));
            _log = log ?? throw new ArgumentNullException(nameof(log));
        }

        /// <summary>
        /// Пациенты, изменённые начиная с from (null или дата раньше 1753 года - все), с фильтрами
        /// по филиалу и ID и постраничной выборкой как у приёмов. Нулевые аргументы фильтра не дают.
        /// </summary>
        public PatientList GetPatients(DateTime? from, int FilialID = 0, int limit = 0, int offset = 0, int id = 0)
        {
            var qparams = new List<SqlParameter>();
            var whereBuilder = new StringBuilder();
            // Dates at or before SqlDateTime.MinValue cannot be sent as SQL datetime, so they
            // leave out the change-date filter and return all patients.
            if (from.HasValue && from.Value > SqlDateTime.MinValue.Value) { whereBuilder.Append(" AND pt.DateTimeChanged >= @from "); qparams.Add(new SqlParameter("@from", from.Value)); }
            if (FilialID > 0) { whereBuilder.Append(" AND pt.ID_OwnCompanies = @filialId "); qparams.Add(new SqlParameter("@filialId", FilialID)); }
            if (id > 0) { whereBuilder.Append(" AND p.ID = @patientId "); qparams.Add(new SqlParameter("@patientId", id)); }
            // Each condition starts with the five characters " AND ", and Substring(5) strips only
            // the first one. For example, " AND pt.ID_OwnCompanies = @filialId " becomes " WHERE
            // pt.ID_OwnCompanies = @filialId ". With no filters, no WHERE is added at all.
            var whereSql = whereBuilder.Length > 0 ? " WHERE " + whereBuilder.ToString().Substring(5) : string.Empty;

            try
            {
                // The count uses the same FROM and filter but no paging, so total is the number of
                // all matching patients, not the page size.
                var total = _db.GetCount("SELECT COUNT(*) " + PatientFrom + whereSql, qparams.ToArray());

                // ORDER BY the unique p.ID is required by OFFSET/FETCH and keeps consecutive pages
                // from overlapping.
                var sql = PatientSelect + PatientFrom + whereSql + " ORDER BY p.ID ASC";
                if (limit > 0)
                {
                    // With limit 0, all matches are returned and offset is ignored. With limit 100
                    // and offset 200, the query returns the 201st to 300th patients by ID.
                    sql += " OFFSET @offset ROWS FETCH NEXT @limit ROWS ONLY";
                    qparams.AddRange(new[] { new SqlParameter("@offset", offset), new SqlParameter("@limit", limit) });
                }
                var dt = _db.Query(sql, qparams.ToArray());

                // All branches are loaded once per call. ToDictionary throws on a duplicate branch
                // ID, which ends up in the catch below.
                var branches = new Branch(_db, _log).GetBranches().Branches.ToDictionary(b => b.ID, b => b.Name);
                var patients = dt.AsEnumerable().Select(row => MapPatient(row, branches)).ToList();
                _log.DoLog($"Получены пациенты - {patients.Count} из {total}", Logger.Types.INFO);
                return new PatientList(total, patients);
            }
            catch (Exception ex)
            {
                // Errors are logged at INFO and rethrown unchanged.
                _log.DoLog("Ошибка получения пациентов: " + ex.Message, Logger.Types.INFO);
                throw;
            }
        }

        /// <summary>Пациент по ID; если его нет - запись с Id = 0.</summary>
        public PatientRecord GetById(int id)
        {
            // A non-positive id short-circuits to an empty record without a query; callers detect
            // absence by Id being 0.
            if (id <= 0) return new PatientRecord();
            var dt = _db.Query(PatientSelect + PatientFrom + " WHERE p.ID = @patientId", new SqlParameter("@patientId", id));
            if (dt.Rows.Count == 0) return new PatientRecord();

            var row = dt.Rows[0];
            var branches = new Dictionary<int, string>();
            var filialId = row.Field<int?>("FilialID") ?? 0;
            // Only this patient's branch name is fetched, and MapPatient finds it under the same
            // filialId. With no branch, the dictionary stays empty and BranchName becomes "".
            if (filialId > 0) branches[filialId] = new Branch(_db, _log).GetBranchNameById(filialId);
            return MapPatient(row, branches);
        }

        /// <summary>ID пациента записи на приём; 0, если записи нет.</summary>
        public int GetPatientIdByReception(int receptionId)
        {
            // A missing reception returns 0; the id is not range-checked before the query.
            var dt = _db.Query("SELECT ID_Patients FROM Receptions WHERE ID = @receptionId", new SqlParameter("@receptionId", receptionId));
            return dt.Rows.Count == 0 ? 0 : dt.Rows[0].Field<int>("ID_Patients");
        }

        /// <summary>Справочник рекламных каналов IDENT.</summary>
        public IEnumerable<(int id, string name)> GetAdChannels()
        {
            var dt = _db.Query("SELECT ID, Name FROM AdChannels WHERE Name IS NOT NULL ORDER BY Name");
            // NULL names are excluded in SQL, and the remaining names are trimmed.
            return dt.AsEnumerable().Select(row => (row.Field<int>("ID"), (row.Field<string>("Name") ?? string.Empty).Trim())).ToList();
        }

        /// <summary>
        /// Посещения, оплаты и баланс пациента для полей контакта. Посещение - завершённый и не
        /// отменённый приём; следующий визит - ближайший будущий не отменённый приём.
        /// Баланс = начальный остаток + оплаты - стоимость оказанных услуг.
        /// </summary>
        public PatientContactStats GetContactStats(int patientId)
        {
            // PatientId is set up front, so even an unknown patient returns a stats object with
            // that id and default values.
            var stats = new PatientContactStats { PatientId = patientId };
            var prm = new[] { new SqlParameter("@patientId", patientId) };

            // Receptions, payments and orders are linked through Persons.ID (pt.ID_Persons). First
            // and last visit use the actual start time, or the planned start when the visit never
            // started. NextVisit takes the earliest not-ended, not-cancelled reception planned
            // after the server's current time. DiscountTotal sums every discount on the patient's
            // orders, while Charged takes price × count minus discount only for non-warranty,
            // non-returned services. ISNULL makes the sums 0 instead of NULL.
            var dt = _db.Query(
                "SELECT pt.DateTimeAdded, pt.Status, pt.ArchiveReason, pt.Snils, pt.Inn, ac.Name AS AdChannel, " +
                "ISNULL(pt.InitialBalance, 0) AS InitialBalance, " +
                "(SELECT MIN(COALESCE(r.ReceptionStarted, r.PlanStart)) FROM Receptions r WHERE r.ID_Patients = pt.ID_Persons AND r.ReceptionEnded IS NOT NULL AND r.ID_ReceptionCancelReasons IS NULL) AS FirstVisit, " +
                "(SELECT MAX(COALESCE(r.ReceptionStarted, r.PlanStart)) FROM Receptions r WHERE r.ID_Patients = pt.ID_Persons AND r.ReceptionEnded IS NOT NULL AND r.ID_ReceptionCancelReasons IS NULL) AS LastVisit, " +
                "(SELECT COUNT(*) FROM Receptions r WHERE r.ID_Patients = pt.ID_Persons AND r.ReceptionEnded IS NOT NULL AND r.ID_ReceptionCancelReasons IS NULL) AS VisitsDone, " +
                "(SELECT MIN(r.PlanStart) FROM Receptions r WHERE r.ID_Patients = pt.ID_Persons AND r.PlanStart > CURRENT_TIMESTAMP AND r.ReceptionEnded IS NULL AND r.ID_ReceptionCancelReasons IS NULL) AS NextVisit, " +
                "(SELECT ISNULL(SUM(pi.Payment), 0) FROM PaymentsIn pi WHERE pi.ID_Patients = pt.ID_Persons) AS PaymentsTotal, " +
                "(SELECT ISNULL(SUM(osr.DiscountSum), 0) FROM OrderServiceRelation osr INNER JOIN Orders o ON o.ID = osr.ID_Orders WHERE o.ID_Patients = pt.ID_Persons) AS DiscountTotal, " +
                "(SELECT ISNULL(SUM(sip.Price * osr.CountService - ISNULL(osr.DiscountSum, 0)), 0) FROM OrderServiceRelation osr INNER JOIN Orders o ON o.ID = osr.ID_Orders " +
                "INNER JOIN ServiceItemPrices sip ON sip.ID = osr.ID_ServicePrices WHERE o.ID_Patients = pt.ID_Persons AND osr.IsWarranty = 0 AND osr.ID_Returns IS NULL) AS Charged " +
                "FROM Patients pt LEFT JOIN AdChannels ac ON ac.ID = pt.ID_AdChannels WHERE pt.ID_Persons = @patientId", prm);
            // No Patients row leaves every statistic at its default.
            if (dt.Rows.Count == 0) return stats;

            var row = dt.Rows[0];
            stats.CreatedAt = row.Field<DateTime?>("DateTimeAdded");
            // Convert.ToInt32 accepts any numeric column type; NULL gives 0.
            stats.Status = row["Status"] is DBNull ? 0 : Convert.ToInt32(row["Status"]);
            stats.ArchiveReason = row.Field<string?>("ArchiveReason") ?? string.Empty;
            stats.Snils = row.Field<string?>("Snils") ?? string.Empty;
            stats.Inn = row.Field<string?>("Inn") ?? string.Empty;
            var adChannel = row.Field<string?>("AdChannel");
            // A blank channel name is skipped rather than added as an empty entry.
            if (!string.IsNullOrWhiteSpace(adChannel)) stats.AdChannels.Add(adChannel.Trim());
            stats.FirstVisit = row.Field<DateTime?>("FirstVisit");
            stats.LastVisit = row.Field<DateTime?>("LastVisit");
            stats.NextVisit = row.Field<DateTime?>("NextVisit");
            stats.VisitsDone = row.Field<int>("VisitsDone");
            stats.PaymentsTotal = row.Field<decimal>("PaymentsTotal");
            stats.DiscountTotal = row.Field<decimal>("DiscountTotal");
            // Charged is already net of discounts. For an initial balance of 1000, payments of
            // 5000 and charged services of 4500, the balance is 1500; a negative result means
            // services exceed money received.
            stats.Balance = row.Field<decimal>("InitialBalance") + stats.PaymentsTotal - row.Field<decimal>("Charged");

            // Санация - по последнему заказу пациента, где она отмечена.
            var sanations = _db.Query(
                "SELECT TOP 1 st.Name AS Therapeutic, ss.Name AS Surgical, sp.Name AS Prosthetic, so.Name AS Orthodontic, spa.Name AS Parodontolal " +
                "FROM Orders o LEFT JOIN Sanations st ON st.ID = o.ID_TherapeuticSanations LEFT JOIN Sanations ss ON ss.ID = o.ID_SurgicalSanations " +
                "LEFT JOIN Sanations sp ON sp.ID = o.ID_ProstheticSanations LEFT JOIN Sanations so ON so.ID = o.ID_OrthodonticSanations " +
                "LEFT JOIN Sanations spa ON spa.ID = o.ID_ParodontolalSanations " +
                "WHERE o.ID_Patients = @patientId AND (o.ID_TherapeuticSanations IS NOT NULL OR o.ID_SurgicalSanations IS NOT NULL " +
                "OR o.ID_ProstheticSanations IS NOT NULL OR o.ID_OrthodonticSanations IS NOT NULL OR o.ID_ParodontolalSanations IS NOT NULL) " +
                "ORDER BY o.DateTimeOrder DESC, o.ID DESC", new SqlParameter("@patientId", patientId));
            // All five sanation names come from the single latest order that has any sanation set.
            // A type set only on an older order stays "", and so does any type that order leaves
            // unset.
            if (sanations.Rows.Count > 0)
            {
                var s = sanations.Rows[0];
                stats.SanationTherapeutic = s.Field<string?>("Therapeutic") ?? string.Empty;
                stats.SanationSurgical = s.Field<string?>("Surgical") ?? string.Empty;
                stats.SanationProsthetic = s.Field<string?>("Prosthetic") ?? string.Empty;
                stats.SanationOrthodontic = s.Field<string?>("Orthodontic") ?? string.Empty;
                stats.SanationParodontolal = s.Field<string?>("Parodontolal") ?? string.Empty;
            }
            return stats;
        }

        /// <summary>Анкета пациента для карточки; если его нет - запись с Id = 0.</summary>
        public PatientCardProfileRecord GetCardProfile(int patientId)
        {
            // A missing or non-positive id gives an empty profile with Id 0, and no further
            // queries are run.
            var patient = GetById(patientId);
            if (patient.Id <= 0) return new PatientCardProfileRecord();

            var dt = _db.Query("SELECT Profession, JobPlace FROM Patients WHERE ID_Persons = @patientId",
                new SqlParameter("@patientId", patientId));
            // Row 0 exists because GetById has just found this person through the INNER JOIN with
            // Patients.
            var extra = dt.Rows[0];
            // The statistics run their own set of queries, so payments and balance come from a
            // separate read from the patient fields above.
            var stats = GetContactStats(patientId);
            return new PatientCardProfileRecord
            {
                Id = patient.Id,
                LastName = patient.LastName,
                FirstName = patient.FirstName,
                MiddleName = patient.MiddleName,
                Sex = patient.Sex,
                Age = patient.BirthDate is DateTime born ? Age(born, DateTime.Today) : 0,
                Visits = patient.Visits,
                CardNumber = patient.CardNumber,
                FirstConsultation = patient.FirstConsultation,
                FirstTreat = patient.FirstTreat,
                BranchName = patient.BranchName,
                MobilePhone = patient.MobilePhone,
                Phone = patient.Phone,
                Email = patient.Email,
                BirthDay = patient.BirthDate?.ToString("dd.MM.yyyy") ?? string.Empty,
                Profession = extra.Field<string?>("Profession") ?? string.Empty,
                JobPlace = extra.Field<string?>("JobPlace") ?? string.Empty,
                Payments = stats.PaymentsTotal,
                Balance = stats.Balance,
                INN = stats.Inn,
                SNILS = stats.Snils,
                InfoSource = patient.InfoSource,
                Comment = patient.Comment,
                AdditionalComment = patient.AdditionalComment,
                SupervisorName = patient.SupervisorName,
            };
        }

        /// <summary>
        /// The age is the year difference, minus one if this year's birthday has not yet come. For
        /// someone checked one day before their birthday in the 24th year, today.AddYears(-24)
        /// falls a day before the birth date, so the result is 23; on the birthday itself, it is
        /// 24.
        /// </summary>
        private static int Age(DateTime born, DateTime today)
        {
            var age = today.Year - born.Year;
            return born.Date > today.AddYears(-age) ? age - 1 : age;
        }

        /// <summary>
        /// Turns one row from PatientSelect into a PatientRecord. Text columns become "", flags
        /// become false, and the dates stay nullable. The branch name is looked up in the given
        /// dictionary and is "" when the branch is absent.
        /// </summary>
        private static PatientRecord MapPatient(DataRow row, Dictionary<int, string> branches)
        {
            // Birthday gives two invariant strings: yyyy-MM-dd for BirthDay and the day and month
            // alone (dd.MM) for BirthDayWY.
            var birthday = row.Field<DateTime?>("Birthday");
            // A NULL branch becomes 0, which matches no branch unless one has ID 0.
            var filialId = row.Field<int?>("FilialID") ?? 0;
            return new PatientRecord
            {
                Id = row.Field<int>("ID"),
                LastName = row.Field<string?>("Surname") ?? string.Empty,
                FirstName = row.Field<string?>("Name") ?? string.Empty,
                MiddleName = row.Field<string?>("Patronymic") ?? string.Empty,
                Sex = row["Sex"] is DBNull ? (byte)0 : Convert.ToByte(row["Sex"]),
                Email = row.Field<string?>("Email") ?? string.Empty,
                Phone = row.Field<string?>("Phone") ?? string.Empty,
                MobilePhone = row.Field<string?>("MobilePhone") ?? string.Empty,
                BirthDay = birthday?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? string.Empty,
                BirthDayWY = birthday?.ToString("dd.MM", CultureInfo.InvariantCulture) ?? string.Empty,
                CardNumber = row.Field<string?>("CardNumber") ?? string.Empty,
                Comment = row.Field<string?>("Comment") ?? string.Empty,
                AdditionalComment = row.Field<string?>("AdditionalComment") ?? string.Empty,
                SMSRejection = row.Field<bool?>("SMSRejection") ?? false,
                InfoSource = (row.Field<string?>("InfoSource") ?? string.Empty).Trim(),
                FirstConsultation = row.Field<DateTime?>("FirstConsultation"),
                FirstTreat = row.Field<DateTime?>("FirstTreat"),
                DateTimeChanged = row.Field<DateTime?>("DateTimeChanged"),
                ID_Agent = row.Field<int?>("ID_Agent"),
                ID_StaffSupervisor = row.Field<int?>("ID_StaffSupervisor"),
                SupervisorName = (row.Field<string?>("SupervisorName") ?? string.Empty).Trim(),
                Status = row["Status"] is DBNull ? 0 : Convert.ToInt32(row["Status"]),
                Passport = row.Field<string?>("Passport") ?? string.Empty,
                PassportDateOfIssue = row.Field<DateTime?>("PassportDateOfIssue"),
                PassportWhoGiveOut = row.Field<string?>("PassportWhoGiveOut") ?? string.Empty,
                OtherIdentityCard = row.Field<string?>("OtherIdentityCard") ?? string.Empty,
                FilialID = filialId,
                BranchName = branches.TryGetValue(filialId, out var branch) ? branch : string.Empty,
                Visits = row.Field<int>("Visits"),
            };
        }
    }
}
