/*
 * Loads order data for display and totals. GetOrderServices turns each service line of one order
 * into an OrderServiceRecord, with the line total already computed in SQL. GetPatientPaidAmount
 * sums a patient's order-linked payments from a given date onward. Both methods share the injected
 * Database and Logger. On failure, each logs the message and rethrows.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using PriteNix.ident.Models;

namespace PriteNix.ident
{
    public class OrderService
    {
        /// <summary>
        /// TotalPrice is Price × CountService minus DiscountSum, where a NULL discount counts as 0,
        /// cast to DECIMAL(18, 2); e.g. price 1500, count 2, discount 200 gives 2800.00.
        /// </summary>
        private const string OrderServicesSql = @"SELECT si.ID, o.CountService, o.DiscountSum, o.TeethLong, s.Price, si.Name, sc.Code as [Code], 
                                    CAST((s.Price * o.CountService) - (CASE WHEN o.DiscountSum IS NULL THEN 0 ELSE o.DiscountSum END) AS DECIMAL(18, 2)) as TotalPrice 
                                    FROM OrderServiceRelation o 
                                    INNER JOIN ServiceItemPrices s ON s.ID = o.ID_ServicePrices 
                                    INNER JOIN ServiceItemContents sc ON o.ID_ServiceCodes = sc.ID 
                                    INNER JOIN ServiceItems si ON sc.ID_ServiceItems = si.ID 
                                    WHERE ID_Orders = @orderId";

        private readonly Database _db;
        private readonly Logger _log;

        public OrderService(Database db, Logger log)
        {
            _db = db ?? throw new ArgumentNullException(nameof(db));
            _log = log ?? throw new ArgumentNullException(nameof(log));
        }

        /// <summary>
        /// Получает все услуги по заказу.
        /// Запрос: SELECT si.ID, o.CountService, o.DiscountSum, o.TeethLong, s.Price, si.Name, sc.Code
        ///         FROM OrderServiceRelation o 
        ///         INNER JOIN ServiceItemPrices s ON s.ID = o.ID_ServicePrices 
        ///         INNER JOIN ServiceItemContents sc ON o.ID_ServiceCodes = sc.ID 
        ///         INNER JOIN ServiceItems si ON sc.ID_ServiceItems = si.ID 
        ///         WHERE ID_Orders = @orderId
        /// </summary>
        /// <param name="id">ID заказа</param>
        /// <returns>Список записей услуг заказа OrderServiceRecord</returns>
        public List<OrderServiceRecord> GetOrderServices(int id)
        {
            _log.DoLog($"Получение услуг по заказу ID: {id}", Logger.Types.INFO);

            try
            {
                // The order id is passed as a parameter rather than spliced into the SQL text; its
                // SQL type is inferred from the int value.
                SqlParameter[] parameters = 
                {
                    new SqlParameter("@orderId", id)
                }; var dt = _db.Query(OrderServicesSql, parameters);

                // No matching lines yields an empty list, not null, so callers can iterate the
                // result without a check.
                if (dt.Rows.Count == 0)
                {
                    _log.DoLog($"Услуги для заказа {id} не найдены.", Logger.Types.INFO);
                    return new List<OrderServiceRecord>();
                }

                _log.DoLog("Получены записи по услугам заказа", Logger.Types.INFO);

                // A NULL Price or DiscountSum becomes 0 and a NULL Name becomes an empty string;
                // CountService, TeethLong and TotalPrice are read as non-nullable values.
                var result = dt.AsEnumerable().Select(row => new OrderServiceRecord
                {
                    ID = row.Field<int>("ID"),
                    Name = row.Field<string>("Name") ?? string.Empty,
                    Count = row.Field<int>("CountService"),
                    Price = row.Field<decimal?>("Price") ?? 0,
                    Discount = row.Field<decimal?>("DiscountSum") ?? 0,
                    Code = row.Table.Columns.Contains("Code") ? row.Field<string>("Code") : null,
                    TeethLong = row.Field<long>("TeethLong"),
                    TotalPrice = row.Field<decimal>("TotalPrice")
                }).ToList();
                return result;
            }
            catch (Exception ex)
            {
                _log.DoLog($"Ошибка при получении услуг заказа {id}: {ex.Message}", Logger.Types.INFO);
                // The bare throw rethrows the original exception with its stack trace, so the
                // failure still reaches the caller after being logged.
                throw;
            }
        }

        /// <summary>
        /// Получает сумму оплат пациента с даты врачебного плана
        /// </summary>
        /// <param name="patientId">ID пациента</param>
        /// <param name="treatmentPlanDate">Дата врачебного плана</param>
        /// <returns>Сумма оплат</returns>
        public decimal GetPatientPaidAmount(int patientId, DateTime treatmentPlanDate)
        {
            _log.DoLog($"Получение суммы оплат пациента ID: {patientId} с {treatmentPlanDate}", Logger.Types.INFO);

            // Only payments joined to one of the patient's orders are counted. The >= comparison
            // includes a payment made exactly at treatmentPlanDate. ISNULL turns the sum over zero
            // matching rows into 0 instead of NULL.
            const string sql = @"SELECT ISNULL(SUM(p.Sum), 0) as PaidAmount 
                                 FROM Payments p
                                 INNER JOIN Orders o ON p.ID_Orders = o.ID
                                 WHERE o.ID_Patients = @patientId 
                                 AND p.DateTime >= @treatmentPlanDate";

            try
            {
                SqlParameter[] parameters = 
                {
                    new SqlParameter("@patientId", patientId),
                    new SqlParameter("@treatmentPlanDate", treatmentPlanDate)
                }; var dt = _db.Query(sql, parameters);

                // An aggregate without GROUP BY returns exactly one row, so this reads that row;
                // the null fallback covers a NULL value in it.
                if (dt.Rows.Count > 0)
                {
                    return dt.Rows[0].Field<decimal?>("PaidAmount") ?? 0;
                }

                return 0;
            }
            catch (Exception ex)
            {
                _log.DoLog($"Ошибка при получении суммы оплат пациента {patientId}: {ex.Message}", Logger.Types.INFO);
                throw;
            }
        }
    }
}
