/*
 * Checks how a finished recording is delivered over HL7, e-mail and DICOM storage with commitment,
 * and how rows left undelivered are sent again when Initialize runs once more. Each delivery test
 * starts the peer processes through Peers on a block of four ports and drives one recording to its
 * end through Deliver. It then reads what each peer wrote to its folder and the Sent columns of
 * WorklistPatientTemp. Pending seeds rows that look half-sent by an earlier run, so the resend is
 * tested without a delivery first. The settings strings end in an open port value, so the same
 * fragment can point at running peers or at ports where nothing listens.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using ObdeLor;
using Xunit;

namespace Tests
{
    /// <summary>
    /// ObdeLor's delivery of a finished recording (FinishEndAcquisition: HL7, e-mail, C-STORE) and its
    /// resend on Initialize, to the peers of stubs/start-peers.sh on 31112-31115 (31116-31119 for the
    /// resend). The recording is made through the worklist jobs with ObdeLorTests' own helpers.
    /// </summary>
    public partial class ObdeLorTests
    {
        /// <summary>
        /// The string ends in "HIS_HL7OutPort=", so callers append the port. For example, Hl7 +
        /// "31114" reaches the HL7 peer of a Peers started at 31112, because HL7 listens on port+2.
        /// </summary>
        const string Hl7 = "HIS_HL7Out=1;HIS_HL7OutIPAddress=127.0.0.1;HIS_HL7OutMessageType=ORU^R01;HIS_HL7OutSendingApplication=OBDELOR;HIS_HL7OutReceivingApplication=HIS;HIS_HL7OutPort=";
        /// <summary>
        /// STR_Port is left open for the caller to append, but the commitment port is fixed at
        /// 31113, which is the storescp port (port+1) of a Peers started at 31112.
        /// </summary>
        const string Store = "HIS_STROut=1;HIS_STRFormat=1;HIS_STRCommitOut=1;STR_CallingAET=HOLTER1;STR_CalledAET=STORESCP;STR_IPAddress=127.0.0.1;" +
            "STRCommit_CallingAET=HOLTER1;STRCommit_CalledAET=STORESCP;STRCommit_IPAddress=127.0.0.1;STRCommit_Port=31113;STR_Port=";

        /// <summary>stubs/start-peers.sh's worklist, storescp, HL7 and mail on port..port+3 until disposed.</summary>
        sealed class Peers : IDisposable
        {
            /// <summary>
            /// The script writes each peer's received files into a subfolder named after the peer,
            /// and the process ids into peers.pid. Received and Dispose read both from here.
            /// </summary>
            readonly string folder;

            public Peers(string folder, int port)
            {
                this.folder = folder;
                // Waits only for the script to exit; the peers keep running as separate processes
                // until Dispose kills the ids the script listed. With 31112, the ports are
                // worklist 31112, storescp 31113, HL7 31114 and mail 31115.
                Process.Start(new ProcessStartInfo("bash", "\"" + Path.Combine(SqlServerInstance.RepoRoot, "stubs", "start-peers.sh") + "\" \"" + folder + "\" " +
                    port + " " + (port + 1) + " " + (port + 2) + " " + (port + 3)) { UseShellExecute = false }).WaitForExit();
            }

            /// <summary>The files a peer (hl7, mail, store) has received.</summary>
            public string[] Received(string peer) => Directory.Exists(Path.Combine(folder, peer)) ? Directory.GetFiles(Path.Combine(folder, peer)) : new string[0];

            /// <summary>
            /// An ArgumentException from GetProcessById means that process has already exited. It
            /// is ignored so that the remaining peers are still killed.
            /// </summary>
            public void Dispose()
            {
                foreach (string pid in File.ReadAllLines(Path.Combine(folder, "peers.pid")))
                    try { Process.GetProcessById(int.Parse(pid)).Kill(); } catch (ArgumentException) { }
            }
        }

        /// <summary>
        /// Stores the settings, records DOE^JOHN's HOLTER recording H1 through the jobs, puts the host's
        /// outputs (PDF report, study XML) where ObdeLor reads them, runs prepare and finishes it as the
        /// host does.
        /// </summary>
        int Deliver(string settings, Action prepare = null)
        {
            // InitWorklist stores the MWL and MPPS settings first. The Host.Settings call below
            // then adds the delivery settings the test passes in.
            InitWorklist("HOLTER");
            Host.Settings("HOLTER", Globals.AppPath, Globals.SqlUseName, settings);
            // The scan time inserted here is the time the HL7 test expects in the OBR segment.
            Values("INSERT INTO HolterPatientList (UniqueID, FullName, ScanDateTime) VALUES ('H1', 'DOE^JOHN', '2024-03-05 09:15:00')");
            // The worklist server is needed only for the type-6 search that loads the entry. It is
            // disposed before delivery so its port is free again.
            using (new WorklistServer(Path.Combine(dir, "wl")))
                Assert.Equal(0, Search("HOLTER", 6, "DOE", out _));
            obdeLor.PatientSelected("HOLTER", 6, 1, Doe);
            Assert.Equal(0, OnUi(() => obdeLor.StartAcquisition("HOLTER", 6, "H1")));
            Assert.Equal(0, OnUi(() => obdeLor.FinishAcquisition("HOLTER", 6, "H1")));
            // Called only for its effect: every output is discarded. The tests always call
            // GetOutputs before FinishEndAcquisition.
            obdeLor.GetOutputs("HOLTER", 6, "H1", out _, out _, out _, out _, out _, out _, out _, out _, out _, out _, out _, out _, out _, out _);
            // The study XML is named after the selected study UID and placed in the dcm folder,
            // where the store and commitment path expect a file of that name.
            File.Copy(Path.Combine(SqlServerInstance.RepoRoot, "tests", "data", "study.xml"), Globals.AppPath + "dcm\\" + Doe + ".xml");
            File.WriteAllText(Globals.AppPath + "PDF\\HOLTER_PID1001.PDF", "%PDF-1.4 report");
            // prepare runs after the output files are in place and before the finish, so a test
            // can change the patient row, add an attachment or swap the converter.
            prepare?.Invoke();
            // Returns FinishEndAcquisition's status; the tests expect 0 when delivery was
            // attempted, even if the peers are down.
            return OnUi(() => obdeLor.FinishEndAcquisition("HOLTER", 6, "H1"));
        }

        /// <summary>
        /// Values keeps only the first column, so pass one column per call. Bit columns come back
        /// as "True" or "False".
        /// </summary>
        string Sent(string channels, string uniqueID = "H1") => Values("SELECT " + channels + " FROM WorklistPatientTemp WHERE UniqueID='" + uniqueID + "'");

        /// <summary>A HOLTER recording that an earlier run left with the given status and the channel columns unsent (',' between).</summary>
        void Pending(string uniqueID, string status, string unsent)
        {
            // Every sent flag starts as 'true'. The study UID is built from the Doe UID plus the
            // unique ID, so "H1" gives Doe + ".H1".
            Values("INSERT INTO WorklistPatientTemp (drvID, UniqueID, StudyInstanceUID, PerformedProcedureStepStatus, MPPS_InProgressSent, MPPS_CancelCompletedSent, STR_Sent, HL7_Sent, EMail_Sent, EMailAddress, EMailSubject, EMailBody) " +
                "VALUES ('HOLTER', '" + uniqueID + "', '" + Doe + "." + uniqueID + "', '" + status + "', 'true', 'true', 'true', 'true', 'true', 'ward@hospital.test', 'ECG " + uniqueID + "', 'Report of " + uniqueID + "')");
            // Replace turns the list into assignments. For example,
            // "MPPS_CancelCompletedSent,STR_Sent" becomes
            // "MPPS_CancelCompletedSent='false',STR_Sent='false'".
            Values("UPDATE WorklistPatientTemp SET " + unsent.Replace(",", "='false',") + "='false' WHERE UniqueID='" + uniqueID + "'");
        }

        [Fact]
        public void DeliveryFinishEndAcquisitionSendsHl7()
        {
            using (var peers = new Peers(Path.Combine(dir, "peers"), 31112))
            {
                Assert.Equal(0, Deliver(Hl7 + "31114"));
                // Assert.Single fails unless exactly one message was delivered to the HL7 peer.
                string message = File.ReadAllText(Assert.Single(peers.Received("hl7")));
                Assert.StartsWith("MSH|^~\\&|OBDELOR||HIS||", message);
                // HL7 segments are separated by carriage returns, so each segment boundary is
                // matched as "\r".
                Assert.Contains("\rPID|1||PID1001||DOE^JOHN||19600412|M|||Main Street 1\rOBR|1|ACC1001|H1|ECG||||2024-03-05_09:15:00.000\rOBX|1|RP|PDF||C:\\CS12Sat\\PDF\\HOLTER_", message);
            }
            // Read after the peers are disposed; the flag was already written by the finish call.
            Assert.Equal("True", Sent("HL7_Sent"));
        }

        [Fact]
        public void DeliveryHl7FillsTheFieldsAfterATextEndingInATime()
        {
            using (var peers = new Peers(Path.Combine(dir, "peers"), 31112))
            {
                // The address is changed after the files are in place and before the finish, and
                // it ends in a text shaped like a time. The OBR must still carry the scan time in
                // its usual field.
                Assert.Equal(0, Deliver(Hl7 + "31114", () => Values("UPDATE WorklistPatientTemp SET PatientAddress='Ward 4 since 08:30:00' WHERE UniqueID='H1'")));
                Assert.Contains("\rOBR|1|ACC1001|H1|ECG||||2024-03-05_09:15:00.000\r", File.ReadAllText(Assert.Single(peers.Received("hl7"))));
            }
        }

        /// <summary>
        /// Format 0 mails the PDF report and format 1 mails the DICOM file. Each case gives the
        /// relative path of its attachment.
        /// </summary>
        [Theory]
        [InlineData(0, "PDF\\HOLTER_PID1001.PDF")]
        [InlineData(1, "DCM\\HOLTER_PID1001.DCM")]
        public void DeliveryFinishEndAcquisitionMailsThePdfOrTheDcm(int format, string attachment)
        {
            using (var peers = new Peers(Path.Combine(dir, "peers"), 31112))
            {
                Assert.Equal(0, Deliver("HIS_EMailOut=1;HIS_EMailLast=ward@hospital.test;HIS_PDFFileNameFormat=HOLTER_[PatientID];HIS_EMail=ecg@hospital.test;" +
                    "HIS_EMailPassword=mail-secret;HIS_InitialEMailSentSuccessful=1;HIS_EMailSMTPClient=127.0.0.1;HIS_EMailSMTPPort=31115;HIS_EMailSSL=1;HIS_EMailFormat=" + format +
                    ";HIS_EMailSubject=ECG of [PatientName];HIS_EMailMessage=The report of [PatientID] is attached.", () => File.WriteAllText(Globals.AppPath + attachment, "%PDF-1.4 report")));
                string mail = File.ReadAllText(Assert.Single(peers.Received("mail")));
                // [PatientName] is expanded with the caret replaced by a comma and a space.
                Assert.Contains("From: ecg@hospital.test\r\nTo: ward@hospital.test\r\nSubject: ECG of DOE, JOHN\r\n", mail);
                Assert.Contains("The report of PID1001 is attached.", mail);
                // Substring(4) drops the four-character folder prefix ("PDF\" or "DCM\"), leaving
                // the file name. The name is followed by the closing quote, a blank line and the
                // Base64 body of the file content.
                Assert.Contains(attachment.Substring(4) + "\"\r\n\r\n" + Convert.ToBase64String(Encoding.ASCII.GetBytes("%PDF-1.4 report")), mail);
            }
            Assert.Equal("True", Sent("EMail_Sent"));
        }

        [Fact]
        public void DeliveryFinishEndAcquisitionStoresTheStudyAndCommitsIt()
        {
            using (var peers = new Peers(Path.Combine(dir, "peers"), 31112))
            {
                Assert.Equal(0, Deliver(Store + "31113"));
                // The storescp peer names the stored file after the modality and the study UID,
                // followed by ".1.1".
                Assert.Equal("PDF." + Doe + ".1.1", Path.GetFileName(Assert.Single(peers.Received("store"))));
            }
            // rzdcxLib.log in the working folder records the commitment call: calling AET, called
            // AET, address, port and the path of the study's DICOM file.
            Assert.Equal("CommitFiles HOLTER1 STORESCP 127.0.0.1 31113 C:\\CS12Sat\\dcm\\" + Doe + ".dcm", File.ReadAllText("rzdcxLib.log").Trim());
            Assert.Equal("True", Sent("STR_Sent"));
        }

        [Fact]
        public void DeliveryStoresTheStudyWhenTheConverterWritesMoreThanAPipeHolds()
        {
            using (var peers = new Peers(Path.Combine(dir, "peers"), 31112))
            {
                Assert.Equal(0, Deliver(Store + "31113", () =>
                {
                    // Unread, the converter blocks on its output until the timeout ends it before it converts.
                    ReplaceTool("C:\\CS12Sat\\", "xml2dcm.exe", "timeout 20 head -c 200000 /dev/zero && exec xml2dcm \"$@\"\n");
                }));
                // This holds only if the converter's output is read while it runs. Otherwise the
                // timeout ends it before the exec and nothing reaches the store.
                Assert.Single(peers.Received("store"));
            }
            Assert.Equal("True", Sent("STR_Sent"));
        }

        [Fact]
        public void DeliveryFinishEndAcquisitionWithStoreSettingsUnsetReturns1()
        {
            // Plain Init without the tools or MWL settings, so HIS_STROut is on while every store
            // address and port stays unset.
            Init("HOLTER");
            Host.Settings("HOLTER", Globals.AppPath, Globals.SqlUseName, "HIS_STROut=1");
            obdeLor.GetOutputs("HOLTER", 0, "", out _, out _, out _, out _, out _, out _, out _, out _, out _, out _, out _, out _, out _, out _);
            // Returns 1 because the store settings are unset.
            Assert.Equal(1, OnUi(() => obdeLor.FinishEndAcquisition("HOLTER", 6, "H1")));
        }

        [Fact]
        public void DeliveryToPeersDownLeavesTheRowUnsentAndTheNextInitializeResendsIt()
        {
            // No Peers are running, so HL7 on 31118 and store on 31117 both fail, yet the finish
            // still returns 0.
            Assert.Equal(0, Deliver(Hl7 + "31118;" + Store + "31117"));
            // Each failing channel sets its failure counter to 1.
            Assert.Equal("1,1", Globals.HIS_HL7OutSentFailure + "," + Globals.HIS_STRSentFailure);
            Assert.Equal("False,False", Sent("HL7_Sent") + "," + Sent("STR_Sent"));
            obdeLor.ProgramExit("HOLTER");
            // A new process, as the host starts it, holds none of the settings of the run before.
            Globals.AppPath = Globals.HIS_PDFPath = Globals.HIS_PDFFileNameFormat = Globals.HIS_XMLPath = Globals.HIS_XMLFileNameFormat = Globals.HIS_JPGPath = Globals.HIS_JPGFileNameFormat = "";

            // A Peers started at 31116 puts storescp on 31117 and HL7 on 31118, exactly the ports
            // the first run failed to reach.
            using (var peers = new Peers(Path.Combine(dir, "peers"), 31116))
            {
                // The resend inside Initialize may raise message boxes, so it runs through OnUi.
                OnUi(() => Init("HOLTER"));
                // After the Globals were cleared, the resent OBX names the PDF with patient ID,
                // name and scan time. This shows the name is rebuilt from stored settings rather
                // than kept from the process before.
                Assert.Contains("\rOBX|1|RP|PDF||C:\\CS12Sat\\PDF\\HOLTER_PID1001_DOE_JOHN_2024-03-05_091500.000.PDF|", File.ReadAllText(Assert.Single(peers.Received("hl7"))));
                Assert.Single(peers.Received("store"));
            }
            Assert.Equal("True,True", Sent("HL7_Sent") + "," + Sent("STR_Sent"));
        }

        [Fact]
        public void ResendOnInitializeSendsTheFinalMppsOnlyWhenFinishedAndStoresOnlyWhatStorescuStored()
        {
            InitWorklist("HOLTER");
            Host.Settings("HOLTER", Globals.AppPath, Globals.SqlUseName, Store + "31117");
            // H1 is still IN PROGRESS with only its final MPPS unsent.
            Pending("H1", "IN PROGRESS", "MPPS_CancelCompletedSent");
            // No DICOM file in the dcm folder: storescu fails without an association.
            Pending("H2", "COMPLETED", "MPPS_CancelCompletedSent,STR_Sent");
            // An MPPS_SCU that writes more than a pipe holds before it exits.
            ReplaceTool("C:\\CS12Sat\\", "MPPS_SCU.exe", "\"" + Path.Combine(SqlServerInstance.RepoRoot, "stubs", "MPPS_SCU", "MPPS_SCU.exe") + "\" \"$@\" && head -c 200000 /dev/zero | tr '\\0' x\n");
            // Initialize runs the resend over both pending rows.
            Init("HOLTER");
            // Only H2 reaches MPPS_SCU, logged as drvID, connection name and unique ID. The
            // unfinished H1 gets no final MPPS.
            Assert.Equal(new[] { "HOLTER\t" + Globals.SqlUseName + "\tH2" }, File.ReadAllLines("MPPS_SCU.log"));
            // H1's flag stays False because it was skipped; H2's becomes True even though the
            // helper wrote a large output.
            Assert.Equal("False,True", Sent("MPPS_CancelCompletedSent", "H1") + "," + Sent("MPPS_CancelCompletedSent", "H2"));
            // STR_Sent stays False because storescu had no DICOM file to send.
            Assert.Equal("False", Sent("STR_Sent", "H2"));
        }

        [Fact]
        public void ResendOnInitializeMailsEachPendingRecordingWithItsReport()
        {
            Init("HOLTER");
            Host.Settings("HOLTER", Globals.AppPath, Globals.SqlUseName, "HIS_PDFFileNameFormat=HOLTER_[UniqueID];HIS_EMail=ecg@hospital.test;HIS_InitialEMailSentSuccessful=1;" +
                "HIS_EMailSMTPClient=127.0.0.1;HIS_EMailSMTPPort=31119;HIS_EMailSSL=1;HIS_EMailFormat=0");
            // Stored encrypted under the passphrase Initialize's resend decrypts it with.
            string password = StringCipher.Encrypt("mail-secret", "HIS_EMailPassword<EMAIL_PASSPHRASE>");
            // The encrypted value goes straight into the settings table, so the resend must read
            // and decrypt it itself.
            Values("UPDATE WorklistDICOMSettings_HOLTER SET HIS_EMailPassword='" + password + "'");
            // Each row gets a PDF whose content names its ID, so every mail can be matched to its
            // own report.
            foreach (string id in new[] { "H1", "H2" })
            {
                Pending(id, "COMPLETED", "EMail_Sent");
                File.WriteAllText(Globals.AppPath + "PDF\\HOLTER_" + id + ".PDF", "%PDF-1.4 report " + id);
            }
            using (var peers = new Peers(Path.Combine(dir, "peers"), 31116))
            {
                OnUi(() => Init("HOLTER"));
                // Sorting by file name pairs mails[0] with H1 and mails[1] with H2, assuming the
                // peer's file names sort in arrival order.
                string[] mails = peers.Received("mail").OrderBy(f => f).Select(File.ReadAllText).ToArray();
                Assert.Equal(2, mails.Length);
                for (int i = 0; i < 2; i++)
                    Assert.Contains("HOLTER_H" + (i + 1) + ".PDF\"\r\n\r\n" + Convert.ToBase64String(Encoding.ASCII.GetBytes("%PDF-1.4 report H" + (i + 1))), mails[i]);
            }
            Assert.Equal("True,True", Sent("EMail_Sent", "H1") + "," + Sent("EMail_Sent", "H2"));
            // After the resend, the global still holds the encrypted form as stored, not the
            // decrypted password.
            Assert.Equal(password, Globals.HIS_EMailPassword);
        }
    }
}
