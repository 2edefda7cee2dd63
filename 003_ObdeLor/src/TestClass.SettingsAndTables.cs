/*
 * Keeps the settings of a worklist/DICOM module in two stores and builds DICOM instance UIDs from
 * them. One store is the row with ID '1' in the SQL Server table WorklistDICOMSettings_<drvID>.
 * The other is a key=value Worklist.ini file in the driver's folder. DatabaseConnections chooses
 * that folder (AppPath) and the connection string (SqlUseName), and the read, save and UID methods
 * take those values as arguments. Callers pass flags as 0/1 integers, and the table stores them as
 * bit columns. The table helpers find out whether a table exists by checking whether a
 * sysobjects-guarded COUNT query returns any row, and every step is written to a dated log through
 * Logger.
 */
using System;
using System.Data.SqlClient;
using System.IO;

namespace ObdeLor
{
    public partial class TestClass : ITestClass
    {
        /// <summary>
        /// Writes the caller's e-mail, HL7-out and failure-flag settings into the settings row of
        /// the driver's table in one parameterised UPDATE. It is the write side of ReadGlobal:
        /// ReadGlobal turns the bit columns into 0/1 integers, and this method turns them back into
        /// bools. It logs to Globals.AppPath, so that value must already be set and end in a
        /// backslash.
        /// </summary>
        private static void SaveGlobal(
        string drvID,
        string SqlUseName,
        string HIS_EMail,
        Int32 HIS_EMailFormat,
        string HIS_EMailMessage,
        string HIS_EMailPassword,
        Int32 HIS_EMailSentFailure,
        Int32 HIS_EMailSentSucceded,
        string HIS_EMailSMTPClient,
        string HIS_EMailSMTPPort,
        Int32 HIS_EMailSSL,
        string HIS_EMailSubject,
        string HIS_EMailUserName,
        string HIS_HL7OutIPAddress,
        string HIS_HL7OutMessageType,
        string HIS_HL7OutPort,
        string HIS_HL7OutSendingApplication,
        string HIS_HL7OutSendingFacility,
        string HIS_HL7OutReceivingApplication,
        string HIS_HL7OutReceivingFacility,
        Int32 HIS_HL7OutSentFailure,
        Int32 HIS_LicenseTimedOut,
        Int32 HIS_MPPSSentFailure,
        Int32 HIS_STRSentFailure
        )
        {
            string AppPath = Globals.AppPath;

            // Only the exact value 1 becomes true, so 2 or -1 is stored as false. For example,
            // HIS_EMailSSL=1 gives a bit of 1 and HIS_EMailSSL=2 gives 0.
            bool HIS_EMailSentFailureB = false;
            if (HIS_EMailSentFailure == 1) { HIS_EMailSentFailureB = true; }
            bool HIS_EMailSentSuccededB = false;
            if (HIS_EMailSentSucceded == 1) { HIS_EMailSentSuccededB = true; }

            bool HIS_EMailSSLB = false;
            if (HIS_EMailSSL == 1) { HIS_EMailSSLB = true; }

            bool HIS_HL7OutSentFailureB = false;
            if (HIS_HL7OutSentFailure == 1) { HIS_HL7OutSentFailureB = true; }

            bool HIS_MPPSSentFailureB = false;
            if (HIS_MPPSSentFailure == 1) { HIS_MPPSSentFailureB = true; }

            bool HIS_STRSentFailureB = false;
            if (HIS_STRSentFailure == 1) { HIS_STRSentFailureB = true; }


            using SqlConnection oConnection = new SqlConnection(SqlUseName);
            // With the using declaration the connection is disposed at the end of the method even
            // if ExecuteNonQuery throws. The explicit Close further down is only the normal path.
            oConnection.Open();

            // The table name goes through QuoteTableName because it is built from drvID. The
            // UPDATE changes only the row with ID '1'. If that row is missing, no row changes and
            // no error is raised.
            string strUpdate =
            "UPDATE " +
            QuoteTableName("WorklistDICOMSettings_" + drvID) + " " +
            "SET " +
            "[HIS_EMail]=@HIS_EMail, " +
            "[HIS_EMailFormat]=@HIS_EMailFormat, " +
            "[HIS_EMailMessage]=@HIS_EMailMessage, " +
            "[HIS_EMailPassword]=@HIS_EMailPassword, " +
            "[HIS_EMailSentFailure]=@HIS_EMailSentFailure, " +
            "[HIS_InitialEMailSentSuccessful]=@HIS_InitialEMailSentSuccessful, " +
            "[HIS_EMailSMTPClient]=@HIS_EMailSMTPClient, " +
            "[HIS_EMailSMTPPort]=@HIS_EMailSMTPPort, " +
            "[HIS_EMailSSL]=@HIS_EMailSSL, " +
            "[HIS_EMailSubject]=@HIS_EMailSubject, " +
            "[HIS_EMailUserName]=@HIS_EMailUserName, " +
            "[HIS_HL7OutIPAddress]=@HIS_HL7OutIPAddress, " +
            "[HIS_HL7OutMessageType]=@HIS_HL7OutMessageType, " +
            "[HIS_HL7OutPort]=@HIS_HL7OutPort, " +
            "[HIS_HL7OutSendingApplication]=@HIS_HL7OutSendingApplication, " +
            "[HIS_HL7OutSendingFacility]=@HIS_HL7OutSendingFacility, " +
            "[HIS_HL7OutReceivingApplication]=@HIS_HL7OutReceivingApplication, " +
            "[HIS_HL7OutReceivingFacility]=@HIS_HL7OutReceivingFacility, " +
            "[HIS_HL7OutSentFailure]=@HIS_HL7OutSentFailure, " +
            "[HIS_LicenseTimedOut]=@HIS_LicenseTimedOut , " +
            "[HIS_MPPSSentFailure]=@HIS_MPPSSentFailure, " +
            "[HIS_STRSentFailure]=@HIS_STRSentFailure " +
            "FROM " +
            QuoteTableName("WorklistDICOMSettings_" + drvID) + " " +
            "WHERE ID='1' ";

            // Only the statement text, with its @ placeholders, is logged. The parameter values,
            // including the e-mail password, are not part of that string.
            Logger(AppPath, strUpdate);

            SqlCommand dCommand = new SqlCommand(strUpdate, oConnection);
            // A null string argument is sent as "" so that every parameter has a value.
            // AddWithValue takes the SQL type from the .NET value, so the bool flags go as bit and
            // the Int32 fields as int.
            dCommand.Parameters.AddWithValue("@HIS_EMail", HIS_EMail ?? "");
            dCommand.Parameters.AddWithValue("@HIS_EMailFormat", HIS_EMailFormat);
            dCommand.Parameters.AddWithValue("@HIS_EMailMessage", HIS_EMailMessage ?? "");
            dCommand.Parameters.AddWithValue("@HIS_EMailPassword", HIS_EMailPassword ?? "");
            dCommand.Parameters.AddWithValue("@HIS_EMailSentFailure", HIS_EMailSentFailureB);
            // The argument HIS_EMailSentSucceded is stored in the column
            // HIS_InitialEMailSentSuccessful. ReadGlobal returns it under that column's name.
            dCommand.Parameters.AddWithValue("@HIS_InitialEMailSentSuccessful", HIS_EMailSentSuccededB);
            dCommand.Parameters.AddWithValue("@HIS_EMailSMTPClient", HIS_EMailSMTPClient ?? "");
            dCommand.Parameters.AddWithValue("@HIS_EMailSMTPPort", HIS_EMailSMTPPort ?? "");
            dCommand.Parameters.AddWithValue("@HIS_EMailSSL", HIS_EMailSSLB);
            dCommand.Parameters.AddWithValue("@HIS_EMailSubject", HIS_EMailSubject ?? "");
            dCommand.Parameters.AddWithValue("@HIS_EMailUserName", HIS_EMailUserName ?? "");
            dCommand.Parameters.AddWithValue("@HIS_HL7OutIPAddress", HIS_HL7OutIPAddress ?? "");
            dCommand.Parameters.AddWithValue("@HIS_HL7OutMessageType", HIS_HL7OutMessageType ?? "");
            dCommand.Parameters.AddWithValue("@HIS_HL7OutPort", HIS_HL7OutPort ?? "");
            dCommand.Parameters.AddWithValue("@HIS_HL7OutSendingApplication", HIS_HL7OutSendingApplication ?? "");
            dCommand.Parameters.AddWithValue("@HIS_HL7OutSendingFacility", HIS_HL7OutSendingFacility ?? "");
            dCommand.Parameters.AddWithValue("@HIS_HL7OutReceivingApplication", HIS_HL7OutReceivingApplication ?? "");
            dCommand.Parameters.AddWithValue("@HIS_HL7OutReceivingFacility", HIS_HL7OutReceivingFacility ?? "");
            dCommand.Parameters.AddWithValue("@HIS_HL7OutSentFailure", HIS_HL7OutSentFailureB);
            dCommand.Parameters.AddWithValue("@HIS_LicenseTimedOut", HIS_LicenseTimedOut);
            dCommand.Parameters.AddWithValue("@HIS_MPPSSentFailure", HIS_MPPSSentFailureB);
            dCommand.Parameters.AddWithValue("@HIS_STRSentFailure", HIS_STRSentFailureB);
            dCommand.ExecuteNonQuery();


            oConnection.Close();

            Logger(AppPath, "Save Global ended");

        }


        /// <summary>
        /// Loads the settings row of the driver's table into the out parameters. Text columns come
        /// back as strings and bit columns come back as 0/1 integers, which is the form SaveGlobal
        /// accepts. If there is no row with ID '1', every output keeps the default set at the top:
        /// "" for text and 0 for numbers.
        /// </summary>
        private static void ReadGlobal(
       string drvID,
       string AppPath,
       string SqlUseName,
       out string HIS_EMail,
       out Int32 HIS_EMailFormat,
       out string HIS_EMailMessage,
       out string HIS_EMailPassword,
       out Int32 HIS_EMailSentFailure,
       out Int32 HIS_InitialEMailSentSuccessful,
       out string HIS_EMailSMTPClient,
       out string HIS_EMailSMTPPort,
       out Int32 HIS_EMailSSL,
       out string HIS_EMailSubject,
       out string HIS_EMailUserName,
       out string HIS_HL7OutIPAddress,
       out string HIS_HL7OutMessageType,
       out string HIS_HL7OutPort,
       out string HIS_HL7OutSendingApplication,
       out string HIS_HL7OutSendingFacility,
       out string HIS_HL7OutReceivingApplication,
       out string HIS_HL7OutReceivingFacility,
       out Int32 HIS_HL7OutSentFailure,
       out Int32 HIS_LicenseTimedOut,
       out Int32 HIS_MPPSSentFailure,
       out Int32 HIS_STRSentFailure
       )
        {
            // Every out parameter is assigned first, so the method returns these defaults when the
            // row is missing. The matching bool locals hold the bit columns until they are
            // converted at the end.
            HIS_EMail = "";
            HIS_EMailFormat = 0;
            HIS_EMailMessage = "";
            HIS_EMailPassword = "";
            HIS_EMailSentFailure = 0;
            bool HIS_EMailSentFailureB = false;
            HIS_InitialEMailSentSuccessful = 0;
            bool HIS_InitialEMailSentSuccessfulB = false;
            HIS_EMailSMTPClient = "";
            HIS_EMailSMTPPort = "";
            HIS_EMailSSL = 0;
            bool HIS_EMailSSLB = false;
            HIS_EMailSubject = "";
            HIS_EMailUserName = "";
            HIS_HL7OutIPAddress = "";
            HIS_HL7OutMessageType = "";
            HIS_HL7OutPort = "";
            HIS_HL7OutSendingApplication = "";
            HIS_HL7OutSendingFacility = "";
            HIS_HL7OutReceivingApplication = "";
            HIS_HL7OutReceivingFacility = "";
            HIS_HL7OutSentFailure = 0;
            bool HIS_HL7OutSentFailureB = false;
            HIS_LicenseTimedOut = 0;
            HIS_MPPSSentFailure = 0;
            bool HIS_MPPSSentFailureB = false;
            HIS_STRSentFailure = 0;
            bool HIS_STRSentFailureB = false;

            // This connection is opened and closed by hand. It is closed only after the reader
            // below has been closed.
            SqlConnection oConnection = new SqlConnection(SqlUseName);
            oConnection.Open();

            string strSelect =
            "SELECT " +
            "[HIS_EMail], [HIS_EMailFormat], [HIS_EMailMessage], [HIS_EMailPassword], [HIS_EMailSentFailure], [HIS_InitialEMailSentSuccessful], [HIS_EMailSMTPClient], [HIS_EMailSMTPPort], [HIS_EMailSSL], [HIS_EMailSubject], [HIS_EMailUserName], [HIS_HL7OutIPAddress], [HIS_HL7OutMessageType], [HIS_HL7OutPort], [HIS_HL7OutSendingApplication], [HIS_HL7OutSendingFacility], [HIS_HL7OutReceivingApplication], [HIS_HL7OutReceivingFacility], [HIS_HL7OutSentFailure], [HIS_LicenseTimedOut], [HIS_MPPSSentFailure], [HIS_STRSentFailure] " +
            "from " +
            QuoteTableName("WorklistDICOMSettings_" + drvID) + " " +
            "WHERE ID='1' ";

            Logger(AppPath, "Query=" + strSelect);

            SqlCommand oCommand = new SqlCommand(strSelect, oConnection);
            SqlDataReader reader = oCommand.ExecuteReader();
            // Only the first row returned is read. Because of the WHERE clause, that is the row
            // with ID '1'.
            if (reader.Read())
            {
                // Formatting with "{0}" turns a NULL column (DBNull) into "", so a NULL text
                // column reads as an empty string and not as null.
                HIS_EMail = string.Format("{0}", reader["HIS_EMail"]);
                // GetInt32 and GetBoolean need a non-NULL value of the matching SQL type in that
                // column. A NULL value or a different type throws here.
                HIS_EMailFormat = reader.GetInt32(reader.GetOrdinal("HIS_EMailFormat"));
                HIS_EMailMessage = string.Format("{0}", reader["HIS_EMailMessage"]);
                HIS_EMailPassword = string.Format("{0}", reader["HIS_EMailPassword"]);
                HIS_EMailSentFailureB = reader.GetBoolean(reader.GetOrdinal("HIS_EMailSentFailure"));
                HIS_InitialEMailSentSuccessfulB = reader.GetBoolean(reader.GetOrdinal("HIS_InitialEMailSentSuccessful"));
                HIS_EMailSMTPClient = string.Format("{0}", reader["HIS_EMailSMTPClient"]);
                HIS_EMailSMTPPort = string.Format("{0}", reader["HIS_EMailSMTPPort"]);
                HIS_EMailSSLB = reader.GetBoolean(reader.GetOrdinal("HIS_EMailSSL"));
                HIS_EMailSubject = string.Format("{0}", reader["HIS_EMailSubject"]);
                HIS_EMailUserName = string.Format("{0}", reader["HIS_EMailUserName"]);
                HIS_HL7OutIPAddress = string.Format("{0}", reader["HIS_HL7OutIPAddress"]);
                HIS_HL7OutMessageType = string.Format("{0}", reader["HIS_HL7OutMessageType"]);
                HIS_HL7OutPort = string.Format("{0}", reader["HIS_HL7OutPort"]);
                HIS_HL7OutSendingApplication = string.Format("{0}", reader["HIS_HL7OutSendingApplication"]);
                HIS_HL7OutSendingFacility = string.Format("{0}", reader["HIS_HL7OutSendingFacility"]);
                HIS_HL7OutReceivingApplication = string.Format("{0}", reader["HIS_HL7OutReceivingApplication"]);
                HIS_HL7OutReceivingFacility = string.Format("{0}", reader["HIS_HL7OutReceivingFacility"]);
                HIS_HL7OutSentFailureB = reader.GetBoolean(reader.GetOrdinal("HIS_HL7OutSentFailure"));
                HIS_LicenseTimedOut = (Int32)reader.GetInt32(reader.GetOrdinal("HIS_LicenseTimedOut"));
                HIS_MPPSSentFailureB = reader.GetBoolean(reader.GetOrdinal("HIS_MPPSSentFailure"));
                HIS_STRSentFailureB = reader.GetBoolean(reader.GetOrdinal("HIS_STRSentFailure"));

            }


            // The reader has to be closed before its connection. The flag conversion below uses
            // only the locals, so it works after both are closed.
            reader.Close();
            oConnection.Close();

            // Each bit is turned back into 0 or 1 for the caller. If there was no row, every bool
            // is still false and every flag comes out as 0.
            if (HIS_EMailSentFailureB == false) { HIS_EMailSentFailure = 0; } else { HIS_EMailSentFailure = 1; }
            if (HIS_InitialEMailSentSuccessfulB == false) { HIS_InitialEMailSentSuccessful = 0; } else { HIS_InitialEMailSentSuccessful = 1; }
            if (HIS_EMailSSLB == false) { HIS_EMailSSL = 0; } else { HIS_EMailSSL = 1; }
            if (HIS_HL7OutSentFailureB == false) { HIS_HL7OutSentFailure = 0; } else { HIS_HL7OutSentFailure = 1; }
            if (HIS_MPPSSentFailureB == false) { HIS_MPPSSentFailure = 0; } else { HIS_MPPSSentFailure = 1; }
            if (HIS_STRSentFailureB == false) { HIS_STRSentFailure = 0; } else { HIS_STRSentFailure = 1; }

            Logger(AppPath, "Read Global ended");

        }



        /// <summary>
        /// Reads the output switches, paths and file-name formats for the driver from Worklist.ini
        /// in AppPath. Each recognised key=value line fills one out parameter. Any key that does
        /// not appear keeps its default of 0 or "". It is the read side of SaveWorklist_ini, which
        /// writes the same keys.
        /// </summary>
        private static void ReadWorklist_ini(
        string drvID,
        string AppPath,
        out Int32 HIS_AutoWorklist,
        out Int32 HIS_CancelToPatientInfo,
        out string HIS_EMailLast,
        out Int32 HIS_EMailOut,
        out Int32 HIS_HL7Out,
        out string HIS_JPGFileNameFormat,
        out Int32 HIS_JPGOut,
        out string HIS_JPGPath,
        out Int32 HIS_MPPSOut,
        out Int32 HIS_Password_OK,
        out Int32 HIS_Password1_OK,
        out string HIS_PDFFileNameFormat,
        out Int32 HIS_PDFOut,
        out string HIS_PDFPath,
        out Int32 HIS_PDFQuality,
        out Int32 HIS_StationNumber,
        out Int32 HIS_STRCommitOut,
        out Int32 HIS_STRFormat,
        out Int32 HIS_STROut,
        out string HIS_XMLFileNameFormat,
        out Int32 HIS_XMLFormat,
        out Int32 HIS_XMLOut,
        out string HIS_XMLPath
        )
        {
            // These are the values returned for any key that has no line in the file.
            HIS_AutoWorklist = 0;
            HIS_CancelToPatientInfo = 0;
            HIS_EMailLast = "";
            HIS_EMailOut = 0;
            HIS_HL7Out = 0;
            HIS_JPGFileNameFormat = "";
            HIS_JPGOut = 0;
            HIS_JPGPath = "";
            HIS_MPPSOut = 0;
            HIS_Password_OK = 0;
            HIS_Password1_OK = 0;
            HIS_PDFFileNameFormat = "";
            HIS_PDFOut = 0;
            HIS_PDFPath = "";
            HIS_PDFQuality = 0;
            HIS_StationNumber = 0;
            HIS_STRCommitOut = 0;
            HIS_STRFormat = 0;
            HIS_STROut = 0;
            HIS_XMLFileNameFormat = "";
            HIS_XMLFormat = 0;
            HIS_XMLOut = 0;
            HIS_XMLPath = "";


            // The same name Initialize and SaveWorklist_ini write to. A missing file throws.
            foreach (string line in File.ReadLines(AppPath + "\\Worklist.ini"))
            {
                // A key is matched anywhere in the line, and the value is all the text after the
                // first '='. For example, "HIS_AutoWorklist=1" gives 1. If a key appears twice,
                // the later line wins. Int32.Parse throws on an empty or non-numeric value, so
                // "HIS_AutoWorklist=" stops the whole read. Leading and trailing spaces around a
                // number are accepted.
                if (line.IndexOf("HIS_AutoWorklist=") > -1)
                {
                    String st = line.Substring(line.IndexOf("=") + 1);
                    HIS_AutoWorklist = Int32.Parse(st);
                }
                else if (line.IndexOf("HIS_CancelToPatientInfo=") > -1)
                {
                    String st = line.Substring(line.IndexOf("=") + 1);
                    HIS_CancelToPatientInfo = Int32.Parse(st);
                }
                else if (line.IndexOf("HIS_EMailLast=") > -1)
                {
                    // Text values are kept exactly as written, including any spaces and any
                    // further '=' characters. "HIS_EMailLast=" gives "".
                    HIS_EMailLast = line.Substring(line.IndexOf("=") + 1);
                }
                else if (line.IndexOf("HIS_EMailOut=") > -1)
                {
                    String st = line.Substring(line.IndexOf("=") + 1);
                    HIS_EMailOut = Int32.Parse(st);
                }
                else if (line.IndexOf("HIS_HL7Out=") > -1)
                {
                    String st = line.Substring(line.IndexOf("=") + 1);
                    HIS_HL7Out = Int32.Parse(st);
                }
                else if (line.IndexOf("HIS_JPGFileNameFormat=") > -1)
                {
                    HIS_JPGFileNameFormat = line.Substring(line.IndexOf("=") + 1);
                }
                else if (line.IndexOf("HIS_JPGOut=") > -1)
                {
                    String st = line.Substring(line.IndexOf("=") + 1);
                    HIS_JPGOut = Int32.Parse(st);
                }
                else if (line.IndexOf("HIS_JPGPath=") > -1)
                {
                    HIS_JPGPath = line.Substring(line.IndexOf("=") + 1);
                }
                else if (line.IndexOf("HIS_MPPSOut=") > -1)
                {
                    String st = line.Substring(line.IndexOf("=") + 1);
                    HIS_MPPSOut = Int32.Parse(st);
                }
                else if (line.IndexOf("HIS_Password_OK=") > -1)
                {
                    String st = line.Substring(line.IndexOf("=") + 1);
                    HIS_Password_OK = Int32.Parse(st);
                }
                else if (line.IndexOf("HIS_Password1_OK=") > -1)
                {
                    String st = line.Substring(line.IndexOf("=") + 1);
                    HIS_Password1_OK = Int32.Parse(st);
                }
                else if (line.IndexOf("HIS_PDFFileNameFormat=") > -1)
                {
                    HIS_PDFFileNameFormat = line.Substring(line.IndexOf("=") + 1);
                }
                else if (line.IndexOf("HIS_PDFOut=") > -1)
                {
                    String st = line.Substring(line.IndexOf("=") + 1);
                    HIS_PDFOut = Int32.Parse(st);
                }
                else if (line.IndexOf("HIS_PDFPath=") > -1)
                {
                    HIS_PDFPath = line.Substring(line.IndexOf("=") + 1);
                }
                else if (line.IndexOf("HIS_PDFQuality=") > -1)
                {
                    String st = line.Substring(line.IndexOf("=") + 1);
                    HIS_PDFQuality = Int32.Parse(st);
                }
                else if (line.IndexOf("HIS_StationNumber=") > -1)
                {
                    String st = line.Substring(line.IndexOf("=") + 1);
                    HIS_StationNumber = Int32.Parse(st);
                }
                else if (line.IndexOf("HIS_STRCommitOut=") > -1)
                {
                    String st = line.Substring(line.IndexOf("=") + 1);
                    HIS_STRCommitOut = Int32.Parse(st);
                }
                else if (line.IndexOf("HIS_STRFormat=") > -1)
                {
                    String st = line.Substring(line.IndexOf("=") + 1);
                    HIS_STRFormat = Int32.Parse(st);
                }
                else if (line.IndexOf("HIS_STROut=") > -1)
                {
                    String st = line.Substring(line.IndexOf("=") + 1);
                    HIS_STROut = Int32.Parse(st);
                }
                else if (line.IndexOf("HIS_XMLFileNameFormat=") > -1)
                {
                    HIS_XMLFileNameFormat = line.Substring(line.IndexOf("=") + 1);
                }
                else if (line.IndexOf("HIS_XMLFormat=") > -1)
                {
                    String st = line.Substring(line.IndexOf("=") + 1);
                    HIS_XMLFormat = Int32.Parse(st);
                }
                else if (line.IndexOf("HIS_XMLOut=") > -1)
                {
                    String st = line.Substring(line.IndexOf("=") + 1);
                    HIS_XMLOut = Int32.Parse(st);
                }
                else if (line.IndexOf("HIS_XMLPath=") > -1)
                {
                    HIS_XMLPath = line.Substring(line.IndexOf("=") + 1);
                }
            }



            Logger(AppPath, "Read Worklist.ini ended");

        }


        /// <summary>
        /// Replaces the whole of Worklist.ini with one key=value line per setting, in the order of
        /// the array below, and then logs. Existing content is not merged. Any line that is not in
        /// the array, including lines written by other code, is lost after a save.
        /// </summary>
        private static void SaveWorklist_ini(
        string drvID,
        string AppPath,
        Int32 HIS_AutoWorklist,
        Int32 HIS_CancelToPatientInfo,
        string HIS_EMailLast,
        Int32 HIS_EMailOut,
        Int32 HIS_HL7Out,
        string HIS_JPGFileNameFormat,
        Int32 HIS_JPGOut,
        string HIS_JPGPath,
        Int32 HIS_MPPSOut,
        Int32 HIS_Password_OK,
        Int32 HIS_Password1_OK,
        string HIS_PDFFileNameFormat,
        Int32 HIS_PDFOut,
        string HIS_PDFPath,
        Int32 HIS_StationNumber,
        Int32 HIS_STRCommitOut,
        Int32 HIS_STRFormat,
        Int32 HIS_STROut,
        string HIS_XMLFileNameFormat,
        Int32 HIS_XMLFormat,
        Int32 HIS_XMLOut,
        string HIS_XMLPath
        )
        {
            // ReadWorklist_ini builds its path the same way, so both methods use the same file.
            string IniPath = AppPath + "\\Worklist.ini";

            // Integers are written in decimal with ToString. A null string gives a line with only
            // the key and '=', which ReadWorklist_ini reads back as "".
            string[] lines =
            {
            "HIS_AutoWorklist=" + HIS_AutoWorklist,
            "HIS_CancelToPatientInfo=" + HIS_CancelToPatientInfo,
            "HIS_EMailLast=" + HIS_EMailLast,
            "HIS_EMailOut=" + HIS_EMailOut,
            "HIS_HL7Out=" + HIS_HL7Out,
            "HIS_JPGFileNameFormat=" + HIS_JPGFileNameFormat,
            "HIS_JPGOut=" + HIS_JPGOut,
            "HIS_JPGPath=" + HIS_JPGPath,
            "HIS_MPPSOut=" + HIS_MPPSOut,
            "HIS_Password_OK=" + HIS_Password_OK,
            "HIS_Password1_OK=" + HIS_Password1_OK,
            "HIS_PDFFileNameFormat=" + HIS_PDFFileNameFormat,
            "HIS_PDFOut=" + HIS_PDFOut,
            "HIS_PDFPath=" + HIS_PDFPath,
            "HIS_StationNumber=" + HIS_StationNumber,
            "HIS_STRCommitOut=" + HIS_STRCommitOut,
            "HIS_STRFormat=" + HIS_STRFormat,
            "HIS_STROut=" + HIS_STROut,
            "HIS_XMLFileNameFormat=" + HIS_XMLFileNameFormat,
            "HIS_XMLFormat=" + HIS_XMLFormat,
            "HIS_XMLOut=" + HIS_XMLOut,
            "HIS_XMLPath=" + HIS_XMLPath
        };
            // WriteAllLines creates the file if it is missing and truncates it if it exists. The
            // lines are written with line breaks between them.
            System.IO.File.WriteAllLines(IniPath, lines);

            Logger(AppPath, "Save Worklist.ini ended");

        }


        /// <summary>
        /// Chooses the driver's application folder and builds three connection strings to the
        /// CardioScanServer catalog: main, backup and local. It tries each one and picks the first
        /// that works as SqlUseName. Any string whose test open fails is returned as "". Callers
        /// pass these strings on to GenerateDICOM, which opens a server only when its string is not
        /// empty.
        /// </summary>
        private static void DatabaseConnections(
         string drvID,
         string MainServerName,
         string BackServerName,
         string LocalServerName,
         string UserName,
         string BackServerPassword,
         string ServerPassword,
         out string AppPath,
         out string SqlMainName,
         out string SqlBackupName,
         out string SqlLocalName,
         out string SqlUseName
         )
        {
            // ABP, RESTING and HOLTER each have their own folder. Any other drvID, including null,
            // falls back to the Stress folder. Every path ends in a backslash, as Logger requires.
            AppPath = "";
            if (drvID == "ABP")
            {
                AppPath = "C:\\DMSABPSat\\";
            }
            else if (drvID == "RESTING")
            {
                AppPath = "C:\\Resting12LeadSat\\";
            }
            else if (drvID == "HOLTER")
            {
                AppPath = "C:\\CS12Sat\\";
            }
            else
            {
                AppPath = "C:\\StressSat\\";
            }

            // The main and local strings use ServerPassword and the backup string uses
            // BackServerPassword. All three use the same UserName and catalog.
            SqlMainName =
                "Data Source=" + MainServerName + ";" +
                "Initial Catalog=CardioScanServer;" +
                "User ID=" + UserName + ";" +
                "Password=" + ServerPassword;

            SqlBackupName =
                "Data Source=" + BackServerName + ";" +
                "Initial Catalog=CardioScanServer;" +
                "User ID=" + UserName + ";" +
                "Password=" + BackServerPassword;

            SqlLocalName =
                "Data Source=" + LocalServerName + ";" +
                "Initial Catalog=CardioScanServer;" +
                "User ID=" + UserName + ";" +
                "Password=" + ServerPassword;

            SqlUseName = "";

            // All three servers are tried in turn, even when main succeeds. Any exception while
            // opening, such as a timeout, a login failure or a bad string, blanks that string.
            try
            {
                SqlConnection oConnection = new SqlConnection(SqlMainName);
                oConnection.Open();
                oConnection.Close();
            }
            catch
            {
                SqlMainName = "";
            }

            try
            {
                SqlConnection oConnection = new SqlConnection(SqlBackupName);
                oConnection.Open();
                oConnection.Close();
            }
            catch
            {
                SqlBackupName = "";
            }

            try 
            {
                SqlConnection oConnection = new SqlConnection(SqlLocalName);
                oConnection.Open();
                oConnection.Close();
            }
            catch
            {
                SqlLocalName = "";
            }

            // The order of preference is main, then backup, then local. If all three fail,
            // SqlLocalName is already "", so SqlUseName ends up "".
            if (SqlMainName != "")
            {
                SqlUseName = SqlMainName;
            }
            else if (SqlBackupName != "")
            {
                SqlUseName = SqlBackupName;
            }
            else
            {
                SqlUseName = SqlLocalName;
            }

            Logger(AppPath, "DatabaseConnections function finished");

        }


        /// <summary>
        /// Builds the Study, Series and SOP instance UIDs for a new exam. It reads DICOM_OID from
        /// the settings row through SqlUseName, and for HOLTER it also reads StationNumber from
        /// Setting.ini. The three UIDs share one prefix and one millisecond timestamp and differ
        /// only in the last component: .3, .2 and .1.
        /// </summary>
        public static void GenerateDICOM(
         string drvID,
         string AppPath,
         string SqlUseName,
         string SqlMainName,
         string SqlBackupName,
         string SqlLocalName,
         out string StudyInstanceUID,
         out string SeriesInstanceUID,
         out string SOPInstanceUID
         )
        {
            Logger(AppPath, "SSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSS GenerateDICOM function started SSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSS");

            // Constructing a connection with an empty string does not throw. Only Open would, and
            // each Open below is guarded by a non-empty check.
            SqlConnection oConnection = new SqlConnection(SqlUseName);
            SqlConnection oConnectionMain = new SqlConnection(SqlMainName);
            SqlConnection oConnectionBackup = new SqlConnection(SqlBackupName);
            SqlConnection oConnectionLocal = new SqlConnection(SqlLocalName);

            // SET DATEFORMAT only lasts for the session on which it runs, so each connection that
            // gets opened runs it itself.
            oConnection.Open();
            SqlCommand oCommandDateFormat = new SqlCommand("set dateformat ymd", oConnection);
            oCommandDateFormat.CommandText = "set dateformat ymd";
            oCommandDateFormat.ExecuteNonQuery();


            // A server is opened only when its string is not empty and is not the same as
            // SqlUseName. This avoids opening the server in use a second time. The Close calls at
            // the end check the same conditions, so only connections opened here are closed.
            if (SqlMainName != "" && SqlMainName != SqlUseName)
            {
                oConnectionMain.Open();
                SqlCommand oCommandDateFormatMain = new SqlCommand("set dateformat ymd", oConnectionMain);
                oCommandDateFormatMain.CommandText = "set dateformat ymd";
                oCommandDateFormatMain.ExecuteNonQuery();
            }

            if (SqlBackupName != "" && SqlBackupName != SqlUseName)
            {
                oConnectionBackup.Open();
                SqlCommand oCommandDateFormatBackup = new SqlCommand("set dateformat ymd", oConnectionBackup);
                oCommandDateFormatBackup.CommandText = "set dateformat ymd";
                oCommandDateFormatBackup.ExecuteNonQuery();
            }

            if (SqlLocalName != "" && SqlLocalName != SqlUseName)
            {
                oConnectionLocal.Open();
                SqlCommand oCommandDateFormatLocal = new SqlCommand("set dateformat ymd", oConnectionLocal);
                oCommandDateFormatLocal.CommandText = "set dateformat ymd";
                oCommandDateFormatLocal.ExecuteNonQuery();
            }


            int StationNumber = 0;
            string DICOM_OID = "";

            // Only HOLTER takes StationNumber from Setting.ini. The path has no separator before
            // the file name, so it depends on AppPath ending in a backslash. For other drivers
            // StationNumber stays 0, which puts ".0." in each UID.
            if (drvID == "HOLTER")
            {
                foreach (string line in File.ReadLines(AppPath + "Setting.ini"))
                {
                    if (line.IndexOf("StationNumber=") > -1)
                    {
                        StationNumber = Int32.Parse(line.Substring(line.IndexOf("=") + 1));
                    }
                    else if (line.IndexOf("HIS_MPPSOut=") > -1)
                    {
                        Int32 HIS_MPPSOut = Int32.Parse(line.Substring(line.IndexOf("=") + 1));
                    }
                }

                // Only the first row is read. A missing row or a NULL DICOM_OID leaves DICOM_OID
                // as "", so the UIDs then start directly with SetupCode.
                SqlCommand oCommandSelect = new SqlCommand(
                    "SELECT " +
                    "[DICOM_OID], [HIS_MPPSSentFailure] " +
                    "FROM " +
                    QuoteTableName("WorklistDICOMSettings_" + drvID) + " " +
                    "WHERE ID='1' ", oConnection);

                SqlDataReader reader = oCommandSelect.ExecuteReader();
                if (reader.Read())
                {
                    DICOM_OID = string.Format("{0}", reader["DICOM_OID"]);
                }
                reader.Close();
            }
            else
            {
                SqlCommand oCommandSelect = new SqlCommand(
                    "SELECT " +
                    "[DICOM_OID] " +
                    "FROM " +
                    QuoteTableName("WorklistDICOMSettings_" + drvID) + " " +
                    "WHERE ID='1' ", oConnection);

                SqlDataReader reader = oCommandSelect.ExecuteReader();
                if (reader.Read())
                {
                    DICOM_OID = string.Format("{0}", reader["DICOM_OID"]);
                }
                reader.Close();
            }



            // One DateTime.Now value feeds all three UIDs, so they share the same timestamp.
            DateTime MyDate = DateTime.Now;

            String DateTimeStamp = MyDate.ToString("yyyy-MM-dd HH:mm:ss.fff");
            // The time part is hours, minutes and "ss.fff". At 09:05:07.042 this gives
            // "090507.042".
            String TimeStamp = DateTimeStamp.Substring(11, 2) + DateTimeStamp.Substring(14, 2) + DateTimeStamp.Substring(17, 6);
            // This keeps the digits of the date (yyyyMMdd), then the first six characters of the
            // time part, then the three digits after its dot. It skips the dot at index 6. With
            // the time above, the stamp ends in "090507042", giving 17 digits in all.
            DateTimeStamp = DateTimeStamp.Substring(0, 4) + DateTimeStamp.Substring(5, 2) + DateTimeStamp.Substring(8, 2) + TimeStamp.Substring(0, 6) + TimeStamp.Substring(7, 3);

            // This maps drvID to the code used in the UID: RESTING 1, HOLTER 2, ABP 4, and any
            // other value 3.
            String SetupCode = "";
            if (drvID == "RESTING")
            {
                SetupCode = "1";
            }
            else if (drvID == "HOLTER")
            {
                SetupCode = "2";
            }
            else if (drvID == "ABP")
            {
                SetupCode = "4";
            }
            else
            {
                SetupCode = "3";
            }

            // SetupCode is joined to DICOM_OID with no separator. For example, OID "1.2.3.",
            // RESTING, station 5 and stamp S give the Study UID "1.2.3.1.5.S.3". The Series UID
            // ends in .2 and the SOP UID ends in .1.
            StudyInstanceUID = DICOM_OID + SetupCode + "." + Convert.ToString(StationNumber) + "." + DateTimeStamp + ".3";
            SOPInstanceUID = DICOM_OID + SetupCode + "." + Convert.ToString(StationNumber) + "." + DateTimeStamp + ".1";
            SeriesInstanceUID = DICOM_OID + SetupCode + "." + Convert.ToString(StationNumber) + "." + DateTimeStamp + ".2";

            oConnection.Close();
            
            if (SqlMainName != "" && SqlMainName != SqlUseName)
            {
                oConnectionMain.Close();
            }

            if (SqlBackupName != "" && SqlBackupName != SqlUseName)
            {
                oConnectionBackup.Close();
            }

            if (SqlLocalName != "" && SqlLocalName != SqlUseName)
            {
                oConnectionLocal.Close();
            }

            Logger(AppPath, "EEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEE GenerateDICOM function finished EEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEE");
            Logger(AppPath, " ");

        }


        /// <summary>
        /// Wraps a name in square brackets for T-SQL and doubles any ']' inside it. For example,
        /// "a]b" becomes "[a]]b]", so a ']' in drvID cannot end the identifier early.
        /// </summary>
        private static string QuoteTableName(string name)
        {
            return "[" + name.Replace("]", "]]") + "]";
        }


        /// <summary>
        /// This appends one line to AppPath\SOLRIFENLog\yyyyMM\dd\Worklist.log and creates the
        /// folders as needed. CreateDirectory does nothing when a folder already exists. AppPath
        /// must end in a backslash.
        /// </summary>
        public static void Logger(string AppPath, string LogLine)
        {
            Directory.CreateDirectory(AppPath + "SOLRIFENLog");

            string TimeStamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");

            // Month and day are padded to two digits, so a month of 3 gives the folder yyyy03 and
            // a day of 7 gives 07.
            string TheYear = DateTime.Now.Year.ToString();
            string TheMonth = DateTime.Now.Month.ToString();
            if (TheMonth.Length == 1) { TheMonth = "0" + TheMonth; }

            string TheDay = DateTime.Now.Day.ToString();
            if (TheDay.Length == 1) { TheDay = "0" + TheDay; }

            Directory.CreateDirectory(AppPath + "SOLRIFENLog\\" + TheYear + TheMonth);
            Directory.CreateDirectory(AppPath + "SOLRIFENLog\\" + TheYear + TheMonth + "\\" + TheDay);
            string LogName = AppPath + "SOLRIFENLog\\" + TheYear + TheMonth + "\\" + TheDay + "\\Worklist.log";

            // Everything from the first ";Password=" onward is cut off, and the match is
            // case-sensitive. For example, "Data Source=S;User ID=u;Password=p" is logged as "Data
            // Source=S;User ID=u". This is how TableCreation and TableDrop can log their
            // connection strings.
            int x = LogLine.IndexOf(";Password=");
            if (x != -1)
            {
                LogLine = LogLine.Substring(0, LogLine.IndexOf(";Password="));
            }

            // In append mode the file is created on first use. Each call opens it, writes one line
            // and closes it again.
            StreamWriter writer = new StreamWriter(LogName, true);
            writer.WriteLine(TimeStamp + "  Worklist: " + LogLine);

            writer.Close();

        }


        /// <summary>
        /// Recreates a table from scratch on the given connection string. If the table exists it is
        /// dropped, even when it is empty. Then stringCreation runs, followed by stringInsert when
        /// it is not empty. Returns true once this has been done. Returns false, doing nothing,
        /// when tableSql is "".
        /// </summary>
        private static bool TableCreationAfterDrop(string AppPath, string tableSql, string DatabaseTable, string stringCreation, string stringInsert)
        {

            if (tableSql != "")
            {
                SqlConnection oConnection = new SqlConnection(tableSql);
                oConnection.Open();
                // The COUNT runs only when dbo.sysobjects has a table of that name, so a missing
                // table produces no row at all. The name is put into this text as given.
                SqlCommand oCommand = new SqlCommand("if exists (SELECT * FROM dbo.sysobjects WHERE id = object_id(N'[dbo].[" + DatabaseTable + "]'))" + " SELECT COUNT(*) FROM " + DatabaseTable, oConnection);
                SqlDataReader reader = oCommand.ExecuteReader();

                int counter = -1;

                while (reader.Read())
                {
                    counter = (int)reader.GetValue(0);
                }

                reader.Close();

                // Any count, including 0 for an empty table, means the table exists. Only -1,
                // meaning no row was read, means it is absent.
                if (counter > -1)
                {
                    // TableDrop opens its own connection and checks for the table again before it
                    // drops it. This connection stays open in the meantime.
                    TableDrop(AppPath, tableSql, DatabaseTable);
                }

                // The same command object is reused for the later statements, so they all run on
                // this connection in order: create first, then insert.
                oCommand.CommandText = stringCreation;
                oCommand.ExecuteNonQuery();

                if (stringInsert != "")
                {
                    oCommand.CommandText = stringInsert;
                    oCommand.ExecuteNonQuery();
                }

                oConnection.Close();

                return true;
            }


            return false;
        }



        /// <summary>
        /// Creates a table only if it does not exist yet. It runs stringCreation and then
        /// stringInsert when that is not empty. Returns true only when it created the table. An
        /// existing table, even an empty one, is left as it is and gives false. An empty tableSql
        /// does nothing and also gives false. Start, outcome and end are all logged.
        /// </summary>
        private static bool TableCreation(string AppPath, string tableSql, string DatabaseTable, string stringCreation, string stringInsert)
        {
            Logger(AppPath, "TableCreation function started - TABLE=" + DatabaseTable + " - Connection=" + tableSql);

            bool Creation = false;

            if (tableSql != "")
            {
                SqlConnection oConnection = new SqlConnection(tableSql);
                oConnection.Open();
                SqlCommand oCommand = new SqlCommand("if exists (SELECT * FROM dbo.sysobjects WHERE id = object_id(N'[dbo].[" + DatabaseTable + "]'))" + " SELECT COUNT(*) FROM " + DatabaseTable, oConnection);
                SqlDataReader reader = oCommand.ExecuteReader();

                int counter = -1;

                while (reader.Read())
                {
                    counter = (int)reader.GetValue(0);
                }

                reader.Close();

                // -1 is the value left when the existence probe returned no row, which means the
                // table is absent.
                if (counter == -1)
                {
                    Logger(AppPath, "TableCreation function TABLE=" + DatabaseTable + " doesn't exist");

                    oCommand.CommandText = stringCreation;
                    oCommand.ExecuteNonQuery();

                    if (stringInsert != "") 
                    {
                        oCommand.CommandText = stringInsert;
                        oCommand.ExecuteNonQuery();
                    }

                    oConnection.Close();

                    Logger(AppPath, "TableCreation function TABLE=" + DatabaseTable + " created");

                    Creation = true;

                }
                else
                {
                    Logger(AppPath, "TableCreation function TABLE=" + DatabaseTable + " exists");
                    oConnection.Close();
                }
            }

            Logger(AppPath, "TableCreation function finished - TABLE=" + DatabaseTable + " - Connection=" + tableSql);
            Logger(AppPath, " ");

            return Creation;
        }


        /// <summary>
        /// Drops a dbo table if the existence probe finds it, whether or not it has rows. Returns
        /// true only when the DROP has run, and false when the table is absent or tableSql is "".
        /// </summary>
        private static bool TableDrop(string AppPath, string tableSql, string DatabaseTable)
        {
            Logger(AppPath, "TableDrop function started - database=" + DatabaseTable + " - Connection=" + tableSql);

            bool DropOK = false;

            if (tableSql != "")
            {
                SqlConnection oConnection = new SqlConnection(tableSql);
                oConnection.Open();
                SqlCommand oCommand = new SqlCommand("if exists (SELECT * FROM dbo.sysobjects WHERE id = object_id(N'[dbo].[" + DatabaseTable + "]'))" + " SELECT COUNT(*) FROM " + DatabaseTable, oConnection);
                SqlDataReader reader = oCommand.ExecuteReader();

                int counter = -1;

                while (reader.Read())
                {
                    counter = (int)reader.GetValue(0);
                }

                reader.Close();

                if (counter > -1)
                {
                    Logger(AppPath, "TableDrop function: database=" + DatabaseTable + " exists");

                    // The name is wrapped in brackets here but is not escaped, unlike
                    // QuoteTableName.
                    oCommand.CommandText = "DROP TABLE [dbo].[" + DatabaseTable + "]";
                    oCommand.ExecuteNonQuery();

                    oConnection.Close();

                    Logger(AppPath, "TableDrop function: database=" + DatabaseTable + " dropped");

                    DropOK = true;
                }
                else
                {
                    Logger(AppPath, "TableDrop function: database=" + DatabaseTable + " doesn't exist");
                }

                oConnection.Close();
            }

            Logger(AppPath, "TableDrop function finished - database=" + DatabaseTable + " - Connection=" + tableSql);
            Logger(AppPath, " ");

            return DropOK;
        }


        /// <summary>
        /// Runs Command1, and then Command2 when it is not "", in order on one connection, for
        /// schema changes such as adding columns. Returns true after both have run, and false
        /// without connecting when tableSql is "". Any SQL error propagates to the caller.
        /// </summary>
        private static bool TableAlter(
                string tableSql,
                string DatabaseTable,
                string Command1,
                string Command2
                )
        {
            if (tableSql != "")
            {
                SqlConnection oConnection = new SqlConnection(tableSql);
                oConnection.Open();
                SqlCommand oCommand = new SqlCommand(Command1, oConnection);
                oCommand.CommandText = Command1;
                oCommand.ExecuteNonQuery();

                if (Command2 != "")
                {
                    oCommand.CommandText = Command2;
                    oCommand.ExecuteNonQuery();
                }

                oConnection.Close();

                return true;
            }


            return false;
        }
    }
}
