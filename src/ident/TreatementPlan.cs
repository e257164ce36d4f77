/*
 * Reads treatment plans from the SQL Server database through the shared Database helper and maps
 * the rows into record objects. GetList builds an optional date filter on DateTimeChanged, counts
 * matching plans with it, then fetches one page of plans with summed prices and looks up each
 * doctor's name through Staff. GetCardPlansByPatient loads one patient's plans and indexes them by
 * ID. AttachPlanStages and then AttachPlanServices fill in stages, services and a running
 * TotalPrice, and they must run in that order because staged services are placed into stage
 * objects that already exist. GetElementsById returns the grouped services of a single plan, and
 * each public method logs a failure and rethrows it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Microsoft.Data.SqlClient;
using PriteNix.ident.Models;

namespace PriteNix.ident
{
    public class TreatementPlan
    {
        /// <summary>
        /// Used for every query; it is also handed to each Staff instance that GetList creates.
        /// </summary>
        private readonly Database _db;
        private readonly Logger _log;

        /// <summary>
        /// Null arguments are rejected here, so the methods below use both fields without checks.
        /// </summary>
        public TreatementPlan(Database db, Logger log)
        {
            _db = db ?? throw new ArgumentNullException(nameof(db));
            _log = log ?? throw new ArgumentNullException(nameof(log));
        }

        /// <summary>
        /// Получение списка планов лечения с фильтрацией по дате.
        /// </summary>
        public TreatementPlanRecord.TreatementsList GetList(DateTime? from, DateTime? dueto, int limit = 0, int offset = 0)
        {
            // Any failure, including one from the count query, is logged and then rethrown by the
            // bare throw, which keeps the original stack trace.
            try
            {
                // One parameter list serves both the count query and the page query, which works
                // because both use the same whereClause and therefore the same parameter names.
                var parameters = new List<SqlParameter>();
                string filter = "";

                // Each condition ends with a space so that "AND " can be appended after it; with
                // both dates set the filter becomes "tp.DateTimeChanged >= @from AND
                // tp.DateTimeChanged <= @dueto ".
                if (from.HasValue)
                {
                    filter += "tp.DateTimeChanged >= @from ";
                    parameters.Add(new SqlParameter("@from", from.Value));
                }

                if (dueto.HasValue)
                {
                    // AND is inserted only when a from-condition already exists, so a lone dueto
                    // filter does not start with a dangling AND.
                    if (filter != "")
                    {
                        filter += "AND ";
                    }

                    filter += "tp.DateTimeChanged <= @dueto ";
                    parameters.Add(new SqlParameter("@dueto", dueto.Value));
                }

                string whereClause = filter != "" ? $"WHERE {filter}" : "";

                // The price-period condition is appended with AND after a date filter or starts
                // the WHERE on its own. It keeps elements whose latest price row is in effect at
                // DateTimeAdded or has no end date. Because sip.DateTimeTo IS NULL is also true
                // when the LEFT JOINs match nothing, plans without elements still pass.
                if (whereClause != "")
                {
                    whereClause += "AND ((sip.DateTimeFrom <= tpe.DateTimeAdded AND sip.DateTimeTo >= tpe.DateTimeAdded AND sip.DateTimeToNotNull != sip.DateTimeTo) OR (sip.DateTimeFrom <= tpe.DateTimeAdded AND sip.DateTimeTo IS NULL AND sip.DateTimeToNotNull != sip.DateTimeTo) OR sip.DateTimeTo IS NULL)";
                }
                else
                {
                    whereClause = "WHERE ((sip.DateTimeFrom <= tpe.DateTimeAdded AND sip.DateTimeTo >= tpe.DateTimeAdded AND sip.DateTimeToNotNull != sip.DateTimeTo) OR (sip.DateTimeFrom <= tpe.DateTimeAdded AND sip.DateTimeTo IS NULL AND sip.DateTimeToNotNull != sip.DateTimeTo) OR sip.DateTimeTo IS NULL)";
                }

                // Получаем общее количество
                int total = _db.GetCount(
                    $"SELECT COUNT(DISTINCT tp.ID) FROM TreatmentPlans tp " +
                    $"LEFT JOIN TreatmentPlanElementRelations tpe ON tpe.ID_TreatmentPlans = tp.ID " +
                    $"LEFT JOIN ServiceItemPrices sipr ON sipr.ID = tpe.ID_ServicePrices " +
                    $"LEFT JOIN ServiceItemPrices sip ON sip.ID = (SELECT MAX(ID) FROM ServiceItemPrices WHERE ID_ServiceItems = sipr.ID_ServiceItems) " +
                    $"{whereClause}",
                    parameters.ToArray()
                );

                // Получаем данные с учётом пагинации
                string paginationClause = limit > 0
                    ? $" OFFSET {offset} ROWS FETCH NEXT {limit} ROWS ONLY"
                    : "";

                // The sip join takes the highest-ID price row for the same service item as the
                // element's stored price. Total is the sum of those prices, but if every joined
                // row lacks one it falls back to the sum of the pmin values read from the
                // element's XML Price column, and otherwise to 0. The fixed ORDER BY keeps pages
                // stable and is required by OFFSET/FETCH. Paging is applied only when limit is
                // greater than 0, and offset is ignored otherwise; for example, limit 20 with
                // offset 40 returns rows 41 to 60.
                string query = $@"SELECT tp.ID, tp.Name, tp.DateTimeCreated, tp.ActualFrom, tp.ID_Patients, tp.ID_staffs,
                                 COALESCE(SUM(sip.Price), SUM(e.Price.value('(/t1/pmin)[1]','DECIMAL')), 0) as Total,
                                 tp.DateTimeChanged
                                 FROM TreatmentPlans tp
                                 LEFT JOIN TreatmentPlanElementRelations tpe ON tpe.ID_TreatmentPlans = tp.ID
                                 LEFT JOIN ServiceItemPrices sipr ON sipr.ID = tpe.ID_ServicePrices
                                 LEFT JOIN ServiceItemPrices sip ON sip.ID = (SELECT MAX(ID) FROM ServiceItemPrices WHERE ID_ServiceItems = sipr.ID_ServiceItems)
                                 LEFT JOIN TreatmentPlanElements e ON e.ID = tpe.ID_TreatmentPlanElements
                                 {whereClause}
                                 GROUP BY tp.ID, tp.Name, tp.ID_Patients, tp.DateTimeChanged, tp.ID_staffs, tp.DateTimeCreated, tp.ActualFrom
                                 ORDER BY tp.ID_Patients ASC, tp.ID ASC{paginationClause}";

                // The count query above uses COUNT(DISTINCT tp.ID) because the joins yield one row
                // per element. This query collapses those rows with GROUP BY instead.
                var dt = _db.Query(query, parameters.ToArray());

                // An empty page still reports the full total, for example when offset points past
                // the last plan.
                if (dt.Rows.Count == 0)
                    return new TreatementPlanRecord.TreatementsList(total, Enumerable.Empty<TreatementPlanRecord>());

                // ToList runs the mapping here, inside the try, so conversion and lookup errors
                // are logged by the catch below.
                var rows = dt.AsEnumerable().Select(row =>
                {
                    // A NULL ID_staffs becomes 0, which skips the lookup and leaves DoctorName
                    // empty.
                    int doctorId = row.Field<int?>("ID_staffs") ?? 0;
                    string doctorName = "";

                    if (doctorId > 0)
                    {
                        // A new Staff is created for every row with a doctor. Any exception from
                        // the name lookup is swallowed, so the plan is still returned with an
                        // empty DoctorName.
                        try
                        {
                            var staff = new Staff(_db, _log);
                            doctorName = staff.GetStaffFullName(doctorId);
                        }
                        catch { }
                    }

                    // Field<int> and Field<DateTime> throw InvalidCastException on a database
                    // NULL, so ID, ID_Patients, DateTimeChanged and DateTimeCreated are expected
                    // to be non-null. A NULL Total maps to 0.
                    return new TreatementPlanRecord
                    {
                        ID = row.Field<int>("ID"),
                        PatientID = row.Field<int>("ID_Patients"),
                        DateTimeChanged = row.Field<DateTime>("DateTimeChanged"),
                        DateTimeCreated = row.Field<DateTime>("DateTimeCreated"),
                        ActualFrom = row.Field<DateTime?>("ActualFrom"),
                        Doctor = doctorId,
                        DoctorName = doctorName,
                        Name = row.Field<string>("Name") ?? string.Empty,
                        TotalPrice = row.Field<decimal?>("Total") ?? 0m
                    };
                }).ToList();

                return new TreatementPlanRecord.TreatementsList(total, rows);
            }
            catch (Exception ex)
            {
                // The failure is logged with the Logger's INFO type before being rethrown.
                _log.DoLog($"Ошибка получения планов лечения: {ex.Message}", Logger.Types.INFO);
                throw;
            }
        }

        /// <summary>
        /// Список планов лечения пациента для карты: план → этапы (по Order) → услуги с кодом.
        /// Считает либо услуги с этапом, либо без привязки к этапу.
        /// </summary>
        public List<CardTreatmentPlanRecord> GetCardPlansByPatient(int patientId)
        {
            // A non-positive ID returns an empty list without touching the database.
            if (patientId <= 0)
                return new List<CardTreatmentPlanRecord>();

            var plans = new List<CardTreatmentPlanRecord>();

            try
            {
                // 1) Планы
                var query = @"
                    SELECT ID, Name, DateTimeCreated, ActualFrom, ID_staffs
                    FROM [dbo].[TreatmentPlans]
                    WHERE ID_Patients = @patientId
                    ORDER BY DateTimeCreated DESC";

                var param = new SqlParameter("@patientId", SqlDbType.Int) { Value = patientId };
                var dt = _db.Query(query, new[] { param });

                // This early return also keeps the stage and service queries below from being
                // built with an empty "IN ()", which is not valid SQL.
                if (dt.Rows.Count == 0)
                    return plans;

                // The dictionary holds the same objects as plans, so stages and services attached
                // through it appear in the returned list, which keeps the DateTimeCreated DESC
                // order.
                var byId = new Dictionary<int, CardTreatmentPlanRecord>();

                foreach (DataRow row in dt.Rows)
                {
                    var plan = new CardTreatmentPlanRecord
                    {
                        ID = row.Field<int>("ID"),
                        Name = row.Field<string>("Name") ?? string.Empty,
                        DateTimeCreated = row.Field<DateTime?>("DateTimeCreated"),
                        ActualFrom = row.Field<DateTime?>("ActualFrom"),
                        DoctorID = row.Field<int?>("ID_staffs") ?? 0
                    };

                    plans.Add(plan);
                    // The indexer is used rather than Add, so a repeated ID replaces the earlier
                    // entry instead of throwing.
                    byId[plan.ID] = plan;
                }

                // The keys are integers read from the database, so the text is only digits and
                // commas, for example "12,15,40". It is interpolated directly into the IN lists.
                var idsCsv = string.Join(",", byId.Keys);

                // 2) Этапы (для всех планов разом)
                AttachPlanStages(idsCsv, byId);

                // 3) Услуги — с разрешением цены и названия (код + название)
                AttachPlanServices(idsCsv, byId);

                return plans;
            }
            catch (Exception ex)
            {
                _log.DoLog($"Ошибка получения планов лечения пациента {patientId}: {ex.Message}", Logger.Types.INFO);
                throw;
            }
        }

        /// <summary>
        /// Loads the stages of all plans in one query. Each stage total sums the latest price row
        /// whose DateTimeFrom is not later than the element's DateTimeAdded, or is NULL. If no such
        /// price exists, it falls back to the XML pmin sum, and a NULL total becomes 0.
        /// </summary>
        private void AttachPlanStages(string ids, Dictionary<int, CardTreatmentPlanRecord> byId)
        {
            var stagesQuery = $@"
                SELECT
                    tps.ID_TreatmentPlans as PlanID,
                    tps.ID as StageID,
                    tps.Name as StageName,
                    tps.[Order] as StageOrder,
                    CASE
                        WHEN SUM(sip.Price) IS NULL THEN SUM(e.Price.value('(/t1/pmin)[1]', 'DECIMAL'))
                        ELSE SUM(sip.Price)
                    END as StageTotal
                FROM [dbo].[TreatmentPlanStages] tps
                LEFT JOIN [dbo].[TreatmentPlanElementRelations] tpe ON tpe.ID_TreatmentPlanStages = tps.ID
                LEFT JOIN [dbo].[ServiceItemPrices] sipr ON sipr.ID = tpe.ID_ServicePrices
                LEFT JOIN [dbo].[ServiceItemPrices] sip ON sip.ID = (
                    SELECT MAX(ID) FROM [dbo].[ServiceItemPrices]
                    WHERE ID_ServiceItems = sipr.ID_ServiceItems
                    AND (DateTimeFrom <= tpe.DateTimeAdded OR DateTimeFrom IS NULL)
                )
                LEFT JOIN [dbo].[TreatmentPlanElements] e ON e.ID = tpe.ID_TreatmentPlanElements
                WHERE tps.ID_TreatmentPlans IN ({ids})
                GROUP BY tps.ID_TreatmentPlans, tps.ID, tps.Name, tps.[Order]
                ORDER BY tps.ID_TreatmentPlans, tps.[Order]";

            // Rows come ordered by plan and then by Order, so each plan's Stages list ends up
            // sorted by Order.
            var stagesDt = _db.Query(stagesQuery);
            foreach (DataRow row in stagesDt.Rows)
            {
                int planId = row.Field<int>("PlanID");
                // Rows for plans that are not in the dictionary are skipped.
                if (!byId.TryGetValue(planId, out var plan)) continue;

                var stage = new CardPlanStageRecord
                {
                    ID = row.Field<int>("StageID"),
                    Name = row.Field<string>("StageName") ?? string.Empty,
                    Order = row.Field<int?>("StageOrder") ?? 0,
                    StageTotal = row.Field<decimal?>("StageTotal") ?? 0m
                };
                plan.Stages.Add(stage);
                // The plan total starts as the sum of its stage totals. Unstaged services are
                // added later, so stages of 1000 and 2500 plus one unstaged service of 300 give
                // 3800.
                plan.TotalPrice += stage.StageTotal;
            }
        }

        /// <summary>
        /// Runs two queries that differ only in whether ID_TreatmentPlanStages is set. Staged
        /// services are only listed under their stage, because their prices are already counted in
        /// the stage totals. Unstaged services are listed on the plan and added to its TotalPrice.
        /// </summary>
        private void AttachPlanServices(string ids, Dictionary<int, CardTreatmentPlanRecord> byId)
        {
            // услуги с этапом — именно по ним и идёт группировка этапов
            var withStageQuery = $@"
                SELECT
                    tpe.ID_TreatmentPlans as PlanID,
                    tpe.ID_TreatmentPlanStages as StageID,
                    CASE WHEN(si.ID IS NOT NULL) THEN si.ID ELSE 0 END as ID,
                    CASE WHEN(sic.CODE IS NOT NULL) THEN CONCAT(sic.CODE, ' ', si.Name) ELSE e.Name END as Service,
                    tpe.TeethLong,
                    CASE WHEN sp.Price IS NULL THEN e.Price.value('(/t1/pmin)[1]', 'DECIMAL') ELSE sp.Price END as Total,
                    1 as QTY
                FROM [dbo].[TreatmentPlanElementRelations] tpe
                LEFT JOIN [dbo].[ServiceItemContents] sic ON tpe.ID_ServiceCodes = sic.ID
                LEFT JOIN [dbo].[ServiceItems] si ON sic.ID_ServiceItems = si.ID
                LEFT JOIN [dbo].[ServiceItemPrices] sipr ON sipr.ID = tpe.ID_ServicePrices
                LEFT JOIN [dbo].[ServiceItemPrices] sp ON sp.ID = (
                    SELECT MAX(ID) FROM [dbo].[ServiceItemPrices] WHERE ID_ServiceItems = sipr.ID_ServiceItems
                )
                LEFT JOIN [dbo].[TreatmentPlanElements] e ON e.ID = tpe.ID_TreatmentPlanElements
                WHERE tpe.ID_TreatmentPlans IN ({ids})
                  AND ((sp.DateTimeFrom <= tpe.DateTimeAdded AND sp.DateTimeTo >= tpe.DateTimeAdded)
                    OR (sp.DateTimeFrom <= tpe.DateTimeAdded AND sp.DateTimeTo IS NULL)
                    OR sp.DateTimeTo IS NULL) AND tpe.ID_TreatmentPlanStages IS NOT NULL ORDER BY sic.CODE";

            // Services come ordered by code, so each stage lists them in code order.
            foreach (DataRow row in _db.Query(withStageQuery).Rows)
            {
                if (!byId.TryGetValue(row.Field<int>("PlanID"), out var plan)) continue;
                // Stages are searched linearly for each row. If no stage matches, the
                // null-conditional call drops the service silently.
                var stage = plan.Stages.FirstOrDefault(s => s.ID == row.Field<int>("StageID"));
                stage?.Services.Add(MapCardPlanService(row));
            }

            // услуги без этапа — добавляются в общую сумму плана
            var withoutStageQuery = $@"
                SELECT
                    tpe.ID_TreatmentPlans as PlanID,
                    tpe.ID_TreatmentPlanStages as StageID,
                    CASE WHEN(si.ID IS NOT NULL) THEN si.ID ELSE 0 END as ID,
                    CASE WHEN(sic.CODE IS NOT NULL) THEN CONCAT(sic.CODE, ' ', si.Name) ELSE e.Name END as Service,
                    tpe.TeethLong,
                    CASE WHEN sp.Price IS NULL THEN e.Price.value('(/t1/pmin)[1]', 'DECIMAL') ELSE sp.Price END as Total,
                    1 as QTY
                FROM [dbo].[TreatmentPlanElementRelations] tpe
                LEFT JOIN [dbo].[ServiceItemContents] sic ON tpe.ID_ServiceCodes = sic.ID
                LEFT JOIN [dbo].[ServiceItems] si ON sic.ID_ServiceItems = si.ID
                LEFT JOIN [dbo].[ServiceItemPrices] sipr ON sipr.ID = tpe.ID_ServicePrices
                LEFT JOIN [dbo].[ServiceItemPrices] sp ON sp.ID = (
                    SELECT MAX(ID) FROM [dbo].[ServiceItemPrices] WHERE ID_ServiceItems = sipr.ID_ServiceItems
                )
                LEFT JOIN [dbo].[TreatmentPlanElements] e ON e.ID = tpe.ID_TreatmentPlanElements
                WHERE tpe.ID_TreatmentPlans IN ({ids})
                  AND ((sp.DateTimeFrom <= tpe.DateTimeAdded AND sp.DateTimeTo >= tpe.DateTimeAdded)
                    OR (sp.DateTimeFrom <= tpe.DateTimeAdded AND sp.DateTimeTo IS NULL)
                    OR sp.DateTimeTo IS NULL) AND tpe.ID_TreatmentPlanStages IS NULL ORDER BY sic.CODE";

            // Unstaged services use the same price and name rules as staged ones: the code plus
            // the item name when a code exists, otherwise the element's name.
            foreach (DataRow row in _db.Query(withoutStageQuery).Rows)
            {
                if (!byId.TryGetValue(row.Field<int>("PlanID"), out var plan)) continue;

                var service = MapCardPlanService(row);
                plan.Services.Add(service);
                // This must come after AttachPlanStages has set the stage-based total, because it
                // adds to that value rather than replacing it.
                plan.TotalPrice += service.Price;
            }
        }

        /// <summary>
        /// Shared by both service queries. QTY is always the literal 1 there, so Qty is 1 for every
        /// card service, and ServiceID is 0 when the relation has no service item.
        /// </summary>
        private static CardPlanServiceRecord MapCardPlanService(DataRow row)
        {
            return new CardPlanServiceRecord
            {
                ServiceID = row.Field<int>("ID"),
                Name = row.Field<string>("Service") ?? string.Empty,
                Price = row.Field<decimal?>("Total") ?? 0m,
                Qty = row.Field<int?>("QTY") ?? 0,
                Teeth = row.Field<long?>("TeethLong") ?? 0
            };
        }

        /// <summary>
        /// Получение элементов плана лечения по ID плана.
        /// </summary>
        public IEnumerable<TPService> GetElementsById(int id)
        {
            // Unlike GetList, the Select below is lazy, so the row conversions run when the caller
            // enumerates the result and not inside this try.
            try
            {
                // The SQL type of the parameter is inferred from the int value.
                var param = new SqlParameter("@id", id);
                // Rows are grouped by code, service names, tooth mask and item ID, so identical
                // services on the same teeth collapse into one row. For example, two relations
                // with the same code and TeethLong give QTY 2, and Total is the sum of both
                // matched prices. The price join takes every price row of the item, and the WHERE
                // keeps those in effect at DateTimeAdded or without an end date. The XML pmin sum
                // is used when none has a price.
                var query = @"SELECT 
                                CASE WHEN(si.ID IS NOT NULL) 
                                    THEN si.ID 
                                    ELSE 0 
                                END as ID, 
                                CASE WHEN(sic.CODE IS NOT NULL) 
                                    THEN CONCAT(sic.CODE, ' ', si.Name) 
                                    ELSE e.Name 
                                END as Service, 
                                tpe.TeethLong, 
                                CASE WHEN SUM(sp.Price) is NULL 
                                    THEN SUM(e.Price.value('(/t1/pmin)[1]', 'DECIMAL')) 
                                ELSE SUM(sp.Price) 
                                END as Total, 
                                CASE WHEN(sic.CODE IS NOT NULL) 
                                    THEN COUNT(sic.CODE) 
                                    ELSE COUNT(e.NAME) 
                                END as QTY 
                                FROM TreatmentPlanElementRelations as tpe 
                                LEFT JOIN ServiceItemContents sic ON tpe.ID_ServiceCodes = sic.ID 
                                LEFT JOIN ServiceItems si ON sic.ID_ServiceItems = si.ID 
                                LEFT JOIN ServiceItemPrices sp ON sp.ID_ServiceItems = si.ID 
                                LEFT JOIN TreatmentPlanElements e ON e.ID=tpe.ID_TreatmentPlanElements 
                                WHERE tpe.ID_TreatmentPlans = @id 
                                AND ((sp.DateTimeFrom <= tpe.DateTimeAdded AND sp.DateTimeTo >= tpe.DateTimeAdded AND sp.DateTimeToNotNull!=sp.DateTimeTo) 
                                     OR(sp.DateTimeFrom <= tpe.DateTimeAdded AND sp.DateTimeTo IS NULL AND sp.DateTimeToNotNull!=sp.DateTimeTo) 
                                     OR sp.DateTimeTo is NULL) 
                                GROUP BY tpe.ID_ServiceCodes,sic.CODE,si.NAME,e.NAME,tpe.TeethLong,si.ID 
                                ORDER BY sic.CODE";

                var dt = _db.Query(query, new SqlParameter[] { param });

                return dt.AsEnumerable().Select(row => new TPService
                {
                    ServiceID = row.Field<int>("ID"),
                    Name = row.Field<string>("Service") ?? string.Empty,
                    Teeth = row.Field<long?>("TeethLong") ?? 0,
                    Price = row.Field<decimal?>("Total") ?? 0m,
                    qty = row.Field<int?>("QTY") ?? 0
                });
            }
            catch (Exception ex)
            {
                // The plan ID is included in the log message before the exception is rethrown.
                _log.DoLog($"Ошибка получения элементов плана лечения по ID {id}: {ex.Message}", Logger.Types.INFO);
                throw;
            }
        }
    }
}
