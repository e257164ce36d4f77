/*
 * Reads patients, contact statistics, manual tickets, phone matches and receptions through the
 * program's IDENT readers over SqlClient. The Clinic fixture builds one database for the whole
 * class. It holds a doctor and a current patient 10 with a finished reception 100 carrying an
 * order, one priced service, a discount and a payment. Patient 10 also has a planned reception 101
 * ten days ahead. There is also an old patient 11 last changed in 2020, plus four manual tickets
 * across two contact groups. Each test constructs a reader over that database and checks the
 * values derived from these rows.
 */
using PriteNix.ident;
using PriteNix.ident.Models;

namespace PriteNix.Tests;

/// <summary>The patient, ticket and reception readers, through SqlClient and the IDENT stand-in.</summary>
public class IdentPatientTests : IClassFixture<IdentPatientTests.Clinic>
{
    public sealed class Clinic : IDisposable
    {
        public IdentDb Db { get; } = new();

        public Clinic()
        {
            // The planned reception's start is computed from now, so it stays in the future
            // whenever the test runs; NextVisit and the NEW status of reception 101 rely on that.
            var future = DateTime.Now.AddDays(10).ToString("yyyy-MM-dd HH:mm");
            Db.Exec($"""
                INSERT INTO OwnCompanies (ID, BranchName) VALUES (1, 'Центр');
                INSERT INTO Armchairs (ID, ID_OwnCompanies, Name) VALUES (1, 1, 'Кресло 1');
                INSERT INTO AdChannels (ID, Name) VALUES (1, 'Сайт'), (2, 'Радио');
                INSERT INTO Persons (ID, Surname, Name, Patronymic, Email, Phone, MobilePhone, Sex, Birthday) VALUES
                    (1, 'Врачев', 'Олег', 'Ильич', NULL, NULL, NULL, 1, NULL),
                    (10, 'Иванова', 'Мария', 'Петровна', 'maria@mail.ru', '8 (495) 111-22-33', '+7 999 123-45-67', 2, '1990-05-06'),
                    (11, 'Старый', 'Пациент', NULL, NULL, NULL, '89990000011', 1, NULL);
                INSERT INTO Staffs (ID, ID_Persons) VALUES (1, 1);
                INSERT INTO Patients (ID_Persons, CardNumber, ID_AdChannels, ID_StaffSupervisor, ID_OwnCompanies, Status, DateTimeChanged, DateTimeAdded, InitialBalance) VALUES
                    (10, 'К-100', 1, 1, 1, 1, '2026-05-01', '2026-01-01', 100),
                    (11, 'К-011', NULL, NULL, NULL, 3, '2020-01-01', '2019-01-01', 0);
                INSERT INTO Receptions (ID, ID_Patients, ID_Armchairs, ID_Staffs, DateTimeAdded, PlanStart, PlanEnd, ReceptionStarted, ReceptionEnded, DateTimeChanged, IsNotified) VALUES
                    (100, 10, 1, 1, '2026-04-01 09:00', '2026-04-02 10:00', '2026-04-02 10:30', '2026-04-02 10:05', '2026-04-02 10:40', '2026-04-02 11:00', true),
                    (101, 10, 1, 1, '2026-04-03 09:00', '{future}', NULL, NULL, NULL, '2026-04-03 09:00', false);
                INSERT INTO ServicePriceGroups (ID, Name) VALUES (1, 'Основной');
                INSERT INTO ServiceItems (ID, Name) VALUES (1, 'Пломба');
                INSERT INTO ServiceItemPrices (ID, ID_ServiceItems, ID_ServicePriceGroups, Price) VALUES (1, 1, 1, 3000);
                INSERT INTO ServiceItemContents (ID, ID_ServiceItems, Code, ID_ServiceGroups) VALUES (1, 1, 'A01', 1);
                INSERT INTO Orders (ID, ID_Receptions, ID_Patients, ID_Staffs, DateTimeOrder) VALUES (1, 100, 10, 1, '2026-04-02 10:40');
                INSERT INTO OrderServiceRelation (ID, ID_Orders, ID_ServicePrices, ID_ServiceCodes, CountService, DiscountSum) VALUES (1, 1, 1, 1, 1, 200);
                INSERT INTO PaymentsIn (ID, ID_Orders, Payment, ID_Patients, DateTimePayment) VALUES (1, 1, 1800, 10, '2026-04-02 11:00');
                INSERT INTO MedicalRecords (ID, ID_Receptions) VALUES (1, 100);
                INSERT INTO MedicalRecordTeethAreas (ID, ID_MedicalRecords) VALUES (1, 1);
                INSERT INTO MedicalCardFormCustoms (ID, Name, TagName) VALUES (1, 'Рекомендации', 'Рекомендации');
                INSERT INTO MedicalCustomValueStrings (ID, Value) VALUES (1, ' Полоскать '), (2, 'Зубная нить');
                INSERT INTO MedicalRecordCustomValues (ID, ID_MedicalRecordTeethAreas, ID_MedicalCustomValueStrings, ID_MedicalCardFormCustoms) VALUES (1, 1, 1, 1), (2, 1, 2, 1);
                INSERT INTO CommunicationContactGroups (ID, Name) VALUES (1, 'Новые'), (2, 'Прочие');
                INSERT INTO CommunicationTopics (ID, Name) VALUES (1, 'Имплантация');
                INSERT INTO ManualTickets (ID, ID_CommunicationPatients, Phone, ID_CommunicationTopics, ID_CommunicationContactGroups, DateTimeAdded, ID_OwnCompanies) VALUES
                    (1, 10, NULL, 1, 1, '2026-03-30', 1),
                    (2, NULL, '8-999-000-00-11', NULL, 1, '2026-06-01', NULL),
                    (3, NULL, '+7 000', NULL, 2, '2026-06-02', NULL),
                    (4, 10, NULL, NULL, 1, '2026-04-02 12:00', 1);
                """);
        }

        public void Dispose() => Db.Dispose();
    }

    private readonly IdentDb _db;

    public IdentPatientTests(Clinic clinic) => _db = clinic.Db;

    [Fact]
    public void Patients_changed_since_a_date_come_with_their_contacts_card_branch_and_supervisor()
    {
        // Only patient 10 was changed after 2026-01-01; patient 11's 2020 change falls outside, so
        // the list holds one patient and Total is 1.
        var list = new Patient(_db.Database, _db.Logger).GetPatients(new DateTime(2026, 1, 1), 0);

        var patient = Assert.Single(list.Patients);
        Assert.Equal(1, list.Total);
        Assert.Equal((10, "Иванова", "Мария", "Петровна", "+7 999 123-45-67", "8 (495) 111-22-33", "maria@mail.ru"),
            (patient.Id, patient.LastName, patient.FirstName, patient.MiddleName, patient.MobilePhone, patient.Phone, patient.Email));
        Assert.Equal((new DateTime(1990, 5, 6), "К-100", "Центр", "Врачев Олег Ильич", "Сайт", 1, 1),
            (patient.BirthDate, patient.CardNumber, patient.BranchName, patient.SupervisorName, patient.InfoSource, patient.Visits, patient.Status));

        // From DateTime.MinValue both patients count. An unknown ID yields a patient whose Id is 0
        // rather than throwing.
        Assert.Equal(2, new Patient(_db.Database, _db.Logger).GetPatients(DateTime.MinValue, 0).Total);
        Assert.Equal(0, new Patient(_db.Database, _db.Logger).GetById(999).Id);
    }

    [Fact]
    public void Contact_stats_count_done_visits_payments_balance_and_the_next_visit()
    {
        // The service price 3000 less the 200 discount leaves 2800 due. With the initial balance
        // 100 and one payment of 1800, the balance is 100 + 1800 − 2800 = −900. FirstVisit is
        // reception 100's actual start at 10:05, not its planned 10:00.
        var stats = new Patient(_db.Database, _db.Logger).GetContactStats(10);

        Assert.Equal(1, stats.VisitsDone);
        Assert.Equal(new DateTime(2026, 4, 2, 10, 5, 0), stats.FirstVisit);
        Assert.Equal(1800m, stats.PaymentsTotal);
        Assert.Equal(200m, stats.DiscountTotal);
        Assert.Equal(100m + 1800m - 2800m, stats.Balance);
        Assert.True(stats.NextVisit > DateTime.Now);
        Assert.Equal(new[] { "Сайт" }, stats.AdChannels);
    }

    [Fact]
    public void Tickets_are_those_of_the_chosen_groups_added_since_the_date()
    {
        var tickets = new ManualTicket(_db.Database, _db.Logger);

        // With no date, group 1 gives tickets 1, 2 and 4 in that order. From 2026-05-01 only
        // ticket 2 remains, an empty group list yields nothing, and group 2 yields only ticket 3.
        Assert.Equal(new[] { 1, 2, 4 }, tickets.GetTickets(null, new List<int> { 1 }).Tickets.Select(t => t.ID));
        var recent = Assert.Single(tickets.GetTickets(new DateTime(2026, 5, 1), new List<int> { 1 }).Tickets);
        Assert.Equal((2, "8-999-000-00-11", "Новые"), (recent.ID, recent.Phone, recent.ContactGroupName));
        Assert.Empty(tickets.GetTickets(null, new List<int>()).Tickets);
        Assert.Equal(new[] { 3 }, tickets.GetTickets(null, new List<int> { 2 }).Tickets.Select(t => t.ID));
    }

    [Fact]
    public void Patients_are_found_by_phone_however_the_number_is_written()
    {
        // Keys are digit-only numbers starting with 7. '+7 (999) 1234567' matches patient 10's
        // mobile, '8 999 000 00 11' gives 79990000011 for patient 11, and '84951112233' gives
        // 74951112233, patient 10's landline. The short '+7 000' matches no one, leaving three
        // entries.
        var byPhone = new ManualTicket(_db.Database, _db.Logger).GetPatientIdsByPhones(new[] { "+7 (999) 1234567", "8 999 000 00 11", "84951112233", "+7 000" });

        Assert.Equal(10, byPhone[ManualTicket.NormalizePhoneDigits("8-999-123-45-67")]);
        Assert.Equal(11, byPhone[79990000011]);
        Assert.Equal(10, byPhone[74951112233]);
        Assert.Equal(3, byPhone.Count);
    }

    [Fact]
    public void Receptions_changed_since_a_date_carry_status_inputs_paid_amount_doctor_and_their_appeal()
    {
        // Both receptions were changed on or after 2026-04-01. The list is sorted by ID here
        // because the reader's own order is not asserted.
        var list = new Reception(_db.Database, _db.Logger).GetReceptionsByChangeTime(new DateTime(2026, 4, 1), null);
        var receptions = list.Receptions.OrderBy(r => r.ID).ToList();

        Assert.Equal(new[] { 100, 101 }, receptions.Select(r => r.ID));
        var done = receptions[0];
        // Reception 100 has an ended visit and an 1800 payment and is expected as WIN with order
        // 1. AppealID 1 is the patient's ticket added 2026-03-30, before this reception was added;
        // reception 101, added 2026-04-03, gets ticket 4 from 2026-04-02. The doctor name is
        // compared after trimming.
        Assert.Equal((ReceptionRecord.Statuses.WIN, 1, 1800m, "Врачев Олег Ильич", "Центр", "Кресло 1", 1, "Имплантация"),
            (done.Status, done.Order, done.PaidAmount, done.Doctor.Trim(), done.BranchName, done.Chair, done.AppealID, done.Topic));
        Assert.Equal(10, done.Patient.Id);
        // The two recommendation values come back trimmed and joined with one space, so '
        // Полоскать ' loses its padding.
        Assert.Equal("Зубная нить Полоскать", done.Recommendations);
        // The service line total is the price 3000 times count 1 less the 200 discount.
        Assert.Equal(2800m, Assert.Single(done.Services).TotalPrice);
        var planned = receptions[1];
        Assert.Equal((ReceptionRecord.Statuses.NEW, 4), (planned.Status, planned.AppealID));
    }
}
