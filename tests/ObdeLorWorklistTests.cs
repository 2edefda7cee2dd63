/*
 * Covers the worklist side: searching a modality worklist served by DCMTK's wlmscpfs, and
 * selecting an entry. It also covers the start, cancel and finish calls that write
 * WorklistPatientTemp and the audit trail. With MPPS on, those calls also run the MPPS_SCU helper,
 * which logs each call to MPPS_SCU.log. InitWorklist adds tool installation and network settings
 * on top of Init. WorklistServer runs only around the searches that need it, so later steps work
 * from rows already copied into the Worklist table. OnUi wraps every call that may show a message
 * box, and ReplaceTool swaps a helper for a shell script to test large outputs.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using ObdeLor;
using Xunit;

namespace Tests
{
    /// <summary>
    /// ObdeLor's worklist and acquisition jobs (Search, PatientSelected, StartAcquisition,
    /// CancelAcquisition, FinishAcquisition) through TestClass, against DCMTK's wlmscpfs on
    /// 127.0.0.1:21112 serving tests/data/worklist; the scratch folder, stand-in and helpers are
    /// ObdeLorTests' own.
    /// </summary>
    public partial class ObdeLorTests
    {
        /// <summary>
        /// The MWL port stored by InitWorklist and used by WorklistServer. The MPPS settings point
        /// at 21114 instead.
        /// </summary>
        const int WorklistPort = 21112;
        /// <summary>
        /// Study instance UIDs of two entries in the served worklist. They are passed to
        /// PatientSelected and used to filter the Worklist table.
        /// </summary>
        const string Doe = "1.2.826.0.1.3680043.8.498.1001", Roe = "1.2.826.0.1.3680043.8.498.1002";

        /// <summary>
        /// Initializes drvID, links the tools into the working folder and stores the MWL settings (and
        /// the MPPS ones unless they are to keep their placeholders) through the host's settings screen.
        /// </summary>
        void InitWorklist(string drvID, bool mppsSettings = true)
        {
            Init(drvID);
            // The script links the tools into the scratch folder; the call waits for it to finish
            // before the settings are stored.
            Process.Start(new ProcessStartInfo("sh", "\"" + Path.Combine(SqlServerInstance.RepoRoot, "stubs", "install-tools.sh") + "\" \"" + dir + "\"") { UseShellExecute = false }).WaitForExit();
            // Without the MPPS part, the MPPS fields keep their placeholders, and the acquisition
            // calls then return 1.
            Host.Settings(drvID, Globals.AppPath, Globals.SqlUseName, "MWL_CallingAET=ECG1;MWL_CalledAET=WORKLIST;MWL_IPAddress=127.0.0.1;MWL_Port=" + WorklistPort +
                (mppsSettings ? ";MPPS_CallingAET=ECG1;MPPS_CalledAET=MPPS;MPPS_IPAddress=127.0.0.1;MPPS_Port=21114" : ""));
        }

        /// <summary>
        /// RESTING with MPPS on, the host's recordings R1 (DOE^JOHN) and R2 (ROE^JANE), and the
        /// worklist loaded by a type-5 Search.
        /// </summary>
        void LoadRestingWorklistWithMpps()
        {
            InitWorklist("RESTING");
            // Set on the global after the settings are stored, so MPPS is on for the calls that
            // follow.
            Globals.HIS_MPPSOut = 1;
            Values("INSERT INTO Resting12LeadECG (UniqueID, FullName, ScanDateTime) VALUES ('R1', 'DOE^JOHN', '2024-03-05 08:35:00'), ('R2', 'ROE^JANE', '2024-03-05 10:05:00')");
            // Both host tables get the rows, because the patient actions read the patient from
            // HolterPatientList.
            Values("INSERT INTO HolterPatientList (UniqueID, FullName) VALUES ('R1', 'DOE^JOHN'), ('R2', 'ROE^JANE')");
            using (new WorklistServer(Path.Combine(dir, "wl")))
                Assert.Equal(0, Search("RESTING", 5, "", out _));
        }

        /// <summary>
        /// Replaces the tool in the working folder, under both names Mono's Process.Start needs
        /// (see stubs/install-tools.sh), with a shell script.
        /// </summary>
        static void ReplaceTool(string appPath, string tool, string script)
        {
            foreach (string path in new[] { appPath + tool, appPath.Replace('\\', '/') + tool })
            {
                // Deletes the link before writing, so the script replaces the link itself instead
                // of writing through it into the real tool.
                File.Delete(path);
                File.WriteAllText(path, "#!/bin/sh\n" + script);
                // The script must be executable for Process.Start to run it under either name.
                Process.Start("chmod", "+x \"" + path + "\"").WaitForExit();
            }
        }

        /// <summary>Runs a call on an STA thread whose timer presses OK on ObdeLor's message boxes.</summary>
        static T OnUi<T>(Func<T> call)
        {
            T result = default(T);
            Exception error = null;
            // The closer is disposed when the call ends, even when it throws. The exception is
            // caught on the STA thread and handed to the caller.
            var sta = new Thread(() => { using (Host.StartCloser()) try { result = call(); } catch (Exception e) { error = e; } });
            sta.SetApartmentState(ApartmentState.STA);
            sta.Start();
            // Join has no time limit, so a call that hangs blocks the test. Tests that expect a
            // possible hang wrap OnUi in a Task with a timeout.
            sta.Join();
            // Rethrown on the calling thread so the test fails with the call's own exception type.
            if (error != null) throw error;
            return result;
        }

        /// <summary>Search by last name over March 2024 (DateFormat 2, NameFormat 2).</summary>
        int Search(string drvID, int autoFillType, string lastName, out string query)
        {
            string q = null;
            // An out parameter can't be used inside a lambda, so the query goes into a local
            // variable and is copied out afterwards.
            int result = OnUi(() => obdeLor.Search(drvID, autoFillType, 2, 2, 0, lastName, "", "", "", "", "", "", "2024-03-01", "2024-03-31", "", "", out q));
            query = q;
            return result;
        }

        /// <summary>wlmscpfs (stubs/dcmtk/start-worklist.sh) on 127.0.0.1:21112 until disposed.</summary>
        sealed class WorklistServer : IDisposable
        {
            readonly Process process;

            public WorklistServer(string folder)
            {
                process = Process.Start(new ProcessStartInfo("sh", "\"" + Path.Combine(SqlServerInstance.RepoRoot, "stubs", "dcmtk", "start-worklist.sh") + "\" " + WorklistPort + " \"" + folder + "\"") { UseShellExecute = false });
                // The constructor returns only after WaitForPort, so the first Search does not
                // race the server start.
                SqlServerInstance.WaitForPort(WorklistPort, process);
            }

            public void Dispose()
            {
                process.Kill();
                // Waits for the process to exit so the port is free for the next WorklistServer or
                // storescp in the same test.
                process.WaitForExit();
            }
        }

        [Fact]
        public void WorklistSearchLoadsMatchesOrReturns2WithoutMatchOr1WithoutServer()
        {
            InitWorklist("RESTING");
            // With no server listening, the search returns 1.
            Assert.Equal(1, Search("RESTING", 5, "", out _));
            using (new WorklistServer(Path.Combine(dir, "wl")))
            {
                Assert.Equal(0, Search("RESTING", 5, "", out string query));
                // The dates are sent as yyyymmdd and filtered on ScheduledProcedureStepStartDate.
                Assert.Equal("SELECT * FROM Worklist  WHERE drvID='RESTING' AND ScheduledProcedureStepStartDate BETWEEN '20240301' AND '20240331' AND Modality='ECG'", query);
                Assert.Equal("DOE^JOHN,MULLER^HANS ,ROE^JANE", Values("SELECT PatientName FROM Worklist ORDER BY PatientName"));
                // The returned query is reused as a count, so it must match exactly the three
                // loaded rows.
                Assert.Equal("3", Values(query.Replace("SELECT *", "SELECT COUNT(*)")));
                // Type 6 only builds the query over the host's columns of the rows already there.
                Assert.Equal(0, Search("RESTING", 6, "DOE", out query));
                Assert.Equal("SELECT * FROM Worklist  WHERE drvID='RESTING' AND FullName LIKE '%DOE%' AND ScheduledExamDate BETWEEN '20240301' AND '20240331' AND Modality='ECG'", query);
                Assert.Equal("3", Values("SELECT COUNT(*) FROM Worklist"));
                // A search without matches returns 2 and also empties the Worklist table.
                Assert.Equal(2, Search("RESTING", 5, "NOBODY", out _));
                Assert.Equal("0", Values("SELECT COUNT(*) FROM Worklist"));
            }
        }

        [Fact]
        public void WorklistEntrySelectedStartedAndFinishedWithMpps()
        {
            LoadRestingWorklistWithMpps();

            obdeLor.PatientSelected("RESTING", 5, 1, Doe);
            // Selecting an entry copies the host's name and MainID into that worklist row.
            Assert.Equal("DOE^JOHN PID1001", Values("SELECT FullName FROM Worklist WHERE StudyInstanceUID='" + Doe + "'") + " " + Values("SELECT MainID FROM Worklist WHERE StudyInstanceUID='" + Doe + "'"));

            Assert.Equal(0, OnUi(() => obdeLor.StartAcquisition("RESTING", 5, "R1")));
            // After the start, the in-progress MPPS has been sent and the final one has not.
            Assert.Equal(Doe + ",IN PROGRESS,True,False", Values("SELECT StudyInstanceUID FROM WorklistPatientTemp WHERE UniqueID='R1'") + "," + Values("SELECT PerformedProcedureStepStatus FROM WorklistPatientTemp WHERE UniqueID='R1'") + "," +
                Values("SELECT MPPS_InProgressSent FROM WorklistPatientTemp WHERE UniqueID='R1'") + "," + Values("SELECT MPPS_CancelCompletedSent FROM WorklistPatientTemp WHERE UniqueID='R1'"));

            Assert.Equal(0, OnUi(() => obdeLor.FinishAcquisition("RESTING", 5, "R1")));
            Assert.Equal("COMPLETED,True", Values("SELECT PerformedProcedureStepStatus FROM WorklistPatientTemp WHERE UniqueID='R1'") + "," + Values("SELECT MPPS_CancelCompletedSent FROM WorklistPatientTemp WHERE UniqueID='R1'"));
            // Finishing removes the selected entry from Worklist, so three rows become two.
            Assert.Equal("2", Values("SELECT COUNT(*) FROM Worklist"));
            Assert.Equal("", Values("SELECT ID FROM Worklist WHERE StudyInstanceUID='" + Doe + "'"));
            Assert.Equal("Acquisition started,Acquisition finished", Values("SELECT Status FROM WorklistAuditTrail WHERE UniqueID='R1' ORDER BY ID"));
            // One log line for the start and one for the finish.
            Assert.Equal(new[] { "RESTING\t" + Globals.SqlUseName + "\tR1", "RESTING\t" + Globals.SqlUseName + "\tR1" }, File.ReadAllLines("MPPS_SCU.log"));
        }

        [Fact]
        public void WorklistHolterEntryCancelledWithoutMppsIsDiscontinued()
        {
            InitWorklist("HOLTER");
            // No MPPS for this type, so the cancel below must complete without the helper.
            Values("INSERT INTO HolterPatientList (UniqueID, FullName, ScanDateTime, RecordStatus, CollectDoctor) VALUES ('H1', 'ROE^JANE', '2024-03-05 10:05:00', '1', 'Dr. Test')");
            using (new WorklistServer(Path.Combine(dir, "wl")))
                Assert.Equal(0, Search("HOLTER", 6, "ROE", out _));
            obdeLor.PatientSelected("HOLTER", 6, 1, Roe);
            // An entry without a birth date starts all the same, with no DOB.
            Values("UPDATE Worklist SET DOBs='' WHERE StudyInstanceUID='" + Roe + "'");

            Assert.Equal(0, OnUi(() => obdeLor.StartAcquisition("HOLTER", 6, "H1")));
            // An empty DOBs value gives an empty DOB. MPPS_InProgressSent is still True although
            // no MPPS was sent.
            Assert.Equal("IN PROGRESS,True,", Values("SELECT PerformedProcedureStepStatus FROM WorklistPatientTemp WHERE UniqueID='H1'") + "," + Values("SELECT MPPS_InProgressSent FROM WorklistPatientTemp WHERE UniqueID='H1'") + "," +
                Values("SELECT DOB FROM WorklistPatientTemp WHERE UniqueID='H1'"));

            Assert.Equal(0, OnUi(() => obdeLor.CancelAcquisition("HOLTER", 6, "H1")));
            // A cancel sets DISCONTINUED and Deleted, and marks the final step as sent.
            Assert.Equal("DISCONTINUED,True,True", Values("SELECT PerformedProcedureStepStatus FROM WorklistPatientTemp WHERE UniqueID='H1'") + "," + Values("SELECT Deleted FROM WorklistPatientTemp WHERE UniqueID='H1'") + "," +
                Values("SELECT MPPS_CancelCompletedSent FROM WorklistPatientTemp WHERE UniqueID='H1'"));
            Assert.Equal("Acquisition started,Acquisition cancelled", Values("SELECT Status FROM WorklistAuditTrail WHERE UniqueID='H1' AND drvID='HOLTER' ORDER BY ID"));
            // Started again, the cancelled entry is back IN PROGRESS.
            Assert.Equal(0, OnUi(() => obdeLor.StartAcquisition("HOLTER", 6, "H1")));
            Assert.Equal("IN PROGRESS,False", Values("SELECT PerformedProcedureStepStatus FROM WorklistPatientTemp WHERE UniqueID='H1'") + "," + Values("SELECT Deleted FROM WorklistPatientTemp WHERE UniqueID='H1'"));
            // No log file, which shows the helper never ran during start, cancel or restart.
            Assert.False(File.Exists("MPPS_SCU.log"));
        }

        [Fact]
        public void WorklistAcquisitionCallsReturn1WhileMppsSettingsHoldPlaceholders()
        {
            InitWorklist("RESTING", mppsSettings: false);
            Globals.HIS_MPPSOut = 1;
            using (new WorklistServer(Path.Combine(dir, "wl")))
                Assert.Equal(0, Search("RESTING", 5, "ROE", out _));
            obdeLor.PatientSelected("RESTING", 5, 1, Roe);
            // With HIS_MPPSOut on and the MPPS settings still holding placeholders, start, cancel
            // and finish all return 1.
            Assert.Equal(1, OnUi(() => obdeLor.StartAcquisition("RESTING", 5, "R2")));
            Assert.Equal(1, OnUi(() => obdeLor.CancelAcquisition("RESTING", 5, "R2")));
            Assert.Equal(1, OnUi(() => obdeLor.FinishAcquisition("RESTING", 5, "R2")));
            // The helper never ran, because the calls stop before they reach it.
            Assert.False(File.Exists("MPPS_SCU.log"));
        }

        [Fact]
        public void WorklistSearchAtANodeWithoutWorklistReturns1AndKeepsTheRows()
        {
            InitWorklist("RESTING");
            using (new WorklistServer(Path.Combine(dir, "wl")))
                Assert.Equal(0, Search("RESTING", 5, "", out _));
            // A storage SCP on the worklist port accepts the association but no worklist query.
            using (var store = Process.Start(new ProcessStartInfo("storescp", WorklistPort.ToString()) { UseShellExecute = false }))
                try
                {
                    SqlServerInstance.WaitForPort(WorklistPort, store);
                    // The association succeeds but the worklist query does not, and the search
                    // returns 1.
                    Assert.Equal(1, Search("RESTING", 5, "", out _));
                }
                finally { store.Kill(); store.WaitForExit(); }
            // The three rows from the earlier search are still there after the failed search.
            Assert.Equal("3", Values("SELECT COUNT(*) FROM Worklist"));
            // Without a settings row there is no column to copy, and the selection leaves the row as it is.
            Values("DELETE FROM WorklistVisualSettings_RESTING");
            obdeLor.PatientSelected("RESTING", 5, 1, Doe);
            // The FullName column stays empty because no visual settings row names the column to
            // copy.
            Assert.Equal("", Values("SELECT FullName FROM Worklist WHERE StudyInstanceUID='" + Doe + "'"));
        }

        [Fact]
        public void WorklistSearchAndGetOutputsGiveTheirConnectionBack()
        {
            InitWorklist("RESTING");
            // With one pooled connection, a call that keeps its connection makes the next one time out.
            Globals.SqlUseName += ";Max Pool Size=1;Connect Timeout=3";
            // Two rounds: with a pool of one, the second round times out if any call in the first
            // kept its connection. The short connect timeout keeps such a failure quick.
            for (int i = 0; i < 2; i++)
            {
                Assert.Equal(0, Search("RESTING", 6, "DOE", out _));
                // An ID of "none" has no entry, so GetOutputs returns 1; it must give back its
                // connection on this path too.
                Assert.Equal(1, OnUi(() => obdeLor.GetOutputs("RESTING", 6, "none", out _, out _, out _, out _, out _, out _, out _, out _, out _, out _, out _, out _, out _, out _)));
            }
        }

        [Fact]
        public void WorklistStartCancelAndFinishReadAllOfTheMppsHelpersOutput()
        {
            LoadRestingWorklistWithMpps();
            obdeLor.PatientSelected("RESTING", 5, 1, Doe);
            Assert.Equal(0, OnUi(() => obdeLor.StartAcquisition("RESTING", 5, "R1")));
            // From here the helper writes 1 MB to its standard output before it sends.
            ReplaceTool("C:\\Resting12LeadSat\\", "MPPS_SCU.exe", "head -c 1000000 /dev/zero\nexec sh \"" + Path.Combine(SqlServerInstance.RepoRoot, "stubs", "MPPS_SCU", "MPPS_SCU.exe") + "\" \"$@\"\n");
            obdeLor.PatientSelected("RESTING", 5, 1, Roe);
            // A 30-second Wait turns a hang into a failed assertion. A failed Assert inside the
            // task surfaces through Wait as an AggregateException.
            Assert.True(Task.Run(() => Assert.Equal(0, OnUi(() => obdeLor.StartAcquisition("RESTING", 5, "R2")))).Wait(30000), "StartAcquisition hangs");
            Assert.True(Task.Run(() => Assert.Equal(0, OnUi(() => obdeLor.CancelAcquisition("RESTING", 5, "R1")))).Wait(30000), "CancelAcquisition hangs");
            Assert.True(Task.Run(() => Assert.Equal(0, OnUi(() => obdeLor.FinishAcquisition("RESTING", 5, "R2")))).Wait(30000), "FinishAcquisition hangs");
            // R1 was cancelled and R2 finished, so both final steps are marked as sent.
            Assert.Equal("True,True", Values("SELECT MPPS_CancelCompletedSent FROM WorklistPatientTemp ORDER BY UniqueID"));
            // Four calls in all: starts of R1 and R2, the cancel of R1 and the finish of R2.
            Assert.Equal(4, File.ReadAllLines("MPPS_SCU.log").Length);
        }
    }
}
