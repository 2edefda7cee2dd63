/*
 * Moves one chosen patient into WorklistPatientTemp and marks its procedure step as in progress,
 * reading every setting from Globals and writing back only HIS_MPPSSentFailure. When AutoFillType
 * is 5 or 6 (after the HOLTER adjustment), the row is copied from Worklist by StudyInstanceUID,
 * with column lists taken from WorklistSort and WorklistSortHL7, and type 5 may then run
 * MPPS_SCU.exe. Any other type copies the row from the device's own patient table and also builds
 * a new study UID. Both paths first decide whether an existing temp row is revived, replaced or
 * newly created. AddParameter and QuoteArgument supply the command values and the process
 * arguments.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Text;
using System.Windows.Forms;

namespace ObdeLor
{
    public partial class TestClass : ITestClass
    {
        /// <summary>
        /// Returns 0, or 1 when the worklist path finds MPPS settings that still hold their
        /// placeholder text. SQL and process failures surface as exceptions rather than as a return
        /// code.
        /// </summary>
        public int StartAcquisition(string drvID, int AutoFillType, string ChosenUniqueID)
        {
            string AppPath = Globals.AppPath;
            Logger(AppPath, "SSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSS StartAcquisition function started SSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSS");

            if (drvID == "HOLTER")
            {
                // HOLTER callers count one higher, so a HOLTER value of 6 takes the worklist path
                // as type 5 (the only MPPS-eligible type), and 7 is handled as 6.
                AutoFillType--;
            }

            //  ------------SQL connection parameters-----------------------------
            string SqlUseName, SqlMainName, SqlBackupName, SqlLocalName, ChosenStudyInstanceUID;
            int HIS_MPPSOut, HIS_MPPSSentFailure, HIS_ScheduledStationNumber,HIS_StationNumber;

            SqlUseName = Globals.SqlUseName;
            SqlMainName = Globals.SqlMainName;
            SqlBackupName = Globals.SqlBackupName;
            SqlLocalName = Globals.SqlLocalName;
            ChosenStudyInstanceUID = Globals.ChosenStudyInstanceUID;
            HIS_MPPSOut = Globals.HIS_MPPSOut;
            HIS_MPPSSentFailure = Globals.HIS_MPPSSentFailure;
            HIS_ScheduledStationNumber = Globals.HIS_ScheduledStationNumber;
            HIS_StationNumber = Globals.HIS_StationNumber;
            Logger(AppPath, "drvID=" + drvID);
            Logger(AppPath, "AutoFillType=" + AutoFillType);
            Logger(AppPath, "ChosenUniqueID=" + ChosenUniqueID);
            Logger(AppPath, "ChosenStudyInstanceUID=" + ChosenStudyInstanceUID);
            //  ------------------------------------------------------------------

            //  ------------Local variables---------------------------------------
            int err;
            err = 0;

            // Types 5 and 6 start from a worklist entry chosen by ChosenStudyInstanceUID; every
            // other value starts from a patient already recorded in the device's own table.
            if (AutoFillType == 5 || AutoFillType == 6)
            {
                using SqlConnection conn = new SqlConnection(SqlUseName);
                using SqlConnection Mainconn = new SqlConnection(SqlMainName);
                using SqlConnection Backupconn = new SqlConnection(SqlBackupName);
                using SqlConnection Localconn = new SqlConnection(SqlLocalName);

                //Conection to the active SQLserver
                conn.Open();
                // The date format is a per-session setting, so it is sent on each connection that
                // gets opened. It makes the year-month-day strings written later, such as
                // WorklistValidity and ScanDateTime, parse in that order.
                SqlCommand cmd_date = new SqlCommand("set dateformat ymd", conn);
                cmd_date.CommandText = "set dateformat ymd";
                cmd_date.ExecuteNonQuery();

                // Extra connections are opened only when configured and different from the active
                // one; the same tests guard their Close calls at the end, and the using
                // declarations dispose all four either way.
                if (SqlMainName != "" && SqlMainName != SqlUseName)
                {
                    Mainconn.Open();
                    SqlCommand Maincmd_date = new SqlCommand("set dateformat ymd", Mainconn);
                    Maincmd_date.CommandText = "set dateformat ymd";
                    Maincmd_date.ExecuteNonQuery();
                }

                if (SqlBackupName != "" && SqlBackupName != SqlUseName)
                {
                    Backupconn.Open();
                    SqlCommand Backupcmd_date = new SqlCommand("set dateformat ymd", Backupconn);
                    Backupcmd_date.CommandText = "set dateformat ymd";
                    Backupcmd_date.ExecuteNonQuery();
                }
                if (SqlLocalName != "" && SqlLocalName != SqlUseName)
                {
                    Localconn.Open();
                    SqlCommand Localcmd_date = new SqlCommand("set dateformat ymd", Localconn);
                    Localcmd_date.CommandText = "set dateformat ymd";
                    Localcmd_date.ExecuteNonQuery();
                }

                bool WorklistPatient, DeletedField, UpdateWorklist;
                string string0, string1, string2, string3;
                string[] aryStr;
                WorklistPatient = false;
                DeletedField = false;
                UpdateWorklist = false;
                string1 = ""; string2 = ""; string3= "";
                string[] StringDemographics, StringDemographicsHL7;
                string DemogStringAll, DemogStringHL7;

                DateTime time = DateTime.Now;
                string strTime1 = time.ToString("yyyy-MM-dd HH:mm:ss");
                string strTime2 = time.ToString("yyyy-MM-dd HH:mm:ss.fff");
                // For a time of 09:05:07.123, strTime3 is "090507.123": hours and minutes, then
                // seconds with milliseconds taken from the dotted string. strTime4 is the date as
                // yyyyMMdd.
                string strTime3 = strTime2.Substring(11, 2) + strTime2.Substring(14, 2) + strTime2.Substring(17, 6);
                string strTime4 = strTime2.Substring(0, 4) + strTime2.Substring(5, 2) + strTime2.Substring(8, 2);
                // strTime2 drops the dot: strTime4 + "090507" + "123", giving 17 digits that make
                // the UIDs below differ between calls.
                strTime2 = strTime4 + strTime3.Substring(0, 6) + strTime3.Substring(7, 3);
                string MWL_CallingAET, ScheduledStationAETitle, MPPS_CallingAET, ScheduledStationAETitle1, MPPS_CalledAET, MPPS_IPAddress, MPPS_Port;
                string DICOM_OID;
                MWL_CallingAET = "";
                ScheduledStationAETitle = "";
                ScheduledStationAETitle1 = "";
                DICOM_OID = "";
                MPPS_CallingAET = "";
                MPPS_CalledAET = ""; MPPS_IPAddress = ""; MPPS_Port = "";
                // The AE title column depends on both station numbers, so scheduled station 2 and
                // station 3 read [ScheduledStation2AETitle_3]; the settings table name is per
                // device.
                string1 = "SELECT [DICOM_OID], [MWL_CallingAET], [ScheduledStation" + Convert.ToString(HIS_ScheduledStationNumber) + "AETitle_" + Convert.ToString(HIS_StationNumber) +  "], [MPPS_CallingAET], [MPPS_CalledAET], [MPPS_IPAddress], [MPPS_Port] FROM " + QuoteIdentifier("WorklistDICOMSettings_" + drvID) + " WHERE ID='1' ";
                Logger(AppPath, "SELECT query=" + string1);
                SqlCommand cmdWorklistDICOMSettings_drvID = new SqlCommand(string1, conn);
                SqlDataReader rdrWorklistDICOMSettings_drvID = cmdWorklistDICOMSettings_drvID.ExecuteReader();

                // With no row for ID '1', every setting stays empty. An empty scheduled AE title
                // later falls back to MWL_CallingAET, and empty MPPS fields pass the placeholder
                // check, because IndexOf on an empty string returns -1.
                if (rdrWorklistDICOMSettings_drvID.Read())
                {
                    DICOM_OID = string.Format("{0}", rdrWorklistDICOMSettings_drvID["DICOM_OID"]);
                    MWL_CallingAET = string.Format("{0}", rdrWorklistDICOMSettings_drvID["MWL_CallingAET"]);
                    ScheduledStationAETitle = string.Format("{0}", rdrWorklistDICOMSettings_drvID["ScheduledStation" + Convert.ToString(HIS_ScheduledStationNumber) + "AETitle_" + Convert.ToString(HIS_StationNumber)]);                 
                    MPPS_CallingAET = string.Format("{0}", rdrWorklistDICOMSettings_drvID["MPPS_CallingAET"]);
                    MPPS_CalledAET = string.Format("{0}", rdrWorklistDICOMSettings_drvID["MPPS_CalledAET"]); MPPS_IPAddress = string.Format("{0}", rdrWorklistDICOMSettings_drvID["MPPS_IPAddress"]); MPPS_Port = string.Format("{0}", rdrWorklistDICOMSettings_drvID["MPPS_Port"]);

                }
                rdrWorklistDICOMSettings_drvID.Close(); 

                ////------------------------------------------------

                string0 = "SELECT COUNT(*) FROM WorklistPatientTemp WHERE UniqueID=@UniqueID AND drvID=@drvID";
                Logger(AppPath, "string0=" + string0);
                SqlCommand cmd6 = new SqlCommand(string0, conn);
                AddParameter(cmd6, "@UniqueID", ChosenUniqueID);
                AddParameter(cmd6, "@drvID", drvID);

                // A non-zero count means this acquisition already has a temp row for this device,
                // and its Deleted flag decides whether it is revived or replaced.
                if ((int)cmd6.ExecuteScalar() != 0)
                {
                    Logger(AppPath, "Patient exists in WorklistPatientTemp table");

                    string1 = "SELECT [Deleted] FROM WorklistPatientTemp WHERE drvID=@drvID and UniqueID=@UniqueID";
                    Logger(AppPath, "query=" + string1);
                    SqlCommand cmd1StringPatientTemp = new SqlCommand(string1, conn);
                    AddParameter(cmd1StringPatientTemp, "@drvID", drvID);
                    AddParameter(cmd1StringPatientTemp, "@UniqueID", ChosenUniqueID);
                    SqlDataReader dr1StringPatientTemp = cmd1StringPatientTemp.ExecuteReader();

                    if (dr1StringPatientTemp.Read())
                    {
                        DeletedField = dr1StringPatientTemp.GetBoolean(dr1StringPatientTemp.GetOrdinal("Deleted"));
                    }
                    dr1StringPatientTemp.Close();

                    // A deleted row is revived in place: UpdateWorklist stays false, so nothing is
                    // copied from Worklist, and MPPS_InProgressSent is set to true directly.
                    if (DeletedField)
                    {
                        Logger(AppPath, "Patient status is deleted in WorklistPatientTemp table");
                        WorklistPatient = true;
                        UpdateWorklist = false;
                        string2 = "UPDATE WorklistPatientTemp SET Deleted='false', PerformedProcedureStepStatus='IN PROGRESS', PerformedProcedureStepEndDate='', PerformedProcedureStepEndTime='', MPPS_InProgressSent='true', MPPS_CancelCompletedSent='false'  WHERE drvID='" + drvID + "' and UniqueID='" + ChosenUniqueID + "'";
                        new SqlCommand(string2, conn).ExecuteNonQuery();
                        Logger(AppPath, "The MPPS 'In Progress' message was resent");

                    }
                    else
                    {
                        Logger(AppPath, "Patient status is NOT deleted in WorklistPatientTemp table");
                        WorklistPatient = true;
                        // A live row is removed and rebuilt from Worklist below, so starting the
                        // same acquisition again resets all its status fields.
                        cmd6 = new SqlCommand("DELETE FROM WorklistPatientTemp WHERE UniqueID=@UniqueID and drvID=@drvID", conn);
                        cmd6.CommandText = "DELETE FROM WorklistPatientTemp WHERE UniqueID=@UniqueID and drvID=@drvID";
                        AddParameter(cmd6, "@UniqueID", ChosenUniqueID);
                        AddParameter(cmd6, "@drvID", drvID);
                        cmd6.ExecuteNonQuery();
                        Logger(AppPath, "The Patient already exists in WorklistPatientTemp table. He was deleted.");
                        UpdateWorklist = true;
                    }
                }
                else
                {

                    Logger(AppPath, "Patient doesn't exist in WorklistPatientTemp table");
                    UpdateWorklist = true;
                }

                if (UpdateWorklist)
                {
                    string3 = "";
                    DemogStringHL7 = "";
                    DemogStringAll = "";
                    // Both arrays hold up to 1000 tag names; k1 and k2 count how many tags were
                    // actually read from each table.
                    StringDemographics = new string[1000];
                    StringDemographicsHL7 = new string[1000];
                    int k1 = 0;
                    int k2 = 0;

                    ////-----------Read the worklist tags-----------
                    SqlCommand cmdDemographics = new SqlCommand("Select WorklistTag from WorklistSort order by WorklistTagIndex ASC", conn);
                    // WorklistTagIndex fixes the column order. Tags A, B and C give DemogStringAll
                    // "A,B,C," and the Remove call then trims the last comma.
                    using (SqlDataReader rdrDemographics = cmdDemographics.ExecuteReader())
                    {
                        while (rdrDemographics.Read())
                        {
                            string3 = string.Format("{0}", rdrDemographics["WorklistTag"]);
                            StringDemographics[k1] = string3;

                            DemogStringAll = DemogStringAll + string3 + ",";
                            k1 = k1 + 1;
                        }
                        // When WorklistSort has no rows, the string is empty and Remove(-1) throws
                        // ArgumentOutOfRangeException; the same holds for WorklistSortHL7 below.
                        DemogStringAll = DemogStringAll.Remove(DemogStringAll.Length - 1);
                    }
                    SqlCommand cmdDemographicsHL7 = new SqlCommand("Select WorklistTag from WorklistSortHL7 order by WorklistTagIndex ASC", conn);
                    using (SqlDataReader rdrDemographicsHL7 = cmdDemographicsHL7.ExecuteReader())
                    {
                        while (rdrDemographicsHL7.Read())
                        {
                            string3 = string.Format("{0}", rdrDemographicsHL7["WorklistTag"]);
                            StringDemographicsHL7[k2] = string3;

                            DemogStringHL7 = DemogStringHL7 + string3 + ",";
                            k2 = k2 + 1;
                        }
                        DemogStringHL7 = DemogStringHL7.Remove(DemogStringHL7.Length - 1);
                    }

                    ////---------Store the demographic values----------------------
                    aryStr = new string[1000];

                    // The tag names are used directly as column names, so every tag in
                    // WorklistSort must exist as a Worklist column.
                    SqlCommand cmdWorklistDemographics = new SqlCommand("SELECT " + DemogStringAll + " FROM Worklist WHERE StudyInstanceUID=@StudyInstanceUID and drvID=@drvID", conn);
                    AddParameter(cmdWorklistDemographics, "@StudyInstanceUID", ChosenStudyInstanceUID);
                    AddParameter(cmdWorklistDemographics, "@drvID", drvID);
                    SqlDataReader rdrWorklistDemographics = cmdWorklistDemographics.ExecuteReader();

                    if (rdrWorklistDemographics.Read())
                    {
                        for (int i = 0; i < k1; i++)
                        {
                            aryStr[i] = string.Format("{0}", rdrWorklistDemographics[StringDemographics[i]]);
                        }
                    }
                    rdrWorklistDemographics.Close();

                    ////----------Transfer the worklist record into WorklistPatientTemp table-----------
                    string0 = "INSERT INTO WorklistPatientTemp (drvID," + DemogStringAll + ", " + DemogStringHL7 + ") SELECT drvID," + DemogStringAll + ", " + DemogStringHL7 + " FROM Worklist WHERE StudyInstanceUID=@StudyInstanceUID AND drvID=@drvID";
                    // The INSERT lists the same columns on both sides, so WorklistPatientTemp
                    // needs a column of the same name for every tag in both sort tables, plus
                    // drvID.
                    Logger(AppPath, "Insert into WorklistPatientTemp string=" + string0);
                    SqlCommand cmdInsert = new SqlCommand("", conn);
                    cmdInsert.CommandText = string0;
                    AddParameter(cmdInsert, "@StudyInstanceUID", ChosenStudyInstanceUID);
                    AddParameter(cmdInsert, "@drvID", drvID);
                    cmdInsert.ExecuteNonQuery();
                    Logger(AppPath, "Patient successfuly transferred to WorklistPatientTemp table");

                    string1 = "";
                    SqlCommand cmdDOBs = new SqlCommand("SELECT [DOBs] FROM WorklistPatientTemp WHERE StudyinstanceUID=@StudyInstanceUID and drvID=@drvID", conn);
                    AddParameter(cmdDOBs, "@StudyInstanceUID", ChosenStudyInstanceUID);
                    AddParameter(cmdDOBs, "@drvID", drvID);
                    SqlDataReader rdrDOBs = cmdDOBs.ExecuteReader();
                    if (rdrDOBs.Read())
                    {
                        string1 = string.Format("{0}", rdrDOBs["DOBs"]);
                    }
                    rdrDOBs.Close();
                    // A DOBs value written as yyyyMMdd becomes yyyy-MM-dd to match the session
                    // date format; shorter values pass unchanged, and an empty value turns into
                    // NULL in the UPDATE below.
                    if (string1.Length >= 8)
                    {
                        string1 = string1.Substring(0, 4) + "-" + string1.Substring(4, 2) + "-" + string1.Substring(6, 2);
                    }

                    ////-----------Update new record's fields-----------
                    string2 = ""; string3 = "";
                    // Each device gets a code, which goes into the UIDs, and a source table, which
                    // is read for ScanDateTime.
                    if (drvID == "RESTING")
                    {
                        string2 = "1";
                        string3 = "Resting12LeadECG";
                    }
                    else if (drvID == "HOLTER")
                    {
                        string2 = "2";
                        string3 = "HolterPatientList";
                    }
                    else if (drvID == "ABP")
                    {
                        string2 = "4";
                        string3 = "SatelliteABPPatient";
                    }
                    else
                    {
                        string2 = "3";
                    }
                    // A title that still contains the "AET Station " placeholder, or an empty one,
                    // is replaced by the worklist calling AE title as the performed station.
                    if (ScheduledStationAETitle.IndexOf("AET Station ") > -1 || ScheduledStationAETitle.Length == 0)
                    {
                        ScheduledStationAETitle1 = MWL_CallingAET;
                    }
                    else
                    {
                        ScheduledStationAETitle1 = ScheduledStationAETitle;
                    }
                    // When the device table has no row for this UniqueID, the scan time falls back
                    // to the current time.
                    DateTime scanDateTime = DateTime.Now;
                    string0 = "SELECT [ScanDateTime] FROM " + string3 + " WHERE UniqueID=@UniqueID";
                    Logger(AppPath, "SELECT query=" + string0);
                    SqlCommand cmdScanDateTime = new SqlCommand(string0, conn);
                    AddParameter(cmdScanDateTime, "@UniqueID", ChosenUniqueID);
                    SqlDataReader rdrScanDateTime = cmdScanDateTime.ExecuteReader();
                    if (rdrScanDateTime.Read())
                    {
                        scanDateTime = DateTime.Parse(rdrScanDateTime["ScanDateTime"].ToString());
                    }
                    rdrScanDateTime.Close();
                    string time1 = scanDateTime.ToString("yyyy-MM-dd HH:mm:ss");
                    Logger(AppPath, "ScanDateTime=" + time1);
                    // A RESTING scan at station 3 gets DICOM_OID + "1.3." + strTime2 + ".1" as its
                    // SOP UID; the series UID differs only by its final ".2".
                    string string2a = DICOM_OID + string2 + "." + Convert.ToString(HIS_StationNumber) + "." + strTime2 + ".1"; //HIS_StationNumber is the peripheral proxy
                    string string2b = DICOM_OID + string2 + "." + Convert.ToString(HIS_StationNumber) + "." + strTime2 + ".2";
                    // The filter UniqueID IS NULL limits the update to the row just copied from
                    // Worklist, which has no UniqueID yet, so other rows for the same study keep
                    // their values.
                    string2 = "UPDATE WorklistPatientTemp SET WorklistValidity=@WorklistValidity, DOB=@DOB, UniqueID=@UniqueID, Deleted='false', MPPS_InProgressSent='false', MPPS_CancelCompletedSent='false', STR_Sent='false', HL7_Sent='false', EMail_Sent='false', PerformedProcedureStepStartDate=@StartDate, PerformedProcedureStepStartTime=@StartTime, PerformedProcedureStepStatus='IN PROGRESS' , PerformedStationAET=@StationAET, SOPInstanceUID=@SOPInstanceUID, SeriesInstanceUID=@SeriesInstanceUID, ScanDateTime=@ScanDateTime WHERE drvID=@drvID and StudyInstanceUID=@StudyInstanceUID AND UniqueID IS NULL";
                    Logger(AppPath, string2);
                    WorklistPatient = true;
                    SqlCommand cmdUpdateWorklist = new SqlCommand(string2, conn);
                    AddParameter(cmdUpdateWorklist, "@WorklistValidity", strTime1);
                    // DOB is added directly rather than through AddParameter, because AddParameter
                    // would store an empty string instead of NULL.
                    cmdUpdateWorklist.Parameters.AddWithValue("@DOB", string1 == "" ? (object)DBNull.Value : string1);
                    AddParameter(cmdUpdateWorklist, "@UniqueID", ChosenUniqueID);
                    AddParameter(cmdUpdateWorklist, "@StartDate", strTime4);
                    AddParameter(cmdUpdateWorklist, "@StartTime", strTime3);
                    AddParameter(cmdUpdateWorklist, "@StationAET", ScheduledStationAETitle1);
                    AddParameter(cmdUpdateWorklist, "@SOPInstanceUID", string2a);
                    AddParameter(cmdUpdateWorklist, "@SeriesInstanceUID", string2b);
                    AddParameter(cmdUpdateWorklist, "@ScanDateTime", time1);
                    AddParameter(cmdUpdateWorklist, "@drvID", drvID);
                    AddParameter(cmdUpdateWorklist, "@StudyInstanceUID", ChosenStudyInstanceUID);
                    cmdUpdateWorklist.ExecuteNonQuery();
                }

                Logger(AppPath, "HIS_MPPSOut=" + HIS_MPPSOut);
                Logger(AppPath, "HIS_MPPSSentFailure=" + HIS_MPPSSentFailure);
                Logger(AppPath, "AutoFillType=" + AutoFillType);
                // MPPS is sent only when it is enabled, no earlier send failed, and the call is a
                // type 5 worklist start.
                if (HIS_MPPSOut == 1 && HIS_MPPSSentFailure == 0 && AutoFillType == 5 && WorklistPatient != false)
                {
                    // A field that still holds its placeholder label means MPPS is not configured;
                    // the user sees an error box, err becomes 1, and MPPS_InProgressSent stays
                    // unchanged.
                    if (MPPS_CallingAET.IndexOf("MPPS Calling AET") == -1 && MPPS_CalledAET.IndexOf("MPPS Called AET") == -1 && MPPS_IPAddress.IndexOf("MPPS IP Address") == -1 && MPPS_Port.IndexOf("MPPS Port") == -1)
                    {
                        // Each argument is quoted separately so that connection strings and IDs
                        // containing spaces or quotes reach MPPS_SCU.exe as single arguments.
                        string mppsArguments = " " + QuoteArgument(drvID) + " " + QuoteArgument(SqlUseName) + " " + QuoteArgument(ChosenUniqueID);
                        Logger(AppPath, "Filters= " + drvID + " " + ChosenUniqueID);
                        Process mppsProcess = new Process()
                        {
                            StartInfo =
                            {
                                FileName = AppPath + "MPPS_SCU.exe",
                                Arguments = mppsArguments,
                                UseShellExecute = false,
                                CreateNoWindow = true,
                                RedirectStandardOutput = true,
                            }
                        };
                        mppsProcess.Start();
                        // The output is read to the end before WaitForExit, so a child that fills
                        // the redirected pipe cannot block while this thread waits for it to exit.
                        mppsProcess.StandardOutput.ReadToEnd();
                        mppsProcess.WaitForExit();
                        // Only exit code 0 counts as sent. Any other code sets the failure flag,
                        // which is copied to Globals at the end and blocks MPPS on later calls
                        // while it stays at 1.
                        if (mppsProcess.ExitCode == 0)
                        {
                            string3 = "UPDATE WorklistPatientTemp SET MPPS_InProgressSent='true' WHERE drvID=@drvID and UniqueID=@UniqueID";
                            SqlCommand cmdUpdateMPPS = new SqlCommand(string3, conn);
                            AddParameter(cmdUpdateMPPS, "@drvID", drvID);
                            AddParameter(cmdUpdateMPPS, "@UniqueID", ChosenUniqueID);
                            cmdUpdateMPPS.ExecuteNonQuery();

                            Logger(AppPath, "MPPS successfully sent");
                        }
                        else
                        {
                            HIS_MPPSSentFailure = 1;
                            Logger(AppPath, "MPPS not sent");
                        }

                    }
                    else
                    {
                        MessageBox.Show(Globals.Text7, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        err = 1;
                    }
                }
                else if (HIS_MPPSOut == 0)
                {
                    //Without MPPS_SCU.exe application MPPS is in progress automatically
                    string3 = "UPDATE WorklistPatientTemp SET MPPS_InProgressSent='true' WHERE drvID=@drvID and UniqueID=@UniqueID";
                    // With MPPS output switched off, the step is recorded as sent immediately.
                    // When MPPS is on but skipped, for example for type 6 or after an earlier
                    // failure, the flag is left as it was.
                    SqlCommand cmdUpdateMPPS = new SqlCommand(string3, conn);
                    AddParameter(cmdUpdateMPPS, "@drvID", drvID);
                    AddParameter(cmdUpdateMPPS, "@UniqueID", ChosenUniqueID);
                    cmdUpdateMPPS.ExecuteNonQuery();
                }

                // The audit entry is written on every path through this branch, including revived
                // rows and the placeholder error.
                AuditTrail(drvID, "Acquisition started", ChosenUniqueID);

                conn.Close();
                if (SqlMainName != "" && SqlMainName != SqlUseName)
                {
                    Mainconn.Close();
                }
                if (SqlBackupName != "" && SqlBackupName != SqlUseName)
                {
                    Backupconn.Close();
                }
                if (SqlLocalName != "" && SqlLocalName != SqlUseName)
                {
                    Localconn.Close();
                }
            }
            else
            {
                Logger(AppPath, "ChosenUniqueID=" + ChosenUniqueID);
                Logger(AppPath, " ");
                //  ------------Local variables---------------------------------------
                using SqlConnection conn0 = new SqlConnection(SqlUseName);
                using SqlConnection Mainconn0 = new SqlConnection(SqlMainName);
                using SqlConnection Backupconn0 = new SqlConnection(SqlBackupName);
                using SqlConnection Localconn0 = new SqlConnection(SqlLocalName);

                //Conection to the active SQLserver
                conn0.Open();
                // Same per-session date format as in the worklist branch, applied to this branch's
                // own connections.
                SqlCommand cmd_date0 = new SqlCommand("set dateformat ymd", conn0);
                cmd_date0.CommandText = "set dateformat ymd";
                cmd_date0.ExecuteNonQuery();

                if (SqlMainName != "" && SqlMainName != SqlUseName)
                {
                    Mainconn0.Open();
                    SqlCommand Maincmd_date0 = new SqlCommand("set dateformat ymd", Mainconn0);
                    Maincmd_date0.CommandText = "set dateformat ymd";
                    Maincmd_date0.ExecuteNonQuery();
                }

                if (SqlBackupName != "" && SqlBackupName != SqlUseName)
                {
                    Backupconn0.Open();
                    SqlCommand Backupcmd_date0 = new SqlCommand("set dateformat ymd", Backupconn0);
                    Backupcmd_date0.CommandText = "set dateformat ymd";
                    Backupcmd_date0.ExecuteNonQuery();
                }
                if (SqlLocalName != "" && SqlLocalName != SqlUseName)
                {
                    Localconn0.Open();
                    SqlCommand Localcmd_date0 = new SqlCommand("set dateformat ymd", Localconn0);
                    Localcmd_date0.CommandText = "set dateformat ymd";
                    Localcmd_date0.ExecuteNonQuery();
                }

                bool UpdateWorklist0, DeletedField;
                string string0, string1, firstName, lastName;
                UpdateWorklist0 = false;
                DeletedField = false;
                string1 = ""; firstName = ""; lastName = "";

                DateTime time0 = DateTime.Now;
                string strTime1 = time0.ToString("yyyy-MM-dd HH:mm:ss");
                string strTime2 = time0.ToString("yyyy-MM-dd HH:mm:ss.fff");
                string strTime3 = strTime2.Substring(11, 2) + strTime2.Substring(14, 2) + strTime2.Substring(17, 6);
                string strTime4 = strTime2.Substring(0, 4) + strTime2.Substring(5, 2) + strTime2.Substring(8, 2);
                strTime2 = strTime4 + strTime3.Substring(0, 6) + strTime3.Substring(7, 3);

                HIS_ScheduledStationNumber = HIS_ScheduledStationNumber + 1;
                string DICOM_OID;
                DICOM_OID = "";
                // Only the OID prefix is needed here, because this branch builds its own station
                // AE title instead of reading one.
                string1 = "SELECT [DICOM_OID] FROM " + QuoteIdentifier("WorklistDICOMSettings_" + drvID) + " WHERE ID='1' ";
                Logger(AppPath, "SELECT query=" + string1);
                SqlCommand cmdWorklistDICOMSettings_drvID = new SqlCommand(string1, conn0);
                SqlDataReader rdrWorklistDICOMSettings_drvID = cmdWorklistDICOMSettings_drvID.ExecuteReader();

                if (rdrWorklistDICOMSettings_drvID.Read())
                {
                    DICOM_OID = string.Format("{0}", rdrWorklistDICOMSettings_drvID["DICOM_OID"]);

                }
                rdrWorklistDICOMSettings_drvID.Close();
                ////------------------------------------------------

                SqlCommand cmd7 = new SqlCommand("Select COUNT(*) from WorklistPatientTemp WHERE UniqueID=@UniqueID", conn0);
                AddParameter(cmd7, "@UniqueID", ChosenUniqueID);

                // This count matches UniqueID only, while the Deleted read and the delete below
                // also match drvID. When the only row belongs to another device, the read finds
                // nothing, DeletedField stays false, the delete removes nothing, and a second row
                // is inserted.
                if ((int)cmd7.ExecuteScalar() != 0)//--------------------------------------------------Check UniqueID
                {
                    Logger(AppPath, "Patient exists in WorklistPatientTemp table");
                    string1 = "SELECT [Deleted] FROM WorklistPatientTemp WHERE drvID=@drvID and UniqueID=@UniqueID";
                    SqlCommand cmd1 = new SqlCommand(string1, conn0);
                    AddParameter(cmd1, "@drvID", drvID);
                    AddParameter(cmd1, "@UniqueID", ChosenUniqueID);
                    SqlDataReader dr1 = cmd1.ExecuteReader();
                    if (dr1.Read())
                    {
                        DeletedField = dr1.GetBoolean(dr1.GetOrdinal("Deleted"));

                    }
                    dr1.Close();
                    // A revived row keeps its earlier UIDs and names, because the copy and UPDATE
                    // below are skipped.
                    if (DeletedField)
                    {
                        Logger(AppPath, "Patient status is deleted in WorklistPatientTemp table");
                        UpdateWorklist0 = false;
                        string1 = "UPDATE WorklistPatientTemp SET Deleted='false', PerformedProcedureStepStatus='IN PROGRESS', PerformedProcedureStepEndDate='', PerformedProcedureStepEndTime='', MPPS_InProgressSent='true', MPPS_CancelCompletedSent='false'  WHERE drvID='" + drvID + "' and UniqueID='" + ChosenUniqueID + "'";
                        new SqlCommand(string1, conn0).ExecuteNonQuery();
                        Logger(AppPath, "The MPPS 'In Progress' message was resent");
                    }
                    else //DeletedField is false
                    {
                        Logger(AppPath, "Patient status is NOT deleted in WorklistPatientTemp table");
                        cmd7 = new SqlCommand("DELETE FROM WorklistPatientTemp WHERE UniqueID=@UniqueID and drvID=@drvID", conn0);
                        cmd7.CommandText = "DELETE FROM WorklistPatientTemp WHERE UniqueID=@UniqueID and drvID=@drvID";
                        AddParameter(cmd7, "@UniqueID", ChosenUniqueID);
                        AddParameter(cmd7, "@drvID", drvID);
                        cmd7.ExecuteNonQuery();
                        Logger(AppPath, "The Patient already exists in WorklistPatientTemp table. He was deleted.");
                        UpdateWorklist0 = true;
                    }
                }//---------------------------------------------------------------Check UniqueID
                else
                {
                    Logger(AppPath, "Patient doesn't exist in WorklistPatientTemp table");
                    UpdateWorklist0 = true;
                }

                if (UpdateWorklist0)
                {
                    string string2a, string2b, sex;
                    sex = "";
                    string2a = "";
                    string2b = "";
                    string indicationColumn = "";
                    string pacemakerColumn = "";
                    string deviceCode = "";
                    // HOLTER is the only device whose source table adds RoomID, Indication and
                    // Pacemaker; the optional column strings carry their own trailing comma and
                    // space.
                    if (drvID == "HOLTER")
                    {
                        string2a = "HolterPatientList";
                        string2b = "[RoomID], ";
                        indicationColumn = "[Indication], ";
                        pacemakerColumn = "[Pacemaker], ";
                        deviceCode = "2";
                    }
                    else if (drvID == "ABP")
                    {
                        string2a = "SatelliteABPPatient";
                        deviceCode = "4";
                    }
                    else if (drvID == "RESTING")
                    {
                        string2a = "Resting12LeadECG";
                        deviceCode = "1";
                    }
                    else
                    {
                        deviceCode = "3";
                    }
                    // The SELECT list must stay aligned position by position with the INSERT list;
                    // PatientSize, PatientWeight and PatientAddress are filled from the source's
                    // Height, Weight and Address.
                    string0 = "INSERT INTO WorklistPatientTemp ([UniqueID], [HISID], [CardID], [FullName], [LastName], [FirstName], [MidName], [Tel], [Sex], [OutPatientID], [AreaID], [HospitalizedID], " + string2b + " [BedID], [MainId], [DOBEnable], [DOB], [Address], [Height], [Weight], [PatientFrom], [Medication], " + indicationColumn + " [ApplyDep], [ApplyDoctor], [ScanDateTime], [SecurityID], [MedID], [Patient_Custom_Item1], [Patient_Custom_Item2], [Patient_Custom_Item3], [Patient_Custom_Item4], [ClinicalDiagnosis], [UniqueHISID], " + pacemakerColumn + "  [PatientSize], [PatientWeight], [PatientAddress]) SELECT [UniqueID], [HISID], [CardID], [FullName], [LastName], [FirstName], [MidName], [Tel], [Sex], [OutPatientID], [AreaID], [HospitalizedID], " + string2b + " [BedID], [MainId], [DOBEnable], [DOB], [Address], [Height], [Weight], [PatientFrom], [Medication], " + indicationColumn + " [ApplyDep], [ApplyDoctor], [ScanDateTime], [SecurityID], [MedID], [Patient_Custom_Item1], [Patient_Custom_Item2], [Patient_Custom_Item3], [Patient_Custom_Item4], [ClinicalDiagnosis], [UniqueHISID], " + pacemakerColumn + " [Height], [Weight], [Address] FROM " + string2a + " WHERE UniqueID=@UniqueID";
                    Logger(AppPath, "Insert into WorklistPatientTemp string=" + string0);
                    cmd7 = new SqlCommand("", conn0);
                    cmd7.CommandText = string0;
                    AddParameter(cmd7, "@UniqueID", ChosenUniqueID);
                    cmd7.ExecuteNonQuery();
                    Logger(AppPath, "Patient successfuly transferred to WorklistPatientTemp table");

                    string midName = "";
                    DateTime? birthDate = null;
                    lastName = "";
                    firstName = "";

                    // Names, sex and DOB are read back from the copied row to build the
                    // DICOM-style fields in the UPDATE below.
                    string1 = "SELECT [LastName], [FirstName], [MidName], [Sex], [DOB] FROM WorklistPatientTemp WHERE UniqueID=@UniqueID";
                    Logger(AppPath, "SELECT query=" + string1);
                    SqlCommand cmdWorklistPatient = new SqlCommand(string1, conn0);
                    AddParameter(cmdWorklistPatient, "@UniqueID", ChosenUniqueID);
                    SqlDataReader rdrWorklistPatient = cmdWorklistPatient.ExecuteReader();
                    if (rdrWorklistPatient.Read())
                    {
                        lastName = string.Format("{0}", rdrWorklistPatient["LastName"]);
                        firstName = string.Format("{0}", rdrWorklistPatient["FirstName"]);
                        midName = string.Format("{0}", rdrWorklistPatient["MidName"]);
                        sex = string.Format("{0}", rdrWorklistPatient["Sex"]);
                        if (rdrWorklistPatient["DOB"] != DBNull.Value)
                        {
                            // DOB is only parsed when it is not NULL; a NULL leaves birthDate
                            // null, and PatientBirthDate then gets an empty string through
                            // AddParameter.
                            birthDate = DateTime.Parse(rdrWorklistPatient["DOB"].ToString());
                        }
                    }
                    rdrWorklistPatient.Close();
                    DateTime ScanDateTime1 = DateTime.Now;
                    string1 = "SELECT [ScanDateTime] FROM " + string2a + " WHERE UniqueID=@UniqueID";
                    Logger(AppPath, "SELECT query=" + string1);
                    SqlCommand cmdScanDateTime = new SqlCommand(string1, conn0);
                    AddParameter(cmdScanDateTime, "@UniqueID", ChosenUniqueID);
                    SqlDataReader rdrScanDateTime = cmdScanDateTime.ExecuteReader();
                    if (rdrScanDateTime.Read())
                    {
                        // Unlike the worklist branch, the scan time keeps milliseconds when it is
                        // formatted below.
                        ScanDateTime1 = DateTime.Parse(rdrScanDateTime["ScanDateTime"].ToString());
                    }
                    Logger(AppPath, "After");
                    string time1 = ScanDateTime1.ToString("yyyy-MM-dd HH:mm:ss.fff");
                    Logger(AppPath, "ScanDateTime=" + time1);
                    rdrScanDateTime.Close();
                    // Stored codes 0 and 1 map to M and F; every other value, including an empty
                    // one, becomes O.
                    if (sex == "0")
                    {
                        sex = "M";
                    }
                    else if (sex == "1")
                    {
                        sex = "F";
                    }
                    else
                    {
                        sex = "O";
                    }

                    // Study, SOP and series UIDs share prefix, device code, station and strTime2,
                    // and differ only in their final ".3", ".1" and ".2".
                    string studyInstanceUID = DICOM_OID + deviceCode + "." + Convert.ToString(HIS_StationNumber) + "." + strTime2 + ".3";//HIS_StationNumber is the peripheral proxy
                    string2a = DICOM_OID + deviceCode + "." + Convert.ToString(HIS_StationNumber) + "." + strTime2 + ".1";//HIS_StationNumber is the peripheral proxy
                    string2b = DICOM_OID + deviceCode + "." + Convert.ToString(HIS_StationNumber) + "." + strTime2 + ".2";
                    // Station 3 gives the performed AE title "Station3".
                    string stationAET = "Station" + Convert.ToString(HIS_StationNumber);

                    // This UPDATE matches UniqueID alone and sets MPPS_InProgressSent to true
                    // directly, because this branch never runs MPPS_SCU.exe.
                    string1 = "UPDATE WorklistPatientTemp SET DrvID=@drvID, FullName=@FullName, PatientName=@FullName, Sex=@Sex, PatientSex=@Sex, WorklistValidity=@WorklistValidity, PatientBirthDate=@PatientBirthDate, Modality='ECG', Deleted='false', MPPS_InProgressSent='true', MPPS_CancelCompletedSent='false', STR_Sent='false', HL7_Sent='false', EMail_Sent='false', PerformedProcedureStepStartDate=@StartDate, PerformedProcedureStepStartTime=@StartTime, PerformedProcedureStepStatus='IN PROGRESS' , PerformedStationAET=@StationAET, SOPInstanceUID=@SOPInstanceUID, SeriesInstanceUID=@SeriesInstanceUID, StudyInstanceUID=@StudyInstanceUID, ScanDateTime=@ScanDateTime WHERE UniqueID=@UniqueID";
                    Logger(AppPath, "UPDATE String=" + string1);
                    cmd7 = new SqlCommand(string1, conn0);
                    AddParameter(cmd7, "@drvID", drvID);
                    // The person name is Last^First^Mid; an empty middle name still leaves the
                    // trailing caret, as in "Last^First^".
                    AddParameter(cmd7, "@FullName", lastName + "^" + firstName + "^" + midName);
                    AddParameter(cmd7, "@Sex", sex);
                    AddParameter(cmd7, "@WorklistValidity", strTime1);
                    AddParameter(cmd7, "@PatientBirthDate", birthDate?.ToString("yyyyMMdd"));
                    AddParameter(cmd7, "@StartDate", strTime4);
                    AddParameter(cmd7, "@StartTime", strTime3);
                    AddParameter(cmd7, "@StationAET", stationAET);
                    AddParameter(cmd7, "@SOPInstanceUID", string2a);
                    AddParameter(cmd7, "@SeriesInstanceUID", string2b);
                    AddParameter(cmd7, "@StudyInstanceUID", studyInstanceUID);
                    AddParameter(cmd7, "@ScanDateTime", time1);
                    AddParameter(cmd7, "@UniqueID", ChosenUniqueID);
                    cmd7.ExecuteNonQuery();
                    // The new study UID replaces the local copy only;
                    // Globals.ChosenStudyInstanceUID is not written.
                    ChosenStudyInstanceUID = studyInstanceUID;
                }
                AuditTrail(drvID, "Acquisition started", ChosenUniqueID);
                conn0.Close();
                if (SqlMainName != "" && SqlMainName != SqlUseName)
                {
                    Mainconn0.Close();
                }
                if (SqlBackupName != "" && SqlBackupName != SqlUseName)
                {
                    Backupconn0.Close();
                }
                if (SqlLocalName != "" && SqlLocalName != SqlUseName)
                {
                    Localconn0.Close();
                }

            }
            Logger(AppPath, "EEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEE StartAcquisition function finished EEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEE");
            Logger(AppPath, " ");
            // Only the MPPS failure flag is copied back to Globals; it changes only when the MPPS
            // process returned a non-zero exit code.
            Globals.HIS_MPPSSentFailure = HIS_MPPSSentFailure;
            return err;
        }

        private static void AddParameter(SqlCommand cmd, string name, string value)
        {
            // Null becomes an empty string, so parameters added here never carry DBNull; values
            // that must be NULL are added with AddWithValue directly.
            cmd.Parameters.AddWithValue(name, value ?? "");
        }

        /// <summary>
        /// Wraps a value in double quotes using the usual Windows argument-splitting rules.
        /// Backslashes stay literal unless a quote or the closing quote follows them.
        /// </summary>
        private static string QuoteArgument(string value)
        {
            if (value == null)
            {
                value = "";
            }
            StringBuilder sb = new StringBuilder("\"");
            int backslashes = 0;
            foreach (char c in value)
            {
                // Backslashes are only counted here, because how many get written depends on the
                // next character.
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }
                if (c == '"')
                {
                    // Before an embedded quote, the backslashes are doubled and one more escapes
                    // the quote: a\"b becomes "a\\\"b".
                    sb.Append('\\', backslashes * 2 + 1);
                }
                else
                {
                    sb.Append('\\', backslashes);
                }
                backslashes = 0;
                sb.Append(c);
            }
            // Trailing backslashes are doubled so that they do not escape the closing quote:
            // C:\dir\ becomes "C:\dir\\".
            sb.Append('\\', backslashes * 2);
            sb.Append('"');
            return sb.ToString();
        }
    }
}
