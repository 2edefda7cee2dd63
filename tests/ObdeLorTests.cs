/*
 * Gives each test its own environment: a fresh SQL Server instance loaded with the host tables,
 * and a unique temporary folder made the current directory. Relative files such as tool logs and
 * the AppPath files land in that folder and are removed with it. Init is the common entry point:
 * it installs the host's app files and calls Initialize, using the same instance as main, local
 * and (unless given) backup server, and returns the station number. Values runs a statement and
 * flattens the first column of its result. It serves both for setup statements and as the source
 * of the assertions. The tests here cover Initialize, GetOutputs, audit trail rows, ProgramExit,
 * UID generation and starting a patient without a worklist.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using ObdeLor;
using Xunit;

namespace Tests
{
    /// <summary>
    /// ObdeLor's jobs through TestClass against a fresh SQL Server stand-in (host tables from
    /// sql/HostTables.sql), each test in its own scratch working directory holding AppPath's files.
    /// </summary>
    public partial class ObdeLorTests : IDisposable
    {
        /// <summary>
        /// The first interface that is up, its bytes as two hex digits joined by hyphens. The tests
        /// expect it in MACAddress_n with a trailing '*' while a licence is in use, and without the
        /// '*' after ProgramExit.
        /// </summary>
        static readonly string Mac = string.Join("-", NetworkInterface.GetAllNetworkInterfaces()
            .First(n => n.OperationalStatus == OperationalStatus.Up).GetPhysicalAddress().GetAddressBytes().Select(b => b.ToString("X2")));
        /// <summary>
        /// xUnit creates a new class instance for every test, so each test gets its own database
        /// instance, scratch folder and TestClass.
        /// </summary>
        readonly SqlServerInstance sql = new SqlServerInstance();
        readonly string oldDir = Directory.GetCurrentDirectory();
        /// <summary>
        /// The "N" format gives 32 hex digits with no hyphens, so each test's folder name is
        /// unique.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "obdelor-" + Guid.NewGuid().ToString("N"));
        readonly TestClass obdeLor = new TestClass();

        public ObdeLorTests()
        {
            Directory.CreateDirectory(dir);
            // From here on, paths the tests use without a folder, such as MPPS_SCU.log and
            // rzdcxLib.log, resolve inside the scratch folder.
            Directory.SetCurrentDirectory(dir);
            sql.RunScript("CardioScanServer", Path.Combine(SqlServerInstance.RepoRoot, "sql", "HostTables.sql"));
        }

        public void Dispose()
        {
            // The working directory is moved back first, so the scratch folder is no longer the
            // current directory when it is deleted.
            Directory.SetCurrentDirectory(oldDir);
            sql.Dispose();
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// Backup and local name the main server unless a backup is given: the code takes equal names
        /// as one server, and an empty or unreachable name would cost SqlClient's connect timeout.
        /// </summary>
        int Init(string drvID, string backupServer = null)
        {
            // The host's files must be in place before Initialize reads them.
            Host.InstallAppFiles(drvID);
            obdeLor.Initialize(drvID, sql.DataSource, backupServer ?? sql.DataSource, sql.DataSource, "sa", "sa", "sa", 0, "Dr. Test", "Cardiology", "General Hospital", "0", out _, out _, out _, out _, out _, out int station);
            // 1 for the first registered machine, 2 for a machine whose MAC address is new to an
            // existing setup.
            return station;
        }

        /// <summary>The first column of the query's rows, comma-separated.</summary>
        static string Values(SqlServerInstance server, string query)
        {
            // Opens a new connection for each call. Statements without a result set, such as
            // INSERT or UPDATE, return "".
            using (var conn = new SqlConnection(server.ConnectionString("CardioScanServer")))
            {
                conn.Open();
                var values = new List<string>();
                using (var reader = new SqlCommand(query, conn).ExecuteReader())
                    while (reader.Read())
                        values.Add(Convert.ToString(reader[0]));
                return string.Join(",", values);
            }
        }

        /// <summary>
        /// Runs the query against this test's own main instance.
        /// </summary>
        string Values(string query) => Values(sql, query);

        [Fact]
        public void InitializeCreatesTablesSeedsLicenceAndRegistersStationThenKeepsThem()
        {
            // Each type is initialized twice; the second run must leave every count at 1 rather
            // than adding rows.
            foreach (string drvID in new[] { "RESTING", "ABP", "HOLTER", "STRESS" })
                for (int run = 0; run < 2; run++)
                {
                    Assert.Equal(1, Init(drvID));
                    Assert.Equal("1", Values("SELECT NumberOfStations FROM WorklistDICOMSettings_" + drvID));
                    Assert.Equal("1", Values("SELECT UsedLicenses FROM WorklistDICOMSettings_" + drvID));
                    Assert.Equal(Mac + "*", Values("SELECT MACAddress_1 FROM WorklistDICOMSettings_" + drvID));
                    Assert.Equal("1", Values("SELECT COUNT(*) FROM WorklistVisualSettings_" + drvID));
                }
            foreach (string table in new[] { "Worklist", "WorklistPatientTemp", "WorklistEMailListing", "WorklistHL7Settings", "WorklistResults" })
                Assert.Equal("0", Values("SELECT COUNT(*) FROM " + table));
            Assert.Equal("21", Values("SELECT COUNT(*) FROM WorklistSort"));
            Assert.Equal("33", Values("SELECT COUNT(*) FROM WorklistSortHL7"));
            // A length of 36 means exactly one row, because a second row would add a comma and
            // another value.
            Assert.Equal(36, Values("SELECT Unique_Identifier FROM WorklistLicensing WHERE Resting_Licenses <> ''").Length);
            // 8 logins: four types times two runs each.
            Assert.Equal("8", Values("SELECT COUNT(*) FROM WorklistAuditTrail WHERE Status='User logged in'"));
        }

        [Fact]
        public void InitializeCopiesTablesToBackupServer()
        {
            using (var backup = new SqlServerInstance())
            {
                Init("RESTING", backup.DataSource);
                foreach (string query in new[] { "SELECT COUNT(*) FROM WorklistSort", "SELECT COUNT(*) FROM WorklistSortHL7", "SELECT Unique_Identifier FROM WorklistLicensing", "SELECT MACAddress_1 FROM WorklistDICOMSettings_RESTING" })
                    Assert.Equal(Values(query), Values(backup, query));
                // The in-use '*' is copied to the backup server along with the address.
                Assert.Equal(Mac + "*", Values(backup, "SELECT MACAddress_1 FROM WorklistDICOMSettings_RESTING"));
            }
        }

        [Fact]
        public void InitializeRegistersAnUnknownMachineAsTheNextStation()
        {
            Init("RESTING");
            // With another machine's address in the first slot, the next Init treats this machine
            // as unknown.
            Values("UPDATE WorklistDICOMSettings_RESTING SET MACAddress_1='00-11-22-33-44-55*'");
            // The unknown machine is registered as station 2 in MACAddress_2, and the first slot
            // is left as it was.
            Assert.Equal(2, Init("RESTING"));
            Assert.Equal("2", Values("SELECT NumberOfStations FROM WorklistDICOMSettings_RESTING"));
            Assert.Equal("00-11-22-33-44-55*", Values("SELECT MACAddress_1 FROM WorklistDICOMSettings_RESTING"));
            Assert.StartsWith(Mac, Values("SELECT MACAddress_2 FROM WorklistDICOMSettings_RESTING"));
        }

        [Fact]
        public void InitializeWithBackupServerRebuildsOutdatedTablesOnTheMainServer()
        {
            using (var backup = new SqlServerInstance())
            {
                Init("RESTING", backup.DataSource);
                // Two tables of an older layout on the main server: the first one is dropped there and then on the backup server.
                foreach (string table in new[] { "Worklist", "WorklistPatientTemp" })
                    Values("DROP TABLE " + table + "; CREATE TABLE " + table + " (ID int)");
                Init("RESTING", backup.DataSource);
                // The presence of the EMailBody column shows that WorklistPatientTemp was rebuilt
                // with its full layout.
                Assert.Equal("EMailBody", Values("SELECT Name FROM sys.columns WHERE Name='EMailBody' AND Object_ID=Object_ID('WorklistPatientTemp')"));
            }
        }

        [Fact]
        public void GetOutputsReturnsTheWorklistIniSettings()
        {
            Init("RESTING");
            // Edits the ini file that Init installed, at the same path ProgramExit later writes
            // to.
            File.WriteAllText("C:\\Resting12LeadSat\\\\Worklist.ini", File.ReadAllText("C:\\Resting12LeadSat\\\\Worklist.ini").Replace("HIS_PDFOut=0", "HIS_PDFOut=1"));
            Assert.Equal(0, obdeLor.GetOutputs("RESTING", 0, "", out int pdfOut, out string pdfPath, out string pdfName, out int quality, out _, out _, out _, out _, out _, out _, out _, out _, out _, out _));
            Assert.Equal(1, pdfOut);
            Assert.Equal("C:\\Resting12LeadSat\\PDF", pdfPath);
            Assert.Equal("RESTING_[HISID]_[MainID]_[FullName]_[ScanDateTime]", pdfName);
            // Quality 2 comes from the installed ini defaults, which the test leaves unchanged.
            Assert.Equal(2, quality);
        }

        [Fact]
        public void GetOutputsForWorklistTypeWithoutEntryReturns1()
        {
            Init("RESTING");
            // Returns 1 because there is no worklist entry for type 5 with the ID "none".
            Assert.Equal(1, OnUi(() => obdeLor.GetOutputs("RESTING", 5, "none", out _, out _, out _, out _, out _, out _, out _, out _, out _, out _, out _, out _, out _, out _)));
        }

        [Fact]
        public void PatientActionsWriteAuditTrailRows()
        {
            Init("RESTING");
            // The patient actions read the patient from HolterPatientList, even for RESTING.
            Values("INSERT INTO HolterPatientList (UniqueID, HISID, FullName) VALUES ('U1', 'H1', 'Doe^John')");
            obdeLor.EnterPatient("RESTING", 0, "U1");
            obdeLor.LeavePatient("RESTING", 0, "U1");
            obdeLor.PrintPatient("RESTING", 0, "U1");
            obdeLor.ModifyPatient("RESTING", 0, "U1");
            // Ordering by ID gives the order of the calls. The filter checks that every row
            // carries the patient's IDs and name, the user passed to Init, and station 1.
            Assert.Equal("Patient selected,Patient exited,Report printed,Patient modified", Values(
                "SELECT Status FROM WorklistAuditTrail WHERE UniqueID='U1' AND HISID='H1' AND FullName='Doe^John' AND drvID='RESTING' AND [User]='Dr. Test' AND StationNumber='1' ORDER BY ID"));
        }

        [Fact]
        public void ProgramExitReleasesLicenceAndSavesSettings()
        {
            Init("RESTING");
            // These globals are set directly, so ProgramExit must write both of them, one to the
            // database and one to the ini file.
            Globals.HIS_PDFOut = 1;
            Globals.HIS_EMail = "ecg@hospital.test";
            obdeLor.ProgramExit("RESTING");
            Assert.Equal("0", Values("SELECT UsedLicenses FROM WorklistDICOMSettings_RESTING"));
            // Releasing the licence removes the in-use '*' from the address.
            Assert.Equal(Mac, Values("SELECT MACAddress_1 FROM WorklistDICOMSettings_RESTING"));
            Assert.Equal("ecg@hospital.test", Values("SELECT HIS_EMail FROM WorklistDICOMSettings_RESTING"));
            Assert.Equal("1", Values("SELECT COUNT(*) FROM WorklistAuditTrail WHERE Status='User logged off' AND drvID='RESTING'"));
            Assert.Contains("HIS_PDFOut=1", File.ReadAllLines("C:\\Resting12LeadSat\\\\Worklist.ini"));
        }

        [Fact]
        public void GenerateDICOMBuildsUidsFromOidAndHolterStation()
        {
            Init("HOLTER");
            TestClass.GenerateDICOM("HOLTER", Globals.AppPath, Globals.SqlUseName, Globals.SqlMainName, Globals.SqlBackupName, Globals.SqlLocalName, out string study, out string series, out string sop);
            // The study UID ends in 17 digits and then ".3".
            Assert.Matches(@"^2\.16\.840\.1\.123456\.2\.1\.\d{17}\.3$", study);
            // TrimEnd removes only the final '3', because a '.' comes before it. For example,
            // "....12345.3" becomes "....12345.2" for the series and "....12345.1" for the SOP.
            Assert.Equal(study.TrimEnd('3') + "2", series);
            Assert.Equal(study.TrimEnd('3') + "1", sop);
        }

        [Fact]
        public void NewPatientForTypeOtherThanWorklistReturns3()
        {
            Init("RESTING");
            // Type 2 is not a worklist type, so NewPatient returns 3 and leaves autoWorklist at 0.
            Assert.Equal(3, obdeLor.NewPatient("RESTING", 0, 2, 1, out int autoWorklist));
            Assert.Equal(0, autoWorklist);
        }

        [Fact]
        public void StartAcquisitionWithoutWorklistCopiesThePatientAndRestoresACancelledOne()
        {
            Init("HOLTER");
            // Sex '1' is expected to come out as 'F', and DOBEnable 0 as an empty birth date.
            Values("INSERT INTO HolterPatientList (UniqueID, FullName, LastName, FirstName, Sex, DOBEnable, ScanDateTime) VALUES ('H1', 'Chen Mei', 'Chen', 'Mei', '1', 0, '2024-03-01 11:05:00')");
            // Builds status, Deleted, birth date and sex as one comma-joined string, so both
            // starts are checked the same way.
            Func<string> row = () => string.Join(",", new[] { "PerformedProcedureStepStatus", "Deleted", "PatientBirthDate", "Sex" }.Select(c => Values("SELECT " + c + " FROM WorklistPatientTemp WHERE UniqueID='H1'")));
            // Chen Mei has no date of birth.
            Assert.Equal(0, obdeLor.StartAcquisition("HOLTER", 1, "H1"));
            Assert.Equal("IN PROGRESS,False,,F", row());
            // Cancelled, she is started again.
            Values("UPDATE WorklistPatientTemp SET Deleted=1, PerformedProcedureStepStatus='DISCONTINUED' WHERE UniqueID='H1'");
            Assert.Equal(0, obdeLor.StartAcquisition("HOLTER", 1, "H1"));
            Assert.Equal("IN PROGRESS,False,,F", row());
        }
    }
}
