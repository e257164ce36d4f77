using Microsoft.Data.SqlClient;
using System.Data;

namespace PriteNix.ident
{
    /// <summary>
    /// Разнесение оплат пациента по конкретным заказам.
    ///
    /// Данные НЕ трогаем. Читаем сырые Orders + OrderServiceRelation +
    /// PaymentsIn + TransferPatientMoneyOperations + InitialBalance пациента и эмулируем
    /// списание хронологически. Всё чисто в памяти.
    ///
    /// Алгоритм:
    ///   - каждый платёж (вместе с остатком предыдущих) идёт на долги заказов,
    ///     оформленных не позже даты платежа
    ///   - RatioSpendMoney распределяет сумму пропорционально долгу каждого направления
    ///     с ограничением: не больше долга направления и не больше остатка суммы
    ///   - нераспределённый остаток переносится на следующий платёж
    ///
    /// Все суммы денег округляются до копеек, функция SqlRoundToCents компенсирует дрейф
    /// при пропорциональном распределении.
    ///
    /// Возвращает карту ID_Orders -> Paid только для заказов с ненулевым распределённым Paid.
    /// </summary>
    public class OrderPayments
    {
        private readonly Database _db;
        private readonly Logger _log;

        public OrderPayments(Database db, Logger log)
        {
            _db = db ?? throw new ArgumentNullException(nameof(db));
            _log = log ?? throw new ArgumentNullException(nameof(log));
        }

        /// <summary>
        /// Returns order id mapped to the total Paid for this patient. A zero or negative
        /// patientId, no orders with debt, or no money movements give an empty map. Money is spent
        /// only on orders dated on or before it, so money dated before the first order waits as
        /// surplus.
        /// </summary>
        public Dictionary<int, decimal> GetPaidByOrder(int patientId)
        {
            var result = new Dictionary<int, decimal>();
            if (patientId <= 0) return result;

            // Any failure is only logged at INFO level. The caller then gets the map as filled so
            // far, which stays empty unless the final totals loop had started.
            try
            {
                var orders = LoadOrders(patientId);
                if (orders.Count == 0) return result;

                var payments = LoadPayments(patientId);
                if (payments.Count == 0) return result;

                // Хронологически по дате, внутри одной даты — по порядку.
                orders.Sort((a, b) =>
                {
                    int c = a.DateTimeOrder.CompareTo(b.DateTimeOrder);
                    return c != 0 ? c : a.OrderId.CompareTo(b.OrderId);
                });
                payments.Sort((a, b) =>
                {
                    int c = a.Date.CompareTo(b.Date);
                    // Seq breaks ties on equal timestamps in load order, so PaymentsIn rows come
                    // before transfers made at the same moment.
                    return c != 0 ? c : a.Seq.CompareTo(b.Seq);
                });

                decimal surplus = 0m;
                foreach (var p in payments)
                {
                    // Leftover from earlier payments joins this one. A negative amount, such as an
                    // outgoing transfer, first eats into that leftover. If the total is zero or
                    // below, it is dropped and the carry restarts from zero. Example: surplus 50
                    // and a transfer of -80 give -30, which is skipped, and the next payment
                    // starts with no carry.
                    decimal remaining = p.Amount + surplus;
                    surplus = 0m;
                    if (remaining <= 0m) continue;

                    var debtDirs = new List<(OrderDebt Order, int Direction)>();
                    foreach (var o in orders)
                    {
                        // The break holds only because orders are sorted by date above. This order
                        // and every later one get nothing from this payment.
                        if (o.DateTimeOrder > p.Date) break;
                        foreach (var kv in o.DebtByDirection)
                        {
                            // Debt already reflects earlier payments, so directions that are
                            // already closed drop out and the ratio is taken over what is still
                            // owed.
                            if (kv.Value.Debt > 0m) debtDirs.Add((o, kv.Key));
                        }
                    }

                    if (debtDirs.Count == 0)
                    {
                        // Nothing is owed on orders up to this date, so the whole amount carries
                        // to the next payment.
                        surplus = remaining;
                        continue;
                    }

                    remaining = RatioSpendMoney(debtDirs, remaining);
                    if (remaining > 0m) surplus = remaining;
                }

                // Paid is summed over directions, and orders that received nothing are left out of
                // the map.
                foreach (var o in orders)
                {
                    decimal sum = 0m;
                    foreach (var kv in o.DebtByDirection) sum += kv.Value.Paid;
                    if (sum > 0m) result[o.OrderId] = sum;
                }
            }
            catch (Exception ex)
            {
                _log.DoLog($"Разнесение оплат пациента {patientId} пропущено: {ex.Message}", Logger.Types.INFO);
            }

            return result;
        }

        // ========================= ЗАГРУЗКА ДАННЫХ =========================

        /// <summary>
        /// Сумма к оплате по позициям НЕ-возвратных и НЕ-гарантийных позиций заказов, направление = ID_ServiceGroups.
        /// Позиции по компаниям (ID_Companies IS NOT NULL) исключаются.
        /// Затем вычитаются возвраты по заказу из Returns (они хранятся суммарно на заказ).
        /// Возвращаются только заказы, у которых осталось что оплачивать.
        /// </summary>
        private List<OrderDebt> LoadOrders(int patientId)
        {
            const string sql = @"
                SELECT o.[ID] as OrderId, o.[DateTimeOrder], o.[ID_Staffs] as StaffId,
                       sic.[ID_ServiceGroups] as Direction,
                       osr.[CountService], sip.[Price],
                       ISNULL(osr.[DiscountSum], 0) as DiscountSum,
                       osr.[IsWarranty],
                       CASE WHEN osr.[ID_Companies] IS NULL THEN 0 ELSE 1 END as HasCompany,
                       CASE WHEN osr.[ID_Returns] IS NULL THEN 0 ELSE 1 END as IsReturned
                FROM [dbo].[Orders] o
                INNER JOIN [dbo].[OrderServiceRelation] osr ON osr.[ID_Orders] = o.[ID]
                INNER JOIN [dbo].[ServiceItemPrices] sip ON sip.[ID] = osr.[ID_ServicePrices]
                INNER JOIN [dbo].[ServiceItemContents] sic ON sic.[ID] = osr.[ID_ServiceCodes]
                WHERE o.[ID_Patients] = @patientId";

            var dt = _db.Query(sql, new SqlParameter("@patientId", SqlDbType.Int) { Value = patientId });
            var byOrder = new Dictionary<int, OrderDebt>();
            foreach (DataRow r in dt.Rows)
            {
                int oid = r.Field<int>("OrderId");
                // The order is created from its first row even if that row is skipped below. An
                // order with only warranty, returned or company lines therefore exists with no
                // directions and is dropped by the final filter.
                if (!byOrder.TryGetValue(oid, out var o))
                {
                    o = new OrderDebt
                    {
                        OrderId = oid,
                        DateTimeOrder = r.Field<DateTime>("DateTimeOrder"),
                        StaffId = r.Field<int>("StaffId")
                    };
                    byOrder[oid] = o;
                }
                if (r.Field<bool>("IsWarranty")) continue;
                if (r.Field<int>("IsReturned") != 0) continue;
                if (r.Field<int>("HasCompany") != 0) continue;
                int count = r.Field<int>("CountService");
                decimal price = r.Field<decimal>("Price");
                decimal discount = r.Field<decimal?>("DiscountSum") ?? 0m;
                // Example: 3 × 1500.00 − 200.00 = 4300.00. Zero or negative lines add nothing to
                // the direction.
                decimal toPay = (count * price) - discount;
                if (toPay <= 0m) continue;
                int dir = r.Field<int>("Direction");
                if (!o.DebtByDirection.TryGetValue(dir, out var d))
                {
                    d = new DirectionDebt();
                    o.DebtByDirection[dir] = d;
                }
                d.ToPay += toPay;
            }

            // Возвраты уменьшают ToPay направлений заказа, начиная с самого крупного.
            var drRet = _db.Query(@"
                SELECT r.[ID_Orders] as OrderId, SUM(r.[Amount]) as RetSum
                FROM [dbo].[Returns] r
                INNER JOIN [dbo].[Orders] o ON o.[ID] = r.[ID_Orders]
                WHERE o.[ID_Patients] = @patientId
                GROUP BY r.[ID_Orders]",
                new SqlParameter("@patientId", SqlDbType.Int) { Value = patientId });
            foreach (DataRow r in drRet.Rows)
            {
                int oid = r.Field<int>("OrderId");
                // Returns for orders not loaded above are ignored.
                if (!byOrder.TryGetValue(oid, out var o)) continue;
                decimal remaining = r.Field<decimal?>("RetSum") ?? 0m;
                if (remaining <= 0m) continue;
                // Each direction loses at most its own ToPay, and any return above the order total
                // is dropped. Example: ToPay 700 and 300 with a return of 800 become 0 and 200.
                foreach (var kv in o.DebtByDirection.OrderByDescending(x => x.Value.ToPay))
                {
                    if (remaining <= 0m) break;
                    decimal x = Math.Min(kv.Value.ToPay, remaining);
                    kv.Value.ToPay -= x;
                    remaining -= x;
                }
            }
            // Only orders with something left to pay take part in the allocation.
            return byOrder.Values.Where(o => o.DebtByDirection.Values.Any(d => d.ToPay > 0m)).ToList();
        }

        /// <summary>
        /// Возвращает список (дата, платёж) — все ненулевые движения денег пациента:
        /// оплаты из PaymentsIn, начальный остаток и переводы между пациентами.
        /// Отрицательные суммы тоже попадают в список.
        /// </summary>
        private List<PatientPayment> LoadPayments(int patientId)
        {
            var list = new List<PatientPayment>();
            // Seq numbers rows in load order: PaymentsIn first, then the initial balance, then
            // transfers.
            int seq = 0;

            var drPi = _db.Query(@"
                SELECT [DateTimePayment] as D, [Payment] as P
                FROM [dbo].[PaymentsIn]
                WHERE [ID_Patients] = @patientId
                ORDER BY [DateTimePayment], [ID]",
                new SqlParameter("@patientId", SqlDbType.Int) { Value = patientId });
            foreach (DataRow r in drPi.Rows)
            {
                decimal p = r.Field<decimal?>("P") ?? 0m;
                // Zero rows are dropped, while negative rows are kept and reduce the carried
                // amount.
                if (p == 0m) continue;
                list.Add(new PatientPayment { Date = r.Field<DateTime>("D"), Seq = seq++, Amount = p });
            }

            // InitialBalance — начальный остаток пациента.
            // Кладём с датой DateTime.MinValue (раньше всех настоящих), чтобы он
            // шёл первым, до всех оплат пациента.
            var drIb = _db.Query(@"
                SELECT pt.[InitialBalance]
                FROM [dbo].[Patients] pt
                WHERE pt.[ID_Persons] = @patientId",
                new SqlParameter("@patientId", SqlDbType.Int) { Value = patientId });
            foreach (DataRow r in drIb.Rows)
            {
                decimal ib = r.Field<decimal?>("InitialBalance") ?? 0m;
                if (ib == 0m) continue;
                list.Add(new PatientPayment { Date = DateTime.MinValue, Seq = seq++, Amount = ib });
            }

            // Переводы денег между пациентами (TransferPatientMoneyOperations).
            // ID_PatientsTransferTo -> +Payment, ID_PatientsTransferFrom -> -Payment.
            var drTr = _db.Query(@"
                SELECT [DateTimePayment] as D,
                       CASE WHEN [ID_PatientsTransferTo] = @patientId
                            THEN [Payment] ELSE -[Payment] END as P
                FROM [dbo].[TransferPatientMoneyOperations]
                WHERE [ID_PatientsTransferTo] = @patientId
                   OR [ID_PatientsTransferFrom] = @patientId
                ORDER BY [DateTimePayment], [ID]",
                new SqlParameter("@patientId", SqlDbType.Int) { Value = patientId });
            foreach (DataRow r in drTr.Rows)
            {
                decimal p = r.Field<decimal?>("P") ?? 0m;
                if (p == 0m) continue;
                list.Add(new PatientPayment { Date = r.Field<DateTime>("D"), Seq = seq++, Amount = p });
            }

            return list;
        }

        // ========================= РАЗНЕСЕНИЕ =========================

        /// <summary>
        /// Распределяет сумму по направлениям пропорционально их долгу, с округлением до копеек.
        /// Возвращает ОСТАТОК (то, что не пошло в распределение).
        /// </summary>
        private static decimal RatioSpendMoney(
            List<(OrderDebt Order, int Direction)> debtDirs, decimal amount)
        {
            decimal rest = amount;
            decimal totalDebt = 0m;
            foreach (var (order, direction) in debtDirs)
            {
                totalDebt += order.DebtByDirection[direction].Debt;
            }
            // With no positive total debt, nothing is spent and the full amount is returned.
            if (totalDebt <= 0m) return rest;

            // Если сумма платежа >= суммы всех долгов, просто закрываем долги целиком.
            if (rest >= totalDebt)
            {
                foreach (var (order, direction) in debtDirs)
                {
                    var dir = order.DebtByDirection[direction];
                    rest -= dir.Debt;
                    dir.Paid += dir.Debt;
                }
                return rest;
            }

            // Worked example: 10.00 over three debts of 5.00 gives each part as 3.333…
            decimal executed = 0m;
            foreach (var (order, direction) in debtDirs)
            {
                var dir = order.DebtByDirection[direction];
                decimal part = amount * dir.Debt / totalDebt;
                // Rounding the running total and taking differences makes the cents add up to the
                // rounded amount. For the example: 3.33, then 6.67 − 3.33 = 3.34, then 10.00 −
                // 6.67 = 3.33, totalling 10.00. Rounding each part alone would give 9.99.
                decimal subtract = SqlRoundToCents(executed + part) - SqlRoundToCents(executed);
                executed += part; // внутренний накопитель НЕ округляем
                // The share is capped by the direction's debt and by what is left, so Paid never
                // exceeds ToPay and the returned remainder never goes below zero.
                decimal applied = Math.Min(subtract, Math.Min(dir.Debt, rest));
                if (applied > 0m)
                {
                    dir.Paid += applied;
                    rest -= applied;
                }
            }
            return rest;
        }

        private static decimal SqlRoundToCents(decimal value)
        {
            // AwayFromZero matches SQL Server ROUND: 2.345 becomes 2.35, where the default
            // banker's rounding gives 2.34.
            return Math.Round(value, 2, MidpointRounding.AwayFromZero);
        }

        private sealed class OrderDebt
        {
            public int OrderId;
            public DateTime DateTimeOrder;
            public int StaffId;
            public Dictionary<int, DirectionDebt> DebtByDirection = new();
        }

        private sealed class DirectionDebt
        {
            public decimal ToPay;
            public decimal Paid;
            /// <summary>
            /// Debt is derived, so every raise of Paid lowers it at once for later payments in the
            /// same pass.
            /// </summary>
            public decimal Debt => ToPay - Paid;
        }

        private sealed class PatientPayment
        {
            public DateTime Date;
            public int Seq;
            public decimal Amount;
        }
    }
}
