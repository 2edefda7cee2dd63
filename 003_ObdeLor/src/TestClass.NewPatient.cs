/*
 * Checks the stored license for one device type (drvID) and prunes stale rows from dbo.worklist.
 * It opens the user database connection and up to three other configured databases. License and
 * DICOM worklist settings are read only through the user connection. The same parameterized DELETE
 * is then replayed on the main, backup and local connections when their connection strings are set
 * and differ from the user one. When the HIS auto worklist flag is 1 it calls Search for today's
 * date, and it returns 0 unless a check sets 1, or 3 for fill types other than 5 and 6.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Data.SqlClient;
using System.Runtime.InteropServices;

namespace ObdeLor
{
    public partial class TestClass : ITestClass
    {
        /// <summary>
        /// AutoFillType selects the path, and only 5 and 6 reach the license and cleanup logic.
        /// DateFormat only shapes the date handed to Search. HIS_ScheduledStationNumber picks the
        /// AE title column and is also stored in Globals. HIS_AutoWorklist is copied from Globals
        /// before any database work.
        /// </summary>
        public int NewPatient(string drvID, int AutoFillType, int DateFormat, int HIS_ScheduledStationNumber,  out int HIS_AutoWorklist)
        {
            // This is the implementation of the interface method, called by COM clients

            // Path
            string Ruta = Globals.AppPath;

            // Console
            Logger(Ruta, "SSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSS NewPatient function started SSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSS");

            if (drvID == "HOLTER")
            {
                // HOLTER callers pass a fill type one higher than the other devices, and
                // subtracting 1 maps it onto the shared values. For example, HOLTER with 6 runs
                // the type 5 path and HOLTER with 7 runs the type 6 path. HOLTER with 5 becomes 4
                // and falls into the code 3 branch.
                AutoFillType = AutoFillType - 1;
            }

            // SQL connection sttings
            string strSqlUserName = Globals.SqlUseName;
            string strSqlMainName = Globals.SqlMainName;
            string strSqlBackupName = Globals.SqlBackupName;
            string strSqlLocalName = Globals.SqlLocalName;

            HIS_AutoWorklist = Globals.HIS_AutoWorklist;

            // HIS_LicenseTimedOut
            int HIS_LicenseTimedOut = Convert.ToInt32(Globals.HIS_LicenseTimedOut);

            // HIS_StationNumber
            int HIS_StationNumber = Globals.HIS_StationNumber;

            // Log
            Logger(Ruta, "drvID=" + drvID);
            Logger(Ruta, "AutoFillType=" + AutoFillType);
            Logger(Ruta, "DateFormat=" + DateFormat);
            Logger(Ruta, "HIS_ScheduledStationNumber=" + HIS_ScheduledStationNumber);
            Globals.HIS_ScheduledStationNumber = HIS_ScheduledStationNumber;

            // SQL connections
            using SqlConnection cSQLConnection = new SqlConnection(strSqlUserName);
            using SqlConnection cSQLConnectionMain = new SqlConnection(strSqlMainName);
            using SqlConnection cSQLConnectionBackup = new SqlConnection(strSqlBackupName);
            using SqlConnection cSQLConnectionLocal = new SqlConnection(strSqlLocalName);

            // Each session gets set dateformat ymd so that the yyyy-MM-dd HH:mm:ss text later
            // bound to @validity is read in year-month-day order whatever the login's language
            // setting is.
            cSQLConnection.Open();
            SqlCommand cSQLCommand = new SqlCommand("set dateformat ymd", cSQLConnection);
            cSQLCommand.CommandText = "set dateformat ymd";
            cSQLCommand.ExecuteNonQuery();

            // A secondary database is opened only when its connection string is non-empty and not
            // the same as the user one. The deletion and closing blocks below test the same pair
            // of conditions and must stay in step with this, because running a command on an
            // unopened connection throws.
            if (strSqlMainName != "" && strSqlMainName != strSqlUserName)
            {
                cSQLConnectionMain.Open();
                SqlCommand cSQLCommandMain = new SqlCommand("set dateformat ymd", cSQLConnectionMain);
                cSQLCommandMain.CommandText = "set dateformat ymd";
                cSQLCommandMain.ExecuteNonQuery();
            }

            if (strSqlBackupName != "" && strSqlBackupName != strSqlUserName)
            {
                cSQLConnectionBackup.Open();
                SqlCommand cSQLCommandBackup = new SqlCommand("set dateformat ymd", cSQLConnectionBackup);
                cSQLCommandBackup.CommandText = "set dateformat ymd";
                cSQLCommandBackup.ExecuteNonQuery();
            }

            if (strSqlLocalName != "" && strSqlLocalName != strSqlUserName)
            {
                cSQLConnectionLocal.Open();
                SqlCommand cSQLCommandLocal = new SqlCommand("set dateformat ymd", cSQLConnectionLocal);
                cSQLCommandLocal.CommandText = "set dateformat ymd";
                cSQLCommandLocal.ExecuteNonQuery();
            }

            // Used variables
            int ErrorCode = 0;

            // Only for ABP or HOLTER or RESTING or STRESS
            // Or Manual Worklist for ABP or HOLTER or RESTING or STRESS
            if ((AutoFillType == 5 || AutoFillType == 6))
            {
                // Check number of licenses for ABP or HOLTER or RESTING or STRESS. We use ID=1

                string Unique = "";
                string webserialized = "";
                string validatestr = "";

                // Reads the identifier and the encrypted license column named after drvID, so ABP
                // reads [ABP_Licenses]. If no row has ID 1, both strings stay empty.
                SqlCommand cSQLComm4 = new SqlCommand("SELECT [Unique_Identifier], " + QuoteIdentifier(drvID + "_Licenses") + " FROM WorklistLicensing WHERE ID='1'", cSQLConnection);
                SqlDataReader cSQLBReader4 = cSQLComm4.ExecuteReader();
                if (cSQLBReader4.Read())
                {
                    Unique = String.Format("{0}", cSQLBReader4["Unique_Identifier"]);
                    webserialized = String.Format("{0}", cSQLBReader4[drvID + "_Licenses"]);
                }
                cSQLBReader4.Close();

                if (drvID == "ABP")
                {
                    // Each of the four devices decrypts with its own fixed prefix joined to the
                    // stored identifier. Any other drvID leaves validatestr empty.
                    validatestr = StringCipher.Decrypt(webserialized, "ABPLicensesPASSPHRASE_PLACEHOLDER" + Unique);
                }
                else if (drvID == "HOLTER")
                {
                    validatestr = StringCipher.Decrypt(webserialized, "HolterLicensesPASSPHRASE_PLACEHOLDER" + Unique);
                }
                else if (drvID == "RESTING")
                {
                    validatestr = StringCipher.Decrypt(webserialized, "RestingLicensesPASSPHRASE_PLACEHOLDER" + Unique);
                }
                else if (drvID == "STRESS")
                {
                    validatestr = StringCipher.Decrypt(webserialized, "StressLicensesPASSPHRASE_PLACEHOLDER" + Unique);
                }

                Logger(Ruta, "License decrypted");

                // The decrypted text has the form count_expiry, so "10_Permanent" gives 10
                // licenses and Days "Permanent". Text without an underscore, including an empty
                // string, makes IndexOf return -1, and Substring then throws instead of the method
                // returning an error code.
                int NumberofConcurrentLicenses = Int32.Parse(validatestr.Substring(0, validatestr.IndexOf("_")));
                string Days = validatestr.Substring(validatestr.IndexOf("_") + 1);

                if (Days != "Permanent")
                {
                    Logger(Ruta, "License isn't permanent");

                    // Days must be an eight-digit yyyyMMdd number. Comparing it with today's date
                    // in the same format as plain integers works because year, month, day digit
                    // order makes numeric order follow the calendar.
                    int ValidityOfLicenses = Int32.Parse(Days); //20230313
                    int Todays = Int32.Parse(DateTime.Now.ToString("yyyyMMdd"));
                    Logger(Ruta, "ValidityOfLicenses:" + ValidityOfLicenses);
                    Logger(Ruta, "Todays:" + Todays);
                    // The license also counts as expired whenever the HIS_LicenseTimedOut value
                    // read from Globals is anything other than 133. Setting it to 0 here and
                    // writing it back at the end means that, if Globals keeps it, later calls fail
                    // this test too for a non-permanent license. The message box is modal and
                    // blocks until the user closes it.
                    if (Todays > ValidityOfLicenses || HIS_LicenseTimedOut != 133)
                    {
                        HIS_LicenseTimedOut = 0;
                        Logger(Ruta, "License has expired");
                        MessageBox.Show(Globals.Text2, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        ErrorCode = 1;
                    }
                }
                else
                {
                    Logger(Ruta, "License is permanent");
                }                

                if (ErrorCode == 0)
                {
                    string mwlCallingAET = "";
                    string mwlCalledAET = "";
                    string mwlIPAddress = "";
                    string mwlPort = "";
                    int UsedLicenses = 0;

                    // The DICOM worklist settings come from a table per device, so STRESS reads
                    // [WorklistDICOMSettings_STRESS]. GetInt32 throws if UsedLicenses is NULL.
                    SqlCommand cSQLComm4a = new SqlCommand("SELECT [MWL_CallingAET], [MWL_CalledAET], [MWL_IPAddress], [MWL_Port], [UsedLicenses] FROM " + QuoteIdentifier("WorklistDICOMSettings_" + drvID) + " WHERE ID='1'", cSQLConnection);
                    SqlDataReader cSQLBReader4a = cSQLComm4a.ExecuteReader();
                    if (cSQLBReader4a.Read())
                    {
                        mwlCallingAET = String.Format("{0}", cSQLBReader4a["MWL_CallingAET"]);
                        mwlCalledAET = String.Format("{0}", cSQLBReader4a["MWL_CalledAET"]);
                        mwlIPAddress = String.Format("{0}", cSQLBReader4a["MWL_IPAddress"]);
                        mwlPort = String.Format("{0}", cSQLBReader4a["MWL_Port"]);
                        UsedLicenses = cSQLBReader4a.GetInt32(cSQLBReader4a.GetOrdinal("UsedLicenses"));
                    }
                    cSQLBReader4a.Close();

                    Logger(Ruta, "Used Licenses=" + UsedLicenses);
                    Logger(Ruta, "Number of Licenses=" + NumberofConcurrentLicenses);

                    // The test is strictly greater-than: with 10 licenses and 10 used the check
                    // passes, and only 11 or more fails.
                    if (UsedLicenses > NumberofConcurrentLicenses)
                    {
                        MessageBox.Show(Globals.Text3, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        Logger(Ruta, "The maximum number of concurrent licenses has been reached.");
                        ErrorCode = 1;
                    }
                    else
                    {
                        // A field counts as unset when it is empty or still equals its default
                        // display text. This blocks only fill type 5, so the manual type 6 path
                        // continues with incomplete server settings.
                        if (mwlCallingAET == "MWL Calling AET" || mwlCallingAET.Length < 1 || mwlCalledAET == "MWL Called AET" || mwlCalledAET.Length < 1 || mwlIPAddress == "MWL IP Address" || mwlIPAddress.Length < 1 || mwlPort == "MWL Port" || mwlPort.Length < 1)
                        {
                            if (AutoFillType == 5)
                            {
                                MessageBox.Show(Globals.Text4, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                                Logger(Ruta, "The MWL Server information is incomplete.");
                                ErrorCode = 1;
                            }
                        }
                    }                    

                    if (ErrorCode == 0)
                    {
                        SqlCommand cSQLComm2 = new SqlCommand("select [MWL_WorklistValidity] from " + QuoteIdentifier("WorklistDICOMSettings_" + drvID) + " WHERE ID='1'", cSQLConnection);
                        SqlDataReader cSQLBReader2 = cSQLComm2.ExecuteReader();
                        string hours="";
                        if (cSQLBReader2.Read())
                        {
                            hours = String.Format("{0}", cSQLBReader2["MWL_WorklistValidity"]);
                        }
                        cSQLBReader2.Close();

                        Logger(Ruta, "Worklist validity=" + hours);

                        // MWL_WorklistValidity is a number of hours. An empty or non-numeric value
                        // makes Int32.Parse throw, and zero or a negative value skips all
                        // deletion.
                        int WorklistTime = Int32.Parse(hours);
                        if (WorklistTime > 0)
                        {
                            // We create the variable "aeTitleColumn" to select the ScheduledStationAET
                            // It starts with ScheduledStation and the Scheduled Station number (HIS_ScheduledStationNumber)
                            // Finishes with _ and the number of the Station (HIS_StationNumber)
                            // Sample: ScheduledStation3AETitle_1 = Scheduled Station 3 of Station 1
                            string aeTitleColumn = "ScheduledStation" + Convert.ToString(HIS_ScheduledStationNumber) + "AETitle_" + Convert.ToString(HIS_StationNumber);
                            string result = "";

                            // For example, scheduled station 2 on station 4 selects
                            // [ScheduledStation2AETitle_4]. The same SQL text is logged before it
                            // runs.
                            SqlCommand cSQLComm3 = new SqlCommand("SELECT " + QuoteIdentifier(aeTitleColumn) + " FROM " + QuoteIdentifier("WorklistDICOMSettings_" + drvID) + " WHERE ID='1'", cSQLConnection);
                            Logger(Ruta, "SELECT " + QuoteIdentifier(aeTitleColumn) + " FROM " + QuoteIdentifier("WorklistDICOMSettings_" + drvID) + " WHERE ID='1'");
                            SqlDataReader cSQLBReader3 = cSQLComm3.ExecuteReader();
                            if (cSQLBReader3.Read())
                            {
                                result = String.Format("{0}", cSQLBReader3[aeTitleColumn]);
                            }
                            cSQLBReader3.Close();
                            Logger(Ruta, result);

                            string aeTitleFilter;

                            // We only delete patients for a specific assigned Scheduled Station
                            if (result.IndexOf("AET Station ") == 0 || result.Length == 0)
                            {
                                // An empty value, or one still starting with "AET Station ", means
                                // no station is assigned, so the delete covers every station for
                                // this drvID. Otherwise it is limited to rows carrying that AE
                                // title. @aeTitle is bound in both cases, and only the query text
                                // decides whether it is used.
                                aeTitleFilter = "";
                            }
                            else
                            {
                                aeTitleFilter = " AND ScheduledStationAETitle = @aeTitle";
                            }
                            Logger(Ruta, "QueryString=" + aeTitleFilter);

                            // Limit date for the deletion
                            DateTime ahora;
                            string Timelive;
                            string DeletionQueryString;

                            // ABP or HOLTER delete patients that have been in the Worklist longer than the validity
                            if (AutoFillType == 5)
                            {
                                ahora = DateTime.Now;
                                // The cutoff is now minus the validity hours, so 48 gives the
                                // moment two days ago. Only rows with a PatientName and an earlier
                                // WorklistValidity are deleted.
                                ahora = ahora.AddHours((-1) * WorklistTime);
                                Timelive = ahora.ToString("yyyy-MM-dd HH:mm:ss");
                                DeletionQueryString = "DELETE FROM dbo.worklist WHERE drvID = @drvID AND PatientName is not null AND WorklistValidity <@validity " + aeTitleFilter;
                            }
                            // Manual Worklist delete patients older than 24 hours
                            else // AutoFillType==6
                            {
                                ahora = DateTime.Now;
                                ahora = ahora.AddHours(-24);
                                Timelive = ahora.ToString("yyyy-MM-dd HH:mm:ss");
                                // The manual list uses a fixed 24-hour cutoff and tests FullName
                                // instead of PatientName, so it removes a different set of rows
                                // than the type 5 path.
                                DeletionQueryString = "DELETE FROM dbo.worklist WHERE drvID = @drvID AND FullName is not null AND WorklistValidity <@validity " + aeTitleFilter;
                            }

                            Logger(Ruta, "deletionWorklist=" + DeletionQueryString);

                            SqlCommand DeletionSQLCommand = new SqlCommand(DeletionQueryString, cSQLConnection);
                            DeletionSQLCommand.CommandText = DeletionQueryString;
                            // Values are bound as parameters. Table and column names above go
                            // through QuoteIdentifier instead, since identifiers cannot be passed
                            // as parameters.
                            AddDeletionParameters(DeletionSQLCommand, drvID, Timelive, result);
                            DeletionSQLCommand.ExecuteNonQuery();
                        
                            Logger(Ruta, "Patients older than Validity were deleted from Worklist table");

                            if (strSqlMainName != strSqlUserName && strSqlMainName != "")
                            {
                                // The same text and values are replayed on each open secondary
                                // database so all of them are pruned the same way. Each one is
                                // closed right after, and the second Close at the end of the
                                // method has no effect on an already closed connection.
                                SqlCommand comando = new SqlCommand("", cSQLConnectionMain);
                                comando.CommandText = DeletionQueryString;
                                AddDeletionParameters(comando, drvID, Timelive, result);
                                comando.ExecuteNonQuery();
                                cSQLConnectionMain.Close();
                            }

                            if (strSqlBackupName != strSqlUserName && strSqlBackupName != "")
                            {
                                SqlCommand comando1 = new SqlCommand("", cSQLConnectionBackup);
                                comando1.CommandText = DeletionQueryString;
                                AddDeletionParameters(comando1, drvID, Timelive, result);
                                comando1.ExecuteNonQuery();
                                cSQLConnectionBackup.Close();
                            }

                            if (strSqlLocalName != strSqlUserName && strSqlLocalName != "")
                            {
                                SqlCommand comando2 = new SqlCommand("", cSQLConnectionLocal);
                                comando2.CommandText = DeletionQueryString;
                                AddDeletionParameters(comando2, drvID, Timelive, result);
                                comando2.ExecuteNonQuery();
                                cSQLConnectionLocal.Close();
                            }
                        }
                    }
                    
                }

                // HIS
                // We fill the worklist with the search for the actual date
                if (HIS_AutoWorklist == 1)
                {
                    // First we need actualdate
                    DateTime hoy = DateTime.Now;

                    // We adapt the date format
                    string ActualDate = "";
                    // This runs whenever HIS_AutoWorklist is 1 inside the type 5/6 branch, whether
                    // or not a check above set ErrorCode to 1. DateFormat 2 gives yyyy-MM-dd, 1
                    // gives dd/MM/yyyy, and any other value gives MM/dd/yyyy.
                    if (DateFormat == 2)
                    {
                        ActualDate = hoy.ToString("yyyy-MM-dd");
                    }
                    else if (DateFormat == 1)
                    {
                        ActualDate = hoy.ToString("dd/MM/yyyy");
                    }
                    else
                    {
                        ActualDate = hoy.ToString("MM/dd/yyyy");
                    }

                    Logger(Ruta, "ActualDate=" + ActualDate);

                    string strErrores;

                    // Today's date is passed as both of the last two date arguments. The error
                    // text Search hands back is not examined and does not change ErrorCode.
                    Search(drvID, 0, 0, 0, 0, "", "", "", "", "", "", "01/01/1900", ActualDate, ActualDate, "", "", out strErrores);
                }
            }
            else // For USA drivers
            {
                // Fill types other than 5 and 6 touch no tables and return 3.
                ErrorCode = 3;
            }

            // These explicit closes mirror the open conditions. The using declarations dispose all
            // four connections at method exit anyway, including when an exception skips these
            // lines.
            cSQLConnection.Close();

            if (strSqlMainName != "" && strSqlMainName != strSqlUserName)
            {
                cSQLConnectionMain.Close();
            }

            if (strSqlBackupName != "" && strSqlBackupName != strSqlUserName)
            {
                cSQLConnectionBackup.Close();
            }

            if (strSqlLocalName != "" && strSqlLocalName != strSqlUserName)
            {
                cSQLConnectionLocal.Close();
            }

            Logger(Ruta, "ErrorCode=" + ErrorCode);
            Logger(Ruta, "EEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEE NewPatient function finished EEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEE");
            Logger(Ruta, " ");

            // This is written back on every return, so an expiry detected above is stored in
            // Globals as 0.
            Globals.HIS_LicenseTimedOut = HIS_LicenseTimedOut;

            return ErrorCode;
        }

        /// <summary>
        /// Binds the same three named values to each deletion command. Null arguments become empty
        /// strings so that no parameter is given a null value.
        /// </summary>
        private static void AddDeletionParameters(SqlCommand command, string drvID, string validity, string aeTitle)
        {
            command.Parameters.AddWithValue("@drvID", drvID ?? "");
            command.Parameters.AddWithValue("@validity", validity ?? "");
            command.Parameters.AddWithValue("@aeTitle", aeTitle ?? "");
        }

        private static string QuoteIdentifier(string name)
        {
            // Wraps a name in brackets and doubles any closing bracket inside it, so "a]b" becomes
            // [a]]b] and null becomes []. The drvID-derived table and column names are built into
            // the SQL text this way.
            return "[" + (name ?? "").Replace("]", "]]") + "]";
        }
    }
}
