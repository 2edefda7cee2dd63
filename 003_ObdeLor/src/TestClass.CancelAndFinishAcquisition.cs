/*
 * Runs the cancel, output lookup and finish steps for one worklist entry, found by drvID and
 * UniqueID in WorklistPatientTemp. GetOutputs loads the ini and global settings through
 * ReadWorklist_ini and ReadGlobal and copies them into Globals. CancelAcquisition and
 * FinishAcquisition then read HIS_MPPSOut, HIS_MPPSSentFailure and the station number from
 * Globals, so their MPPS behavior follows whatever GetOutputs last loaded. Cancel marks the entry
 * DISCONTINUED and Finish marks an IN PROGRESS entry COMPLETED, and either may run the
 * MPPS_SCU.exe helper. Finish skips the helper once MPPS_CancelCompletedSent is set, and a helper
 * failure is written to Globals.HIS_MPPSSentFailure, which blocks later sends until it is
 * reloaded.
 */
using System;
using System.Linq;
using System.Data.SqlClient;
using System.Data.OleDb;
using System.Data;
using System.Windows.Forms;
using System.Diagnostics;
using Microsoft.Win32;
using System.Security.Cryptography;
using System.Net.Mail;
using System.Xml.XPath;
using System.Xml.Serialization;
using System.Xml.Schema;
using System.Drawing.Imaging;
namespace ObdeLor
{
    public partial class TestClass : ITestClass
    {
        /// <summary>
        /// Returns 1 only when an MPPS send is due but the DICOM settings still hold their label
        /// text; every other path returns 0, including a helper that exits with a non-zero code.
        /// The audit trail is written on every path that does not throw.
        /// </summary>
        public int CancelAcquisition(string drvID, int AutoFillType, string ChosenUniqueID)
        {
            int CancelAcquisitionReturn = 0;

            // Filled only for AutoFillType 5 from the driver's DICOM settings table; if that table
            // has no row with ID 1 they stay empty, and empty strings pass the label check below,
            // so the helper still runs.
            string HIS_MPPSCallingAET = "", HIS_MPPSCalledAET = "", HIS_MPPSIPAddress = "";
            string HIS_MPPSPort = "";

            string AppPath = Globals.AppPath;
            Logger(AppPath, "SSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSS CancelAcquisition function started SSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSS");

            // A HOLTER caller's value is shifted down by one before any check, so a HOLTER value
            // of 6 is handled here as 5 and 7 as 6.
            if (drvID == "HOLTER")
                AutoFillType--;

            string SqlUseName = Globals.SqlUseName;
            string SqlMainName = Globals.SqlMainName;
            string SqlBackupName = Globals.SqlBackupName;
            string SqlLocalName = Globals.SqlLocalName;

            // Copies of the values GetOutputs stored in Globals; the failure flag is written back
            // at the end, so a failure in this call also blocks sends in later calls.
            int HIS_MPPSOut = Globals.HIS_MPPSOut;
            int HIS_MPPSSentFailure = Globals.HIS_MPPSSentFailure;

            Logger(AppPath, "drvID=" + drvID);
            Logger(AppPath, "AutoFillType=" + AutoFillType);
            Logger(AppPath, "ChosenUniqueID=" + ChosenUniqueID);
            // This connection stays open through the audit trail call and is closed only after
            // AuditTrail returns.
            SqlConnection myConnection = new SqlConnection(SqlUseName);
            myConnection.Open();
            string ChosenStudyInstanceUID = "";
            // Matches on UniqueID alone; the UID is only logged here, and it stays empty when no
            // row exists.
            SqlCommand myCommand = new SqlCommand("SELECT StudyInstanceUID FROM WorklistPatientTemp WHERE UniqueID=@UniqueID", myConnection);
            myCommand.Parameters.AddWithValue("@UniqueID", ChosenUniqueID ?? "");
            SqlDataReader myReader = myCommand.ExecuteReader();
            if (myReader.Read())
                ChosenStudyInstanceUID = String.Format("{0}", myReader["StudyInstanceUID"]);
            myReader.Close();
            Logger(AppPath, "ChosenStudyInstanceUID=" + ChosenStudyInstanceUID);
            Logger(AppPath, " ");
            
            string Title = "";
            string RecordStatus = "";
            string CollectDoctor = "";
            string selectStatus = "";
            string workTable = "";
            // Picks the driver's own patient table, whose RecordStatus and CollectDoctor decide
            // the audit title; workTable stays empty for any other drvID.
            if (drvID == "ABP")
                workTable = "SatelliteABPPatient"; 
            else if (drvID == "HOLTER")
                workTable = "HolterPatientList";
            else if (drvID == "RESTING")
                workTable = "Resting12LeadECG";

            // Only AutoFillType 5 and 6, after the HOLTER shift, touch the worklist entry and the
            // MPPS state; any other value goes straight to the audit trail with an empty Title.
            if (AutoFillType == 5 || AutoFillType == 6)
            {
                SqlConnection myConnection_Main = new SqlConnection(SqlMainName);
                SqlConnection myConnection_Backup = new SqlConnection(SqlBackupName);
                SqlConnection myConnection_Local = new SqlConnection(SqlLocalName);

                // SET DATEFORMAT applies only to the session that runs it, so it is sent on each
                // connection that is opened, letting that session read date strings as
                // year-month-day.
                string sqlsetdateformat = "set dateformat ymd";
                SqlCommand myCommanddateformat = new SqlCommand(sqlsetdateformat, myConnection);
                myCommanddateformat.CommandText = sqlsetdateformat;
                myCommanddateformat.ExecuteNonQuery();

                // A secondary database is opened only when it is configured and differs from
                // SqlUseName, because myConnection already serves that database; the Close calls
                // at the end of this block use the same conditions, so they match these Open
                // calls.
                if (SqlMainName != "" && SqlMainName != SqlUseName)
                {
                    myConnection_Main.Open();
                    SqlCommand myCommanddateformat_Main = new SqlCommand(sqlsetdateformat, myConnection_Main);
                    myCommanddateformat_Main.CommandText = sqlsetdateformat;
                    myCommanddateformat_Main.ExecuteNonQuery();
                }
                if (SqlBackupName != "" && SqlBackupName != SqlUseName)
                {
                    myConnection_Backup.Open();
                    SqlCommand myCommanddateformat_Backup = new SqlCommand(sqlsetdateformat, myConnection_Backup);
                    myCommanddateformat_Backup.CommandText = sqlsetdateformat;
                    myCommanddateformat_Backup.ExecuteNonQuery();
                }
                if (SqlLocalName != "" && SqlLocalName != SqlUseName)
                {
                    myConnection_Local.Open();
                    SqlCommand myCommanddateformat_Local = new SqlCommand(sqlsetdateformat, myConnection_Local);
                    myCommanddateformat_Local.CommandText = sqlsetdateformat;
                    myCommanddateformat_Local.ExecuteNonQuery();
                }


                // The table name comes from the fixed choice above, and only UniqueID is passed as
                // a parameter; if no row matches, both values stay empty.
                selectStatus = "SELECT [RecordStatus], [CollectDoctor] FROM " + workTable + " WHERE UniqueID=@UniqueID";
                Logger(AppPath, "Special=" + selectStatus);
                SqlCommand myCommandStatus = new SqlCommand(selectStatus, myConnection);
                myCommandStatus.Parameters.AddWithValue("@UniqueID", ChosenUniqueID ?? "");
                SqlDataReader myReaderStatus = myCommandStatus.ExecuteReader();
                if (myReaderStatus.Read())
                {
                    RecordStatus = String.Format("{0}", myReaderStatus["RecordStatus"]);
                    CollectDoctor = String.Format("{0}", myReaderStatus["CollectDoctor"]);
                }
                myReaderStatus.Close();
                Logger(AppPath, "RecordStatus=" + RecordStatus);
                Logger(AppPath, "CollectDoctor=" + CollectDoctor);
                bool proceedCancel = false;
                // Status "0" with no collecting doctor, or status "4", is treated as a patient
                // deletion: the title says so and the MPPS helper is not run. Any other status,
                // including an empty one, counts as a cancelled acquisition.
                if (((RecordStatus == "0") && (CollectDoctor.Length < 1)) || (RecordStatus == "4"))
                {
                    proceedCancel = false;
                    Title = "Patient deleted";
                }
                else
                {
                    proceedCancel = true;
                    Title = "Acquisition cancelled";
                }
                
                // The entry update and any MPPS work happen only when WorklistPatientTemp holds
                // this UniqueID for this drvID; with a count of 0, only a log line and the audit
                // trail follow.
                string SQLCommand1 = "Select COUNT(*) from WorklistPatientTemp WHERE UniqueID=@UniqueID and drvID=@drvID";
                SqlCommand myCommand1 = new SqlCommand(SQLCommand1, myConnection);
                myCommand1.Parameters.AddWithValue("@UniqueID", ChosenUniqueID ?? "");
                myCommand1.Parameters.AddWithValue("@drvID", drvID ?? "");
                if ((int)myCommand1.ExecuteScalar() != 0)
                {
                   // Only type 5 loads the DICOM settings; type 6 still marks the entry below but
                   // never reaches the helper, because the send condition also requires type 5.
                   if (AutoFillType == 5)
                    {
                        // QuoteIdentifier turns the whole composed name into one bracketed
                        // identifier, so drvID ABP reads from [WorklistDICOMSettings_ABP]; the row
                        // with ID 1 holds the settings.
                        string SQLCommand2 = "SELECT [MPPS_CallingAET], [MPPS_CalledAET], [MPPS_IPAddress], [MPPS_Port] FROM " + new SqlCommandBuilder().QuoteIdentifier("WorklistDICOMSettings_" + drvID) + " WHERE ID='1' ";
                        SqlCommand myCommand2 = new SqlCommand(SQLCommand2, myConnection);
                        SqlDataReader myReader2 = myCommand2.ExecuteReader();
                        if (myReader2.Read())
                        {
                            HIS_MPPSCallingAET = String.Format("{0}", myReader2["MPPS_CallingAET"]);
                            HIS_MPPSCalledAET = String.Format("{0}", myReader2["MPPS_CalledAET"]);
                            HIS_MPPSIPAddress = String.Format("{0}", myReader2["MPPS_IPAddress"]);
                            HIS_MPPSPort = String.Format("{0}", myReader2["MPPS_Port"]);
                        }
                        myReader2.Close();

                    }
                    // For a local time of 14:05:09.123 the end time becomes "140509.123" (hours,
                    // minutes, seconds with milliseconds) and the end date becomes yyyyMMdd; the
                    // joined currentTime_mpps, yyyyMMdd140509123, is not used afterwards.
                    DateTime date2 = DateTime.Now;
                    string currentTime_mpps = date2.ToString("yyyy-MM-dd HH:mm:ss.fff");
                    String SchedulProcedureStepEndTime = currentTime_mpps.Substring(11, 2) + currentTime_mpps.Substring(14, 2) + currentTime_mpps.Substring(17, 6);
                    String FormattedDateTime = currentTime_mpps.Substring(0, 4) + currentTime_mpps.Substring(5, 2) + currentTime_mpps.Substring(8, 2);
                    currentTime_mpps = FormattedDateTime + SchedulProcedureStepEndTime.Substring(0, 6) + SchedulProcedureStepEndTime.Substring(7, 3);
                    string MPPS_Status = "DISCONTINUED";

                    // Types 5 and 6 both mark the entry deleted and DISCONTINUED before any send
                    // is tried, so the entry keeps this state even if the helper then fails.
                    string UpdateString1_mpps = "UPDATE WorklistPatientTemp SET Deleted='True', PerformedProcedureStepEndDate='" + FormattedDateTime + "', PerformedProcedureStepEndTime='" + SchedulProcedureStepEndTime + "', PerformedProcedureStepStatus='" + MPPS_Status + "' WHERE drvID=@drvID and UniqueID=@UniqueID";
                    SqlCommand Update1_mpps = new SqlCommand(UpdateString1_mpps, myConnection);
                    Update1_mpps.Parameters.AddWithValue("@drvID", drvID ?? "");
                    Update1_mpps.Parameters.AddWithValue("@UniqueID", ChosenUniqueID ?? "");
                    Update1_mpps.ExecuteNonQuery();
                    // The helper runs only when MPPS output is on, no earlier send has failed, the
                    // type is 5 and the record was not judged a patient deletion.
                    if ((HIS_MPPSOut == 1) && (HIS_MPPSSentFailure == 0) && (AutoFillType == 5) && proceedCancel != false)
                    {
                        // If any setting still contains its own label text, for example a port
                        // field reading "MPPS Port", the settings count as unconfigured and the
                        // method shows an error instead of sending.
                        if (!((HIS_MPPSCallingAET.IndexOf("MPPS Calling AET") != -1) || (HIS_MPPSCalledAET.IndexOf("MPPS Called AET") != -1) || (HIS_MPPSIPAddress.IndexOf("MPPS IP Address") != -1) || (HIS_MPPSPort.IndexOf("MPPS Port") != -1)))
                        {
                            // The helper gets drvID, the quoted connection string and the quoted
                            // UniqueID, with inner double quotes escaped by a backslash, so a
                            // UniqueID of ab"c is passed as "ab\"c".
                            string strargs_mpps = " " + drvID + " \"" + SqlUseName + "\" " + "\"" + (ChosenUniqueID ?? "").Replace("\"", "\\\"") + "\"";
                            Process process_mpps = new Process();
                            process_mpps.StartInfo.FileName = AppPath + "MPPS_SCU.exe";
                            process_mpps.StartInfo.Arguments = strargs_mpps;
                            process_mpps.StartInfo.UseShellExecute = false;
                            process_mpps.StartInfo.CreateNoWindow = true;
                            process_mpps.StartInfo.RedirectStandardOutput = true;
                            process_mpps.Start();
                            // The helper's output is read to the end, so a full pipe cannot block
                            // it; the caller waits until it exits, and exit code 0 is the only
                            // success signal read.
                            process_mpps.StandardOutput.ReadToEnd();
                            process_mpps.WaitForExit();
                            // Only a zero exit code marks the entry as sent, which also makes a
                            // later FinishAcquisition skip the helper for this entry.
                            if (process_mpps.ExitCode == 0)
                            {
                                string UpdateString3_mpps = "UPDATE WorklistPatientTemp SET MPPS_CancelCompletedSent='true' WHERE drvID=@drvID and UniqueID=@UniqueID";
                                SqlCommand Update3_mpps = new SqlCommand(UpdateString3_mpps, myConnection);
                                Update3_mpps.Parameters.AddWithValue("@drvID", drvID ?? "");
                                Update3_mpps.Parameters.AddWithValue("@UniqueID", ChosenUniqueID ?? "");
                                Update3_mpps.ExecuteNonQuery();
                                Logger(AppPath, "MPPS DISCONTINUED message sent");
                            }
                            else
                            {
                                // The flag is copied to Globals at the end, so every later Cancel
                                // or Finish skips the helper until GetOutputs reloads the flag
                                // through ReadGlobal.
                                HIS_MPPSSentFailure = 1;
                            }
                        }
                        else
                        {
                            // The error box is modal, so the method waits for the user before it
                            // returns 1; the entry stays DISCONTINUED, and the sent flag stays
                            // unset.
                            MessageBox.Show(Globals.Text7, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                            CancelAcquisitionReturn = 1; 
                        }
                    }
                    else if (HIS_MPPSOut == 0)
                    {
                        // With MPPS output switched off, the entry is still flagged as sent, so a
                        // later FinishAcquisition treats its MPPS step as done.
                        string UpdateString3_mpps = "UPDATE WorklistPatientTemp SET MPPS_CancelCompletedSent='true' WHERE drvID=@drvID and UniqueID=@UniqueID";
                        SqlCommand Update3_mpps = new SqlCommand(UpdateString3_mpps, myConnection);
                        Update3_mpps.Parameters.AddWithValue("@drvID", drvID ?? "");
                        Update3_mpps.Parameters.AddWithValue("@UniqueID", ChosenUniqueID ?? "");
                        Update3_mpps.ExecuteNonQuery();
                        Logger(AppPath, "MPPS DISCONTINUED message not sent");
                    }
                    else
                    {
                        // Reached when MPPS output is on but an earlier failure, type 6, or a
                        // patient deletion blocks the send, or when HIS_MPPSOut holds a value
                        // other than 0 or 1; the sent flag is left unset.
                        Logger(AppPath, "MPPS DISCONTINUED message not sent");
                    }
                }
                else
                {
                    // No WorklistPatientTemp row matched drvID and UniqueID, so neither the entry
                    // nor the MPPS state is touched.
                    Logger(AppPath, "MPPS DISCONTINUED message not sent");
                }
                if (SqlMainName != "" && SqlMainName != SqlUseName)
                    myConnection_Main.Close();
                if (SqlBackupName != "" && SqlBackupName != SqlUseName)
                    myConnection_Backup.Close();
                if (SqlLocalName != "" && SqlLocalName != SqlUseName)
                    myConnection_Local.Close();
            }

            // Runs for every AutoFillType; the title is "Patient deleted" or "Acquisition
            // cancelled" only for types 5 and 6, and empty otherwise.
            AuditTrail(drvID, Title, ChosenUniqueID);
            myConnection.Close();
           
                      
            Logger(AppPath, "EEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEE CancelAcquisition function finished EEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEE");
            Logger(AppPath, " ");

            //Global
            Globals.HIS_MPPSSentFailure = HIS_MPPSSentFailure;

            return CancelAcquisitionReturn;
        }

        /// <summary>
        /// Reloads every setting from the worklist ini and the global store and copies it into
        /// Globals for the other two methods. It returns the output settings through its out
        /// parameters. For AutoFillType 5 or 6 it also checks that the entry exists in
        /// WorklistPatientTemp, and returns 1 after an error box if it does not.
        /// </summary>
        public int GetOutputs(string drvID, int AutoFillType, string ChosenUniqueID, out int HIS_PDFOut, out string HIS_PDFPath, out string HIS_PDFFileNameFormat, out int HIS_PDFQuality, out int HIS_XMLOut, out string HIS_XMLPath, out string HIS_XMLFileNameFormat, out int HIS_XMLFormat, out int HIS_JPGOut, out string HIS_JPGPath, out string HIS_JPGFileNameFormat, out int HIS_HL7Out, out int HIS_EMailOut, out int HIS_EMailFormat)
        {
            int GetOutputsReturn = 0;
            string AppPath = Globals.AppPath;
            Logger(AppPath, "SSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSS GetOutputs function started SSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSS");
            string SqlUseName = Globals.SqlUseName;
            int HIS_AutoWorklist, HIS_CancelToPatientInfo;
            string HIS_EMailLast;
            int HIS_MPPSOut, HIS_Password_OK, HIS_Password1_OK;
            int HIS_StationNumber;
            int HIS_STRCommitOut, HIS_STRFormat, HIS_STROut;
            string HIS_EMail, HIS_EMailMessage, HIS_EMailPassword;
            int HIS_EMailSentFailure, HIS_InitialEMailSentSuccessful;
            string HIS_EMailSMTPClient, HIS_EMailSMTPPort;
            int HIS_EMailSSL;
            string HIS_EMailSubject, HIS_EMailUserName, HIS_HL7OutIPAddress, HIS_HL7OutMessageType, HIS_HL7OutPort, HIS_HL7OutSendingApplication, HIS_HL7OutSendingFacility, HIS_HL7OutReceivingApplication, HIS_HL7OutReceivingFacility;
            int HIS_HL7OutSentFailure, HIS_LicenseTimedOut, HIS_MPPSSentFailure, HIS_STRSentFailure;

            // The PDF, XML, JPG, HL7 and e-mail output settings in the out parameters are filled
            // directly by this call.
            ReadWorklist_ini(drvID, AppPath, out HIS_AutoWorklist, out HIS_CancelToPatientInfo, out HIS_EMailLast, out HIS_EMailOut, out HIS_HL7Out, out HIS_JPGFileNameFormat, out HIS_JPGOut, out HIS_JPGPath, out HIS_MPPSOut, out HIS_Password_OK, out HIS_Password1_OK, out HIS_PDFFileNameFormat, out HIS_PDFOut, out HIS_PDFPath, out HIS_PDFQuality, out HIS_StationNumber, out HIS_STRCommitOut, out HIS_STRFormat, out HIS_STROut, out HIS_XMLFileNameFormat, out HIS_XMLFormat, out HIS_XMLOut, out HIS_XMLPath);

            // HIS_MPPSSentFailure is reloaded here and then copied over the global value, so any
            // failure flag that Cancel or Finish left in Globals is replaced by the stored value.
            ReadGlobal(drvID, AppPath, SqlUseName, out HIS_EMail, out HIS_EMailFormat, out HIS_EMailMessage, out HIS_EMailPassword, out HIS_EMailSentFailure, out HIS_InitialEMailSentSuccessful, out HIS_EMailSMTPClient, out HIS_EMailSMTPPort, out HIS_EMailSSL, out HIS_EMailSubject, out HIS_EMailUserName, out HIS_HL7OutIPAddress, out HIS_HL7OutMessageType, out HIS_HL7OutPort, out HIS_HL7OutSendingApplication, out HIS_HL7OutSendingFacility, out HIS_HL7OutReceivingApplication, out HIS_HL7OutReceivingFacility, out HIS_HL7OutSentFailure, out HIS_LicenseTimedOut, out HIS_MPPSSentFailure, out HIS_STRSentFailure);

            // Each value is copied to Globals because CancelAcquisition and FinishAcquisition read
            // HIS_MPPSOut, HIS_MPPSSentFailure and HIS_StationNumber from there instead of
            // reloading them.
            Globals.HIS_AutoWorklist = HIS_AutoWorklist;
            Globals.HIS_CancelToPatientInfo = HIS_CancelToPatientInfo;
            Globals.HIS_EMailLast = HIS_EMailLast;
            Globals.HIS_EMailOut = HIS_EMailOut;
            Globals.HIS_HL7Out = HIS_HL7Out;
            Globals.HIS_JPGFileNameFormat = HIS_JPGFileNameFormat;
            Globals.HIS_JPGOut = HIS_JPGOut;
            Globals.HIS_JPGPath = HIS_JPGPath;
            Globals.HIS_MPPSOut = HIS_MPPSOut;
            Globals.HIS_Password_OK = HIS_Password_OK;
            Globals.HIS_Password1_OK = HIS_Password1_OK;
            Globals.HIS_PDFFileNameFormat = HIS_PDFFileNameFormat;
            Globals.HIS_PDFOut = HIS_PDFOut;
            Globals.HIS_PDFPath = HIS_PDFPath;
            Globals.HIS_PDFQuality = HIS_PDFQuality;
            Globals.HIS_StationNumber = HIS_StationNumber;
            Globals.HIS_STRCommitOut = HIS_STRCommitOut;
            Globals.HIS_STRFormat = HIS_STRFormat;
            Globals.HIS_STROut = HIS_STROut;
            Globals.HIS_XMLFileNameFormat = HIS_XMLFileNameFormat;
            Globals.HIS_XMLFormat = HIS_XMLFormat;
            Globals.HIS_XMLOut = HIS_XMLOut;
            Globals.HIS_XMLPath = HIS_XMLPath;
            Globals.HIS_EMail = HIS_EMail;
            Globals.HIS_EMailFormat = HIS_EMailFormat;
            Globals.HIS_EMailMessage = HIS_EMailMessage;
            Globals.HIS_EMailPassword = HIS_EMailPassword;
            Globals.HIS_EMailSentFailure = HIS_EMailSentFailure;
            Globals.HIS_InitialEMailSentSuccessful = HIS_InitialEMailSentSuccessful;
            Globals.HIS_EMailSMTPClient = HIS_EMailSMTPClient;
            Globals.HIS_EMailSMTPPort = HIS_EMailSMTPPort;
            Globals.HIS_EMailSSL = HIS_EMailSSL;
            Globals.HIS_EMailSubject = HIS_EMailSubject;
            Globals.HIS_EMailUserName = HIS_EMailUserName;
            Globals.HIS_HL7OutIPAddress = HIS_HL7OutIPAddress;
            Globals.HIS_HL7OutMessageType = HIS_HL7OutMessageType;
            Globals.HIS_HL7OutPort = HIS_HL7OutPort;
            Globals.HIS_HL7OutSendingApplication = HIS_HL7OutSendingApplication;
            Globals.HIS_HL7OutSendingFacility = HIS_HL7OutSendingFacility;
            Globals.HIS_HL7OutReceivingApplication = HIS_HL7OutReceivingApplication;
            Globals.HIS_HL7OutReceivingFacility = HIS_HL7OutReceivingFacility;
            Globals.HIS_HL7OutSentFailure = HIS_HL7OutSentFailure;
            Globals.HIS_LicenseTimedOut = HIS_LicenseTimedOut;
            Globals.HIS_MPPSSentFailure = HIS_MPPSSentFailure;
            Globals.HIS_STRSentFailure = HIS_STRSentFailure;

            // The HOLTER shift comes after the settings are loaded, so it changes only which
            // values get the existence check below.
            if (drvID == "HOLTER")
                AutoFillType--;

            if (AutoFillType == 5 || AutoFillType == 6)
            {
                using SqlConnection myConnection = new SqlConnection(SqlUseName);
                // The using declaration closes this connection when the if block ends, whichever
                // branch is taken.
                myConnection.Open();

                string SQLCommand1 = "SELECT COUNT(*) FROM WorklistPatientTemp WHERE UniqueID=@UniqueID AND drvID=@drvID";
                SqlCommand myCommand1 = new SqlCommand(SQLCommand1, myConnection);
                myCommand1.Parameters.AddWithValue("@UniqueID", ChosenUniqueID ?? "");
                myCommand1.Parameters.AddWithValue("@drvID", drvID ?? "");
                // Zero rows means the chosen entry is not in WorklistPatientTemp for this driver;
                // the user sees Text26 and the caller gets 1, while the settings have already been
                // returned.
                if ((int)myCommand1.ExecuteScalar() == 0)
                {
                    MessageBox.Show(Globals.Text26, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    GetOutputsReturn = 1;
                }
                else
                    GetOutputsReturn = 0;


            }
            else
                GetOutputsReturn = 0;

            Logger(AppPath, "SSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSS GetOutputs function finished SSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSS");
            return GetOutputsReturn;


        }

        /// <summary>
        /// Marks an IN PROGRESS entry COMPLETED, runs the MPPS helper if the entry is not yet
        /// flagged as sent, and deletes the study from dbo.worklist on the active database and on
        /// each distinct secondary database. It then writes an "Acquisition finished" audit row.
        /// Returns 1 only when a send is due but the DICOM settings still hold their label text.
        /// </summary>
        public int FinishAcquisition(string drvID, int AutoFillType, string ChosenUniqueID)
        {
            int FinishAcquisitionReturn = 0;
            string HIS_MPPSCallingAET = "", HIS_MPPSCalledAET = "", HIS_MPPSIPAddress = "";
            string HIS_MPPSPort = "";
            string AppPath = Globals.AppPath;
            Logger(AppPath, "SSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSS FinishAcquisition function started SSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSS");

            // Same HOLTER shift as in the other methods: a HOLTER value of 6 is handled as 5.
            if (drvID == "HOLTER")
                AutoFillType--;

            string SqlUseName = Globals.SqlUseName;
            string SqlMainName = Globals.SqlMainName;
            string SqlBackupName = Globals.SqlBackupName;
            string SqlLocalName = Globals.SqlLocalName;
            // Values left in Globals by GetOutputs; the station number and user fields go into the
            // audit row below.
            int HIS_MPPSOut = Globals.HIS_MPPSOut;
            int HIS_MPPSSentFailure = Globals.HIS_MPPSSentFailure;
            int HIS_StationNumber = Globals.HIS_StationNumber;
            string m_UserNameGlobe = Globals.m_UserNameGlobe;
            string m_UserDepGlobe = Globals.m_UserDepGlobe;
            string m_UserHospitalGlobe = Globals.m_UserHospitalGlobe;

            Logger(AppPath, "drvID=" + drvID);
            Logger(AppPath, "AutoFillType=" + AutoFillType);
            Logger(AppPath, "ChosenUniqueID=" + ChosenUniqueID);
            SqlConnection myConnection = new SqlConnection(SqlUseName);
            myConnection.Open();
            string ChosenStudyInstanceUID = "";
            // This first lookup matches on UniqueID alone; a row that also matches drvID replaces
            // the UID below.
            SqlCommand myCommand = new SqlCommand("SELECT StudyInstanceUID FROM WorklistPatientTemp WHERE UniqueID=@UniqueID", myConnection);
            myCommand.Parameters.AddWithValue("@UniqueID", ChosenUniqueID ?? "");
            SqlDataReader myReader = myCommand.ExecuteReader();
            if (myReader.Read())
                ChosenStudyInstanceUID = String.Format("{0}", myReader["StudyInstanceUID"]);
            myReader.Close();
            Logger(AppPath, "ChosenStudyInstanceID=" + ChosenStudyInstanceUID);
            Logger(AppPath, " ");

            // Unlike in CancelAcquisition, these are opened whatever the AutoFillType, because the
            // worklist delete below is repeated on each of them.
            SqlConnection myConnection_Main = new SqlConnection(SqlMainName);
            SqlConnection myConnection_Backup = new SqlConnection(SqlBackupName);
            SqlConnection myConnection_Local = new SqlConnection(SqlLocalName);
             

            // Sent on each opened connection because SET DATEFORMAT is session-scoped.
            string sqlsetdateformat = "set dateformat ymd";
            SqlCommand myCommanddateformat = new SqlCommand(sqlsetdateformat, myConnection);
            myCommanddateformat.CommandText = sqlsetdateformat;
            myCommanddateformat.ExecuteNonQuery();

            if (SqlMainName != "" && SqlMainName != SqlUseName)
            {
                myConnection_Main.Open();
                SqlCommand myCommanddateformat_Main = new SqlCommand(sqlsetdateformat, myConnection_Main);
                myCommanddateformat_Main.CommandText = sqlsetdateformat;
                myCommanddateformat_Main.ExecuteNonQuery();
            }
            if (SqlBackupName != "" && SqlBackupName != SqlUseName)
            {
                myConnection_Backup.Open();
                SqlCommand myCommanddateformat_Backup = new SqlCommand(sqlsetdateformat, myConnection_Backup);
                myCommanddateformat_Backup.CommandText = sqlsetdateformat;
                myCommanddateformat_Backup.ExecuteNonQuery();
            }
            if (SqlLocalName != "" && SqlLocalName != SqlUseName)
            {
                myConnection_Local.Open();
                SqlCommand myCommanddateformat_Local = new SqlCommand(sqlsetdateformat, myConnection_Local);
                myCommanddateformat_Local.CommandText = sqlsetdateformat;
                myCommanddateformat_Local.ExecuteNonQuery();
            }


            String strCommand = "";
            // Reads the step status, the shared sent flag and the UID for the exact drvID and
            // UniqueID pair.
            string selectString = "SELECT [PerformedProcedureStepStatus], [MPPS_CancelCompletedSent], [StudyInstanceUID] FROM WorklistPatientTemp WHERE drvID=@drvID and UniqueID=@UniqueID";
            string PerformedProcedureStepStatus = "";
            bool MPPS_CancelCompletedSent = false;
            SqlCommand mySelect = new SqlCommand(selectString, myConnection);
            mySelect.Parameters.AddWithValue("@drvID", drvID ?? "");
            mySelect.Parameters.AddWithValue("@UniqueID", ChosenUniqueID ?? "");
            SqlDataReader myReader1 = mySelect.ExecuteReader();
            // With no matching row, the status stays empty, the sent flag stays false and the UID
            // keeps the value from the first lookup.
            if (myReader1.Read())
            {
                PerformedProcedureStepStatus = String.Format("{0}", myReader1["PerformedProcedureStepStatus"]);
                MPPS_CancelCompletedSent = myReader1.GetBoolean(myReader1.GetOrdinal("MPPS_CancelCompletedSent"));
                ChosenStudyInstanceUID = String.Format("{0}", myReader1["StudyInstanceUID"]);
            }
            myReader1.Close();
            Logger(AppPath, "New StudyInstanceUID=" + ChosenStudyInstanceUID);
            // Only an entry still IN PROGRESS gets an end date and time and the COMPLETED status,
            // so an entry that CancelAcquisition already set to DISCONTINUED keeps that status.
            if (PerformedProcedureStepStatus == "IN PROGRESS")
            {
                DateTime date = DateTime.Now;
                string currentTime = date.ToString("yyyy-MM-dd HH:mm:ss.fff");
                // Builds the same HHmmss.fff end time and yyyyMMdd end date as in
                // CancelAcquisition, from the current local time.
                String SchedulProcedureStepEndTime = currentTime.Substring(11, 2) + currentTime.Substring(14, 2) + currentTime.Substring(17, 6);
                String FormattedDateTime = currentTime.Substring(0, 4) + currentTime.Substring(5, 2) + currentTime.Substring(8, 2);
                currentTime = FormattedDateTime + SchedulProcedureStepEndTime.Substring(0, 6) + SchedulProcedureStepEndTime.Substring(7, 3);
                string UpdateString1 = "UPDATE WorklistPatientTemp SET PerformedProcedureStepEndDate='" + FormattedDateTime + "', PerformedProcedureStepEndTime='" + SchedulProcedureStepEndTime + "', PerformedProcedureStepStatus='COMPLETED' WHERE drvID=@drvID and UniqueID=@UniqueID";
                SqlCommand Update1 = new SqlCommand(UpdateString1, myConnection);
                Update1.Parameters.AddWithValue("@drvID", drvID ?? "");
                Update1.Parameters.AddWithValue("@UniqueID", ChosenUniqueID ?? "");
                Update1.ExecuteNonQuery();
                Logger(AppPath, "UPDATE String=" + UpdateString1);
            }
            // The helper runs only for type 5 with MPPS output on, no earlier failure, and no
            // earlier successful send, whether that send came from this method or from
            // CancelAcquisition.
            if ((AutoFillType == 5 && HIS_MPPSOut == 1) && (HIS_MPPSSentFailure == 0) && MPPS_CancelCompletedSent == false)
            {
                // Loads the MPPS settings from the row with ID 1 of the driver's own bracketed
                // settings table, as CancelAcquisition does.
                string SQLCommand3_mpps = "SELECT [MPPS_CallingAET], [MPPS_CalledAET], [MPPS_IPAddress], [MPPS_Port] FROM " + new SqlCommandBuilder().QuoteIdentifier("WorklistDICOMSettings_" + drvID) + " WHERE ID='1' ";
                SqlCommand myCommand3_mpps = new SqlCommand(SQLCommand3_mpps, myConnection);
                SqlDataReader myReader3_mpps = myCommand3_mpps.ExecuteReader();
                if (myReader3_mpps.Read())
                {

                    HIS_MPPSCallingAET = String.Format("{0}", myReader3_mpps["MPPS_CallingAET"]);
                    HIS_MPPSCalledAET = String.Format("{0}", myReader3_mpps["MPPS_CalledAET"]);
                    HIS_MPPSIPAddress = String.Format("{0}", myReader3_mpps["MPPS_IPAddress"]);
                    HIS_MPPSPort = String.Format("{0}", myReader3_mpps["MPPS_Port"]);
                }
                myReader3_mpps.Close();

                // A setting that still contains its label text counts as unconfigured, so the user
                // gets an error and no send is tried.
                if (!((HIS_MPPSCallingAET.IndexOf("MPPS Calling AET") != -1) || (HIS_MPPSCalledAET.IndexOf("MPPS Called AET") != -1) || (HIS_MPPSIPAddress.IndexOf("MPPS IP Address") != -1) || (HIS_MPPSPort.IndexOf("MPPS Port") != -1)))
                {
                    // The arguments are drvID, the quoted connection string and the quoted
                    // UniqueID with inner double quotes backslash-escaped, as in
                    // CancelAcquisition.
                    string strargs_mpps = " " + drvID + " \"" + SqlUseName + "\" " + "\"" + (ChosenUniqueID ?? "").Replace("\"", "\\\"") + "\"";
                    Process process_mpps = new Process();
                    process_mpps.StartInfo.FileName = AppPath + "MPPS_SCU.exe";
                    process_mpps.StartInfo.Arguments = strargs_mpps;
                    process_mpps.StartInfo.UseShellExecute = false;
                    process_mpps.StartInfo.CreateNoWindow = true;
                    process_mpps.StartInfo.RedirectStandardOutput = true;
                    process_mpps.Start();
                    // Reads the helper's output to the end, so a full pipe cannot block it, and
                    // waits until it exits; only exit code 0 flags the entry as sent.
                    process_mpps.StandardOutput.ReadToEnd();
                    process_mpps.WaitForExit();
                    // A zero exit code sets the shared sent flag, so neither method reaches the
                    // helper for this entry through Finish again.
                    if (process_mpps.ExitCode == 0)
                    {
                        string UpdateString3_mpps = "UPDATE WorklistPatientTemp SET MPPS_CancelCompletedSent='true' WHERE drvID=@drvID and UniqueID=@UniqueID";
                        SqlCommand Update3_mpps = new SqlCommand(UpdateString3_mpps, myConnection);
                        Update3_mpps.Parameters.AddWithValue("@drvID", drvID ?? "");
                        Update3_mpps.Parameters.AddWithValue("@UniqueID", ChosenUniqueID ?? "");
                        Update3_mpps.ExecuteNonQuery();
                    }
                    else
                    {
                        // The failure is copied to Globals at the end and blocks later sends in
                        // both methods until GetOutputs reloads it.
                        HIS_MPPSSentFailure = 1;
                    }
                }
                else
                {
                    // The modal error box holds the method until the user closes it; the delete
                    // and audit steps below still run, and the method then returns 1.
                    MessageBox.Show(Globals.Text7, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    FinishAcquisitionReturn = 1;
                }
            }
            else if (HIS_MPPSOut == 0)
            {
                // Runs whenever the send branch above was not taken and MPPS output is off; the
                // entry is then flagged as sent without running the helper.
                string UpdateString3_mpps = "UPDATE WorklistPatientTemp SET MPPS_CancelCompletedSent='true' WHERE drvID=@drvID and UniqueID=@UniqueID";
                SqlCommand Update3_mpps = new SqlCommand(UpdateString3_mpps, myConnection);
                Update3_mpps.Parameters.AddWithValue("@drvID", drvID ?? "");
                Update3_mpps.Parameters.AddWithValue("@UniqueID", ChosenUniqueID ?? "");
                Update3_mpps.ExecuteNonQuery();
                Logger(AppPath, "UPDATE Command=" + UpdateString3_mpps);
            }
            string DeleteString = "";
            // Deletes by drvID and StudyInstanceUID, not by UniqueID; if neither lookup found a
            // row, the UID is an empty string and only rows with that value match.
            DeleteString = "DELETE FROM dbo.worklist WHERE drvID =@drvID AND StudyInstanceUID=@StudyInstanceUID";
            Logger(AppPath, "DELETE Command=" + DeleteString);
            // The text given to the SqlCommand constructor is replaced by DeleteString through
            // CommandText before each command runs.
            strCommand = "sql";
            SqlCommand myCommandFinishAcquisition = new SqlCommand(strCommand, myConnection);
            myCommandFinishAcquisition.CommandText = DeleteString;
            myCommandFinishAcquisition.Parameters.AddWithValue("@drvID", drvID ?? "");
            myCommandFinishAcquisition.Parameters.AddWithValue("@StudyInstanceUID", ChosenStudyInstanceUID);
            myCommandFinishAcquisition.ExecuteNonQuery();

            Logger(AppPath, "AuditTrail");
            DateTime dateAudit = DateTime.Now;
            string currentTimeAudit = dateAudit.ToString("yyyy-MM-dd HH:mm:ss.fff");
            // The timestamp, to the millisecond, and the station number are written into the SQL
            // text, while drvID, the user fields and UniqueID are parameters; this row goes only
            // to the active database.
            string insertString = "INSERT INTO WorklistAuditTrail ([drvID], [DateTime], [User], [Department], [Hospital], [Status], [StationNumber], [UniqueID]) VALUES (@drvID, '" + currentTimeAudit + "', @User, @Department, @Hospital, 'Acquisition finished','" + HIS_StationNumber + "', @UniqueID)";
            Logger(AppPath, "AuditTrail INSERT INTO string=" + insertString);
            SqlCommand myCommand_insertString = new SqlCommand(insertString, myConnection);
            myCommand_insertString.CommandText = insertString;
            myCommand_insertString.Parameters.AddWithValue("@drvID", drvID ?? "");
            myCommand_insertString.Parameters.AddWithValue("@User", m_UserNameGlobe ?? "");
            myCommand_insertString.Parameters.AddWithValue("@Department", m_UserDepGlobe ?? "");
            myCommand_insertString.Parameters.AddWithValue("@Hospital", m_UserHospitalGlobe ?? "");
            myCommand_insertString.Parameters.AddWithValue("@UniqueID", ChosenUniqueID ?? "");
            myCommand_insertString.ExecuteNonQuery();

            // The same delete is repeated on each configured secondary database that differs from
            // the active one, using the connections opened above under the same conditions.
            if (SqlMainName != SqlUseName && SqlMainName != "")
            {
                SqlCommand myCommandFinishAcquisition1 = new SqlCommand(strCommand, myConnection_Main);
                myCommandFinishAcquisition1.CommandText = DeleteString;
                myCommandFinishAcquisition1.Parameters.AddWithValue("@drvID", drvID ?? "");
                myCommandFinishAcquisition1.Parameters.AddWithValue("@StudyInstanceUID", ChosenStudyInstanceUID);
                myCommandFinishAcquisition1.ExecuteNonQuery();
            }
            if (SqlBackupName != SqlUseName && SqlBackupName != "")
            {
                SqlCommand myCommandFinishAcquisition1 = new SqlCommand(strCommand, myConnection_Backup);
                myCommandFinishAcquisition1.CommandText = DeleteString;
                myCommandFinishAcquisition1.Parameters.AddWithValue("@drvID", drvID ?? "");
                myCommandFinishAcquisition1.Parameters.AddWithValue("@StudyInstanceUID", ChosenStudyInstanceUID);
                myCommandFinishAcquisition1.ExecuteNonQuery();
            }
            if (SqlLocalName != SqlUseName && SqlLocalName != "")
            {
                SqlCommand myCommandFinishAcquisition1 = new SqlCommand(strCommand, myConnection_Local);
                myCommandFinishAcquisition1.CommandText = DeleteString;
                myCommandFinishAcquisition1.Parameters.AddWithValue("@drvID", drvID ?? "");
                myCommandFinishAcquisition1.Parameters.AddWithValue("@StudyInstanceUID", ChosenStudyInstanceUID);
                myCommandFinishAcquisition1.ExecuteNonQuery();
            }

           
            // Every secondary connection that was opened above is closed under the same condition
            // that opened it.
            myConnection.Close();
            if (SqlMainName != "" && SqlMainName != SqlUseName)
                myConnection_Main.Close();
            if (SqlBackupName != "" && SqlBackupName != SqlUseName)
                myConnection_Backup.Close();
            if (SqlLocalName != "" && SqlLocalName != SqlUseName)
                myConnection_Local.Close();

            Logger(AppPath, "EEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEE FinishAcquisition function finished EEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEE");

            //Globals
            Globals.HIS_MPPSSentFailure = HIS_MPPSSentFailure;

            Logger(AppPath, " ");

            // FinishAcquisitionReturn is 1 only after the unconfigured-settings error; a failed
            // helper run still returns 0 and only sets the global failure flag.
            return FinishAcquisitionReturn;

       }
    }
    }
