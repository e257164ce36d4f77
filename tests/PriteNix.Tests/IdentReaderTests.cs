/*
 * Checks the IDENT readers for staff, armchairs, services, service folders, treatment plans, order
 * lines, payments and branches against rows seeded in PostgreSQL and read back over SqlClient. The
 * Clinic fixture seeds one database shared by most tests. It holds expired and current price and
 * placement rows, archived and unplaced folders, two treatment plans priced in different ways, and
 * two orders with payments. The second payment case and the branch test build their own IdentDb,
 * since they need other rows or alter the schema.
 */
using PriteNix.ident;

namespace PriteNix.Tests;

/// <summary>The program's IDENT readers, through SqlClient and the IDENT stand-in, on rows put into PostgreSQL.</summary>
public class IdentReaderTests : IClassFixture<IdentReaderTests.Clinic>
{
    public sealed class Clinic : IDisposable
    {
        public IdentDb Db { get; } = new();

        public Clinic()
        {
            // The rows set up one edge case per reader. Armchair names are padded, differ only in
            // case, or are blank. Service 1 has a price that ended in 2025 next to a current one,
            // plus an ended placement alongside a current one in folder 7. Service 2 was placed
            // only until 2020, and some folder placements have ended.
            Db.Exec("""
                INSERT INTO Persons (ID, Surname, Name, Patronymic, Email, MobilePhone, Sex, Birthday) VALUES
                    (1, 'Петров', 'Пётр', 'Петрович', 'doc@clinic.ru', '+79990000001', 1, '1975-03-04'),
                    (2, 'Сидорова', 'Анна', NULL, NULL, NULL, 2, NULL),
                    (10, 'Пациентов', 'Павел', NULL, NULL, NULL, 1, NULL);
                INSERT INTO Staffs (ID, ID_Persons) VALUES (1, 1), (2, 2);
                INSERT INTO Patients (ID_Persons, InitialBalance) VALUES (10, 0);
                INSERT INTO Armchairs (ID, ID_OwnCompanies, Name) VALUES (1, 1, ' Кресло 1 '), (2, 1, 'кресло 1'), (3, 1, 'Кресло 2'), (4, 1, '  ');
                INSERT INTO ServicePriceGroups (ID, Name) VALUES (1, 'Основной');
                INSERT INTO ServiceItems (ID, Name, DateTimeChanged) VALUES (1, 'Пломба', '2026-01-01'), (2, 'Чистка', '2026-06-01');
                INSERT INTO ServiceItemPrices (ID, ID_ServiceItems, ID_ServicePriceGroups, Price, DateTimeFrom, DateTimeTo) VALUES
                    (1, 1, 1, 1000, '2025-01-01', '2025-12-31'),
                    (2, 1, 1, 1500, '2026-01-01', NULL),
                    (3, 2, 1, 3000, '2025-01-01', NULL);
                INSERT INTO ServiceItemContents (ID, ID_ServiceItems, Code, ID_ServiceGroups, DateTimeTo) VALUES
                    (1, 1, 'A01', 5, '2025-01-01'), (2, 1, 'A02', 7, NULL), (3, 2, 'B01', 8, '2020-01-01');
                INSERT INTO Orders (ID, ID_Receptions, ID_Patients, ID_Staffs, DateTimeOrder) VALUES
                    (1, NULL, 10, 1, '2026-02-01'), (2, NULL, 10, 1, '2026-03-01');
                INSERT INTO OrderServiceRelation (ID, ID_Orders, ID_ServicePrices, ID_ServiceCodes, CountService, DiscountSum, TeethLong) VALUES
                    (1, 1, 2, 2, 2, 500, 12), (2, 2, 3, 3, 1, NULL, 0);
                INSERT INTO Payments (ID, ID_Orders, Sum, DateTime) VALUES (1, 1, 700, '2026-02-02'), (2, 2, 300, '2025-01-01');
                INSERT INTO PaymentsIn (ID, ID_Orders, Payment, ID_Patients, DateTimePayment) VALUES
                    (1, 1, 2000, 10, '2026-02-02'), (2, 2, 3500, 10, '2026-03-02');
                INSERT INTO ServiceFolders (ID, Name, Archive, "order") VALUES (5, 'Терапия', false, 2), (7, 'Пломбы', false, 1), (8, 'Гигиена', true, NULL), (9, 'Корень', false, 0);
                INSERT INTO ServiceFolderContents (ID, ID_ServiceFolders, ID_ServiceFoldersParent, LevelCache, DateTimeTo) VALUES
                    (1, 7, 5, 1, NULL), (2, 8, 0, 0, '2024-01-01'), (3, 5, 9, 1, '2024-01-01');
                INSERT INTO TreatmentPlans (ID, Name, DateTimeCreated, ID_Patients, ID_Staffs, DateTimeChanged) VALUES
                    (1, 'План по прайсу', '2026-01-10', 10, 1, '2026-01-10'),
                    (2, 'План из XML', '2026-01-11', 10, 1, '2026-01-11');
                INSERT INTO TreatmentPlanElements (ID, Name, Price) VALUES (1, 'Имплант', '<t1><pmin>2500.6</pmin></t1>');
                INSERT INTO TreatmentPlanElementRelations (ID, ID_TreatmentPlans, ID_ServicePrices, ID_TreatmentPlanElements, DateTimeAdded) VALUES
                    (1, 1, 2, NULL, '2026-01-10'), (2, 1, 3, NULL, '2026-01-10'), (3, 2, NULL, 1, '2026-01-11');
                """);
        }

        public void Dispose() => Db.Dispose();
    }

    private readonly IdentDb _db;

    public IdentReaderTests(Clinic clinic) => _db = clinic.Db;

    [Fact]
    public void Staff_list_has_every_staff_member_with_their_person_fields()
    {
        var list = new Staff(_db.Database, _db.Logger).List();

        Assert.Equal(2, list.Total);
        var doctor = Assert.Single(list.Staff, s => s.ID == 1);
        Assert.Equal(("Пётр", "Петров", "Петрович", "doc@clinic.ru", "+79990000001", (byte)1), (doctor.Name, doctor.Surname, doctor.Patronymic, doctor.Email, doctor.Mobile, doctor.Sex));
        Assert.Equal(new DateTime(1975, 3, 4), doctor.Birthday);
        // The full name of staff member 2, who has no patronymic, is compared after trimming.
        Assert.Equal("Сидорова Анна", new Staff(_db.Database, _db.Logger).GetStaffFullName(2).Trim());
    }

    [Fact]
    public void Armchair_names_are_trimmed_distinct_ignoring_case_and_blank_ones_dropped()
    {
        // ' Кресло 1 ' and 'кресло 1' collapse into one name and the blank '  ' is dropped. The
        // comparer ignores case because which spelling survives is not asserted.
        var names = new Armchair(_db.Database, _db.Logger).GetNames();
        Assert.Equal(new[] { "Кресло 1", "Кресло 2" }, names, StringComparer.OrdinalIgnoreCase);
    }

    [Fact]
    public void Services_take_the_current_price_and_the_newest_placement()
    {
        // Service 1 takes price 1500 from its open-ended price row rather than the 1000 that ended
        // in 2025. It gets code A02 and folder 7 from its placement with no end date. Service 2's
        // only placement ended in 2020, so HasActivePlacement is false, while its open price 3000
        // still applies.
        var (total, services) = new ServicesService(_db.Database, _db.Logger).GetServices();

        Assert.Equal(2, total);
        var filling = services.Single(s => s.ID == 1);
        Assert.Equal((1500m, "A02", 7, true, "Основной"), (filling.Price, filling.Code, filling.FolderId, filling.HasActivePlacement, filling.PriceGroup));
        var cleaning = services.Single(s => s.ID == 2);
        Assert.Equal((3000m, false), (cleaning.Price, cleaning.HasActivePlacement));

        // With a since-date of 2026-03-01, only service 2, changed on 2026-06-01, is returned.
        var (changed, changedServices) = new ServicesService(_db.Database, _db.Logger).GetServices(new DateTime(2026, 3, 1));
        Assert.Equal(1, changed);
        Assert.Equal(2, Assert.Single(changedServices).ID);
    }

    [Fact]
    public void Service_folders_are_the_placed_ones_the_unplaced_ones_holding_services_and_their_parents()
    {
        // Folder 7 has an open placement under 5 at level 1 with order 1. Folders 5 and 8 have
        // only ended placements but are referenced by service contents; 8 keeps its archive flag.
        // Folder 9 appears only as the parent named in 5's ended placement.
        var folders = new ServicesService(_db.Database, _db.Logger).GetServiceFolders().OrderBy(f => f.ID).ToList();

        Assert.Equal(new[] { 5, 7, 8, 9 }, folders.Select(f => f.ID));
        var fillings = folders.Single(f => f.ID == 7);
        Assert.Equal((5, 1, 1, false), (fillings.ParentId, fillings.Level, fillings.Order, fillings.Archive));
        Assert.True(folders.Single(f => f.ID == 8).Archive);
        Assert.Equal(9, folders.Single(f => f.ID == 5).ParentId);
    }

    [Fact]
    public void Treatment_plan_totals_come_from_catalog_prices_else_from_the_xml_price()
    {
        // Plan 1 sums the current catalog prices of its two services, 1500 + 3000 = 4500. Plan 2
        // has no price link, so its total comes from the element's XML pmin 2500.6 and is expected
        // as 2501.
        var plans = new TreatementPlan(_db.Database, _db.Logger).GetList(null, null).TreatementPlans.ToList();

        Assert.Equal(4500m, plans.Single(p => p.ID == 1).TotalPrice);
        Assert.Equal(2501m, plans.Single(p => p.ID == 2).TotalPrice);
    }

    [Fact]
    public void Order_services_total_price_times_count_less_discount_and_paid_amount_since_a_date()
    {
        var orders = new OrderService(_db.Database, _db.Logger);
        // Order 1's line is the 1500 price times count 2 less the 500 discount: 3000 − 500 = 2500.
        // TeethLong 12 comes back as a long.
        var line = Assert.Single(orders.GetOrderServices(1));
        Assert.Equal((1, "Пломба", "A02", 2, 2500m, 12L), (line.ID, line.Name, line.Code, line.Count, line.TotalPrice, line.TeethLong));

        // Only the Payments row of 700 dated 2026-02-02 falls on or after 2026-01-01. The 300 from
        // 2025 is left out, and the PaymentsIn amounts are not part of this sum.
        Assert.Equal(700m, orders.GetPatientPaidAmount(10, new DateTime(2026, 1, 1)));
    }

    [Fact]
    public void Payments_are_spread_over_the_orders_dated_before_them()
    {
        // Order 1 owes 2500 and order 2 owes 3000. PaymentsIn of 2000 and 3500 total 5500, exactly
        // covering both, so each order shows its full debt as paid.
        var paid = new OrderPayments(_db.Database, _db.Logger).GetPaidByOrder(10);

        Assert.Equal(2500m, paid[1]);
        Assert.Equal(3000m, paid[2]);

        // A payment short of the debt is shared by the order's directions in proportion to their debt.
        using var db = new IdentDb();
        // One order holds two services owing 3000 and 1000 in different service groups, so a 2000
        // payment is short of the 4000 debt. The order's paid total is expected to stay at 2000.
        db.Exec("""
            INSERT INTO ServiceItemPrices (ID, ID_ServiceItems, Price, DateTimeFrom) VALUES (1, 1, 3000, '2025-01-01'), (2, 2, 1000, '2025-01-01');
            INSERT INTO ServiceItemContents (ID, ID_ServiceItems, Code, ID_ServiceGroups) VALUES (1, 1, 'A01', 1), (2, 2, 'B01', 2);
            INSERT INTO Orders (ID, ID_Patients, ID_Staffs, DateTimeOrder) VALUES (1, 10, 1, '2026-02-01');
            INSERT INTO OrderServiceRelation (ID, ID_Orders, ID_ServicePrices, ID_ServiceCodes, CountService) VALUES (1, 1, 1, 1, 1), (2, 1, 2, 2, 1);
            INSERT INTO PaymentsIn (ID, ID_Orders, Payment, ID_Patients, DateTimePayment) VALUES (1, 1, 2000, 10, '2026-02-02');
            """);
        Assert.Equal(2000m, new OrderPayments(db.Database, db.Logger).GetPaidByOrder(10)[1]);
    }

    [Fact]
    public void Branches_are_read_from_BranchName_or_else_from_Name()
    {
        using var db = new IdentDb();
        // Branch 1's padded BranchName comes back trimmed and branch 3 keeps its own. Branch 2 has
        // no BranchName, so it counts in Total but is left out of the names.
        db.Exec("INSERT INTO OwnCompanies (ID, BranchName, Name) VALUES (1, ' Центр ', 'x'), (2, NULL, 'y'), (3, 'Север', 'z')");
        var branches = new Branch(db.Database, db.Logger).GetBranches();
        Assert.Equal(3, branches.Total);
        Assert.Equal(new[] { "Центр", "Север" }, branches.Branches.Select(b => b.Name));

        // Once the BranchName column is dropped, the reader falls back to Name for all three rows.
        db.Exec("ALTER TABLE OwnCompanies DROP COLUMN BranchName");
        var byName = new Branch(db.Database, db.Logger).GetBranches();
        Assert.Equal(new[] { "x", "y", "z" }, byName.Branches.Select(b => b.Name));
    }
}
