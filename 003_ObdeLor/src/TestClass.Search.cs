/*
 * Searches a patient worklist for one driver ID. It returns a status code and, through an out
 * parameter, a SELECT over the Worklist table built from the caller's filters. Each filter is
 * added to a SQL WHERE clause. When AutoFillType is 5, each filter also goes into a Findscu.exe
 * argument string, whose key names come from the WorklistSort table and whose server settings come
 * from a per-driver WorklistDICOMSettings table. In that mode Findscu runs and its text output is
 * parsed into records. Those records replace the driver's Worklist rows that have a PatientName,
 * in the primary database and in up to three more whose connection strings differ from it. Date
 * and time inputs are rewritten as compact YYYYMMDD and HHMMSS text before use.
 */
using System;
using System.Data;
using System.Windows.Forms;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;

namespace ObdeLor
{
    public partial class TestClass : ITestClass
    {
        /// <summary>
        /// Returns 0 on success. Returns 1 when Findscu reports no usable association, in which
        /// case nothing is deleted or inserted. Returns 2 when the association worked but no find
        /// response arrived. Codes 1 and 2 occur only when AutoFillType, after the HOLTER
        /// adjustment, is 5, and both also show a message box. Date strings must match DateFormat:
        /// YYYY-MM-DD for 2, DD/MM/YYYY for 1, MM/DD/YYYY otherwise. The last two are cut at fixed
        /// positions, so a string shorter than ten characters throws.
        /// </summary>
        public int Search(string drvID, int AutoFillType, int DateFormat, int NameFormat, int MWL_UseTime, 
                            string LastName, string FirstName, string MiddleName, string PatientID, string AccessionNumber, string Sex, 
                            string BirthDate, string FromDate, string ToDate, string FromTime, string ToTime, out string SQLQuery)
        {

            // AppPath is passed to every Logger call and is also the folder prefix for Findscu.exe
            // further down.
            string AppPath = Globals.AppPath;

            Logger(AppPath, "SSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSS Search function started SSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSS");

            //if drvID == HOLTER, AutoFillType is 1 less.
            if (drvID == "HOLTER")
            {
                // A HOLTER caller passing 6 therefore takes the Findscu path of type 5, and
                // passing 7 takes the FullName path of type 6. The log lines below show the
                // adjusted value.
                AutoFillType -= 1;
            }

            // SqlUseName is the connection that every lookup and write goes to. Main, Backup and
            // Local only receive copies of the same deletes, reseeds and inserts. A secondary
            // string that is empty or equal to SqlUseName is never opened and is skipped
            // everywhere, so one database is not written twice.
            string SQLString = Globals.SqlUseName;
            string SQLStringMain = Globals.SqlMainName;
            string SQLStringBackup = Globals.SqlBackupName;
            string SQLStringLocal = Globals.SqlLocalName;
            // These two numbers pick the settings column that holds the station AE title. Its name
            // is ScheduledStation{ScheduledStationNumber + 1}AETitle_{HIS_StationNumber}, so
            // values 0 and 2 give ScheduledStation1AETitle_2.
            int HIS_StationNumber = Globals.HIS_StationNumber;
            int ScheduledStationNumber = Globals.HIS_ScheduledStationNumber;

            Logger(AppPath, "drvID=" + drvID);
            Logger(AppPath, "AutoFillType=" + AutoFillType);
            Logger(AppPath, "DateFormat=" + DateFormat);
            Logger(AppPath, "NameFormat=" + NameFormat);
            Logger(AppPath, "MWL_UseTime=" + MWL_UseTime);
            Logger(AppPath, "HIS_ScheduledStationNumber=" + ScheduledStationNumber);

            using SqlConnection con = new SqlConnection(SQLString);
            using SqlConnection conMain = new SqlConnection(SQLStringMain);
            using SqlConnection conBackup = new SqlConnection(SQLStringBackup);
            using SqlConnection conLocal = new SqlConnection(SQLStringLocal);

            // The primary connection is opened unconditionally, and a failure to open leaves the
            // method with an exception.
            con.Open();

            // SET DATEFORMAT applies per session, so every opened connection gets it. It makes SQL
            // Server read ambiguous date strings in year-month-day order, which matches the
            // yyyy-MM-dd validity stamp written on insert.
            SqlCommand dateFormatCmd = new SqlCommand("set dateformat ymd", con);
            dateFormatCmd.CommandText = "set dateformat ymd";
            dateFormatCmd.ExecuteNonQuery();

            // This same guard (non-empty and different from SqlUseName) precedes every use of
            // conMain, conBackup and conLocal. Changing it in one place but not the others would
            // use a connection that was never opened.
            if (SQLStringMain != "" && SQLStringMain != SQLString)
            {
                conMain.Open();

                SqlCommand dateFormatCmdMain = new SqlCommand("set dateformat ymd", conMain);
                dateFormatCmdMain.CommandText = "set dateformat ymd";
                dateFormatCmdMain.ExecuteNonQuery();
            }

            if (SQLStringBackup != "" && SQLStringBackup != SQLString)
            {
                conBackup.Open();

                SqlCommand dateFormatCmdBackup = new SqlCommand("set dateformat ymd", conBackup);
                dateFormatCmdBackup.CommandText = "set dateformat ymd";
                dateFormatCmdBackup.ExecuteNonQuery();
            }

            if (SQLStringLocal != "" && SQLStringLocal != SQLString)
            {
                conLocal.Open();

                SqlCommand dateFormatCmdLocal = new SqlCommand("set dateformat ymd", conLocal);
                dateFormatCmdLocal.CommandText = "set dateformat ymd";
                dateFormatCmdLocal.ExecuteNonQuery();
            }

            // iRetVal stays 0 unless the Findscu path sets it. strAttributeValueTag holds the most
            // recently read value. strAttributeValueTag2 accumulates the whole Findscu argument
            // list.
            int iRetVal = 0;
            string strAttributeValueTag = "";
            string strAttributeValueTag2 = "";

            // The clause is built so that every condition ends in " AND" (four characters), which
            // the final step strips off.
            SQLQuery = "";

            Logger(AppPath, "AutoFillType=" + AutoFillType);
            Logger(AppPath, "ScheduledStationNumber=" + ScheduledStationNumber);

            #region Set command lines
            #region Patient Name
            // Seeds the argument list with every WorklistQuery value, each followed by a space, as
            // unvalued return keys. Keys that later get a filter value have their unvalued copy
            // removed near the end of this region.
            if (AutoFillType == 5 || AutoFillType == 6) // if HIS Sync is onboard.
            {
                SqlCommand sc = new SqlCommand("Select WorklistQuery from WorklistSort", con);
                using (SqlDataReader sdr = sc.ExecuteReader())
                {

                    // Each read loop like this one keeps only the last row's value. If the query
                    // returns no row, strAttributeValueTag keeps whatever it held before.
                    while (sdr.Read())
                    {
                        strAttributeValueTag = string.Format("{0}", sdr["WorklistQuery"]);
                        strAttributeValueTag2 += strAttributeValueTag + " ";
                    }
                }

            }

            // Name filtering needs at least one non-empty name part. Type 5 adds a PatientName key
            // and PatientName LIKE conditions. Type 6 adds only FullName LIKE conditions. Any
            // other case uses the drvID condition alone.
            if (FirstName.Length + MiddleName.Length + LastName.Length > 0 && AutoFillType == 5)
            {
                SqlCommand sc = new SqlCommand("Select WorklistQuery from WorklistSort where WorklistTag='PatientName'", con);
                using (SqlDataReader sdr = sc.ExecuteReader())
                {

                    while (sdr.Read())
                    {
                        strAttributeValueTag = string.Format("{0}", sdr["WorklistQuery"]);
                        // Every row read appends the opening of key="; after the loop the pattern
                        // text and the closing quote follow.
                        strAttributeValueTag += "=\"";

                    }
                    // NameFormat 2 matches the last name anywhere in the name. Other formats build
                    // a caret-separated last^first^middle pattern with * wildcards, where an empty
                    // part becomes a lone *. Last "Roe", First empty and Middle "Jo" give
                    // *Roe*^*^*Jo*.
                    if (NameFormat == 2)
                    {
                        strAttributeValueTag += "*" + ArgText(LastName) + "*\" ";
                    }
                    else
                    {
                        if (LastName.Length < 1)
                        {
                            strAttributeValueTag += "*^";
                        }
                        else
                        {
                            strAttributeValueTag += "*" + ArgText(LastName) + "*^";
                        }

                        if (FirstName.Length < 1)
                        {
                            strAttributeValueTag += "*^";
                        }
                        else
                        {
                            strAttributeValueTag += "*" + ArgText(FirstName) + "*^";
                        }

                        if (MiddleName.Length < 1)
                        {
                            strAttributeValueTag += "*\" ";
                        }
                        else
                        {
                            strAttributeValueTag += "*" + ArgText(MiddleName) + "*\" ";
                        }
                    }
                }
            
                // The LIKE conditions below are independent: each name part is matched anywhere in
                // PatientName, so part order does not matter in SQL.
                strAttributeValueTag2 += strAttributeValueTag;

                // SqlText doubles single quotes so each spliced value stays inside its SQL string
                // literal.
                SQLQuery = " WHERE drvID='" + SqlText(drvID) + "' AND";
                if (FirstName.Length > 0)
                {
                    SQLQuery = SQLQuery + " PatientName LIKE '%" + SqlText(FirstName) + "%' AND";
                }
                if (MiddleName.Length > 0)
                {
                    SQLQuery = SQLQuery + " PatientName LIKE '%" + SqlText(MiddleName) + "%' AND";
                }
                if (LastName.Length > 0)
                {
                    SQLQuery = SQLQuery + " PatientName LIKE '%" + SqlText(LastName) + "%' AND";
                }
            }
            else if (FirstName.Length + MiddleName.Length + LastName.Length > 0 && AutoFillType == 6)
            {
                // Type 6 searches the FullName column instead of PatientName and builds no Findscu
                // key.
                SQLQuery = " WHERE drvID='" + SqlText(drvID) + "' AND";
                if (FirstName.Length > 0)
                {
                    SQLQuery = SQLQuery + " FullName LIKE '%" + SqlText(FirstName) + "%' AND";
                }
                if (MiddleName.Length > 0)
                {
                    SQLQuery = SQLQuery + " FullName LIKE '%" + SqlText(MiddleName) + "%' AND";
                }
                if (LastName.Length > 0)
                {
                    SQLQuery = SQLQuery + " FullName LIKE '%" + SqlText(LastName) + "%' AND";
                }

            }
            else
            {
                // With no name parts, or for other AutoFillType values, only the driver filter
                // starts the clause.
                SQLQuery = " WHERE drvID='" + SqlText(drvID) + "' AND";
            }
            #endregion

            #region PatientBirthDate
            string DateVariance;

            DateVariance = "";
            // An empty string, or either of the two fixed birth-date strings checked here, counts
            // as no date and adds no filter.
            if (!(BirthDate == "01/01/1900" || BirthDate == "1900-01-01" || BirthDate.Length == 0))
            {
                DateVariance = BirthDate;
                // All three branches yield YYYYMMDD text. Format 2 removes the dashes. Format 1
                // takes characters 6-9, 3-4 and 0-1 (year, month, day) of DD/MM/YYYY. The last
                // branch takes 6-9, 0-1 and 3-4 of MM/DD/YYYY.
                if (DateFormat == 2) //YYYY - MM - DD
                {
                    DateVariance = DateVariance.Replace("-", "");
                }
                else if (DateFormat == 1) //DD / MM / YYYY
                {
                    DateVariance = DateVariance.Substring(6, 4) + DateVariance.Substring(3, 2) + DateVariance.Substring(0, 2);
                }
                else
                {
                    DateVariance = DateVariance.Substring(6, 4) + DateVariance.Substring(0, 2) + DateVariance.Substring(3, 2);
                }

                // Type 5 filters the PatientBirthDate column and adds a birth date key. Every
                // other type filters DOBs instead.
                if (AutoFillType == 5) //if HIS Sync is onboard.
                {
                    SqlCommand scbd = new SqlCommand("Select WorklistQuery from WorklistSort where WorklistTag='PatientBirthDate'", con);
                    using (SqlDataReader sdr = scbd.ExecuteReader())
                    {

                        while (sdr.Read())
                        {
                            strAttributeValueTag = string.Format("{0}", sdr["WorklistQuery"]);
                        }
                        strAttributeValueTag2 += strAttributeValueTag + "=\"" + ArgText(DateVariance) + "\" ";
                    }
                    SQLQuery = SQLQuery + " PatientBirthDate='" + SqlText(DateVariance) + "' AND";
                }
                else
                {
                    SQLQuery = SQLQuery + " DOBs='" + SqlText(DateVariance) + "' AND";
                }

            }
            #endregion



            #region PatientSex
            if (Sex != "")
            {
                if (AutoFillType == 5) //if HIS Sync is onboard.
                {
                    SqlCommand scSex = new SqlCommand("Select WorklistQuery from WorklistSort where WorklistTag='PatientSex'", con);
                    using (SqlDataReader sdr = scSex.ExecuteReader())
                    {

                        while (sdr.Read())
                        {
                            strAttributeValueTag = string.Format("{0}", sdr["WorklistQuery"]);
                        }
                        strAttributeValueTag2 += strAttributeValueTag + "=\"";
                    }

                    strAttributeValueTag2 += ArgText(Sex) + "\" ";
                    // The Findscu key carries the whole Sex value, but SQL compares only its first
                    // character, so "Female" and "F" give the same SQL condition.
                    SQLQuery = SQLQuery + " PatientSex='" + SqlText(Sex.Substring(0, 1)) + "' AND";
                }
                else
                {
                    SQLQuery = SQLQuery + " Sex='" + SqlText(Sex.Substring(0, 1)) + "' AND";
                }
            }
            #endregion

            #region PatientID
            // Patient ID and accession number are prefix matches in SQL (the value followed by %),
            // while the Findscu key carries the value alone. Type 5 uses the PatientID and
            // AccessionNumber columns; other types use MainID and HISID.
            if (PatientID.Length > 0)
            {
                if (AutoFillType == 5) //if HIS Sync is onboard.
                {
                    SqlCommand scpid = new SqlCommand("Select WorklistQuery from WorklistSort where WorklistTag='PatientID'", con);
                    using (SqlDataReader sdr = scpid.ExecuteReader())
                    {

                        while (sdr.Read())
                        {
                            strAttributeValueTag = string.Format("{0}", sdr["WorklistQuery"]);
                        }
                        strAttributeValueTag2 += strAttributeValueTag + "=\"" + ArgText(PatientID) + "\" ";
                    }
                    SQLQuery = SQLQuery + " PatientID LIKE '" + SqlText(PatientID) + "%' AND";
                }
                else
                {
                    SQLQuery = SQLQuery + " MainID LIKE '" + SqlText(PatientID) + "%' AND";
                }
            }
            #endregion

            #region AccessionNumber
            if (AccessionNumber.Length > 0)
            {
                if (AutoFillType == 5) //if HIS Sync is onboard.
                {
                    SqlCommand scacc = new SqlCommand("Select WorklistQuery from WorklistSort where WorklistTag='AccessionNumber'", con);
                    using (SqlDataReader sdr = scacc.ExecuteReader())
                    {

                        while (sdr.Read())
                        {
                            strAttributeValueTag = string.Format("{0}", sdr["WorklistQuery"]);
                        }
                        strAttributeValueTag2 += strAttributeValueTag + "=\"" + ArgText(AccessionNumber) + "\" ";
                    }
                    SQLQuery = SQLQuery + " AccessionNumber LIKE '" + SqlText(AccessionNumber) + "%' AND";
                }
                else
                {
                    SQLQuery = SQLQuery + " HISID LIKE '" + SqlText(AccessionNumber) + "%' AND";
                }
            }
            #endregion

            #region ScheduledDate - FromDate
            // The start date has no empty check, so FromDate must always follow the DateFormat
            // layout. It is converted exactly like the birth date.
            DateVariance = FromDate;
            if (DateFormat == 2) //YYYY - MM - DD
            {
                DateVariance = DateVariance.Replace("-", "");
            }
            else if (DateFormat == 1) //DD / MM / YYYY
            {
                DateVariance = DateVariance.Substring(6, 4) + DateVariance.Substring(3, 2) + DateVariance.Substring(0, 2);
            }
            else
            {
                DateVariance = DateVariance.Substring(6, 4) + DateVariance.Substring(0, 2) + DateVariance.Substring(3, 2);
            }

            if (AutoFillType == 5)
            {

                SqlCommand scStartDate = new SqlCommand("Select WorklistQuery from WorklistSort where WorklistTag='ScheduledProcedureStepStartDate'", con);
                using (SqlDataReader sdr = scStartDate.ExecuteReader())
                {

                    while (sdr.Read())
                    {
                        strAttributeValueTag = string.Format("{0}", sdr["WorklistQuery"]);
                    }
                    // The key and the BETWEEN literal are both left open here, with no closing
                    // quote. The ToDate region completes them, so the two regions must stay
                    // adjacent and in this order.
                    strAttributeValueTag2 += strAttributeValueTag + "=\"" + ArgText(DateVariance);
                }
                SQLQuery = SQLQuery + " ScheduledProcedureStepStartDate BETWEEN '" + SqlText(DateVariance) + "' AND '";
            }
            else
            {
                SQLQuery = SQLQuery + " ScheduledExamDate BETWEEN '" + SqlText(DateVariance) + "' AND '";
            }
            #endregion

            #region ScheduledDate - ToDate
            bool blnDateTimeRange;

            // blnDateTimeRange only becomes true if a settings row is read with MWL_DateTimeRange
            // set.
            blnDateTimeRange = false;
            DateVariance = ToDate;
            if (DateFormat == 2) //YYYY - MM - DD
            {
                DateVariance = DateVariance.Replace("-", "");
            }
            else if (DateFormat == 1) //DD / MM / YYYY
            {
                DateVariance = DateVariance.Substring(6, 4) + DateVariance.Substring(3, 2) + DateVariance.Substring(0, 2);
            }
            else
            {
                DateVariance = DateVariance.Substring(6, 4) + DateVariance.Substring(0, 2) + DateVariance.Substring(3, 2);
            }

            if (AutoFillType == 5)
            {
                // The settings table name is built from drvID and bracket-quoted by SqlName. Only
                // the row with ID 1 is read.
                SqlCommand scdtr = new SqlCommand("SELECT MWL_DateTimeRange FROM " + SqlName("WorklistDICOMSettings_" + drvID) + " WHERE [ID]='1'", con);
                using (SqlDataReader sdr = scdtr.ExecuteReader())
                {

                    while (sdr.Read())
                    {
                        blnDateTimeRange = sdr.GetBoolean(sdr.GetOrdinal("MWL_DateTimeRange"));
                    }
                }

                // With MWL_DateTimeRange set, the start key becomes one range value, e.g.
                // StartDate="YYYYMMDD-YYYYMMDD". Otherwise the start key is closed with the from
                // value alone, and a separate ScheduledProcedureStepEndDate key carries the to
                // value.
                if (blnDateTimeRange == true)
                {
                    strAttributeValueTag2 += "-" + ArgText(DateVariance) + "\" ";
                }
                else
                {
                    strAttributeValueTag2 += "\" -k 0040,0100[0].ScheduledProcedureStepEndDate=\"" + ArgText(DateVariance) + "\" ";
                }

                // Closes the literal opened in the FromDate region, giving BETWEEN 'from' AND 'to'
                // AND. Both branches append the same text.
                SQLQuery = SQLQuery + SqlText(DateVariance) + "' AND";
            }
            else
            {
                SQLQuery = SQLQuery + SqlText(DateVariance) + "' AND";
            }
            #endregion

            #region ScheduledTime - FromTime
            string TimeVariance;

            // Colons are removed and seconds appended, so "08:30" becomes "083000". The value is
            // computed before the check below but only used inside it.
            TimeVariance = (FromTime.Replace(":", "")) + "00";
            // The ToTime code sits inside this same block. Unless MWL_UseTime is 1 and FromTime
            // has more than two characters, no time condition is added at all and ToTime is
            // ignored.
            if (MWL_UseTime == 1 && FromTime.Length > 2)
            {

                if (AutoFillType == 5)
                {
                    SqlCommand scStartTime = new SqlCommand("Select WorklistQuery from WorklistSort where WorklistTag='ScheduledProcedureStepStartTime'", con);
                    using (SqlDataReader sdr = scStartTime.ExecuteReader())
                    {

                        while (sdr.Read())
                        {
                            strAttributeValueTag = string.Format("{0}", sdr["WorklistQuery"]);
                        }
                        strAttributeValueTag2 += strAttributeValueTag + "=\"" + ArgText(TimeVariance);
                    }

                    // As with dates, the start-time key and the BETWEEN literal stay open until
                    // the ToTime code below completes them.
                    SQLQuery = SQLQuery + " ScheduledProcedureStepStartTime BETWEEN '" + SqlText(TimeVariance) + "' AND '";
                }
                else
                {
                    SQLQuery = SQLQuery + " ScheduledExamTime BETWEEN '" + SqlText(TimeVariance) + "' AND '";
                }
            #endregion

                #region ScheduledTime - ToTime
                TimeVariance = (ToTime.Replace(":", "")) + "00";

                if (AutoFillType == 5)
                {
                    // MWL_DateTimeRange is read again with the same query, so time ranges follow
                    // the same setting as dates.
                    SqlCommand sdtr = new SqlCommand("Select MWL_DateTimeRange from " + SqlName("WorklistDICOMSettings_" + drvID) + " where [ID]='1'", con); ;

                    using (SqlDataReader sdr = sdtr.ExecuteReader())
                    {

                        while (sdr.Read())
                        {
                            blnDateTimeRange = sdr.GetBoolean(sdr.GetOrdinal("MWL_DateTimeRange"));
                        }
                    }


                    // Same choice as for dates: either one FROM-TO range key, or a separate
                    // ScheduledProcedureStepEndTime key.
                    if (blnDateTimeRange == true)
                    {
                        strAttributeValueTag2 += "-" + ArgText(TimeVariance) + "\" ";
                    }
                    else
                    {
                        strAttributeValueTag2 += "\" -k 0040,0100[0].ScheduledProcedureStepEndTime=\"" + ArgText(TimeVariance) + "\" ";
                    }

                    SQLQuery = SQLQuery + SqlText(TimeVariance) + "' AND";
                }
                else
                {
                    SQLQuery = SQLQuery + SqlText(TimeVariance) + "' AND";
                }
            }

            #endregion

            #region Modality
            // For type 5 the Modality key's value is this driver's MWL_Modality setting. The SQL
            // condition is fixed to 'ECG' in every mode.
            if (AutoFillType == 5)
            {
                SqlCommand scModalityTag = new SqlCommand("Select WorklistQuery from WorklistSort where WorklistTag='Modality'", con);
                using (SqlDataReader sdr = scModalityTag.ExecuteReader())
                {

                    while (sdr.Read())
                    {
                        strAttributeValueTag = string.Format("{0}", sdr["WorklistQuery"]);
                    }
                    strAttributeValueTag2 += strAttributeValueTag + "=\"";
                }

                // strAttributeValueTag is reused here to hold the modality value. The opening ="
                // is already in the argument list.
                SqlCommand scmod = new SqlCommand("Select MWL_Modality from " + SqlName("WorklistDICOMSettings_" + drvID) + " where ID='1'", con);
                using (SqlDataReader sdr = scmod.ExecuteReader())
                {

                    while (sdr.Read())
                    {
                        strAttributeValueTag = string.Format("{0}", sdr["MWL_Modality"]);
                    }
                    strAttributeValueTag2 += strAttributeValueTag + "\" ";
                    SQLQuery = SQLQuery + " Modality='ECG' AND";
                }

            }
            else
            {
                SQLQuery = SQLQuery + " Modality='ECG' AND";
            }
            #endregion

            #region ScheduledStationAETitle

            string strStationAETitle;
            strStationAETitle = "";

            // This lookup runs for every AutoFillType, so the settings table for drvID must exist
            // even when Findscu is not used.
            SqlCommand scssaett = new SqlCommand("SELECT ScheduledStation" + Convert.ToString(ScheduledStationNumber + 1) + "AETitle_" + Convert.ToString(HIS_StationNumber) + " FROM " + SqlName("WorklistDICOMSettings_" + drvID) + " WHERE [ID]='1'", con);
            using (SqlDataReader sdr = scssaett.ExecuteReader())
            {

                while (sdr.Read())
                {
                    strStationAETitle = string.Format("{0}", sdr["ScheduledStation" + Convert.ToString(ScheduledStationNumber + 1) + "AETitle_" + Convert.ToString(HIS_StationNumber)]);
                }
            }

            // A title that is empty or contains "AET Station" adds no station filter. Only type 5
            // uses the title, in both the Findscu key and SQL.
            if (strStationAETitle.IndexOf("AET Station") < 0 && strStationAETitle.Length > 0)
            {
                if (AutoFillType == 5)
                {
                    SqlCommand scssa = new SqlCommand("Select WorklistQuery from WorklistSort where WorklistTag='ScheduledStationAETitle'", con);
                    using (SqlDataReader sdr = scssa.ExecuteReader())
                    {

                        while (sdr.Read())
                        {
                            strAttributeValueTag = string.Format("{0}", sdr["WorklistQuery"]);
                        }
                        strAttributeValueTag2 += strAttributeValueTag + "=\"" + strStationAETitle + "\" ";
                        // This condition ends with four spaces instead of " AND". The final step
                        // that strips four characters therefore removes the spaces and leaves the
                        // closing quote intact.
                        SQLQuery = SQLQuery + " ScheduledStationAETitle='" + SqlText(strStationAETitle) + "'    ";


                        Logger(AppPath, "StationNumber=" + HIS_StationNumber);
                        Logger(AppPath, "Filters=" + strAttributeValueTag2);
                        Logger(AppPath, "SQLQuery=" + SQLQuery);
                    }
                }
            }

            // Each check looks for a key that got a value and then removes the bare copy seeded at
            // the start, so each key appears once. The valued copy survives because it is followed
            // by = rather than a space. For example, "-k PatientID -k PatientID=\"12\" " becomes
            // "-k PatientID=\"12\" ".
            if (strAttributeValueTag2.IndexOf("-k PatientName=") != -1)
            {
                strAttributeValueTag2 = strAttributeValueTag2.Replace("-k PatientName ", "");
            }

            if (strAttributeValueTag2.IndexOf("-k AccessionNumber=") != -1)
            {
                strAttributeValueTag2 = strAttributeValueTag2.Replace("-k AccessionNumber ", "");
            }

            if (strAttributeValueTag2.IndexOf("-k PatientID=") != -1)
            {
                strAttributeValueTag2 = strAttributeValueTag2.Replace("-k PatientID ", "");
            }
            if (strAttributeValueTag2.IndexOf("-k PatientBirthDate=") != -1)
            {
                strAttributeValueTag2 = strAttributeValueTag2.Replace("-k PatientBirthDate ", "");
            }

            if (strAttributeValueTag2.IndexOf("-k PatientSex=") != -1)
            {
                strAttributeValueTag2 = strAttributeValueTag2.Replace("-k PatientSex ", "");
            }
            if (strAttributeValueTag2.IndexOf("-k 0040,0100[0].ScheduledProcedureStepStartDate=") != -1)
            {
                strAttributeValueTag2 = strAttributeValueTag2.Replace("-k 0040,0100[0].ScheduledProcedureStepStartDate ", "");
            }

            if (strAttributeValueTag2.IndexOf("-k 0040,0100[0].ScheduledProcedureStepStartTime=") != -1)
            {
                strAttributeValueTag2 = strAttributeValueTag2.Replace("-k 0040,0100[0].ScheduledProcedureStepStartTime ", "");
            }
            if (strAttributeValueTag2.IndexOf("-k 0040,0100[0].Modality=") != -1)
            {
                strAttributeValueTag2 = strAttributeValueTag2.Replace("-k 0040,0100[0].Modality ", "");
            }

            Logger(AppPath, "Filters=" + strAttributeValueTag2);

            #endregion
            #endregion

            #region Find
            // Only type 5 contacts the worklist server. For other types the method just builds
            // SQLQuery and returns 0.
            if (AutoFillType == 5)
            {
                string strCallingAET = "";
                string strCalledAET = "";
                string strIPAddress = "";
                string PortNbr = "";
                bool blnUseScheduledStationAET = false;
                string strScheduledStationAETitle = "";


                // If no settings row is read, the empty defaults remain and
                // blnUseScheduledStationAET stays false.
                SqlCommand scssa = new SqlCommand("SELECT [MWL_CallingAET], [MWL_CalledAET], [MWL_IPAddress], [MWL_Port], [MWL_UseScheduledStationAET], [ScheduledStation" + (ScheduledStationNumber + 1).ToString() + "AETitle_" + Convert.ToString(HIS_StationNumber) + "] FROM " + SqlName("WorklistDICOMSettings_" + drvID) + " where ID='1'", con);
                using (SqlDataReader sdr = scssa.ExecuteReader())
                {

                    while (sdr.Read())
                    {
                        strCallingAET = string.Format("{0}", sdr["MWL_CallingAET"]);
                        strCalledAET = string.Format("{0}", sdr["MWL_CalledAET"]);
                        strIPAddress = string.Format("{0}", sdr["MWL_IPAddress"]);
                        PortNbr = string.Format("{0}", sdr["MWL_Port"]);
                        blnUseScheduledStationAET = sdr.GetBoolean(sdr.GetOrdinal("MWL_UseScheduledStationAET"));
                        strScheduledStationAETitle = string.Format("{0}", sdr["ScheduledStation" + (ScheduledStationNumber + 1).ToString() + "AETitle_" + Convert.ToString(HIS_StationNumber)]);
                    }

                    // The calling AE title is MWL_CallingAET or, when MWL_UseScheduledStationAET
                    // is set, the scheduled station title. The result reads " -v -W -aet CALLING
                    // -aec CALLED host port" followed by the keys.
                    if (blnUseScheduledStationAET == false)
                    {
                        strAttributeValueTag2 = " -v -W" + " -aet " + strCallingAET + " -aec " + strCalledAET + " " + strIPAddress + " " + PortNbr + " " + strAttributeValueTag2;
                    }
                    else
                    {
                        strAttributeValueTag2 = " -v -W" + " -aet " + strScheduledStationAETitle + " -aec " + strCalledAET + " " + strIPAddress + " " + PortNbr + " " + strAttributeValueTag2;
                    }

                }


                using Process Tprocess = new Process();

                // FileName is AppPath with Findscu.exe appended directly, so AppPath must end in a
                // path separator. Output is redirected so it can be parsed below.
                Tprocess.StartInfo = new ProcessStartInfo()
                {
                    WorkingDirectory = Path.GetDirectoryName(AppPath),
                    FileName = AppPath + "Findscu.exe",
                    Arguments = strAttributeValueTag2,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden
                };



                Tprocess.Start();
                Tprocess.BeginErrorReadLine();

                // Standard output is read to the end before WaitForExit, and standard error is
                // drained in the background, so a full pipe cannot block the child.
                string cResult = Tprocess.StandardOutput.ReadToEnd();

                Tprocess.WaitForExit();

                // Splitting on '\n' leaves any '\r' at the end of each line; the tag extraction
                // below drops each line's last character.
                string[] split = cResult.Split('\n');
                string AttributeValueTags = "";
                string AttributeValueTag = "";

                Logger(AppPath, "FindSCU end = FindSCU.exe" + strAttributeValueTag2);


                // Builds a space-joined list of WorklistTag values in WorklistTagIndex order. An
                // output line is stored only if its tag text is found in this list.
                SqlCommand scTagNames = new SqlCommand("select [WorklistTag], [WorklistTagName], [WorklistTagLengthInMWL] from WorklistSort order by WorklistTagIndex ASC", con);
                SqlDataReader tagNamesReader = scTagNames.ExecuteReader();

                while (tagNamesReader.Read())
                {
                    AttributeValueTag = string.Format("{0}", tagNamesReader["WorklistTag"]);
                    string.Format("{0}", tagNamesReader["WorklistTagName"]);
                    string strTagLength = string.Format("{0}", tagNamesReader["WorklistTagLengthInMWL"]);

                    AttributeValueTags = AttributeValueTags + " " + AttributeValueTag;
                    int.Parse(strTagLength);
                }

                tagNamesReader.Close();

                string st = "";
                string values = "";

                // split[1] is the second output line. Association failures show up there; any other
                // failure leaves out the closing "Releasing Association" line. In both cases no
                // database is changed and 1 is returned.
                if ((cResult.IndexOf("Releasing Association") == -1) || (split[1].IndexOf("Association Request Failed") > 0) || (split[1].IndexOf("Association Rejected") > 0))
                {
                    // The message box is modal, so the method does not return until the user
                    // closes it.
                    MessageBox.Show(Globals.Text5,
                        "Error",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error);
                    Logger(AppPath, "There is no connection to the MWL Server.");
                    iRetVal = 1;
                }
                else
                {
                    Logger(AppPath, "There is connection to the MWL Server.");

                    // On success, the driver's rows with a PatientName are deleted from every
                    // configured database before the new results are inserted. Rows with a null
                    // PatientName are kept.
                    SqlCommand scdel = new SqlCommand("", con);
                    string str = "delete from dbo.worklist where drvID ='" + SqlText(drvID) + "' AND PatientName is not null";

                    scdel.CommandText = str;
                    scdel.ExecuteNonQuery();

                    if (SQLStringMain != "" && SQLStringMain != SQLString)
                    {
                        SqlCommand scdelM = new SqlCommand("", conMain);
                        scdelM.CommandText = str;
                        scdelM.ExecuteNonQuery();
                    }

                    if (SQLStringBackup != "" && SQLStringBackup != SQLString)
                    {
                        SqlCommand scdelB = new SqlCommand("", conBackup);
                        scdelB.CommandText = str;
                        scdelB.ExecuteNonQuery();
                    }

                    if (SQLStringLocal != "" && SQLStringLocal != SQLString)
                    {
                        SqlCommand scdelL = new SqlCommand("", conLocal);
                        scdelL.CommandText = str;
                        scdelL.ExecuteNonQuery();
                    }

                    Logger(AppPath, "Deleted the Worklist table content = " + str);


                    // COUNT(*) covers all drivers, so a database is reseeded only when its whole
                    // Worklist table is empty. Each database is checked on its own.
                    SqlCommand scchk = new SqlCommand("SELECT COUNT(*) from Worklist", con);
                    int intCnt = (int)scchk.ExecuteScalar();

                    if (intCnt == 0)
                    {
                        SqlCommand reseedCmd = new SqlCommand("", con);
                        // RESEED to 0 restarts the identity numbering of the emptied table.
                        reseedCmd.CommandText = "dbcc checkident([dbo.Worklist], RESEED,0)";
                        reseedCmd.ExecuteNonQuery();
                    }

                    if (SQLStringMain != "" && SQLStringMain != SQLString)
                    {
                        SqlCommand scchkm = new SqlCommand("SELECT COUNT(*) from Worklist", conMain);

                        int intCntm = (int)scchkm.ExecuteScalar();

                        if (intCntm == 0)
                        {
                            SqlCommand reseedCmd = new SqlCommand("", conMain);
                            reseedCmd.CommandText = "dbcc checkident([dbo.Worklist], RESEED,0)";
                            reseedCmd.ExecuteNonQuery();
                        }
                    }

                    if (SQLStringBackup != "" && SQLStringBackup != SQLString)
                    {
                        SqlCommand scchkb = new SqlCommand("SELECT COUNT(*) from Worklist", conBackup);
                        int intCntb = (int)scchkb.ExecuteScalar();

                        if (intCntb == 0)
                        {
                            SqlCommand reseedCmd = new SqlCommand("", conBackup);
                            reseedCmd.CommandText = "dbcc checkident([dbo.Worklist], RESEED,0)";
                            reseedCmd.ExecuteNonQuery();
                        }
                    }

                    if (SQLStringLocal != "" && SQLStringLocal != SQLString)
                    {
                        SqlCommand scchkl = new SqlCommand("SELECT COUNT(*) from Worklist", conLocal);
                        int intCntl = (int)scchkl.ExecuteScalar();
                        if (intCntl == 0)
                        {
                            SqlCommand reseedCmd = new SqlCommand("", conLocal);
                            reseedCmd.CommandText = "dbcc checkident([dbo.Worklist], RESEED,0)";
                            reseedCmd.ExecuteNonQuery();
                        }
                    }

                    //It's start 3rd array.
                    int j = 2;
                    int k = 0;

                    st = "";
                    values = "";

                    System.DateTime dtNow = System.DateTime.Now;
                    // One timestamp is taken before parsing, so every row inserted in this run
                    // gets the same WorklistValidity.
                    string validity = dtNow.ToString("yyyy-MM-dd HH:mm:ss");

                    // Walks the Findscu output from the third line until the line containing
                    // "Releasing Association", which the check above made sure is there.
                    while ((split[j].IndexOf("Releasing Association")) == -1)
                    {
                        // k counts the "Find Response:" lines seen so far. Tag lines before the
                        // first response are ignored, and k == 0 afterwards means the server
                        // returned no matches.
                        if (split[j].IndexOf("Find Response:") > 1)
                        {
                            k += 1;
                        }

                        // The tag is the line's last space-separated word minus its final
                        // character. A line ending in " PatientName\r" yields PatientName. A line
                        // with no space makes LastIndexOf return -1, so the whole line minus its
                        // last character is used.
                        string extractTag = (split[j].Substring(split[j].LastIndexOf(" ") + 1, (split[j].Length - split[j].LastIndexOf(" ")) - 2));

                        // Besides following the first response, the line must contain '[' after
                        // its first character, and its tag must appear in the WorklistSort list.
                        // The value is the text between the first '[' and the first ']', so "...
                        // [ROE^JO] ... PatientName" stores ROE^JO.
                        if ((k > 0) && (split[j].IndexOf("[") > 0) && (AttributeValueTags.IndexOf(extractTag) != -1))
                        {
                            // Columns are bracket-quoted by SqlName, and values become N'...'
                            // Unicode literals with quotes doubled. Each item is followed by ", "
                            // so the insert step can trim the last separator.
                            st = (st + SqlName(split[j].Substring(split[j].LastIndexOf(" ") + 1, (split[j].Length - split[j].LastIndexOf(" ")) - 2)) + ", ");
                            if (values == null)
                            {
                                values = "";
                            }
                            values = values + "N'" + SqlText(split[j].Substring(split[j].IndexOf("[") + 1, ((split[j].IndexOf("]") - split[j].IndexOf("[")) - 1))) + "', ";
                        }


                        if (k > 0)
                        {
                            // A separator line, the next "INCOMING DIMSE MESSAGE" header or the
                            // final response line closes the current response. At that point the
                            // collected columns and values are written out as one INSERT, and both
                            // buffers are reset for the next record. A response that yielded no
                            // matching tags has nothing to write and is skipped.
                            if (((split[j].IndexOf("----------------------") > 0) || (split[j].IndexOf("INCOMING DIMSE MESSAGE") > 0) || (split[j].IndexOf("Received Final Find Response") > 0)) && values != "")
                            {
                                // Collecting PatientName and PatientID gives INSERT
                                // [dbo].[Worklist] ([drvID], [WorklistValidity], [PatientName],
                                // [PatientID]) VALUES ('drv', 'validity', N'name', N'id').
                                st = ("INSERT [dbo].[Worklist] ([drvID], [WorklistValidity], " + st);
                                // Remove(Length - 2) drops the trailing ", " from both lists.
                                st = st.Remove(st.Length - 2) + ") VALUES ('" + SqlText(drvID) + "', '" + validity + "', " + values.Remove(values.Length - 2) + ") ";

                                Logger(AppPath, st);

                                SqlCommand scins = new SqlCommand("", con);

                                string strins = st;
                                scins.CommandText = strins;
                                scins.ExecuteNonQuery();

                                // The identical statement goes to every opened secondary database,
                                // so the copies receive the same rows in the same order.
                                if (SQLStringMain != SQLString && SQLStringMain != "")
                                {
                                    SqlCommand scinsM = new SqlCommand("", conMain);
                                    scinsM.CommandText = strins;
                                    scinsM.ExecuteNonQuery();
                                }


                                if (SQLStringBackup != SQLString && SQLStringBackup != "")
                                {
                                    SqlCommand scinsB = new SqlCommand("", conBackup);
                                    scinsB.CommandText = strins;
                                    scinsB.ExecuteNonQuery();
                                }

                                if (SQLStringLocal != SQLString && SQLStringLocal != "")
                                {
                                    SqlCommand scinsL = new SqlCommand("", conLocal);
                                    scinsL.CommandText = strins;
                                    scinsL.ExecuteNonQuery();
                                }

                                // Tags seen after this point and before the next closing line make
                                // up the next record.
                                st = "";
                                values = "";
                            } // if 

                        } // if
                        j++;
                    }// while  

                    Logger(AppPath, "FinalReach");

                    // Zero responses means the server answered but matched nothing. The driver's
                    // rows were already deleted by then, so 2 is returned with the Worklist left
                    // without them.
                    if (k == 0)
                    {
                        MessageBox.Show(Globals.Text6,
                            "Error",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Error);
                        iRetVal = 2;
                    }

                }

                // Connections are closed explicitly only on this path; on every path the using
                // declarations dispose all four when the method returns.
                con.Close();
                if (SQLStringMain != "" && SQLStringMain != SQLString)
                {
                    conMain.Close();
                }
                if (SQLStringBackup != "" && SQLStringBackup != SQLString)
                {
                    conBackup.Close();
                }
                if (SQLStringLocal != "" && SQLStringLocal != SQLString)
                {
                    conLocal.Close();
                }

            }

            // Strips the last four characters, which are always " AND" or the four spaces after
            // the station title, because the date and modality regions always append a condition.
            // "... Modality='ECG' AND" ends as "... Modality='ECG'".
            SQLQuery = "SELECT * FROM Worklist " + SQLQuery.Substring(0, SQLQuery.Length - 4);
            Logger(AppPath, "$$$$$$$$$$$$$$ SQLQuery=" + SQLQuery);
            #endregion

            Logger(AppPath, "EEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEE Search function finished EEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEE");
            Logger(AppPath," ");
            return iRetVal;
        }

        /// <summary>
        /// Doubles single quotes so the value can sit inside a '...' SQL literal. Null is returned
        /// as null.
        /// </summary>
        private static string SqlText(string value)
        {
            return value == null ? value : value.Replace("'", "''");
        }

        /// <summary>
        /// Wraps the name in brackets as a SQL identifier, doubling any ] inside. Null becomes [].
        /// </summary>
        private static string SqlName(string value)
        {
            return "[" + (value ?? "").Replace("]", "]]") + "]";
        }

        /// <summary>
        /// Removes double quotes so a value cannot end its quoted Findscu argument early. Null is
        /// returned unchanged.
        /// </summary>
        private static string ArgText(string value)
        {
            return value == null ? value : value.Replace("\"", "");
        }
    }
}
