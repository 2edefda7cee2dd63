/*
 * Copies and reshapes SQL Server data for a patient worklist. It rebuilds a table's CREATE TABLE
 * text from INFORMATION_SCHEMA and bulk-copies the rows between two servers. It fills bracketed
 * field placeholders in a message from a WorklistPatientTemp row, appends status rows to
 * WorklistAuditTrail, and turns a patient table into rows with caret-joined names in another
 * table. TableCopy builds its DDL with TableGetCreationString and hands it to
 * TableCreationAfterDrop before it moves any rows. AuditTrail takes the user, department,
 * hospital, station number and connection string from Globals, so these must be set before it is
 * called. Every method opens its own connections and logs through Logger using the given
 * application path.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Security.Cryptography;

namespace ObdeLor {
    public partial class TestClass: ITestClass {
        /// <summary>
        /// Builds the CREATE TABLE text for a dbo table from the column rows the source server
        /// reports. The first row the reader returns is dropped and replaced by a fixed ID identity
        /// column. Every other column is written as "name type (length), " or "name type, ". For a
        /// table with columns ID and Name nvarchar(50) the result starts "CREATE TABLE [dbo].[T]
        /// (ID  int identity not null, Name nvarchar (50),  PRIMARY KEY CLUSTERED ...".
        /// </summary>
        private static void TableGetCreationString(string sourceSql, string DatabaseTable, out string stringCreation) {

            var sourceConnection = new SqlConnection(sourceSql);
            sourceConnection.Open();
            string columnName = "";
            string typeName = "";
            string maxLength = "";
            // The column list is left open here; the trailing ", " after the last column leads
            // straight into the PRIMARY KEY clause appended after the loop.
            stringCreation = "CREATE TABLE [dbo].[" + DatabaseTable + "] (ID  int identity not null, ";

            var command = new SqlCommand("SELECT COLUMN_NAME, DATA_TYPE, CHARACTER_MAXIMUM_LENGTH FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = @TableName AND TABLE_SCHEMA = 'dbo'", sourceConnection);
            // A null table name is sent as an empty string, which matches no rows, so the result
            // then holds only the ID column.
            command.Parameters.AddWithValue("@TableName", DatabaseTable ?? "");
            SqlDataReader myReader = command.ExecuteReader();
            bool firstColumnSkipped;
            firstColumnSkipped = false;


            while (myReader.Read()) {
                columnName = String.Format("{0}", myReader["COLUMN_NAME"]);
                typeName = String.Format("{0}", myReader["DATA_TYPE"]);
                maxLength = String.Format("{0}", myReader["CHARACTER_MAXIMUM_LENGTH"]);

                // The first row returned is skipped because the identity column written in the
                // prefix stands in for it.
                if (firstColumnSkipped) {
                    // A DBNull length formats to an empty string, so types without a character
                    // length get no parenthesised size.
                    if (maxLength != "")
                        stringCreation = stringCreation + columnName + " " + typeName + " (" + maxLength + "), ";
                    else
                        stringCreation = stringCreation + columnName + " " + typeName + ", ";
                }
                else
                    firstColumnSkipped = true;

            }
            myReader.Close();
            // The ")" after the ON [PRIMARY] filegroup clause closes the column list opened in the
            // prefix.
            stringCreation = stringCreation + " PRIMARY KEY CLUSTERED ([ID] ASC) " +
                "WITH (PAD_INDEX  = OFF, STATISTICS_NORECOMPUTE  = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS  = ON, ALLOW_PAGE_LOCKS  = ON) " +
                "ON [PRIMARY]) ON [PRIMARY] SET ANSI_PADDING OFF";

            sourceConnection.Close();
        }



        /// <summary>
        /// Copies one table from the source server to the destination server. It builds the DDL
        /// from the source, lets TableCreationAfterDrop prepare the destination with it, and then
        /// streams every source row through SqlBulkCopy. It does nothing when the two connection
        /// strings are equal or either one is empty.
        /// </summary>
        private static void TableCopy(string AppPath, string sourceSql, string destinationSql, string DatabaseTable) {
            // The strings are compared exactly, so the same server written with different keywords
            // or spacing still counts as different.
            if (sourceSql != destinationSql && sourceSql != "" && destinationSql != "") {
                var sourceInfo = new SqlConnectionStringBuilder(sourceSql);
                // The Password key is removed only from the copies that get logged; the
                // connections below use the full strings.
                sourceInfo.Remove("Password");
                var destinationInfo = new SqlConnectionStringBuilder(destinationSql);
                destinationInfo.Remove("Password");
                Logger(AppPath, "TableCopy function started - Source=" + sourceInfo.ConnectionString);
                Logger(AppPath, "TableCopy function started - Destination=" + destinationInfo.ConnectionString);
                Logger(AppPath, "TableCopy function started - Database=" + DatabaseTable);
                using var sourceConnection = new SqlConnection(sourceSql);
                using var destinationConnection = new SqlConnection(destinationSql);
                sourceConnection.Open();
                destinationConnection.Open();
                string strCreation = "";

                TableGetCreationString(sourceSql, DatabaseTable, out strCreation);
                // Normalises the generated lengths. For example "Notes nvarchar (-1), " becomes
                // "Notes nvarchar (max), ", and a column reported with "(2147483647)" or
                // "(1073741823)" loses its parenthesised length altogether.
                strCreation = strCreation.Replace("(2147483647)", "").Replace("(1073741823)", "").Replace("(-1)", "(max)");

                Logger(AppPath, strCreation);

                // The destination table must exist with the generated layout before the bulk copy
                // runs, so this call has to stay before WriteToServer.
                TableCreationAfterDrop(AppPath, destinationSql, DatabaseTable, strCreation, "");

                // No column mappings are set, so SqlBulkCopy matches columns by position. The
                // source column order therefore has to line up with the layout created from the
                // DDL.
                var command = new SqlCommand("SELECT * FROM " + DatabaseTable, sourceConnection);
                var myReader = command.ExecuteReader();
                // Prepare destination
                using var bulkCopy = new SqlBulkCopy(destinationConnection)
                {
                    DestinationTableName = DatabaseTable
                };
                // Move data
                bulkCopy.WriteToServer(myReader);
                // The bulk copy is closed before the destination connection it uses.
                bulkCopy.Close();
                destinationConnection.Close();
                Logger(AppPath, "TableCopy function finished");


                Logger(AppPath, " ");
                sourceConnection.Close();
            }
        }

        /// <summary>
        /// Replaces each [field] placeholder in the message with that column's value from the
        /// WorklistPatientTemp row matching drvID and the unique ID, running one query per
        /// placeholder. Date-like values are reformatted. When remove is set, the first caret is
        /// turned into a comma. Placeholders whose lookup throws are kept as [field] in the
        /// returned text.
        /// </summary>
        private static string StringReplacer(string drvID, string HL7Message, string SqlUseName, string ChosenUniqueID, bool remove)
        {
            using SqlConnection connection = new SqlConnection(SqlUseName);
            connection.Open();
            // Sets the session date format on this connection; the setting applies to every
            // command run on it below.
            var command = new SqlCommand("set dateformat ymd", connection);
            command.CommandText = "set dateformat ymd";
            command.ExecuteNonQuery();

            int openBracketPosition = 0;
            int closeBracketPosition = 0;
            string fieldName = "";
            string fieldValue = "";
            bool isDateTime;
            isDateTime = false;
            // Each pass removes the leftmost "[...]" pair, either by putting in the value or by
            // turning it into "{...}". The message therefore runs out of "[" unless a substituted
            // value brings one in.
            while (HL7Message.IndexOf("[") != -1)
            {
                openBracketPosition = HL7Message.IndexOf("[");
                closeBracketPosition = HL7Message.IndexOf("]", openBracketPosition);
                // An "[" with no "]" after it ends all substitution; any later placeholders are
                // left as they are.
                if (closeBracketPosition == -1)
                    break;

                if (openBracketPosition != -1)
                {
                    // Takes the text between the brackets. For "PID|[LastName]|" open is 4 and
                    // close is 13, so Substring(5, 8) gives "LastName".
                    fieldName = HL7Message.Substring(openBracketPosition + 1, closeBracketPosition - (openBracketPosition + 1));
                    isDateTime = false;

                    // The field name becomes a column name in the query. A name that is not a
                    // column makes the query throw, and the catch below then keeps the
                    // placeholder.
                    string Patient_List_Query = "SELECT [" + fieldName + "] FROM WorklistPatientTemp WHERE drvID=@drvID AND UniqueID=@UniqueID ";
                    var command3 = new SqlCommand(Patient_List_Query, connection);
                    command3.Parameters.AddWithValue("@drvID", drvID ?? "");
                    command3.Parameters.AddWithValue("@UniqueID", ChosenUniqueID ?? "");

                    try
                    {
                        int len = 0;
                        SqlDataReader reader = command3.ExecuteReader();
                        if (reader.Read())
                        {
                            fieldValue = String.Format("{0}", reader[fieldName]);
                            len = fieldValue.Length;

                            // Treats a value as a date-time when it is longer than 10 characters
                            // and ends like "hh:mm:ss" (":" at len-6 and len-3) or like "hh:mm:ss
                            // AM" (":" at len-9 and len-6, "M" last).
                            if (len > 10)
                            {
                                if (((fieldValue.Substring(len - 3, 1) == ":") && (fieldValue.Substring(len - 6, 1) == ":"))
                                    || ((fieldValue.Substring(len - 6, 1) == ":") && (fieldValue.Substring(len - 9, 1) == ":") && (fieldValue.Substring(len - 1, 1) == "M")))
                                    isDateTime = true;
                            }
                        }
                        reader.Close();
                        // Date values are read again and parsed with DateTime.Parse, then written
                        // as "yyyy-MM-dd_HH:mm:ss.fff". If the second read finds no row, the
                        // current time is used; if parsing throws, the catch keeps the
                        // placeholder.
                        if (isDateTime)
                        {
                            DateTime dateValue = DateTime.Now;
                            string Patient_List_Query2 = "SELECT [" + fieldName + "] FROM WorklistPatientTemp WHERE drvID=@drvID AND UniqueID=@UniqueID ";
                            var command4 = new SqlCommand(Patient_List_Query2, connection);
                            command4.Parameters.AddWithValue("@drvID", drvID ?? "");
                            command4.Parameters.AddWithValue("@UniqueID", ChosenUniqueID ?? "");
                            using SqlDataReader reader1 = command4.ExecuteReader();
                            if (reader1.Read())
                                dateValue = DateTime.Parse(reader1[fieldName].ToString());

                            reader1.Close();
                            fieldValue = dateValue.ToString("yyyy-MM-dd_HH:mm:ss.fff");
                        }

                        // Every caret becomes a space, and a comma is inserted where the first
                        // caret was: "AAA^BBB^C" becomes "AAA, BBB C".
                        if (remove)
                        {
                            int FirstNamePosition = fieldValue.IndexOf("^");
                            if (FirstNamePosition != (-1))
                            {
                                fieldValue = fieldValue.Replace("^", " ");
                                fieldValue = fieldValue.Substring(0, FirstNamePosition) + "," + fieldValue.Substring(FirstNamePosition);
                            }
                        }

                        // Every occurrence of the same placeholder is replaced in one pass, and
                        // trailing spaces from padded columns are dropped.
                        HL7Message = HL7Message.Replace("[" + fieldName + "]", fieldValue.TrimEnd(' '));
                    }
                    catch (Exception)
                    {
                        // Braces hide the failed placeholder from the "[" search so the loop moves
                        // on to the next one.
                        HL7Message = HL7Message.Replace("[" + fieldName + "]", "{" + fieldName + "}");
                    }
                }
            }

            // Turns the protected placeholders back into brackets. Any braces already in the
            // message or in substituted values are converted as well.
            HL7Message = HL7Message.Replace("{", "[");
            HL7Message = HL7Message.Replace("}", "]");

            connection.Close();

            return HL7Message;
        }

        /// <summary>
        /// Writes one audit step for a patient. With a unique ID longer than one character, it
        /// copies the patient's HolterPatientList row into WorklistAuditTrail and then stamps the
        /// new row with driver, time, user, department, hospital, status and station. Otherwise it
        /// inserts a row holding only those stamp fields. ChosenUniqueID must not be null because
        /// its Length is read first.
        /// </summary>
        private static void AuditTrail(string drvID, string Status, string ChosenUniqueID)
        {
            string appPath = Globals.AppPath;
            string userName = Globals.m_UserNameGlobe;
            string userDep = Globals.m_UserDepGlobe;
            string userHospital = Globals.m_UserHospitalGlobe;
            int stationNumber = Globals.HIS_StationNumber;

            SqlConnection goConnection = new SqlConnection(Globals.SqlUseName);
            goConnection.Open();
            Logger(appPath, "AuditTrail routine");
            DateTime dt = DateTime.Now;
            // The timestamp is sent as text with millisecond precision rather than as a DateTime
            // parameter.
            string dtString = String.Format("{0:yyyy-MM-dd HH:mm:ss.fff}", dt);
            // An ID of zero or one character goes to the bare insert below, and it is still stored
            // as the UniqueID.
            if (ChosenUniqueID.Length > 1)
            {
                // These two statuses take the second branch, whose UPDATE also requires DateTime
                // to be null; every other status takes this one.
                if (Status != "Acquisition cancelled" && Status != "Patient deleted")
                {
                    Logger(appPath, "Status=" + Status);
                    string insertQuery = "INSERT INTO WorklistAuditTrail ([UniqueID],[HISID],[CardID],[FullName],[LastName],[PYValue],[FirstName],[MidName],[Tel],[Age],[AgeUnit],[Sex],[OutPatientID],[AreaID],[HospitalizedID],[RoomID],[BedID],[MainId],[DOBEnable],[DOB],[Address],[Height],[Weight],[PatientFrom],[Medication],[Indication],[ApplyDep],[ApplyDoctor],[CollectPlace],[ScanDateTime],[SecurityID],[DeviceType],[MedID],[Patient_Custom_Item1],[Patient_Custom_Item2],[Patient_Custom_Item3],[Patient_Custom_Item4],[RecordStatus],[ClinicalDiagnosis],[Conclusion],[ReportDoctor],[CollectDoctor],[VerifyDoctor],[HospitalCode],[SampleType],[CollectPrinted],[ReportPrinted],[ReoprtHandSign],[VerifyHandSign],[UniqueHISID],[ReportHospitalCode],[VerifyHospitalCode]) SELECT [UniqueID],[HISID],[CardID],[FullName],[LastName],[PYValue],[FirstName],[MidName],[Tel],[Age],[AgeUnit],[Sex],[OutPatientID],[AreaID],[HospitalizedID],[RoomID],[BedID],[MainId],[DOBEnable],[DOB],[Address],[Height],[Weight],[PatientFrom],[Medication],[Indication],[ApplyDep],[ApplyDoctor],[CollectPlace],[ScanDateTime],[SecurityID],[DeviceType],[MedID],[Patient_Custom_Item1],[Patient_Custom_Item2],[Patient_Custom_Item3],[Patient_Custom_Item4],[RecordStatus],[ClinicalDiagnosis],[Conclusion],[ReportDoctor],[CollectDoctor],[VerifyDoctor],[HospitalCode],[SampleType],[CollectPrinted],[ReportPrinted],[ReoprtHandSign],[VerifyHandSign],[UniqueHISID],[ReportHospitalCode],[VerifyHospitalCode] FROM HolterPatientList WHERE UniqueID=@UniqueID";
                    Logger(appPath, "Insert QUERY=" + insertQuery);
                    SqlCommand command = new SqlCommand("", goConnection);
                    command.Parameters.AddWithValue("@UniqueID", ChosenUniqueID);
                    command.CommandText = insertQuery;
                    // Inserts one audit row per HolterPatientList row with this UniqueID. The
                    // stamp columns are left null so the following UPDATE can find the new rows by
                    // "Status is null".
                    command.ExecuteNonQuery();

                    // The same command is reused: @UniqueID stays from the insert and the stamp
                    // parameters are added to it. The UPDATE touches every row of this UniqueID
                    // whose Status is still null, not only the row just inserted.
                    insertQuery = "UPDATE WorklistAuditTrail SET [drvID]=@drvID, [DateTime]=@DateTime, [User]=@User, [Department]=@Department, [Hospital]=@Hospital, [Status]=@Status, [StationNumber]=@StationNumber WHERE Status is null AND UniqueID=@UniqueID";
                    command.Parameters.AddWithValue("@drvID", drvID ?? "");
                    command.Parameters.AddWithValue("@DateTime", dtString);
                    command.Parameters.AddWithValue("@User", userName ?? "");
                    command.Parameters.AddWithValue("@Department", userDep ?? "");
                    command.Parameters.AddWithValue("@Hospital", userHospital ?? "");
                    command.Parameters.AddWithValue("@Status", Status ?? "");
                    command.Parameters.AddWithValue("@StationNumber", stationNumber.ToString());
                    Logger(appPath, "Insert query=" + insertQuery);
                    command.CommandText = insertQuery;
                    command.ExecuteNonQuery();
                }
                else
                {
                    Logger(appPath, "Status=" + Status);
                    string insertQuery = "INSERT INTO WorklistAuditTrail ([UniqueID],[HISID],[CardID],[FullName],[LastName],[PYValue],[FirstName],[MidName],[Tel],[Age],[AgeUnit],[Sex],[OutPatientID],[AreaID],[HospitalizedID],[RoomID],[BedID],[MainId],[DOBEnable],[DOB],[Address],[Height],[Weight],[PatientFrom],[Medication],[Indication],[ApplyDep],[ApplyDoctor],[CollectPlace],[ScanDateTime],[SecurityID],[DeviceType],[MedID],[Patient_Custom_Item1],[Patient_Custom_Item2],[Patient_Custom_Item3],[Patient_Custom_Item4],[RecordStatus],[ClinicalDiagnosis],[Conclusion],[ReportDoctor],[CollectDoctor],[VerifyDoctor],[HospitalCode],[SampleType],[CollectPrinted],[ReportPrinted],[ReoprtHandSign],[VerifyHandSign],[UniqueHISID],[ReportHospitalCode],[VerifyHospitalCode]) SELECT [UniqueID],[HISID],[CardID],[FullName],[LastName],[PYValue],[FirstName],[MidName],[Tel],[Age],[AgeUnit],[Sex],[OutPatientID],[AreaID],[HospitalizedID],[RoomID],[BedID],[MainId],[DOBEnable],[DOB],[Address],[Height],[Weight],[PatientFrom],[Medication],[Indication],[ApplyDep],[ApplyDoctor],[CollectPlace],[ScanDateTime],[SecurityID],[DeviceType],[MedID],[Patient_Custom_Item1],[Patient_Custom_Item2],[Patient_Custom_Item3],[Patient_Custom_Item4],[RecordStatus],[ClinicalDiagnosis],[Conclusion],[ReportDoctor],[CollectDoctor],[VerifyDoctor],[HospitalCode],[SampleType],[CollectPrinted],[ReportPrinted],[ReoprtHandSign],[VerifyHandSign],[UniqueHISID],[ReportHospitalCode],[VerifyHospitalCode] FROM HolterPatientList WHERE UniqueID=@UniqueID";
                    Logger(appPath, "Insert QUERY=" + insertQuery);
                    SqlCommand command = new SqlCommand("", goConnection);
                    command.Parameters.AddWithValue("@UniqueID", ChosenUniqueID);
                    command.CommandText = insertQuery;
                    command.ExecuteNonQuery();

                    // Unlike the other branch, this UPDATE also requires DateTime to be null, so
                    // only rows without a timestamp are stamped.
                    insertQuery = "UPDATE WorklistAuditTrail SET [drvID]=@drvID, [DateTime]=@DateTime, [User]=@User, [Department]=@Department, [Hospital]=@Hospital, [Status]=@Status, [StationNumber]=@StationNumber WHERE Status is null AND UniqueID=@UniqueID AND DateTime is Null";
                    command.Parameters.AddWithValue("@drvID", drvID ?? "");
                    command.Parameters.AddWithValue("@DateTime", dtString);
                    command.Parameters.AddWithValue("@User", userName ?? "");
                    command.Parameters.AddWithValue("@Department", userDep ?? "");
                    command.Parameters.AddWithValue("@Hospital", userHospital ?? "");
                    command.Parameters.AddWithValue("@Status", Status ?? "");
                    command.Parameters.AddWithValue("@StationNumber", stationNumber.ToString());
                    Logger(appPath, "Insert query=" + insertQuery);
                    command.CommandText = insertQuery;
                    command.ExecuteNonQuery();
                }
            }
            else
            {
                Logger(appPath, "ChosenUniqueID length = 0");
                // No patient columns are copied here; the row holds only the stamp fields and the
                // short ID.
                string insertQuery = "INSERT INTO WorklistAuditTrail ([drvID], [DateTime], [User], [Department], [Hospital], [Status], [StationNumber], [UniqueID]) VALUES (@drvID, @DateTime, @User, @Department, @Hospital, @Status, @StationNumber, @UniqueID)";
                Logger(appPath, "Insert QUERY=" + insertQuery);
                SqlCommand command = new SqlCommand("", goConnection);
                command.Parameters.AddWithValue("@drvID", drvID ?? "");
                command.Parameters.AddWithValue("@DateTime", dtString);
                command.Parameters.AddWithValue("@User", userName ?? "");
                command.Parameters.AddWithValue("@Department", userDep ?? "");
                command.Parameters.AddWithValue("@Hospital", userHospital ?? "");
                command.Parameters.AddWithValue("@Status", Status ?? "");
                command.Parameters.AddWithValue("@StationNumber", stationNumber.ToString());
                command.Parameters.AddWithValue("@UniqueID", ChosenUniqueID);
                command.CommandText = insertQuery;
                command.ExecuteNonQuery();
            }
            goConnection.Close();
            Logger(appPath, "AuditTrail ended");
        }


        /// <summary>
        /// Builds rows in DatabaseTable from the patients in Table, one per distinct non-empty
        /// HISID. Each row is filled from the first source row with that HISID, with sex codes
        /// mapped to letters and the name rewritten as Last^First^Middle. A HISID already present
        /// in DatabaseTable is skipped. The reads and inserts all run on the single source
        /// connection.
        /// </summary>
        private static void PatientListTable(string AppPath, string sourceSql, string Table, string DatabaseTable) {

            // Connect to Source
            Logger(AppPath, "Patient list copy - " + DatabaseTable + " function started");

            using var sourceConnection = new SqlConnection(sourceSql);
            sourceConnection.Open();

            var command = new SqlCommand("SELECT COUNT(*) FROM " + Table, sourceConnection);
            // The total row count sizes the HISID array. The number of distinct HISIDs can never
            // be larger, so the fill loop stays within the array.
            var count = (int)command.ExecuteScalar();

            // Get data
            var HISID = new string[count];

            var command3 = new SqlCommand("SELECT DISTINCT [HISID] FROM " + Table, sourceConnection);
            var myReader3 = command3.ExecuteReader();

            int i = 0;
            while (myReader3.Read()) {
                // A null HISID formats to an empty string and is skipped by the check inside the
                // loop.
                HISID[i] = String.Format("{0}", myReader3["HISID"]);
                i = i + 1;
            }
            myReader3.Close();
            Logger(AppPath, "End of reading HISID");

            var MainId = "";
            var PName = "";
            var lName = "";
            var fName = "";
            var mName = "";
            var DOB = "";
            var Sex = "";
            var Size = "";
            var Weight = "";
            var Address = "";
            var Tel = "";
            string SelectQuery = "";
            Logger(AppPath, "Array limit=" + HISID.Length.ToString());
            Logger(AppPath, "Before for loop");
            // The loop bound is the number of distinct IDs actually read, not the array length.
            for (int indc = 0; indc < i; indc++)
            {
                Logger(AppPath, "Ind1=" + indc.ToString());
                Logger(AppPath, "HISID=" + HISID[indc]);
                Logger(AppPath, "HISID Length=" + HISID[indc].Length.ToString());
                if ((HISID[indc] != "") && (HISID[indc] != null) && (HISID[indc].Length > 0))
                {
                    SelectQuery = "SELECT [MainId], [FullName], [LastName], [FirstName], [MidName], [DOB], [Sex], [Height], [Weight], [Address], [Tel] FROM " + Table + " WHERE HISID=@HISID";
                    Logger(AppPath, SelectQuery);
                    var command4 = new SqlCommand(SelectQuery, sourceConnection);
                    command4.Parameters.AddWithValue("@HISID", HISID[indc]);
                    var myReader4 = command4.ExecuteReader();
                    Logger(AppPath, "After reading");
                    if (myReader4.Read())
                    {
                        Logger(AppPath, "After if");
                        MainId = String.Format("{0}", myReader4["MainId"]);
                        PName = String.Format("{0}", myReader4["FullName"]);
                        Logger(AppPath, "After FullName");
                        lName = String.Format("{0}", myReader4["LastName"]);
                        fName = String.Format("{0}", myReader4["FirstName"]);
                        mName = String.Format("{0}", myReader4["MidName"]);
                        Logger(AppPath, PName + " " + lName + " " + fName + " " + mName);
                        DateTime dt1;
                        // A null DOB gives an empty string; any other value is written as
                        // "yyyy/MM/dd HH:mm:ss".
                        int ix = myReader4.GetOrdinal("DOB");
                        if (!myReader4.IsDBNull(ix))
                        {
                            dt1 = myReader4.GetDateTime(ix);
                            DOB = String.Format("{0:yyyy/MM/dd HH:mm:ss}", dt1);
                        } else
                        DOB = "";

                        Logger(AppPath, DOB);
                        Sex = String.Format("{0}", myReader4["Sex"]);
                        Size = String.Format("{0}", myReader4["Height"]);
                        Weight = String.Format("{0}", myReader4["Weight"]);
                        Address = String.Format("{0}", myReader4["Address"]);
                        Tel = String.Format("{0}", myReader4["Tel"]);
                    }
                    myReader4.Close();

                    // Maps the stored codes 0, 1 and 2 to M, F and O; any other value, including
                    // an empty one, becomes an empty string.
                    if (Sex == "0")
                        Sex = "M";
                    else if (Sex == "1")
                        Sex = "F";
                    else if (Sex == "2")
                        Sex = "O";
                    else
                        Sex = "";

                    // When all three name parts are stored, they are joined directly and the
                    // FullName value is not parsed.
                    if ((lName.Length > 0) && (fName.Length > 0) && (mName.Length > 0))
                    {
                        PName = lName + "^" + fName + "^" + mName;
                        PName = PName.TrimEnd(' ');
                    }
                    else
                    {
                        PName = PName.TrimEnd(' ');

                        // Comma form "Last, First Middle": "AAA, BBB CCC" gives last name "AAA"
                        // and leaves "BBB CCC" to split into first and middle names.
                        if (PName.IndexOf(",") > -1)
                        {
                            lName = PName.Substring(0, PName.IndexOf(","));
                            PName = PName.Substring(PName.IndexOf(",") + 1).TrimStart(' ');
                        }
                        else
                        {
                            // Without a comma, the last word is the last name: "BBB CCC AAA" gives
                            // "AAA" and leaves "BBB CCC ". A name with no space gives lastSPIndex
                            // -1, so the whole name becomes the last name and the result is
                            // "AAA^^".
                            int lastSPIndex = PName.LastIndexOf(" ");
                            lName = PName.Substring(lastSPIndex + 1);
                            PName = PName.Substring(0, lastSPIndex + 1);
                        }

                        if (PName.IndexOf(" ") > -1)
                        {
                            fName = PName.Substring(0, PName.IndexOf(" "));
                            mName = PName.Substring(PName.IndexOf(" ") + 1);
                        }
                        else
                        {
                            fName = PName;
                            mName = "";
                        }

                        // A middle part over 21 characters that contains a space gives its first
                        // word to the first name.
                        if ((mName.Length > 21) && (mName.IndexOf(" ") > -1))
                        {
                            fName = fName + " " + mName.Substring(0, mName.IndexOf(" "));
                            mName = mName.Substring(mName.IndexOf(" ") + 1);
                        }

                        PName = lName + "^" + fName + "^" + mName;

                        PName = PName.TrimEnd(' ');
                    }

                    // Strips spaces next to the carets and turns any remaining double space into a
                    // caret, so "AAA^BBB^CCC " from the no-comma path ends as "AAA^BBB^CCC".
                    PName = PName.Replace(" ^", "^");
                    PName = PName.Replace("^ ", "^");
                    PName = PName.Replace("  ", "^");
                    Logger(AppPath, PName);

                    // The NOT EXISTS guard makes a repeated run skip HISIDs already in the target
                    // instead of adding them again.
                    string insertQuery = "INSERT INTO " + DatabaseTable + " (HISID, PatientName, MainID, PatientBirthDate, PatientSex, PatientSize, PatientWeight, PatientAddress, Tel) " +
                        "SELECT @HISID, @PatientName, @MainID, @PatientBirthDate, @PatientSex, @PatientSize, @PatientWeight, @PatientAddress, @Tel" +
                        " WHERE NOT EXISTS (SELECT * FROM " + DatabaseTable + " WHERE HISID = @HISID)";
                    var command2 = new SqlCommand(insertQuery, sourceConnection);
                    command2.CommandText = insertQuery;
                    command2.Parameters.AddWithValue("@HISID", HISID[indc]);
                    command2.Parameters.AddWithValue("@PatientName", PName);
                    command2.Parameters.AddWithValue("@MainID", MainId);
                    // The birth date is sent as the formatted string, or as an empty string when
                    // it was null.
                    command2.Parameters.AddWithValue("@PatientBirthDate", DOB);
                    command2.Parameters.AddWithValue("@PatientSex", Sex);
                    command2.Parameters.AddWithValue("@PatientSize", Size);
                    command2.Parameters.AddWithValue("@PatientWeight", Weight);
                    command2.Parameters.AddWithValue("@PatientAddress", Address);
                    command2.Parameters.AddWithValue("@Tel", Tel);
                    Logger(AppPath, insertQuery);
                    command2.ExecuteNonQuery();
                }
            }
            sourceConnection.Close();

            Logger(AppPath, "Patient list copy - " + DatabaseTable + " function finished");
        }
    }
}
