-- Stand-in for the clinic's IDENT SQL Server (see README): the IDENT tables and columns that the
-- program's queries read, in PostgreSQL. Names are unquoted, so they match in any case; text
-- compares case-insensitively, as under SQL Server's default collation.
CREATE COLLATION IF NOT EXISTS ci (provider = icu, locale = 'und-u-ks-level2', deterministic = false);

-- bit columns compare with 0 and 1, as in T-SQL.
CREATE OR REPLACE FUNCTION bit_eq(boolean, integer) RETURNS boolean LANGUAGE sql IMMUTABLE AS 'SELECT $1 = ($2 <> 0)';
CREATE OR REPLACE FUNCTION bit_ne(boolean, integer) RETURNS boolean LANGUAGE sql IMMUTABLE AS 'SELECT $1 <> ($2 <> 0)';
DO $$ BEGIN
    CREATE OPERATOR = (LEFTARG = boolean, RIGHTARG = integer, FUNCTION = bit_eq, NEGATOR = <>);
    CREATE OPERATOR <> (LEFTARG = boolean, RIGHTARG = integer, FUNCTION = bit_ne, NEGATOR = =);
EXCEPTION WHEN duplicate_function THEN NULL; END $$;

CREATE SCHEMA IF NOT EXISTS ident_meta;
CREATE OR REPLACE VIEW ident_meta.tables AS
    SELECT table_name::text COLLATE ci AS table_name FROM information_schema.tables WHERE table_schema = 'public';
CREATE OR REPLACE VIEW ident_meta.columns AS
    SELECT table_name::text COLLATE ci AS table_name, column_name::text COLLATE ci AS column_name
    FROM information_schema.columns WHERE table_schema = 'public';

CREATE TABLE IF NOT EXISTS Persons (
    ID int PRIMARY KEY, Surname text COLLATE ci, Name text COLLATE ci, Patronymic text COLLATE ci,
    Email text COLLATE ci, PhoneInt text COLLATE ci, Phone text COLLATE ci, MobilePhone text COLLATE ci, Sex smallint,
    Birthday timestamp);
CREATE TABLE IF NOT EXISTS Staffs (ID int PRIMARY KEY, ID_Persons int NOT NULL);
CREATE TABLE IF NOT EXISTS AdChannels (ID int PRIMARY KEY, Name text COLLATE ci);
CREATE TABLE IF NOT EXISTS Patients (
    ID_Persons int PRIMARY KEY, FirstTreat timestamp, InitialBalance numeric(19,4), CardNumber text COLLATE ci,
    Comment text COLLATE ci, AdditionalComment text COLLATE ci, SMSRejection boolean NOT NULL DEFAULT false,
    ID_AdChannels int, FirstConsultation timestamp, DateTimeAdded timestamp, DateTimeChanged timestamp, ID_Agent int,
    ID_StaffSupervisor int, ID_OwnCompanies int, Status int, ArchiveReason text COLLATE ci, Passport text COLLATE ci,
    PassportDateOfIssue timestamp, PassportWhoGiveOut text COLLATE ci, OtherIdentityCard text COLLATE ci,
    Snils text COLLATE ci, Inn text COLLATE ci, Profession text COLLATE ci, JobPlace text COLLATE ci);
CREATE TABLE IF NOT EXISTS CommunicationTopics (ID int PRIMARY KEY, Name text COLLATE ci);
CREATE TABLE IF NOT EXISTS CommunicationContactGroups (ID int PRIMARY KEY, Name text COLLATE ci);
CREATE TABLE IF NOT EXISTS ManualTickets (
    ID int PRIMARY KEY, ID_AdChannels int, DateTimeTicket timestamp, ID_Staffs int, ID_OwnCompanies int,
    ID_CommunicationPatients int, Phone text COLLATE ci, ID_CommunicationTopics int, ID_CommunicationContactGroups int,
    Comment text COLLATE ci, NeedCall boolean NOT NULL DEFAULT false, DateTimeAdded timestamp);
CREATE TABLE IF NOT EXISTS OwnCompanies (ID int PRIMARY KEY, BranchName text COLLATE ci, Name text COLLATE ci);
CREATE TABLE IF NOT EXISTS Armchairs (
    ID int PRIMARY KEY, ID_OwnCompanies int NOT NULL, Name text COLLATE ci, NameArmchair text COLLATE ci,
    Number text COLLATE ci, Code text COLLATE ci);
CREATE TABLE IF NOT EXISTS ReceptionCancelReasons (ID int PRIMARY KEY, Reason text COLLATE ci);
CREATE TABLE IF NOT EXISTS Receptions (
    ID int PRIMARY KEY, ID_Patients int NOT NULL, ID_Armchairs int, ID_Staffs int, ID_StaffsReceptionAdded int,
    ID_ReceptionCancelReasons int, ID_ReceptionsTransferFrom int, DateTimeAdded timestamp NOT NULL,
    PlanStart timestamp NOT NULL, DateTimeChanged timestamp, PlanEnd timestamp, PatientAppeared timestamp,
    ReceptionStarted timestamp, ReceptionEnded timestamp, IsNotified boolean NOT NULL DEFAULT false, Comment text COLLATE ci);
CREATE TABLE IF NOT EXISTS Sanations (ID int PRIMARY KEY, Name text COLLATE ci);
CREATE TABLE IF NOT EXISTS Orders (
    ID int PRIMARY KEY, ID_Receptions int, ID_Patients int, ID_Staffs int NOT NULL, DateTimeOrder timestamp NOT NULL,
    ID_TherapeuticSanations int, ID_SurgicalSanations int, ID_ProstheticSanations int, ID_OrthodonticSanations int,
    ID_ParodontolalSanations int);
CREATE TABLE IF NOT EXISTS PaymentsIn (
    ID int PRIMARY KEY, ID_Orders int, Payment numeric(19,4), ID_Patients int, DateTimePayment timestamp NOT NULL,
    DateTimeChanged timestamp);
CREATE TABLE IF NOT EXISTS Payments (ID int PRIMARY KEY, ID_Orders int, Sum numeric(19,4), DateTime timestamp);
CREATE TABLE IF NOT EXISTS Returns (ID int PRIMARY KEY, ID_Orders int, Amount numeric(19,4));
CREATE TABLE IF NOT EXISTS TransferPatientMoneyOperations (
    ID int PRIMARY KEY, DateTimePayment timestamp NOT NULL, ID_PatientsTransferTo int, ID_PatientsTransferFrom int,
    Payment numeric(19,4));
CREATE TABLE IF NOT EXISTS ServicePriceGroups (ID int PRIMARY KEY, Name text COLLATE ci);
CREATE TABLE IF NOT EXISTS ServiceItems (ID int PRIMARY KEY, Name text COLLATE ci, DateTimeChanged timestamp);
CREATE TABLE IF NOT EXISTS ServiceItemPrices (
    ID int PRIMARY KEY, ID_ServiceItems int, ID_ServicePriceGroups int, Price numeric(19,4) NOT NULL,
    DateTimeFrom timestamp, DateTimeTo timestamp, DateTimeToNotNull timestamp, DateTimeChanged timestamp);
CREATE TABLE IF NOT EXISTS ServiceItemContents (
    ID int PRIMARY KEY, ID_ServiceItems int, Code text COLLATE ci, ID_ServiceGroups int NOT NULL,
    DateTimeTo timestamp, DateTimeChanged timestamp);
CREATE TABLE IF NOT EXISTS OrderServiceRelation (
    ID int PRIMARY KEY, ID_Orders int, ID_ServicePrices int, ID_ServiceCodes int, CountService int NOT NULL,
    DiscountSum numeric(19,4), TeethLong bigint NOT NULL DEFAULT 0, IsWarranty boolean NOT NULL DEFAULT false,
    ID_Companies int, ID_Returns int);
CREATE TABLE IF NOT EXISTS ServiceCategories (ID int PRIMARY KEY, Name text COLLATE ci);
CREATE TABLE IF NOT EXISTS ServiceFolders (
    ID int PRIMARY KEY, Name text COLLATE ci, Archive boolean NOT NULL DEFAULT false, "order" int, ID_ServiceCategories int);
CREATE TABLE IF NOT EXISTS ServiceFolderContents (
    ID int PRIMARY KEY, ID_ServiceFolders int, ID_ServiceFoldersParent int, LevelCache int, DateTimeTo timestamp);
CREATE TABLE IF NOT EXISTS TreatmentPlans (
    ID int PRIMARY KEY, Name text COLLATE ci, DateTimeCreated timestamp NOT NULL, ActualFrom timestamp,
    ID_Patients int NOT NULL, ID_Staffs int, DateTimeChanged timestamp NOT NULL);
CREATE TABLE IF NOT EXISTS TreatmentPlanStages (ID int PRIMARY KEY, ID_TreatmentPlans int, Name text COLLATE ci, "order" int);
CREATE TABLE IF NOT EXISTS TreatmentPlanElements (ID int PRIMARY KEY, Name text COLLATE ci, Price xml);
CREATE TABLE IF NOT EXISTS TreatmentPlanElementRelations (
    ID int PRIMARY KEY, ID_TreatmentPlans int, ID_TreatmentPlanStages int, ID_ServicePrices int, ID_ServiceCodes int,
    ID_TreatmentPlanElements int, DateTimeAdded timestamp, TeethLong bigint);
CREATE TABLE IF NOT EXISTS MedicalRecords (ID int PRIMARY KEY, ID_Receptions int);
CREATE TABLE IF NOT EXISTS MedicalRecordTeethAreas (ID int PRIMARY KEY, ID_MedicalRecords int);
CREATE TABLE IF NOT EXISTS MedicalCustomValueStrings (ID int PRIMARY KEY, Value text COLLATE ci);
CREATE TABLE IF NOT EXISTS MedicalCardFormCustoms (ID int PRIMARY KEY, Name text COLLATE ci, TagName text COLLATE ci);
CREATE TABLE IF NOT EXISTS MedicalRecordCustomValues (
    ID int PRIMARY KEY, ID_MedicalRecordTeethAreas int, ID_MedicalCustomValueStrings int, ID_MedicalCardFormCustoms int);
