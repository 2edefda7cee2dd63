/*
 * Brings a recording station up at start. Initialize resolves the connection strings and
 * application folder, loads localized texts and checks the worklist tables on the main SQL Server
 * against the current layout; when this station uses main, it also rebuilds those tables and hands
 * each one to TableCopy for the backup and local servers. It then registers this machine as a
 * station by its network address, retries the outputs that earlier recordings still owe, and
 * publishes the settings through Globals for the rest of the program. Control runs top to bottom
 * over the in-use, main, backup and local connections opened near the start and closed near the
 * end, so an uncaught exception in any step leaves Initialize before the Globals assignments at
 * its end run. QuoteProcessArgument turns each value passed to the external MPPS and storage tools
 * into exactly one command-line argument.
 */
namespace ObdeLor
{
    using System;
    using System.IO;
    using System.Runtime.InteropServices;
    using System.Windows.Forms;
    using System.Data.SqlClient;
    using System.Diagnostics;
    using System.Net;
    using System.Net.Mail;
    using System.Text;
    using System.Net.NetworkInformation;
    using System.Linq;
    using System.Threading;
    using System.Net.Sockets;
    using System.Reflection;

    [ClassInterface(ClassInterfaceType.None)]
    public partial class TestClass : ITestClass 
    {
        /// <summary>
        /// Runs the start-up steps in order, and later steps read tables that earlier steps create
        /// or drop, so the order of the blocks matters. AppPath and the four Sql*Name connection
        /// strings come back from DatabaseConnections. HIS_StationNumber is first filled by
        /// ReadWorklist_ini and then replaced on every path of the station matching. The returned
        /// value is therefore the station number found or assigned by network address, not the one
        /// in Worklist.ini.
        /// </summary>
        public void Initialize(string drvID, string MainServerName, string BackServerName, string LocalServerName, string UserName, string BackServerPassword, string ServerPassword, int AutoFillType, string m_UserNameGlobe, string m_UserDepGlobe, string m_UserHospitalGlobe, string InterfaceLanguage, out string AppPath, out string SqlMainName, out string SqlBackupName, out string SqlLocalName, out string SqlUseName, out int HIS_StationNumber)
        {
            // DatabaseConnections supplies AppPath and the connection strings that every later
            // step uses. Folder paths below are built as AppPath plus a bare name, while the ini
            // paths add a backslash. The folders therefore end up inside AppPath only when AppPath
            // ends with a separator.
            DatabaseConnections(drvID, MainServerName, BackServerName, LocalServerName, UserName, BackServerPassword, ServerPassword, out AppPath, out SqlMainName, out SqlBackupName, out SqlLocalName, out SqlUseName);

            // Stays empty when InterfaceLanguage matches no code in the table for this device. The
            // text lookup below then checks AppPath\Worklist.ini itself, which exists by then, and
            // reads its texts from there instead of falling back to WorklistEng.ini.
            string HIS_InterfaceLanguage = "";
            // HOLTER numbers its language codes 0 to 10, while other devices use 0 to 7 in a
            // different order. For example, code "2" gives Fre for HOLTER but Oth for the rest, so
            // the same setting value selects a different text file per device.
            if (drvID == "HOLTER")
            {
                // The decremented AutoFillType is read only by the parameter log below, so for
                // HOLTER an input of 1 is logged as 0.
                AutoFillType--;
                if (InterfaceLanguage == "0")
                    HIS_InterfaceLanguage = "Eng";
                else if (InterfaceLanguage == "1")
                    HIS_InterfaceLanguage = "Chi";
                else if (InterfaceLanguage == "2")
                    HIS_InterfaceLanguage = "Fre";
                else if (InterfaceLanguage == "3")
                    HIS_InterfaceLanguage = "Ger";
                else if (InterfaceLanguage == "4")
                    HIS_InterfaceLanguage = "Ita";
                else if (InterfaceLanguage == "5")
                    HIS_InterfaceLanguage = "Spa";
                else if (InterfaceLanguage == "6")
                    HIS_InterfaceLanguage = "Por";
                else if (InterfaceLanguage == "7")
                    HIS_InterfaceLanguage = "Hun";
                else if (InterfaceLanguage == "8")
                    HIS_InterfaceLanguage = "Pol";
                else if (InterfaceLanguage == "9")
                    HIS_InterfaceLanguage = "Rus";
                else if (InterfaceLanguage == "10")
                    HIS_InterfaceLanguage = "Uni";

            }
            else
            {
                if (InterfaceLanguage == "0")
                    HIS_InterfaceLanguage = "Eng";
                else if (InterfaceLanguage == "1")
                    HIS_InterfaceLanguage = "Chi";
                else if (InterfaceLanguage == "2")
                    HIS_InterfaceLanguage = "Oth";
                else if (InterfaceLanguage == "3")
                    HIS_InterfaceLanguage = "Ita";
                else if (InterfaceLanguage == "4")
                    HIS_InterfaceLanguage = "Spa";
                else if (InterfaceLanguage == "5")
                    HIS_InterfaceLanguage = "Fre";
                else if (InterfaceLanguage == "6")
                    HIS_InterfaceLanguage = "Ger";
                else if (InterfaceLanguage == "7")
                    HIS_InterfaceLanguage = "Por";
            }

            // Logs every input once per start, so the log shows the exact parameters of the
            // session; the two passwords are masked.
            Logger(AppPath, "SSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSS Initialize function started SSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSS");
            Logger(AppPath, "drvID=" + drvID);
            Logger(AppPath, "MainServerName=" + MainServerName);
            Logger(AppPath, "BackServerName=" + BackServerName);
            Logger(AppPath, "LocalServerName=" + LocalServerName);
            Logger(AppPath, "UserName=" + UserName);
            // Only whether a password is set is logged. Null or empty logs nothing after the
            // equals sign, and any other value logs eight asterisks, so neither the value nor its
            // length reaches the log.
            Logger(AppPath, "BackServerPassword=" + (string.IsNullOrEmpty(BackServerPassword) ? "" : "********"));
            Logger(AppPath, "ServerPassword=" + (string.IsNullOrEmpty(ServerPassword) ? "" : "********"));
            Logger(AppPath, "AutoFillType=" + AutoFillType.ToString());
            Logger(AppPath, "m_UserNameGlobe=" + m_UserNameGlobe);
            Logger(AppPath, "m_UserDepGlobe=" + m_UserDepGlobe);
            Logger(AppPath, "m_UserHospitalGlobe=" + m_UserHospitalGlobe);
            Logger(AppPath, "HIS_InterfaceLanguage=" + HIS_InterfaceLanguage);

            // Directory.CreateDirectory does nothing for a folder that already exists, so
            // repeating these calls on every start keeps existing files. The retry loop builds its
            // storage, HL7 and e-mail file paths from AppPath and the dcm/DCM folder name; JPG,
            // PDF and XML are the default output folders written into a new Worklist.ini below.
            Directory.CreateDirectory(AppPath + "DCM");
            Directory.CreateDirectory(AppPath + "JPG");
            Directory.CreateDirectory(AppPath + "PDF");
            Directory.CreateDirectory(AppPath + "XML");
            Directory.CreateDirectory(AppPath + "GDTPathIn");
            Directory.CreateDirectory(AppPath + "GDTPathOut");
            Logger(AppPath, "Default folder created");
            Logger(AppPath, " ");
            
            // Worklist.ini is written only when it is missing, so an existing file keeps its
            // settings; ReadWorklist_ini reads the settings later in this method.
            if (File.Exists(AppPath + "\\Worklist.ini"))
                Logger(AppPath, "Worklist.ini file exists");
            else
            {
                Logger(AppPath, "Worklist.ini file doesn't exist");
                // Defaults for a first start: every output switch is 0, the station numbers are 1,
                // and the output paths point to the folders created above. The file-name templates
                // begin with drvID and carry bracketed tokens; templates of this form are what
                // StringReplacer receives when names for a recording are built in the retry loop.
                string[] strContenWorklist = {
                    "HIS_AutoWorklist=0",
                    "HIS_CancelToPatientInfo=0",
                    "HIS_EMailLast=",
                    "HIS_EMailOut=0",
                    "HIS_HL7Out=0",
                    "HIS_JPGFileNameFormat=" + drvID + "_[HISID]_[MainID]_[FullName]_[ScanDateTime]",
                    "HIS_JPGOut=0",
                    "HIS_JPGPath=" + AppPath + "JPG",
                    "HIS_MPPSOut=0",
                    "HIS_Password_OK=0",
                    "HIS_Password1_OK=0",
                    "HIS_PDFFileNameFormat=" + drvID + "_[HISID]_[MainID]_[FullName]_[ScanDateTime]",
                    "HIS_PDFOut=0",
                    "HIS_PDFPath=" + AppPath + "PDF",
                    "HIS_PDFQuality=2",
                    "HIS_ScheduledStationNumber=1",
                    "HIS_ScheduledStationNumberHL7=1",
                    "HIS_StationNumber=1",
                    "HIS_STRCommitOut=0",
                    "HIS_STRFormat=0",
                    "HIS_STROut=0",
                    "HIS_XMLFileNameFormat=" + drvID + "_[HISID]_[MainID]_[FullName]_[ScanDateTime]",
                    "HIS_XMLFormat=0",
                    "HIS_XMLOut=0",
                    "HIS_XMLPath=" + AppPath + "XML",
                };
                // Reached only when the file was missing, so WriteAllLines never overwrites user
                // settings here.
                File.WriteAllLines(AppPath + "\\Worklist.ini", strContenWorklist);
                Logger(AppPath, "Default Worklist.ini file created");
            }
            Logger(AppPath, " ");

            // Text slots 0 to 29 are filled from lines made of M, a three-digit index, one
            // separator character and the text. Only slots 1 to 26 are copied to Globals, and a
            // slot with no matching line stays null.
            string[] strTextInfo = new string[30];
            string WorklistFile = "";
            // Prefers the text file for the mapped language, for example WorklistGer.ini for code
            // "3" on a HOLTER, and falls back to WorklistEng.ini when that file is missing. If the
            // chosen file does not exist either, File.ReadLines throws and Initialize stops before
            // any database work.
            if (File.Exists(AppPath + "\\Worklist" + HIS_InterfaceLanguage + ".ini"))
                WorklistFile = AppPath + "\\Worklist" + HIS_InterfaceLanguage + ".ini";
            else
                WorklistFile = AppPath + "\\WorklistEng.ini";

            foreach (string line in File.ReadLines(WorklistFile))
            {
                // Lines of one character or none are skipped. A line that starts with M but is
                // shorter than five characters, has a non-numeric index or has an index of 30 or
                // more throws inside the try and is ignored. A malformed text line therefore does
                // not stop the start.
                if (line.Length > 1)
                {
                    if (line.Substring(0, 1) == "M")
                    {
                        try
                        {
                            // Worked example: the line "M012=Cancel" gives intPos 12 from
                            // characters 1 to 3 and the text "Cancel" from character 5 on; the
                            // character at position 4 is skipped whatever it is. A later line with
                            // the same index overwrites the earlier text.
                            int intPos = int.Parse(line.Substring(1, 3));
                            string strText = line.Substring(5);
                            strTextInfo[intPos] = strText;
                        }
                        catch
                        {
                        }
                    }
                }
            }

            // Globals.Text1 to Text26 receive slots 1 to 26. Text1 is shown in a message box after
            // each e-mail sent in the retry loop below, so these assignments must come before that
            // loop.
            Globals.Text1 = strTextInfo[1];
            Globals.Text2 = strTextInfo[2];
            Globals.Text3 = strTextInfo[3];
            Globals.Text4 = strTextInfo[4];
            Globals.Text5 = strTextInfo[5];
            Globals.Text6 = strTextInfo[6];
            Globals.Text7 = strTextInfo[7];
            Globals.Text8 = strTextInfo[8];
            Globals.Text9 = strTextInfo[9];
            Globals.Text10 = strTextInfo[10];
            Globals.Text11 = strTextInfo[11];
            Globals.Text12 = strTextInfo[12];
            Globals.Text13 = strTextInfo[13];
            Globals.Text14 = strTextInfo[14];
            Globals.Text15 = strTextInfo[15];
            Globals.Text16 = strTextInfo[16];
            Globals.Text17 = strTextInfo[17];
            Globals.Text18 = strTextInfo[18];
            Globals.Text19 = strTextInfo[19];
            Globals.Text20 = strTextInfo[20];
            Globals.Text21 = strTextInfo[21];
            Globals.Text22 = strTextInfo[22];
            Globals.Text23 = strTextInfo[23];
            Globals.Text24 = strTextInfo[24];
            Globals.Text25 = strTextInfo[25];
            Globals.Text26 = strTextInfo[26];

            using SqlConnection j = new SqlConnection(SqlUseName);
            using SqlConnection k = new SqlConnection(SqlMainName);
            using SqlConnection l = new SqlConnection(SqlBackupName);
            using SqlConnection m = new SqlConnection(SqlLocalName);

            // The in-use connection is opened unconditionally, the others only when their
            // connection string is not empty. Each session gets SET DATEFORMAT ymd because that
            // setting holds per connection. It makes date strings such as the yyyy-MM-dd HH:mm:ss
            // cutoff in the clean-up below convert as year, month, day.
            j.Open();
            SqlCommand dateFormatCommand = new SqlCommand("set dateformat ymd", j);
            dateFormatCommand.CommandText = "set dateformat ymd";
            dateFormatCommand.ExecuteNonQuery();

            // Every later command on this main connection sits behind the same non-empty test, so
            // none of them runs on a connection that was not opened.
            if (SqlMainName != "")
            {
                k.Open();
                dateFormatCommand = new SqlCommand("set dateformat ymd",k);
                dateFormatCommand.CommandText = "set dateformat ymd";
                dateFormatCommand.ExecuteNonQuery();
            }

            if (SqlBackupName != "")
            {
                l.Open();
                dateFormatCommand = new SqlCommand("set dateformat ymd", l);
                dateFormatCommand.CommandText = "set dateformat ymd";
                dateFormatCommand.ExecuteNonQuery();
            }

            if (SqlLocalName != "")
            {
                m.Open();
                dateFormatCommand = new SqlCommand("set dateformat ymd", m);
                dateFormatCommand.CommandText = "set dateformat ymd";
                dateFormatCommand.ExecuteNonQuery();
            }

            Logger(AppPath, "Database table handling started");

            // Schema check phase. Each block below tests whether a table still has a row or column
            // that newer code needs, and drops the table on the servers when it does not. The
            // creation phase further down then rebuilds it in the current layout.
            Logger(AppPath, "################## ALTERATIONS STARTED #########################");
            string DatabaseServer;
            string DatabaseTable;
            // The old combined settings table for this device is dropped on main at every start.
            // It is also dropped on backup and local when their connection strings differ from
            // main, so a server listed under two names is not dropped twice.
            DatabaseServer = SqlMainName;
            DatabaseTable = "WorklistMPPSStorageHL7Settings_" + drvID;
            TableDrop(AppPath, DatabaseServer, DatabaseTable);
            if (SqlMainName != SqlBackupName)
            {
                DatabaseServer = SqlBackupName;
                DatabaseTable = "WorklistMPPSStorageHL7Settings_" + drvID;
                TableDrop(AppPath, DatabaseServer, DatabaseTable);
            }
            if (SqlMainName != SqlLocalName)
            {
                DatabaseServer = SqlLocalName;
                DatabaseTable = "WorklistMPPSStorageHL7Settings_" + drvID;
                TableDrop(AppPath, DatabaseServer, DatabaseTable);
            }

            DatabaseServer = SqlMainName;
            // A separate connection to main serves all schema checks and is closed at the end of
            // this phase.
            SqlConnection alteration = new SqlConnection(DatabaseServer);
            alteration.Open();
            DatabaseTable = "WorklistSortHL7";
            // The exists test lets one query report both facts. When the table is missing, the
            // batch returns no rows and Count stays -1; when it exists, its row count comes back,
            // which is 0 for an empty table. Count > -1 therefore means the table exists, whether
            // or not it has rows.
            SqlCommand cmdAlterations = new SqlCommand("if exists (SELECT * FROM dbo.sysobjects WHERE id = object_id(N'[dbo].[" + DatabaseTable + "]'))" + " SELECT COUNT(*) FROM " + DatabaseTable, alteration);
            SqlDataReader myReader = cmdAlterations.ExecuteReader();
            int Count = -1;
            while (myReader.Read())
            {
                Count = (int)myReader.GetValue(0);
            }
            myReader.Close();
            if (Count > -1)
            {
                Logger(AppPath, DatabaseTable + " table exists");
                // WorklistSortHL7 is checked by row, not by column: it is a list of tags, and the
                // seed data used to create it below contains a StudyInstanceUIDs row. A table
                // without that row was built from older seed data and is dropped on all servers.
                int intColumn = (int)(new SqlCommand("select COUNT(*) from WorklistSortHL7 where WorklistTag='StudyInstanceUIDs'", alteration).ExecuteScalar());
                if (intColumn == 0)
                {
                    Logger(AppPath, "StudyInstanceUIDs doesn't exist in " + DatabaseTable + " table - table must be dropped");
                    // The drop branches move DatabaseServer to backup and then local. That is why
                    // each following block first sets it back to SqlMainName.
                    TableDrop(AppPath, DatabaseServer, DatabaseTable);
                    if (SqlMainName != SqlBackupName)
                    {
                        DatabaseServer = SqlBackupName;
                        TableDrop(AppPath, DatabaseServer, DatabaseTable);
                    }
                    if (SqlMainName != SqlLocalName)
                    {
                        DatabaseServer = SqlLocalName;
                        TableDrop(AppPath, DatabaseServer, DatabaseTable);
                    }
                }
                else
                    Logger(AppPath, "StudyInstanceUIDs exists in " + DatabaseTable + " table");
            }
            else
                Logger(AppPath, DatabaseTable + " table doesn't exist");

            DatabaseServer = SqlMainName;
            DatabaseTable = "Worklist";
            string strColumn = "PlacerAppointmentID";
            cmdAlterations = new SqlCommand("if exists (SELECT * FROM dbo.sysobjects WHERE id = object_id(N'[dbo].[" + DatabaseTable + "]'))" + " SELECT COUNT(*) FROM " + DatabaseTable, alteration);
            myReader = cmdAlterations.ExecuteReader();
            Count = -1;
            while (myReader.Read())
            {
                Count = (int)myReader.GetValue(0);
            }
            myReader.Close();
            if (Count > -1)
            {
                Logger(AppPath, DatabaseTable + " table exists");
                // ExecuteScalar returns null when sys.columns has no row for the name, so a null
                // result means the column is missing. The creation phase gives Worklist a
                // PlacerAppointmentID column, so dropping a table without it makes the later
                // CREATE add it.
                string existingColumn = ((string)(new SqlCommand("select Name from sys.columns where Name = '" + strColumn + "' and Object_ID = Object_ID('" + DatabaseTable + "')", alteration).ExecuteScalar()));
                if (existingColumn == null)
                {
                    Logger(AppPath, strColumn + " column doesn't exist in " + DatabaseTable + " table - table must be dropped");
                    TableDrop(AppPath, DatabaseServer, DatabaseTable);
                    if (SqlMainName != SqlBackupName)
                    {
                        DatabaseServer = SqlBackupName;
                        TableDrop(AppPath, DatabaseServer, DatabaseTable);
                    }
                    if (SqlMainName != SqlLocalName)
                    {
                        DatabaseServer = SqlLocalName;
                        TableDrop(AppPath, DatabaseServer, DatabaseTable);
                    }
                }
                else
                    Logger(AppPath, strColumn + " exists in " + DatabaseTable + " table");
            }
            else
                Logger(AppPath, DatabaseTable + " table doesn't exist");

            DatabaseServer = SqlMainName;
            DatabaseTable = "WorklistPatientTemp";
            strColumn = "EMailBody";
            cmdAlterations = new SqlCommand("if exists (SELECT * FROM dbo.sysobjects WHERE id = object_id(N'[dbo].[" + DatabaseTable + "]'))" + " SELECT COUNT(*) FROM " + DatabaseTable, alteration);
            myReader = cmdAlterations.ExecuteReader();
            Count = -1;
            while (myReader.Read())
            {
                Count = (int)myReader.GetValue(0);
            }
            myReader.Close();
            if (Count > -1)
            {
                Logger(AppPath, DatabaseTable + " table exists");
                // EMailBody is one of the fixed columns the creation phase adds to
                // WorklistPatientTemp, and the retry loop below reads it. An older table without
                // it is therefore dropped and rebuilt.
                string existingColumn = ((string)(new SqlCommand("select Name from sys.columns where Name = '" + strColumn + "' and Object_ID = Object_ID('" + DatabaseTable + "')", alteration).ExecuteScalar()));
                if (existingColumn == null)
                {
                    Logger(AppPath, strColumn + " column doesn't exist in " + DatabaseTable + " table - table must be dropped");
                    TableDrop(AppPath, DatabaseServer, DatabaseTable);
                    if (SqlMainName != SqlBackupName)
                    {
                        DatabaseServer = SqlBackupName;
                        TableDrop(AppPath, DatabaseServer, DatabaseTable);
                    }
                    if (SqlMainName != SqlLocalName)
                    {
                        DatabaseServer = SqlLocalName;
                        TableDrop(AppPath, DatabaseServer, DatabaseTable);
                    }
                }
                else
                    Logger(AppPath, strColumn + " exists in " + DatabaseTable + " table");
            }
            else
                Logger(AppPath, DatabaseTable + " table doesn't exist");

            DatabaseServer = SqlMainName;
            DatabaseTable = "WorklistVisualSettings_" + drvID;
            strColumn = "StudyInstanceUIDs";
            // WorklistVisualSettings gets one column per WorklistSortHL7 tag, so a
            // StudyInstanceUIDs column shows the table was built from the current tag list.
            cmdAlterations = new SqlCommand("if exists (SELECT * FROM dbo.sysobjects WHERE id = object_id(N'[dbo].[" + DatabaseTable + "]'))" + " SELECT COUNT(*) FROM " + DatabaseTable, alteration);
            myReader = cmdAlterations.ExecuteReader();
            Count = -1;
            while (myReader.Read())
            {
                Count = (int)myReader.GetValue(0);
            }
            myReader.Close();
            if (Count > -1)
            {
                Logger(AppPath, DatabaseTable + " table exists");
                string existingColumn = ((string)(new SqlCommand("select Name from sys.columns where Name = '" + strColumn + "' and Object_ID = Object_ID('" + DatabaseTable + "')", alteration).ExecuteScalar()));
                if (existingColumn == null)
                {
                    Logger(AppPath, strColumn + " column doesn't exist in " + DatabaseTable + " table - table must be dropped");
                    TableDrop(AppPath, DatabaseServer, DatabaseTable);
                    if (SqlMainName != SqlBackupName)
                    {
                        DatabaseServer = SqlBackupName;
                        TableDrop(AppPath, DatabaseServer, DatabaseTable);
                    }
                    if (SqlMainName != SqlLocalName)
                    {
                        DatabaseServer = SqlLocalName;
                        TableDrop(AppPath, DatabaseServer, DatabaseTable);
                    }
                }
                else
                    Logger(AppPath, strColumn + " exists in " + DatabaseTable + " table");
            }
            else
                Logger(AppPath, DatabaseTable + " table doesn't exist");
            Logger(AppPath, " ");

            DatabaseServer = SqlMainName;
            // A settings table without HIS_HL7OutSendingApplication is dropped. When it is
            // recreated, it starts from the seed row with NumberOfStations '0', so station
            // registration takes the first-station path and adds the station columns again.
            DatabaseTable = "WorklistDICOMSettings_" + drvID;
            strColumn = "HIS_HL7OutSendingApplication";
            cmdAlterations = new SqlCommand("if exists (SELECT * FROM dbo.sysobjects WHERE id = object_id(N'[dbo].[" + DatabaseTable + "]'))" + " SELECT COUNT(*) FROM " + DatabaseTable, alteration);
            myReader = cmdAlterations.ExecuteReader();
            Count = -1;
            while (myReader.Read())
            {
                Count = (int)myReader.GetValue(0);
            }
            myReader.Close();
            if (Count > -1)
            {
                Logger(AppPath, DatabaseTable + " table exists");
                string existingColumn = ((string)(new SqlCommand("select Name from sys.columns where Name = '" + strColumn + "' and Object_ID = Object_ID('" + DatabaseTable + "')", alteration).ExecuteScalar()));
                if (existingColumn == null)
                {
                    Logger(AppPath, strColumn + " column doesn't exist in " + DatabaseTable + " table - table must be dropped");
                    TableDrop(AppPath, DatabaseServer, DatabaseTable);
                    if (SqlMainName != SqlBackupName)
                    {
                        DatabaseServer = SqlBackupName;
                        TableDrop(AppPath, DatabaseServer, DatabaseTable);
                    }
                    if (SqlMainName != SqlLocalName)
                    {
                        DatabaseServer = SqlLocalName;
                        TableDrop(AppPath, DatabaseServer, DatabaseTable);
                    }
                }
                else
                    Logger(AppPath, strColumn + " exists in " + DatabaseTable + " table");
            }
            else
                Logger(AppPath, DatabaseTable + " table doesn't exist");

            alteration.Close();
            Logger(AppPath, "################## ALTERATIONS FINISHED #########################");

            string DatabaseLines;
            string DatabasePermissions;
            // Creation phase, run only when this station uses the main server. Each table is built
            // on main and then passed to TableCopy with main first and backup or local second.
            // Stations on another server skip this phase, yet they later read the settings and
            // patient tables from their own server.
            if (SqlUseName == SqlMainName)
            {

                DatabaseServer = "";
                DatabaseTable = "";
                DatabaseLines = "";
                DatabasePermissions = "";

                // Creation on main is skipped when SqlMainName is empty, but the TableCopy calls
                // after each block are made either way.
                if (SqlMainName != "")
                {
                    DatabaseServer = SqlMainName;
                    DatabaseTable = "WorklistSort";
                    // WorklistSort describes the worklist query: the query key, the tag that
                    // becomes a column name, its SQL type, a length code, a display name, a sort
                    // index and a display width. The length code is two letters followed by
                    // digits. The table builders below drop the first two characters, so SH17
                    // becomes a width of 17.
                    DatabaseLines = "CREATE TABLE [dbo].[" + DatabaseTable + "] (ID " +
                                " int identity not null, WorklistQuery Varchar (64) not null, WorklistTag Varchar (64) not null, WorklistType Varchar (64) null, WorklistLength Varchar (6) null, WorklistTagName Varchar (64) not null, WorklistTagIndex int not null, WorklistTagLengthInMWL Varchar (5) " +
                                "PRIMARY KEY CLUSTERED ([ID] ASC) WITH (PAD_INDEX  = OFF, STATISTICS_NORECOMPUTE  = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS  = ON, ALLOW_PAGE_LOCKS  = ON) ON [PRIMARY]) ON [PRIMARY] SET ANSI_PADDING OFF";
                    // Each query key is -k followed by a DICOM attribute name or a sequence path
                    // such as 0040,0100[0].Modality. Each length code starts with the DICOM value
                    // representation of the attribute, such as PN for a person name or DA for a
                    // date. WorklistTagIndex runs from 1 to 21 and sets the column order of the
                    // tables generated from this list.
                    DatabasePermissions = "INSERT INTO " + DatabaseTable + " (WorklistQuery,WorklistTag,WorklistType,WorklistLength,WorklistTagName, WorklistTagIndex, WorklistTagLengthInMWL) VALUES " +
                        "('-k AccessionNumber','AccessionNumber', 'Varchar','SH17','Accession #', '1', '80'),('-k PatientName','PatientName', 'Varchar','PN65', 'Patient Name','2','220'),('-k PatientID','PatientID', 'Varchar','LO65', 'Patient ID','3','110'),('-k PatientBirthDate','PatientBirthDate'," +
                        "'Varchar' ,'DA9','Birth Date','4','80'),('-k PatientSex','PatientSex', 'Varchar','CS17','Sex','5','60'),('-k 0040,0100[0].ScheduledProcedureStepStartDate','ScheduledProcedureStepStartDate','Varchar', 'DA9','Study Date', '6','80'),('-k " +
                        "0040,0100[0].ScheduledProcedureStepStartTime','ScheduledProcedureStepStartTime','Varchar', 'TM17','Study Time', '7','80'),('-k 0040,0100[0].Modality','Modality','Varchar','SH17','Modality','8','65'),('-k ReferringPhysicianName'," +
                        "'ReferringPhysicianName', 'Varchar','PN65', 'Referring Physician','9','200'),('-k PatientSize','PatientSize', 'Varchar','DS17','Height', '10','50'),('-k PatientWeight','PatientWeight', 'Varchar','DS17','Weight','11','50')," +
                        "('-k PatientAddress','PatientAddress', 'Varchar','PN65','Address','12','300'),('-k 0040,0100[0].ScheduledStationAETitle','ScheduledStationAETitle', 'Varchar','AE17', 'Scheduled Station AETitle', '13','140'),('-k StudyInstanceUID'," +
                        "'StudyInstanceUID', 'Varchar','UI65', 'Study Instance UID','14','400'),('-k 0040,0100[0].RequestedProcedureID','RequestedProcedureID', 'Varchar','SH17','Requested Procedure ID','15','140'),('-k IssuerOfPatientID','IssuerOfPatientID'," +
                        " 'Varchar','LO65','Issuer of Patient ID', '16','110'),('-k OtherPatientIDs','OtherPatientIDs', 'Varchar','LO65','Other Patient IDs','17','100'),('-k RequestingPhysician','RequestingPhysician', 'Varchar','PN65','Requesting Physician','18','200')," +
                        "('-k 0040,0100[0].ScheduledProcedureStepID','ScheduledProcedureStepID', 'Varchar','SH17','Scheduled Procedure Step ID','19','160'),('-k 0040,0100[0].ScheduledProcedureStepDescription','ScheduledProcedureStepDescription', 'Varchar','LO65','Scheduled Procedure Step Description','20','200'),('-k 0040,0100[0].ScheduledProtocolCodeSequence','ScheduledProtocolCodeSequence', 'Varchar','SH17','Scheduled Protocol Code Sequence','21','200')";
                    // A true result from TableCreation drops Worklist, WorklistPatientTemp and
                    // WorklistVisualSettings on main, because their columns are generated from the
                    // sort tables. They are then rebuilt below from the new tag list.
                    if (TableCreation(AppPath, DatabaseServer, DatabaseTable, DatabaseLines, DatabasePermissions) == true)
                    {
                        DatabaseTable = "Worklist";
                        TableDrop(AppPath, DatabaseServer, DatabaseTable);
                        DatabaseTable = "WorklistPatientTemp";
                        TableDrop(AppPath, DatabaseServer, DatabaseTable);
                        DatabaseTable = "WorklistVisualSettings_" + drvID;
                        TableDrop(AppPath, DatabaseServer, DatabaseTable);
                    }
                }

                DatabaseTable = "WorklistSort";
                // TableCopy is called for WorklistSort whether or not main changed in this start.
                TableCopy(AppPath, SqlMainName, SqlBackupName, DatabaseTable);
                TableCopy(AppPath, SqlMainName, SqlLocalName, DatabaseTable);


                if (SqlMainName != "")
                {
                    DatabaseServer = SqlMainName;
                    DatabaseTable = "WorklistSortHL7";
                    // WorklistSortHL7 has the same layout as WorklistSort, except that query, tag,
                    // type, length and name may be NULL. Its seed rows have an empty query and use
                    // tags named after the patient fields.
                    DatabaseLines = "CREATE TABLE [dbo].[" + DatabaseTable + "] (ID " +
                                " int identity not null, WorklistQuery Varchar (64) null, WorklistTag Varchar (64) null, WorklistType Varchar (64) null, WorklistLength Varchar (6) null, WorklistTagName Varchar (64) null, WorklistTagIndex int not null, WorklistTagLengthInMWL Varchar (5) " +
                                "PRIMARY KEY CLUSTERED ([ID] ASC) WITH (PAD_INDEX  = OFF, STATISTICS_NORECOMPUTE  = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS  = ON, ALLOW_PAGE_LOCKS  = ON) ON [PRIMARY]) ON [PRIMARY] SET ANSI_PADDING OFF";

                    // Length codes here start with LO, DA or TM followed by the width, so LO1000
                    // gives a Varchar (1000) column in the generated tables. The StudyInstanceUIDs
                    // row is the one the schema check above looks for.
                    DatabasePermissions = "INSERT INTO " + DatabaseTable + " (WorklistQuery, WorklistTag, WorklistType, WorklistLength, WorklistTagName, WorklistTagIndex, WorklistTagLengthInMWL) VALUES " +
                        "('','HISID', 'Varchar','LO35','HIS ID', '1', '80'),('','CardID', 'Varchar','LO35', 'Card ID','2','85'),('','FullName', 'Varchar','PN65', 'Patient Name','3','220'),('','Sex', 'Varchar','LO1','Sex','4','60'),('','DOBs','Varchar', 'DA9','DOB', '5','80'),('','Weight','Varchar', 'LO4','Weight', '6','80')," +
                        "('','Height','Varchar', 'LO4','Height', '7','80'),('','Pacemakers','Varchar', 'LO10','Pacemaker', '8','80'),('','Tel','Varchar' ,'LO30','Tel','9','80'),('','Address','Varchar', 'LO100','Address', '10','200'),('','PatientFrom','Varchar', 'LO30','Patient From', '11','80'),('','ClinicalDiagnosis','Varchar', 'LO300','Symptom', '12','200'),('','Medication','Varchar', 'LO1000','Comments', '13','200')," +
                        "('','OutPatientID','Varchar', 'LO35','Out-Patient ID', '14','80'),('','HospitalizedID','Varchar', 'LO35','Hospitalized ID', '15','80'),('','AreaID','Varchar','LO35','Area ID','16','65'),('','RoomID','Varchar','LO10','Room No.','17','65'),('','BedID','Varchar','LO10','Bed ID','18','65'),('','SecurityID','Varchar','LO25','Security ID','19','65'),('','MedID','Varchar','LO25','Medication ID','20','65')," +
                        "('','MainID','Varchar','LO35','Patient ID','21','65'),('','ApplyDep','Varchar','LO20','Refer MD','22','65'),('','ApplyDoctor','Varchar','LO45','Order MD','23','65'),('','Patient_Custom_Item1','Varchar','LO100','Custom Item 1','24','200'),('','Patient_Custom_Item2','Varchar','LO100','Custom Item 2','25','200'),('','Patient_Custom_Item3','Varchar','LO100','Custom Item 3','26','200'),('','Patient_Custom_Item4','Varchar','LO100','Custom Item 4','27','200'),('','Indication','Varchar','LO80','Indication','28','200'),('','ScheduledExamDate','Varchar','DA10','Scheduled Date','28','200'),('','ScheduledExamTime','Varchar','TM10','Scheduled Time','29','200'),('','ScheduledExamStation','Varchar','LO16','Scheduled Station','30','200'),('','MessageNumber','Varchar','LO64','Message Number','31','200'),('','StudyInstanceUIDs','Varchar','LO64','StudyInstanceUID','32','200')";
                    // Same rule as for WorklistSort: a rebuilt tag list forces the tables
                    // generated from it to be recreated.
                    if (TableCreation(AppPath, DatabaseServer, DatabaseTable, DatabaseLines, DatabasePermissions) == true)
                    {
                        DatabaseTable = "Worklist";
                        TableDrop(AppPath, DatabaseServer, DatabaseTable);
                        DatabaseTable = "WorklistPatientTemp";
                        TableDrop(AppPath, DatabaseServer, DatabaseTable);
                        DatabaseTable = "WorklistVisualSettings_" + drvID;
                        TableDrop(AppPath, DatabaseServer, DatabaseTable);
                    }
                }

                DatabaseTable = "WorklistSortHL7";
                TableCopy(AppPath, SqlMainName, SqlBackupName, DatabaseTable);
                TableCopy(AppPath, SqlMainName, SqlLocalName, DatabaseTable);

                DatabaseTable = "WorklistEMailListing";
                DatabaseServer = SqlMainName;
                // Holds pairs of an entity and an e-mail address and is created without seed rows.
                // Unlike the other tables, it is not behind the empty-main test and is not passed
                // to TableCopy.
                DatabaseLines = "CREATE TABLE [dbo].[WorklistEMailListing] (ID" +
                                " int identity not null, Entity Varchar (64) not null, E_Mail Varchar (64) not null " +
                                "PRIMARY KEY CLUSTERED ([ID] ASC) WITH (PAD_INDEX  = OFF, STATISTICS_NORECOMPUTE  = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS  = ON, ALLOW_PAGE_LOCKS  = ON) ON [PRIMARY]) ON [PRIMARY] SET ANSI_PADDING OFF";
                DatabasePermissions = "";
                TableCreation(AppPath, DatabaseServer, DatabaseTable, DatabaseLines, DatabasePermissions);

                // WorklistVisualSettings gets one row with two columns per WorklistSortHL7 tag,
                // each set to 'None': the tag itself as Varchar (100) and the tag prefixed with
                // HL7 as Varchar (50). The tag list is read twice so that all plain columns come
                // first and all HL7 columns after them.
                DatabaseTable = "WorklistVisualSettings_" + drvID;
                if (SqlMainName != "")
                {
                    strColumn = "";
                    string strVarchar = "";
                    string strLength = "";

                    DatabaseLines = "CREATE TABLE " + DatabaseTable + " ([ID]" +
                                " int identity not null, ";

                    DatabasePermissions = "INSERT INTO " + DatabaseTable + "(";
                    string DatabaseValues = " VALUES (";

                    // Worked example: tags HISID and CardID give [HISID] Varchar (100) , [CardID]
                    // Varchar (100) , [HL7HISID] Varchar (50) , [HL7CardID] Varchar (50) , and the
                    // insert lists HISID,CardID,HL7HISID,HL7CardID with four 'None' values.
                    SqlCommand tagCommand = new SqlCommand("SELECT [WorklistTag], [WorklistType], [WorklistLength] FROM WorklistSortHL7 WHERE WorklistTagIndex IS NOT NULL ORDER BY WorklistTagIndex ASC", k);
                    myReader = tagCommand.ExecuteReader();
                    while (myReader.Read())
                    {
                        strColumn = string.Format("{0}", myReader["WorklistTag"]);
                        strVarchar = "Varchar";
                        strLength = "100";
                        DatabaseLines = DatabaseLines + " [" + strColumn + "] " + strVarchar + " (" + strLength + ") ,";
                        DatabasePermissions = DatabasePermissions + strColumn + ",";
                        DatabaseValues = DatabaseValues + "'None',";
                    }
                    myReader.Close();

                    tagCommand = new SqlCommand("SELECT [WorklistTag], [WorklistType], [WorklistLength] FROM WorklistSortHL7 WHERE WorklistTagIndex IS NOT NULL ORDER BY WorklistTagIndex ASC", k);
                    myReader = tagCommand.ExecuteReader();
                    while (myReader.Read())
                    {
                        strColumn = string.Format("{0}", myReader["WorklistTag"]);
                        strColumn = "HL7" + strColumn;
                        strVarchar = "Varchar";
                        strLength = "50";
                        DatabaseLines = DatabaseLines + " [" + strColumn + "] " + strVarchar + " (" + strLength + ") ,";
                        DatabasePermissions = DatabasePermissions + strColumn + ",";
                        DatabaseValues = DatabaseValues + "'None',";
                    }
                    myReader.Close();

                    // Each loop leaves a trailing comma. Substring(0, Length - 1) cuts it from the
                    // column list and from the value list before both are closed with a
                    // parenthesis.
                    DatabasePermissions = DatabasePermissions.Substring(0, DatabasePermissions.Length - 1) + ") " +
                                          DatabaseValues.Substring(0, DatabaseValues.Length - 1) + ")";

                    DatabaseServer = SqlMainName;
                    // DatabaseLines still ends in a comma here, which lets the primary key follow
                    // as a table constraint.
                    DatabaseLines = DatabaseLines + " PRIMARY KEY CLUSTERED ([ID] ASC) WITH (PAD_INDEX  = OFF, STATISTICS_NORECOMPUTE  = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS  = ON, ALLOW_PAGE_LOCKS  = ON) ON [PRIMARY]) ON [PRIMARY] SET ANSI_PADDING OFF";

                    TableCreation(AppPath, DatabaseServer, DatabaseTable, DatabaseLines, DatabasePermissions);

                    // Fills row 1 with the source of each tag. Plain columns name a DICOM
                    // attribute, for example FullName from PatientName; HL7 columns name a message
                    // field, for example HL7FullName from PID_5, the fifth field of the PID
                    // segment. This runs on main at every start on this path, so hand edits to
                    // these columns are reset.
                    DatabasePermissions = "UPDATE [dbo].[" + DatabaseTable + "] SET [FullName]='PatientName', [DOBs]='PatientBirthDate', [Sex]='PatientSex', [Height]='PatientSize', [Weight]='PatientWeight', [Address]='PatientAddress', [MainID]='PatientID', " +
                            " [ScheduledExamDate]='ScheduledProcedureStepStartDate', [ScheduledExamTime]='ScheduledProcedureStepStartTime', [ScheduledExamStation]='ScheduledStationAETitle', " +
                            " [StudyInstanceUIDs]='StudyInstanceUID', [HL7FullName] = 'PID_5', [HL7Sex]='PID_8', [HL7DOBs]='PID_7', [HL7Address]='PID_11', [HL7MainID]='PID_3', [HL7MessageNumber]='MSH_10' WHERE [ID]='1'";
                    SqlCommand mappingCommand = new SqlCommand(DatabasePermissions, k);
                    mappingCommand.ExecuteScalar();
                }

                // TableCopy is called for this table whether or not it was rebuilt.
                TableCopy(AppPath, SqlMainName, SqlBackupName, DatabaseTable);
                TableCopy(AppPath, SqlMainName, SqlLocalName, DatabaseTable);

                DatabaseTable = "Worklist";
                if (SqlMainName != "")
                {
                    string strColumnName = "";
                    string strType = "";
                    string strLength = "";

                    // Worlist columns are built in this order: drvID and WorklistValidity, then
                    // one per WorklistSort row with a query key, then one per WorklistSortHL7 row
                    // with an index, then the two appointment IDs. Worked example: the row
                    // AccessionNumber, Varchar, SH17 adds [AccessionNumber] Varchar (17) ,.
                    DatabaseLines = "CREATE TABLE Worklist ([ID]" +
                                " int identity not null, drvID Varchar (10), WorklistValidity DateTime, ";

                    SqlCommand readComm = new SqlCommand("SELECT [WorklistTag], [WorklistType], [WorklistLength] FROM WorklistSort WHERE WorklistQuery IS NOT NULL ORDER BY WorklistTagIndex ASC", k);
                    SqlDataReader readCommReader = readComm.ExecuteReader();
                    // No seed statement is passed, so the worklist is created empty.
                    DatabasePermissions = "";

                    while (readCommReader.Read())
                    {
                        strColumnName = string.Format("{0}", readCommReader["WorklistTag"]);
                        strType = string.Format("{0}", readCommReader["WorklistType"]);
                        // Every row needs a length code of at least two characters. A NULL formats
                        // as an empty string, and Substring(2) on it throws.
                        strLength = string.Format("{0}", readCommReader["WorklistLength"]).Substring(2);
                        DatabaseLines = DatabaseLines + " [" + strColumnName + "] " + strType + " (" + strLength + ") ,";
                    }
                    readCommReader.Close();

                    readComm = new SqlCommand("SELECT [WorklistTag], [WorklistType], [WorklistLength] FROM WorklistSortHL7 WHERE WorklistTagIndex IS NOT NULL ORDER BY WorklistTagIndex ASC", k);
                    readCommReader = readComm.ExecuteReader();
                    DatabasePermissions = "";

                    while (readCommReader.Read())
                    {
                        strColumnName = string.Format("{0}", readCommReader["WorklistTag"]);
                        strType = string.Format("{0}", readCommReader["WorklistType"]);
                        strLength = string.Format("{0}", readCommReader["WorklistLength"]).Substring(2);
                        DatabaseLines = DatabaseLines + " [" + strColumnName + "] " + strType + " (" + strLength + ") ,";
                    }
                    readCommReader.Close();

                    DatabaseServer = SqlMainName;
                    DatabaseLines = DatabaseLines + " PlacerAppointmentID varchar (50), FillerAppointmentID varchar (50) " +
                    "PRIMARY KEY CLUSTERED ([ID] ASC) WITH (PAD_INDEX  = OFF, STATISTICS_NORECOMPUTE  = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS  = ON, ALLOW_PAGE_LOCKS  = ON) ON [PRIMARY]) ON [PRIMARY] SET ANSI_PADDING OFF";
                    TableCreation(AppPath, DatabaseServer, DatabaseTable, DatabaseLines, DatabasePermissions);
                }

                TableCopy(AppPath, SqlMainName, SqlBackupName, DatabaseTable);
                TableCopy(AppPath, SqlMainName, SqlLocalName, DatabaseTable);

                Logger(AppPath, " wqe");
                DatabaseTable = "WorklistPatientTemp";
                Logger(AppPath, "DatabaseTable=" + DatabaseTable);
                if (SqlMainName != "")
                {
                    string strColumnName = "";
                    string strType = "";
                    string strLength = "";

                    // WorklistPatientTemp repeats the generated worklist columns and adds Deleted
                    // plus fixed columns for the recording: name parts, UIDs, MPPS step status and
                    // times, the five sent flags and the e-mail fields. The retry loop and the
                    // age-based delete below work on these flag and status columns.
                    DatabaseLines = "CREATE TABLE " +DatabaseTable+" ([ID]" +
                                " int identity not null, drvID Varchar (10), WorklistValidity DateTime, Deleted bit, ";

                    SqlCommand readComm = new SqlCommand("SELECT [WorklistTag], [WorklistType], [WorklistLength] FROM WorklistSort WHERE WorklistQuery IS NOT NULL ORDER BY WorklistTagIndex ASC", k);
                    SqlDataReader readCommReader = readComm.ExecuteReader();
                    DatabasePermissions = "";

                    while (readCommReader.Read())
                    {
                        strColumnName = string.Format("{0}", readCommReader["WorklistTag"]);
                        strType = string.Format("{0}", readCommReader["WorklistType"]);
                        strLength = string.Format("{0}", readCommReader["WorklistLength"]).Substring(2);
                        DatabaseLines = DatabaseLines + " [" + strColumnName + "] " + strType + " (" + strLength + ") ,";
                    }
                    readCommReader.Close();

                    readComm = new SqlCommand("SELECT [WorklistTag], [WorklistType], [WorklistLength] FROM WorklistSortHL7 WHERE WorklistTagIndex IS NOT NULL ORDER BY WorklistTagIndex ASC", k);
                    readCommReader = readComm.ExecuteReader();
                    DatabasePermissions = "";

                    while (readCommReader.Read())
                    {
                        strColumnName = string.Format("{0}", readCommReader["WorklistTag"]);
                        strType = string.Format("{0}", readCommReader["WorklistType"]);
                        strLength = string.Format("{0}", readCommReader["WorklistLength"]).Substring(2);
                        DatabaseLines = DatabaseLines + " [" + strColumnName + "] " + strType + " (" + strLength + ") ,";
                    }
                    readCommReader.Close();

                    DatabaseServer = SqlMainName;
                    DatabaseLines = DatabaseLines + "[ScanDateTime] [datetime] NULL, [LastName] [varchar] (21) NULL, [FirstName] [varchar] (64) NULL, " +
                                                    "[MidName] [varchar] (21) NULL, [UniqueID] [varchar](35), [UniqueHISID] [varchar](64) NULL, " +
                                                    "[DOB] [datetime], [DOBEnable] bit, [Pacemaker] [bit], PerformedProcedureStepStartDate VARCHAR(20), PerformedProcedureStepEndDate VARCHAR(20), PerformedProcedureStepStartTime VARCHAR(20), " +
                                                    "PerformedProcedureStepEndTime VARCHAR(20), PerformedProcedureStepStatus VARCHAR(20), PerformedStationAET Varchar (20), " +
                                                    "SeriesInstanceUID Varchar (64), SOPInstanceUID Varchar (64), MPPS_InProgressSent bit, MPPS_CancelCompletedSent bit, STR_Sent bit, HL7_Sent bit, EMail_Sent bit, " +
                                                    "EMailAddress Varchar (200), EMailBody Varchar (1000), EMailSubject Varchar (200) " +
                                                    " NULL PRIMARY KEY CLUSTERED ([ID] ASC) WITH (PAD_INDEX  = OFF, STATISTICS_NORECOMPUTE  = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS  = ON, ALLOW_PAGE_LOCKS  = ON) ON [PRIMARY]) ON [PRIMARY] SET ANSI_PADDING OFF";
                    TableCreation(AppPath, DatabaseServer, DatabaseTable, DatabaseLines, DatabasePermissions);

                    // Here TableCopy runs only inside the non-empty-main test, unlike the calls
                    // after the other tables.
                    TableCopy(AppPath, SqlMainName, SqlBackupName, DatabaseTable);
                    TableCopy(AppPath, SqlMainName, SqlLocalName, DatabaseTable);
                }

                DatabaseTable = "WorklistDICOMSettings_" + drvID;
                Logger(AppPath, "DatabaseTable=" + DatabaseTable);
                if (SqlMainName != "")
                {
                    DatabaseServer = SqlMainName;
                    // One-row settings table per device. It holds the worklist, MPPS, storage and
                    // storage-commit endpoints, ECG DICOM options, station and licence counters,
                    // e-mail and HL7 output settings and the per-output failure flags. Per-station
                    // columns are added later by ALTER TABLE during station registration.
                    DatabaseLines = "CREATE TABLE dbo.WorklistDICOMSettings_" + drvID + " ([ID]" +
                                " int identity not null, DB_Version int, MWL_CallingAET varchar (16), MWL_CalledAET varchar (16), MWL_IPAddress varchar (64), MWL_Port varchar (30), MWL_Modality varchar (10), MWL_WorklistValidity int, " +
                                "MWL_DateTimeRange bit, MWL_UseScheduledStationAET bit, " +
                                "MPPS_CallingAET varchar (16), MPPS_CalledAET varchar (16), MPPS_IPAddress varchar (64), MPPS_Port varchar (30), " +
                                "STR_CallingAET varchar (16), STR_CalledAET varchar (16), STR_IPAddress varchar (64), STR_Port varchar (30), " +
                                "STRCommit_CallingAET varchar (16), STRCommit_CalledAET varchar (16), STRCommit_IPAddress varchar (64), STRCommit_Port varchar (30), DICOM_OID varchar (64), DICOM_ECG_Gain varchar (6), " +
                                "DICOM_ECG_Correction varchar (6), DICOM_ECG_Annotations varchar (10), DICOM_ECG_Encoding varchar (50), DICOM_ECG_Output_Compensation int, " +
                                "NumberOfStations Varchar (4), UsedLicenses int, " +
                                "HIS_EMail Varchar (100), HIS_EMailFormat int, HIS_EMailMessage Varchar (1000), HIS_EMailPassword Varchar (1000), HIS_EMailSentFailure bit, HIS_InitialEMailSentSuccessful bit, HIS_EMailSMTPClient varchar (100), HIS_EMailSMTPPort varchar (10),  HIS_EMailSSL bit, HIS_EMailSubject varchar (100), HIS_EMailUserName varchar (100), " +
                                "HIS_HL7OutIPAddress varchar (30), HIS_HL7OutMessageType varchar (30), HIS_HL7OutPort varchar (10), HIS_HL7OutSendingApplication varchar (30), HIS_HL7OutSendingFacility varchar (30), HIS_HL7OutReceivingApplication varchar (30), HIS_HL7OutReceivingFacility varchar (30), HIS_HL7OutSentFailure bit, " +
                                "HIS_LicenseTimedOut int, HIS_MPPSSentFailure bit, HIS_STRSentFailure bit)";
                    // The seed row holds descriptive placeholder texts for the endpoints,
                    // NumberOfStations '0' and UsedLicenses 0, so the first start registers
                    // station 1. The HL7 sending and receiving application and facility columns
                    // are not in the column list, so they start NULL.
                    DatabasePermissions = "INSERT [dbo].[WorklistDICOMSettings_" + drvID + "] ([DB_Version], [MWL_CallingAET], [MWL_CalledAET], [MWL_IPAddress], [MWL_Port], [MWL_Modality], [MWL_WorklistValidity], [MWL_DateTimeRange], [MWL_UseScheduledStationAET], [MPPS_CallingAET], [MPPS_CalledAET], [MPPS_IPAddress], [MPPS_Port], [STR_CallingAET], [STR_CalledAET], [STR_IPAddress], [STR_Port], [STRCommit_CallingAET], [STRCommit_CalledAET], [STRCommit_IPAddress], [STRCommit_Port], [DICOM_OID], [DICOM_ECG_Gain], [DICOM_ECG_Correction], [DICOM_ECG_Annotations], [DICOM_ECG_Encoding], [DICOM_ECG_Output_Compensation], [NumberOfStations], [UsedLicenses], " +
                                    "[HIS_EMail], [HIS_EMailFormat], [HIS_EMailMessage], [HIS_EMailPassword], [HIS_EMailSentFailure], [HIS_InitialEMailSentSuccessful], [HIS_EMailSMTPClient], [HIS_EMailSMTPPort], [HIS_EMailSSL], [HIS_EMailSubject], [HIS_EMailUserName], [HIS_HL7OutIPAddress], [HIS_HL7OutMessageType], [HIS_HL7OutPort], [HIS_HL7OutSentFailure], " +
                                    "[HIS_LicenseTimedOut], [HIS_MPPSSentFailure], [HIS_STRSentFailure]) VALUES(1, N'MWL Calling AET', N'MWL Called AET', N'MWL IP Address', N'MWL Port', N'ECG', 8, 1, 0, N'MPPS Calling AET', N'MPPS Called AET', N'MPPS IP Address', N'MPPS Port', N'STR Calling AET', N'STR Called AET', N'STR IP Address', N'STR Port', N'STRC Calling AET', N'STRC Called AET', N'STRC IP Address', N'STRC Port', '2.16.840.1.123456.','1.0','1.0','SCP-ECG','Western European (ISO-8859-1)', 100, '0', 0, " +
                                     "N'', 0, N'', N'', 0, 0, N'', N'', 0, N'', N'', N'', N'', N'', 0, 133, 0, 0)";
                    TableCreation(AppPath, DatabaseServer, DatabaseTable, DatabaseLines, DatabasePermissions);
                }

                TableCopy(AppPath, SqlMainName, SqlBackupName, DatabaseTable);
                TableCopy(AppPath, SqlMainName, SqlLocalName, DatabaseTable);

                DatabaseTable = "WorklistHL7Settings";
                if (SqlMainName != "")
                {
                    DatabaseServer = SqlMainName;
                    // HL7 output settings table, created without seed rows.
                    DatabaseLines = "CREATE TABLE [DBO].[WorklistHL7Settings]([ID] " +
                                "[int] IDENTITY(1,1) NOT NULL, HIS_HL7OutPAddress varchar (30), HIS_HL7OutPort varchar (10), HIS_HL7OutMessageType varchar (30), HIS_HL7OutSendingApplication varchar (30), HIS_HL7OutSendingFacility varchar (30), HIS_HL7OutReceivingApplication varchar (30), HIS_HL7OutReceivingFacility varchar (30)," +
                                " PRIMARY KEY CLUSTERED ([ID] ASC) WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ON [PRIMARY]) ON [PRIMARY]";
                    DatabasePermissions = "";
                    TableCreation(AppPath, DatabaseServer, DatabaseTable, DatabaseLines, DatabasePermissions);
                }

                TableCopy(AppPath, SqlMainName, SqlBackupName, DatabaseTable);
                TableCopy(AppPath, SqlMainName, SqlLocalName, DatabaseTable);


                DatabaseTable = "WorklistResults";
                if (SqlMainName != "")
                {
                    DatabaseServer = SqlMainName;
                    // Results table keyed by UniqueID. Each row holds the accession number, study
                    // UID and patient IDs, plus the report file in an image column.
                    DatabaseLines = "CREATE TABLE dbo." + DatabaseTable + " ([ID]" +
                                " int identity not null, [PatientNumber] int, [UniqueID] [varchar](50) NOT NULL, [ScanDateTime] [datetime] NULL, [AccessionNumber] [varchar](17) NULL, " +
                                "[StudyInstanceUID] [varchar](65) NULL, [HISID][varchar](35) NULL, [CardID] [varchar] (35) NULL, [UniqueHISID] [varchar](35) NULL, [ReportFile] [image] NULL, " +
                                "PRIMARY KEY CLUSTERED ([ID] ASC) WITH (PAD_INDEX  = OFF, STATISTICS_NORECOMPUTE  = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS  = ON, ALLOW_PAGE_LOCKS  = ON) ON [PRIMARY]) ON [PRIMARY] SET ANSI_PADDING OFF";
                    DatabasePermissions = "";
                    TableCreation(AppPath, DatabaseServer, DatabaseTable, DatabaseLines, DatabasePermissions);
                }

                TableCopy(AppPath, SqlMainName, SqlBackupName, DatabaseTable);
                TableCopy(AppPath, SqlMainName, SqlLocalName, DatabaseTable);

                DatabaseTable = "WorklistLicensing";
                if (SqlMainName != "")
                {
                    // Uses the same exists-and-count query as the schema checks: Count2 stays -1
                    // only when WorklistLicensing is missing. An existing table, even an empty
                    // one, is left untouched and keeps its licences. When missing, the table is
                    // created here directly on the main connection rather than through
                    // TableCreation.
                    SqlCommand LicenseUpdate = new SqlCommand("if exists (select * from dbo.sysobjects where id = object_id(N'[dbo].[WorklistLicensing]'))" + " SELECT count(*) FROM WorklistLicensing", k);
                    SqlDataReader myReader2 = LicenseUpdate.ExecuteReader();
                    int Count2 = -1;
                    while (myReader2.Read())
                    {
                        Count2 = (int)myReader2.GetValue(0);
                    }
                    myReader2.Close();
                    if (Count2 == -1)
                    {
                        // Each device licence starts as 3_ followed by the yyyyMMdd form of the
                        // date 30 days from now. The decryption below splits such a string at the
                        // underscore.
                        DateTime time = new DateTime();
                        time = DateTime.Now;
                        time = time.AddDays(30);
                        string strABP_Licenses = "3_" + time.ToString("yyyyMMdd");
                        string strHolter_Licenses = "3_" + time.ToString("yyyyMMdd");
                        string strResting_Licenses = "3_" + time.ToString("yyyyMMdd");
                        string strStress_Licenses = "3_" + time.ToString("yyyyMMdd");

                        DatabaseServer = SqlMainName;
                        DatabaseLines = "CREATE TABLE dbo.WorklistLicensing ([ID]"+ 
                                        " int identity not null, HospitalName Varchar (1000) null, Unique_Identifier Varchar (1000) null, ABP_Licenses Varchar (1000), Holter_Licenses Varchar (1000), Resting_Licenses Varchar (1000), Stress_Licenses Varchar (1000) " +
                                        " PRIMARY KEY CLUSTERED ([ID] ASC) WITH (PAD_INDEX  = OFF, STATISTICS_NORECOMPUTE  = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS  = ON, ALLOW_PAGE_LOCKS  = ON) ON [PRIMARY]) ON [PRIMARY] SET ANSI_PADDING OFF";
                        LicenseUpdate.CommandText = DatabaseLines;
                        LicenseUpdate.ExecuteNonQuery();

                        // NEWSEQUENTIALID() is allowed only as a column default. A table variable
                        // with that default therefore produces the GUID, a computed column casts
                        // it to 36 characters, and the value becomes Unique_Identifier of the
                        // first licensing row.
                        DatabaseLines = "DECLARE @t table (i uniqueidentifier default newsequentialid(), " +
                                        " m as cast(i as char(36)));INSERT INTO @t default values;INSERT INTO WorklistLicensing (Unique_Identifier) " +
                                        " SELECT m FROM @t";
                        LicenseUpdate.CommandText = DatabaseLines;
                        LicenseUpdate.ExecuteNonQuery();

                        // Copies HospitalName from HospitalManage. The UPDATE has no WHERE, so it
                        // touches every licensing row, which at this point is only the row just
                        // inserted.
                        DatabaseLines = "UPDATE WorklistLicensing SET HospitalName=i.HospitalName FROM (SELECT HospitalName FROM HospitalManage)i";
                        LicenseUpdate.CommandText = DatabaseLines;
                        LicenseUpdate.ExecuteNonQuery();

                        // The identifier is read back and appended to each passphrase. The
                        // decryption below rebuilds the same passphrase from the same column, so
                        // each licence string goes with the identifier stored beside it.
                        string UniqueID = "";
                        SqlCommand myCommand1 = new SqlCommand("SELECT Unique_Identifier FROM WorklistLicensing WHERE ID=1", k);
                        SqlDataReader myReader1 = myCommand1.ExecuteReader();
                        if (myReader1.Read())
                        {
                            UniqueID = string.Format("{0}", myReader1["Unique_Identifier"]);
                        }
                        myReader1.Close();
                        strABP_Licenses = StringCipher.Encrypt(strABP_Licenses, "ABPLicenses<LICENSE_PASSPHRASE>" + UniqueID);
                        strHolter_Licenses = StringCipher.Encrypt(strHolter_Licenses, "HolterLicenses<LICENSE_PASSPHRASE>" + UniqueID);
                        strResting_Licenses = StringCipher.Encrypt(strResting_Licenses, "RestingLicenses<LICENSE_PASSPHRASE>" + UniqueID);
                        strStress_Licenses = StringCipher.Encrypt(strStress_Licenses, "StressLicenses<LICENSE_PASSPHRASE>" + UniqueID);

                        // Writes all four encrypted strings to row 1 in one statement. They are
                        // concatenated into the SQL text, so a single quote in them would end the
                        // literal.
                        DatabaseLines = "UPDATE WorklistLicensing SET ABP_Licenses='" + strABP_Licenses + " ', Holter_Licenses='" + strHolter_Licenses + "', Resting_Licenses='" + strResting_Licenses + "', Stress_Licenses='" + strStress_Licenses + "' WHERE ID='1'";
                        LicenseUpdate.CommandText = DatabaseLines;
                        LicenseUpdate.ExecuteNonQuery();
                    }
                }

                TableCopy(AppPath, SqlMainName, SqlBackupName, DatabaseTable);
                TableCopy(AppPath, SqlMainName, SqlLocalName, DatabaseTable);

                // Audit table with the user, department, hospital, status and station, plus
                // patient and recording fields including the signal data in image columns.
                DatabaseTable = "WorklistAuditTrail";
                if (SqlMainName != "")
                {
                    DatabaseServer = SqlMainName;
                    DatabaseLines = "CREATE TABLE dbo." + DatabaseTable + " ([ID][int] IDENTITY(1, 1) NOT NULL," +
                                "[drvID] [varchar] (10) NULL, [DateTime] [datetime], [User] [varchar] (100) NULL, [Department] [varchar] (100) NULL, [Hospital] [varchar] (100) NULL," +
                                      "[Status] [varchar] (45) NULL," +
                                      "[StationNumber] [varchar] (3) NULL," +
                                      "[UniqueID] [varchar] (35) NULL," +
                                      "[HISID] [varchar] (35) NULL," +
                                      "[CardID] [varchar] (35) NULL," +
                                      "[FullName] [varchar] (64) NULL," +
                                      "[LastName] [varchar] (21) NULL," +
                                      "[PYValue] [varchar] (5) NULL," +
                                      "[FirstName] [varchar] (64) NULL," +
                                      "[MidName] [varchar] (21) NULL," +
                                      "[Tel] [varchar] (30) NULL," +
                                      "[Age] [varchar] (3) NULL," +
                                      "[AgeUnit] [varchar] (1) NULL," +
                                      "[Sex] [varchar] (1) NULL," +
                                      "[OutPatientID] [varchar] (35) NULL," +
                                      "[AreaID] [varchar] (35) NULL," +
                                      "[HospitalizedID] [varchar] (35) NULL," +
                                      "[RoomID] [varchar] (10) NULL," +
                                      "[BedID] [varchar] (10) NULL," +
                                      "[MainId] [varchar] (35) NULL," +
                                      "[DOBEnable] [bit] NULL," +
                                      "[DOB] [datetime] NULL," +
                                      "[Address] [varchar] (100) NULL," +
                                      "[Height] [varchar] (4) NULL," +
                                      "[Weight] [varchar] (4) NULL," +
                                      "[PatientFrom] [varchar] (30) NULL," +
                                      "[Medication] [varchar] (500) NULL," +
                                      "[Indication] [varchar] (80) NULL," +
                                      "[ApplyDep] [varchar] (20) NULL," +
                                      "[ApplyDoctor] [varchar] (45) NULL," +
                                      "[CollectPlace] [varchar] (25) NULL," +
                                      "[ScanDateTime] [datetime] NULL," +
                                      "[Risk1] [bit] NULL," +
                                      "[Risk2] [bit] NULL," +
                                      "[Risk3] [bit] NULL," +
                                      "[Risk4] [bit] NULL," +
                                      "[Risk5] [bit] NULL," +
                                      "[Risk6] [bit] NULL," +
                                      "[Symptom1] [bit] NULL," +
                                      "[Symptom2] [bit] NULL," +
                                      "[Symptom3] [bit] NULL," +
                                      "[Symptom4] [bit] NULL," +
                                      "[SecurityID] [varchar] (25) NULL," +
                                      "[DeviceType] [varchar] (1) NULL," +
                                      "[MedID] [varchar] (25) NULL," +
                                      "[Patient_Custom_Item1] [varchar] (100) NULL," +
                                      "[Patient_Custom_Item2] [varchar] (100) NULL," +
                                      "[Patient_Custom_Item3] [varchar] (100) NULL," +
                                      "[Patient_Custom_Item4] [varchar] (100) NULL," +
                                      "[RecordStatus] [varchar] (8) NULL," +
                                      "[ClinicalDiagnosis] [varchar] (300) NULL," +
                                      "[Conclusion] [varchar] (1000) NULL," +
                                      "[ReportDoctor] [varchar] (45) NULL," +
                                      "[IsECG] [varchar] (2) NULL," +
                                      "[IsVCG] [varchar] (2) NULL," +
                                      "[IsMultiHour] [varchar] (2) NULL," +
                                      "[ecgfile] [image] NULL," +
                                      "[ecgfileex] [image] NULL," +
                                      "[Beatinfo] [image] NULL," +
                                      "[ECGPara] [image] NULL," +
                                      "[vcgfile] [image] NULL," +
                                      "[saecg] [image] NULL," +
                                      "[vcgfileex] [image] NULL," +
                                      "[VCGPara] [image] NULL," +
                                      "[BeatinfoXYZ] [image] NULL," +
                                      "[ecgfilehour] [image] NULL," +
                                      "[ecgfilehourex] [image] NULL," +
                                      "[hfecg] [image] NULL," +
                                      "[IsADSFilter] [bit] NULL," +
                                      "[Is50Filter] [bit] NULL," +
                                      "[CollectDoctor] [varchar] (45) NULL," +
                                      "[VerifyDoctor] [varchar] (45) NULL," +
                                      "[FCGConclusion] [varchar] (100) NULL," +
                                      "[HRVConclusion] [varchar] (100) NULL," +
                                      "[HospitalCode] [varchar] (10) NULL," +
                                      "[SampleType] [varchar] (20) NULL," +
                                      "[CollectPrinted] [bit] NULL," +
                                      "[ReportPrinted] [bit] NULL," +
                                      "[ReoprtHandSign] [image] NULL," +
                                      "[VerifyHandSign] [image] NULL," +
                                      "[RecordStatusDetail] [varchar] (10) NULL," +
                                      "[UniqueHISID] [varchar] (35) NULL," +
                                      "[ReportHospitalCode] [varchar] (10) NULL," +
                                      "[VerifyHospitalCode] [varchar] (10) NULL," +
                                      "[UpLoadDateTime] [datetime] NULL," +
                                      "[DownLoadDateTime] [datetime] NULL," +
                                      "[Emergency] [varchar] (1) NULL," +
                                      "[InternetFile] [varchar] (255) NULL," +
                                      "[SequenceID] [int] NULL," +
                                      "[ECGFeature] [varchar] (1000) NULL," +
                                      "[PauseStart] [varchar] (40) NULL," +
                                      "[PauseMark] [varchar] (500) NULL," +
                                      "[VCGConclusion] [varchar] (200) NULL," +
                                      "PRIMARY KEY CLUSTERED([ID] ASC)WITH(PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ON[PRIMARY]) ON[PRIMARY] TEXTIMAGE_ON[PRIMARY]";
                    DatabasePermissions = "";
                    TableCreation(AppPath, DatabaseServer, DatabaseTable, DatabaseLines, DatabasePermissions);
                }

                TableCopy(AppPath, SqlMainName, SqlBackupName, DatabaseTable);
                TableCopy(AppPath, SqlMainName, SqlLocalName, DatabaseTable);

            }

            // The licence is read on its own connection to main, whether or not this start created
            // it. When row 1 does not exist, the strings stay "0", and the device's string is
            // passed to Decrypt as it is.
            SqlConnection Licensing = new SqlConnection(SqlMainName);
            Licensing.Open();
            string strLicenseKey = "";
            string ABP_Licenses = "0";
            string Holter_Licenses = "0";
            string Resting_Licenses = "0";
            string Stress_Licenses = "0";
            SqlCommand comm500 = new SqlCommand("SELECT [Unique_Identifier], [ABP_Licenses], [Holter_Licenses], [Resting_Licenses], [Stress_Licenses] FROM WorklistLicensing WHERE ID='1'", Licensing);
            myReader = comm500.ExecuteReader();
            while (myReader.Read())
            {
                strLicenseKey = string.Format("{0}", myReader["Unique_Identifier"]);
                ABP_Licenses = string.Format("{0}", myReader["ABP_Licenses"]);
                Holter_Licenses = string.Format("{0}", myReader["Holter_Licenses"]);
                Resting_Licenses = string.Format("{0}", myReader["Resting_Licenses"]);
                Stress_Licenses = string.Format("{0}", myReader["Stress_Licenses"]);
            }
            myReader.Close();
            Licensing.Close();

            String strValue = "";
            // The device decides which licence string is decrypted and with which passphrase. For
            // any drvID other than ABP, HOLTER, RESTING and STRESS, strValue stays empty and
            // IndexOf("_") returns -1. The Substring below with length -1 then throws.
            if (drvID == "ABP")
            {
                strValue = StringCipher.Decrypt(ABP_Licenses, "ABPLicenses<LICENSE_PASSPHRASE>" + strLicenseKey);
            }
            else if (drvID == "HOLTER")
            {
                strValue = StringCipher.Decrypt(Holter_Licenses, "HolterLicenses<LICENSE_PASSPHRASE>" + strLicenseKey);
            }
            else if (drvID == "RESTING")
            {
                strValue = StringCipher.Decrypt(Resting_Licenses, "RestingLicenses<LICENSE_PASSPHRASE>" + strLicenseKey);
            }
            else if (drvID == "STRESS")
            {
                strValue = StringCipher.Decrypt(Stress_Licenses, "StressLicenses<LICENSE_PASSPHRASE>" + strLicenseKey);
            }

            // Splits the decrypted text at the first underscore: for 3_ followed by eight date
            // digits, strLicenseValue gets the digits and strValue becomes 3. A text with no
            // underscore throws in the second Substring, as an empty one does.
            string strLicenseValue = strValue.Substring(strValue.IndexOf("_") + 1);
            strValue = strValue.Substring(0, strValue.IndexOf("_"));
            // Takes the first interface that is up, in the order GetAllNetworkInterfaces returns
            // them, skipping two kinds of virtual adapter recognised by their description. If none
            // qualifies, FirstOrDefault returns null and the formatting below throws.
            string strMACAddress =
                    NetworkInterface.GetAllNetworkInterfaces()
                        .Where(nic => nic.OperationalStatus == OperationalStatus.Up && nic.Description != "LogMeIn Hamachi Virtual Ethernet Adapter" && nic.Description.IndexOf("Hyper-V Virtual") < 0)
                        .Select(nic => nic.GetPhysicalAddress().ToString())
                        .FirstOrDefault();

            // GetPhysicalAddress().ToString() gives twelve hex digits without separators. Worked
            // example: 001A2B3C4D5E becomes 00-1A-2B-3C-4D-5E, which is 17 characters. That form
            // is what the station address columns store and what the 17-character checks below
            // compare; an address shorter than twelve digits makes Substring throw.
            strMACAddress = strMACAddress.Substring(0, 2) + "-" + strMACAddress.Substring(2, 2) + "-" + strMACAddress.Substring(4, 2) + "-" + strMACAddress.Substring(6, 2) + "-" + strMACAddress.Substring(8, 2) + "-" + strMACAddress.Substring(10, 2);


            string NumberOfStations = "";
            int UsedLicenses = 0;
            // The station count and the used-licence count come from row 1 of the device settings
            // on the in-use server. NumberOfStations is a varchar: if no row is read it stays
            // empty and Convert.ToInt32 throws. A NULL UsedLicenses makes GetInt32 throw.
            SqlCommand myCommand = new SqlCommand("SELECT [NumberOfStations], [UsedLicenses] FROM WorklistDICOMSettings_" + drvID + " WHERE ID='1'", j);
            myReader = myCommand.ExecuteReader();
            if (myReader.Read())
            {
                NumberOfStations = string.Format("{0}", myReader["NumberOfStations"]);
                UsedLicenses = myReader.GetInt32(myReader.GetOrdinal("UsedLicenses"));
            }
            myReader.Close();

            int NumberOfStations2 = System.Convert.ToInt32(NumberOfStations);

            int HIS_AutoWorklist, HIS_CancelToPatientInfo, HIS_EMailOut, HIS_HL7Out, HIS_JPGOut, HIS_MPPSOut, HIS_Password_OK, HIS_Password1_OK, HIS_PDFOut, HIS_PDFQuality, HIS_STRCommitOut, HIS_STRFormat, HIS_STROut, HIS_XMLFormat, HIS_XMLOut;
            string HIS_EMailLast, HIS_JPGFileNameFormat, HIS_JPGPath, HIS_PDFFileNameFormat, HIS_PDFPath, HIS_XMLFileNameFormat, HIS_XMLPath;
            // Reads the output switches, file-name templates and paths; its station number is
            // replaced by the matching below.
            ReadWorklist_ini(drvID, AppPath, out HIS_AutoWorklist, out HIS_CancelToPatientInfo, out HIS_EMailLast, out HIS_EMailOut, out HIS_HL7Out, out HIS_JPGFileNameFormat, out HIS_JPGOut, out HIS_JPGPath, out HIS_MPPSOut, out HIS_Password_OK, out HIS_Password1_OK, out HIS_PDFFileNameFormat, out HIS_PDFOut, out HIS_PDFPath, out HIS_PDFQuality, out HIS_StationNumber, out HIS_STRCommitOut, out HIS_STRFormat, out HIS_STROut, out HIS_XMLFileNameFormat, out HIS_XMLFormat, out HIS_XMLOut, out HIS_XMLPath);

            int HIS_EMailFormat, HIS_EMailSentFailure, HIS_InitialEMailSentSuccessful, HIS_EMailSSL, HIS_HL7OutSentFailure, HIS_LicenseTimedOut, HIS_MPPSSentFailure, HIS_STRSentFailure;
            string HIS_EMail, HIS_EMailMessage, HIS_EMailPassword, HIS_EMailSMTPClient, HIS_EMailSMTPPort, HIS_EMailSubject, HIS_EMailUserName, HIS_HL7OutIPAddress, HIS_HL7OutMessageType, HIS_HL7OutPort, HIS_HL7OutSendingApplication, HIS_HL7OutSendingFacility, HIS_HL7OutReceivingApplication, HIS_HL7OutReceivingFacility;
            // Reads the e-mail and HL7 settings and the failure flags from the in-use server. The
            // failure flags decide which outputs the retry loop attempts, and the loop may set
            // them to 1 before they are published to Globals.
            ReadGlobal(drvID, AppPath, SqlUseName, out HIS_EMail, out HIS_EMailFormat, out HIS_EMailMessage, out HIS_EMailPassword, out HIS_EMailSentFailure, out HIS_InitialEMailSentSuccessful, out HIS_EMailSMTPClient, out HIS_EMailSMTPPort, out HIS_EMailSSL, out HIS_EMailSubject, out HIS_EMailUserName, out HIS_HL7OutIPAddress, out HIS_HL7OutMessageType, out HIS_HL7OutPort, out HIS_HL7OutSendingApplication, out HIS_HL7OutSendingFacility, out HIS_HL7OutReceivingApplication, out HIS_HL7OutReceivingFacility, out HIS_HL7OutSentFailure, out HIS_LicenseTimedOut, out HIS_MPPSSentFailure, out HIS_STRSentFailure);

            // With no station registered yet, this machine becomes station 1. Ten MWL station-name
            // and AE-title columns, ten HL7 station columns and MACAddress_1 are added, defaults
            // are written and the formatted address is stored. The same ALTER and UPDATE go to the
            // in-use server and to each other non-empty server whose string differs from it.
            if (NumberOfStations2 == 0)
            {
                HIS_StationNumber = 1;
                string HIS_MACAddress = "MACAddress_1";

                DatabaseTable = "WorklistDICOMSettings_" + drvID;
                DatabaseServer = SqlUseName;
                DatabaseLines = "ALTER TABLE WorklistDICOMSettings_" + drvID + " ADD Station1Name_1 varchar (16), ScheduledStation1AETitle_1 varchar (16), Station2Name_1 varchar (16), ScheduledStation2AETitle_1 varchar (16)," +
                                "Station3Name_1 varchar (16), ScheduledStation3AETitle_1 varchar (16)," +
                                "Station4Name_1 varchar (16), ScheduledStation4AETitle_1 varchar (16)," +
                                "Station5Name_1 varchar (16), ScheduledStation5AETitle_1 varchar (16)," +
                                " Station1NameHL7_1 varchar (16), ScheduledExamStation1_1 varchar (16), Station2NameHL7_1 varchar (16), ScheduledExamStation2_1 varchar (16)," +
                                "Station3NameHL7_1 varchar (16), ScheduledExamStation3_1 varchar (16)," +
                                "Station4NameHL7_1 varchar (16), ScheduledExamStation4_1 varchar (16)," +
                                "Station5NameHL7_1 varchar (16), ScheduledExamStation5_1 varchar (16)," +
                                " MACAddress_1 varchar (20)";

                DatabasePermissions = "UPDATE WorklistDICOMSettings_" + drvID + " SET [Station1Name_1]='Station 1',  [ScheduledStation1AETitle_1]='AET Station 1',  [Station1NameHL7_1]='Station 1', [ScheduledExamStation1_1]='Station 1', " +
                                        " [NumberOfStations]='1',[" + HIS_MACAddress + "]='" + strMACAddress + "' WHERE [ID]=1";
                TableAlter(DatabaseServer, DatabaseTable, DatabaseLines, DatabasePermissions);

                if ((SqlUseName != SqlMainName) & (SqlMainName != ""))
                {
                    DatabaseServer = SqlMainName;
                    TableAlter(DatabaseServer, DatabaseTable, DatabaseLines, DatabasePermissions);
                }
                if ((SqlUseName != SqlBackupName) & (SqlBackupName != ""))
                {
                    DatabaseServer = SqlBackupName;
                    TableAlter(DatabaseServer, DatabaseTable, DatabaseLines, DatabasePermissions);
                }
                if ((SqlUseName != SqlLocalName) & (SqlLocalName != ""))
                {
                    DatabaseServer = SqlLocalName;
                    TableAlter(DatabaseServer, DatabaseTable, DatabaseLines, DatabasePermissions);
                }
            }
            else
            {
                // Searches MACAddress_1 to MACAddress_N for this machine's address and stops at
                // the first match. i is incremented after the match, so the station number is i -
                // 1. Worked example: with N = 3, a match in MACAddress_2 ends the loop with i = 3,
                // giving station 2; no match ends it with i = 4, and station 4 is registered.
                int i = 1;
                bool IsExisting = false;
                string HIS_MACExisting="";
                do
                {
                    string strKey = "MACAddress_" + System.Convert.ToString(i);
                    myCommand = new SqlCommand("SELECT " + strKey + " FROM WorklistDICOMSettings_" + drvID + " WHERE ID='1'", j);
                    myReader = myCommand.ExecuteReader();
                    if (myReader.Read())
                    {
                        HIS_MACExisting = string.Format("{0}", myReader[strKey]);
                    }
                    myReader.Close();

                    // If no row is read, the previous column's value stays in HIS_MACExisting.
                    // Only the first 17 characters are compared, so an address already marked with
                    // the trailing * by the licence count below still matches; a stored value
                    // shorter than 17 characters makes Substring throw.
                    if (HIS_MACExisting.Substring(0, 17) == strMACAddress)
                    {
                        IsExisting = true;
                    }
                    i++;
                }
                while (i <= NumberOfStations2 && IsExisting == false);

                if (IsExisting == true)
                {
                    HIS_StationNumber = i - 1;

                }
                else
                {
                    // A new machine gets the next number. With N = 2, the added columns end in _3,
                    // NumberOfStations becomes '3', and the AE title and HL7 exam station defaults
                    // read AET Station 3 and Station 3. The statements go to the same servers as
                    // for station 1.
                    NumberOfStations2 = NumberOfStations2 + 1;
                    string strNumberOfStations2 = System.Convert.ToString(NumberOfStations2);
                    HIS_StationNumber = NumberOfStations2;
                    string HIS_MACAddress = "MACAddress_" + strNumberOfStations2;

                    DatabaseTable = "WorklistDICOMSettings_" + drvID;
                    DatabaseServer = SqlUseName;
                    DatabaseLines = "ALTER TABLE WorklistDICOMSettings_" + drvID + " ADD Station1Name_" + strNumberOfStations2 + " varchar(16), ScheduledStation1AETitle_" + strNumberOfStations2 + " varchar(16), Station2Name_" + strNumberOfStations2 + " varchar(16), ScheduledStation2AETitle_" + strNumberOfStations2 + " varchar(16)," +
                                    "Station3Name_" + strNumberOfStations2 + " varchar(16), ScheduledStation3AETitle_" + strNumberOfStations2 + " varchar(16)," +
                                    "Station4Name_" + strNumberOfStations2 + " varchar(16), ScheduledStation4AETitle_" + strNumberOfStations2 + " varchar(16)," +
                                    " Station5Name_" + strNumberOfStations2 + " varchar(16), ScheduledStation5AETitle_" + strNumberOfStations2 + " varchar(16)," +
                                    " Station1NameHL7_" + strNumberOfStations2 + " varchar(16), ScheduledExamStation1_" + strNumberOfStations2 + " varchar(16), Station2NameHL7_" + strNumberOfStations2 + " varchar(16), ScheduledExamStation2_" + strNumberOfStations2 + " varchar(16)," +
                                    "Station3NameHL7_" + strNumberOfStations2 + " varchar(16), ScheduledExamStation3_" + strNumberOfStations2 + " varchar(16)," +
                                    "Station4NameHL7_" + strNumberOfStations2 + " varchar(16), ScheduledExamStation4_" + strNumberOfStations2 + " varchar(16)," +
                                    " Station5NameHL7_" + strNumberOfStations2 + " varchar(16), ScheduledExamStation5_" + strNumberOfStations2 + " varchar(16)," +
                                    HIS_MACAddress + " varchar (20)";

                    DatabasePermissions = "UPDATE WorklistDICOMSettings_" + drvID + " SET [Station1Name_" + strNumberOfStations2 + "]='Station 1',  [ScheduledStation1AETitle_" + strNumberOfStations2 + "]='AET Station " + strNumberOfStations2 + "',  " +
                                    "[Station1NameHL7_" + strNumberOfStations2 + "]='Station 1', [ScheduledExamStation1_" + strNumberOfStations2 + "]='Station " + strNumberOfStations2 + "', [NumberOfStations]='" + strNumberOfStations2 + "',[" + HIS_MACAddress + "]='" + strMACAddress + "' WHERE [ID]=1";
                    TableAlter(DatabaseServer, DatabaseTable, DatabaseLines, DatabasePermissions);

                    if ((SqlUseName != SqlMainName) & (SqlMainName != ""))
                    {
                        DatabaseServer = SqlMainName;
                        TableAlter(DatabaseServer, DatabaseTable, DatabaseLines, DatabasePermissions);
                    }
                    if ((SqlUseName != SqlBackupName) & (SqlBackupName != ""))
                    {
                        DatabaseServer = SqlBackupName;
                        TableAlter(DatabaseServer, DatabaseTable, DatabaseLines, DatabasePermissions);
                    }
                    if ((SqlUseName != SqlLocalName) & (SqlLocalName != ""))
                    {
                        DatabaseServer = SqlLocalName;
                        TableAlter(DatabaseServer, DatabaseTable, DatabaseLines, DatabasePermissions);
                    }
                }
            }
            Logger(AppPath, "Database table handling finished");

            // Thread1 starts once the tables and station columns exist and runs alongside the rest
            // of this method. A Thread is a foreground thread unless IsBackground is set, so it
            // keeps the process alive until Thread1 returns.
            Thread thread = new Thread(new ThreadStart(MyThread.Thread1));
            thread.Start();

            string HIS_STR_Storage_CallingAET = "";
            string HIS_STR_Storage_CalledAET = "";
            string HIS_STR_Storage_IP = "";
            string HIS_STR_Storage_Port = "";

            // The storage target settings are read once and reused for every pending recording.
            string strQuery = "select [STR_CallingAET], [STR_CalledAET], [STR_IPAddress], [STR_Port] from WorklistDICOMSettings_" + drvID + " WHERE ID='1' ";
            SqlCommand storageSettingsCommand = new SqlCommand(strQuery, j);
            myReader = storageSettingsCommand.ExecuteReader();
            if (myReader.Read())
            {
                HIS_STR_Storage_CallingAET = string.Format("{0}", myReader["STR_CallingAET"]);
                HIS_STR_Storage_CalledAET = string.Format("{0}", myReader["STR_CalledAET"]);
                HIS_STR_Storage_IP = string.Format("{0}", myReader["STR_IPAddress"]);
                HIS_STR_Storage_Port = string.Format("{0}", myReader["STR_Port"]);
            }
            myReader.Close();

            string strArgument = "";

            // Pending recordings are kept in parallel arrays indexed by the row counter, so at
            // most 10000 rows fit; reading one more throws IndexOutOfRangeException.
            string[] strUniqueID = new string[10000];
            string[] strStudyInstUID = new string[10000];
            string[] strPerformedProcedureStepStatus = new string[10000];
            bool[] MPPS_InProgressSent = new bool[10000];
            bool[] MPPS_CancelCompletedSent = new bool[10000];
            bool[] STR_Sent = new bool[10000];
            bool[] HL7_Sent = new bool[10000];
            bool[] EMail_Sent = new bool[10000];
            string[] EMailAddress = new string[10000];
            string[] EMailBody = new string[10000];
            string[] EMailSubject = new string[10000];
            // Selects this device's recordings that have a step status and still owe at least one
            // output. The five flags of a selected row must not be NULL, because GetBoolean throws
            // on a NULL value.
            string strQuery2 = "SELECT [StudyInstanceUID], [UniqueID], [PerformedProcedureStepStatus], [MPPS_InProgressSent], [MPPS_CancelCompletedSent], [STR_Sent], [HL7_Sent], [EMail_Sent], [EMailAddress], [EMailBody], [EMailSubject] FROM WorklistPatientTemp WHERE " +
                                               "(MPPS_InProgressSent='false'OR MPPS_CancelCompletedSent='false' OR STR_Sent='false' OR HL7_Sent='false' OR EMail_Sent='false') AND PerformedProcedureStepStatus IS NOT NULL AND drvID=@drvID";
            SqlCommand pendingCommand = new SqlCommand(strQuery2, j);
            pendingCommand.Parameters.AddWithValue("@drvID", drvID);
            Logger(AppPath, strQuery2);
            myReader = pendingCommand.ExecuteReader();
            int i2 = 0;
            while (myReader.Read())
            {
                strStudyInstUID[i2] = string.Format("{0}", myReader["StudyInstanceUID"]);
                strUniqueID[i2] = string.Format("{0}", myReader["UniqueID"]);
                strPerformedProcedureStepStatus[i2] = string.Format("{0}", myReader["PerformedProcedureStepStatus"]);
                MPPS_InProgressSent[i2] = myReader.GetBoolean(myReader.GetOrdinal("MPPS_InProgressSent"));
                MPPS_CancelCompletedSent[i2] = myReader.GetBoolean(myReader.GetOrdinal("MPPS_CancelCompletedSent"));
                STR_Sent[i2] = myReader.GetBoolean(myReader.GetOrdinal("STR_Sent"));
                HL7_Sent[i2] = myReader.GetBoolean(myReader.GetOrdinal("HL7_Sent"));
                EMail_Sent[i2] = myReader.GetBoolean(myReader.GetOrdinal("EMail_Sent"));
                EMailAddress[i2] = string.Format("{0}", myReader["EMailAddress"]);
                EMailBody[i2] = string.Format("{0}", myReader["EMailBody"]);
                EMailSubject[i2] = string.Format("{0}", myReader["EMailSubject"]);
                Logger(AppPath, "Missing UniqueID=" + strUniqueID[i2]);
                Logger(AppPath, "Missing PerformedProcedureStepStatus=" + strPerformedProcedureStepStatus[i2]);
                Logger(AppPath, "Missing MPPS_InProgressSent=" + MPPS_InProgressSent[i2].ToString());
                Logger(AppPath, "Missing MPPS_CancelCompletedSent=" + MPPS_CancelCompletedSent[i2].ToString());
                i2++;
            }
            myReader.Close();


            // Retries each owed output per recording in a fixed order: MPPS in progress, MPPS
            // completed or discontinued, storage, HL7, then e-mail. MPPS, storage and HL7 are
            // skipped once their failure flag is 1, whether it came from the database or from an
            // earlier row in this loop. An unreachable peer is therefore not tried again for every
            // row.
            for (int i3 = 0; i3 < i2; i3++)
            {

                // The row is switched to IN PROGRESS before the tool runs, so the row reads IN
                // PROGRESS during the call. Afterwards the saved status is written back: on
                // failure only when it differed, and on success together with MPPS_InProgressSent.
                if ((HIS_MPPSSentFailure == 0) && (!MPPS_InProgressSent[i3]))
                {
                    // First this needs to be updated
                    if (strPerformedProcedureStepStatus[i3] != "IN PROGRESS")
                    {
                        SqlCommand mppsCommand = new SqlCommand("UPDATE WorklistPatientTemp SET [PerformedProcedureStepStatus]='IN PROGRESS' WHERE drvID=@drvID AND UniqueID=@UniqueID", j);
                        mppsCommand.Parameters.AddWithValue("@drvID", drvID);
                        mppsCommand.Parameters.AddWithValue("@UniqueID", strUniqueID[i3]);
                        Logger(AppPath, "UPDATE WorklistPatientTemp SET [PerformedProcedureStepStatus]='IN PROGRESS' WHERE drvID='" + drvID + "' AND UniqueID='" + strUniqueID[i3] + "'");
                        mppsCommand.ExecuteNonQuery();
                    }

                    // The tool gets the device, the in-use connection string and the recording's
                    // UniqueID. Standard output is read to the end before WaitForExit; otherwise a
                    // child that fills the redirected pipe would block while this thread waits for
                    // it to exit.
                    strArgument = " " + QuoteProcessArgument(drvID) + " " + QuoteProcessArgument(SqlUseName) + " " + QuoteProcessArgument(strUniqueID[i3]);
                    Process mppsProcess = new Process() { StartInfo = { FileName = AppPath + "MPPS_SCU.exe", Arguments = strArgument, UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true } };
                    mppsProcess.Start();
                    mppsProcess.StandardOutput.ReadToEnd();
                    mppsProcess.WaitForExit();
                    // A nonzero exit code sets the MPPS failure flag. That also stops the final
                    // MPPS step below, for this row and for later rows.
                    if (mppsProcess.ExitCode != 0)
                    {
                        HIS_MPPSSentFailure = 1;

                        if (strPerformedProcedureStepStatus[i3] != "IN PROGRESS")
                        {
                            SqlCommand mppsCommand = new SqlCommand("UPDATE WorklistPatientTemp SET PerformedProcedureStepStatus=@Status WHERE drvID=@drvID and UniqueID=@UniqueID", j);
                            mppsCommand.Parameters.AddWithValue("@Status", strPerformedProcedureStepStatus[i3]);
                            mppsCommand.Parameters.AddWithValue("@drvID", drvID);
                            mppsCommand.Parameters.AddWithValue("@UniqueID", strUniqueID[i3]);
                            mppsCommand.ExecuteNonQuery();
                        }
                    }
                    else
                    {
                        SqlCommand mppsCommand = new SqlCommand("UPDATE WorklistPatientTemp SET MPPS_InProgressSent='true', PerformedProcedureStepStatus=@Status WHERE drvID=@drvID and UniqueID=@UniqueID", j);
                        mppsCommand.Parameters.AddWithValue("@Status", strPerformedProcedureStepStatus[i3]);
                        mppsCommand.Parameters.AddWithValue("@drvID", drvID);
                        mppsCommand.Parameters.AddWithValue("@UniqueID", strUniqueID[i3]);
                        mppsCommand.ExecuteNonQuery();
                    }
                }

                // The final MPPS step is sent only for DISCONTINUED or COMPLETED. It runs after
                // the in-progress step in the same pass, so a recording that owes both gets them
                // in that order.
                if ((HIS_MPPSSentFailure == 0) && (!MPPS_CancelCompletedSent[i3]))
                {
                    if ((strPerformedProcedureStepStatus[i3] == "DISCONTINUED") || (strPerformedProcedureStepStatus[i3] == "COMPLETED"))
                    {
                        strArgument = " " + QuoteProcessArgument(drvID) + " " + QuoteProcessArgument(SqlUseName) + " " + QuoteProcessArgument(strUniqueID[i3]);
                        Process mppsProcess = new Process() { StartInfo = { FileName = AppPath + "MPPS_SCU.exe", Arguments = strArgument, UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true } };
                        mppsProcess.Start();
                        mppsProcess.StandardOutput.ReadToEnd();
                        mppsProcess.WaitForExit();
                        if (mppsProcess.ExitCode != 0)
                        {
                            HIS_MPPSSentFailure = 1;
                        }
                        else
                        {
                            SqlCommand mppsCommand = new SqlCommand("UPDATE WorklistPatientTemp SET MPPS_CancelCompletedSent='true' WHERE drvID=@drvID and UniqueID=@UniqueID", j);
                            mppsCommand.Parameters.AddWithValue("@drvID", drvID);
                            mppsCommand.Parameters.AddWithValue("@UniqueID", strUniqueID[i3]);
                            mppsCommand.ExecuteNonQuery();
                        }
                    }
                }

                if ((HIS_STRSentFailure == 0) && (!STR_Sent[i3]) && (strPerformedProcedureStepStatus[i3] == "COMPLETED"))
                {
                    // The storage tool gets the peer address and port, -aet with the calling AE
                    // title, -aec with the called AE title, and the file named after the study
                    // instance UID in the dcm folder.
                    strArgument = " " + QuoteProcessArgument(HIS_STR_Storage_IP) + " " + QuoteProcessArgument(HIS_STR_Storage_Port) + " -aet " + QuoteProcessArgument(HIS_STR_Storage_CallingAET) + " -aec " + QuoteProcessArgument(HIS_STR_Storage_CalledAET) + " " + QuoteProcessArgument(AppPath + "dcm\\" + strStudyInstUID[i3] + ".dcm");
                    Console.WriteLine(strArgument);
                    Process storeProcess = new Process() { StartInfo = { FileName = AppPath + "storescu.exe", Arguments = strArgument, UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true } };
                    storeProcess.Start();
                    string processOutput = storeProcess.StandardOutput.ReadToEnd();
                    storeProcess.WaitForExit();

                    Console.WriteLine(processOutput);
                    // Success is judged by a zero exit code and the absence of this failure text in
                    // the output. The DICOM file is deleted only on success, so a failed file is
                    // still there for the next start.
                    if ((storeProcess.ExitCode == 0) && (processOutput.IndexOf("F: Association Request Failed:") == -1))
                    {
                        SqlCommand strSentCommand = new SqlCommand("UPDATE WorklistPatientTemp SET STR_Sent='true' WHERE drvID=@drvID and UniqueID=@UniqueID", j);
                        strSentCommand.Parameters.AddWithValue("@drvID", drvID);
                        strSentCommand.Parameters.AddWithValue("@UniqueID", strUniqueID[i3]);
                        strSentCommand.ExecuteNonQuery();
                        File.Delete(AppPath + "dcm\\" + strStudyInstUID[i3] + ".dcm");
                    }
                    else
                    {
                        HIS_STRSentFailure = 1;
                    }
                }

                if ((strPerformedProcedureStepStatus[i3] == "COMPLETED") && (HIS_HL7OutSentFailure == 0) && (!HL7_Sent[i3]))
                {
                    // Builds the output names the HL7 message may refer to. Worked example of the
                    // clean-up: A^B C:1 becomes A_BC1. Replace("__", "_") makes one pass, so three
                    // underscores become two, not one.
                    string filename_pdf = StringReplacer(drvID, HIS_PDFFileNameFormat, SqlUseName, strUniqueID[i3], false);
                    filename_pdf = filename_pdf.Replace("^", "_");
                    filename_pdf = filename_pdf.Replace(" ", "");
                    filename_pdf = filename_pdf.Replace("__", "_");
                    filename_pdf = filename_pdf.Replace(":", "");
                    // The DICOM name reuses the cleaned PDF name with a .DCM extension in the DCM
                    // folder; the e-mail attachment for format 1 follows the same rule.
                    string strDCM_Name = filename_pdf;
                    filename_pdf = HIS_PDFPath + "\\" + filename_pdf + ".PDF";
                    Logger(AppPath, "PDF path and filename " + filename_pdf);

                    string filename_xml = StringReplacer(drvID, HIS_XMLFileNameFormat, SqlUseName, strUniqueID[i3], false);
                    filename_xml = filename_xml.Replace("^", "_");
                    filename_xml = filename_xml.Replace(" ", "");
                    filename_xml = filename_xml.Replace("__", "_");
                    filename_xml = filename_xml.Replace(":", "");
                    filename_xml = HIS_XMLPath + "\\" + filename_xml + ".XML";
                    Logger(AppPath, "FDA XML path and filename " + filename_xml);

                    string filename_jpg = StringReplacer(drvID, HIS_JPGFileNameFormat, SqlUseName, strUniqueID[i3], false);
                    filename_jpg = filename_jpg.Replace("^", "_");
                    filename_jpg = filename_jpg.Replace(" ", "");
                    filename_jpg = filename_jpg.Replace("__", "_");
                    filename_jpg = filename_jpg.Replace(":", "");
                    filename_jpg = HIS_JPGPath + "\\" + filename_jpg + ".JPG";
                    Logger(AppPath, "JPG path and filename " + filename_jpg);

                    strDCM_Name = AppPath + "DCM\\" + strDCM_Name + ".DCM";

                    // The port is parsed outside the try, so a non-numeric HIS_HL7OutPort throws
                    // out of Initialize instead of setting the HL7 failure flag.
                    int intHL7Port = int.Parse(HIS_HL7OutPort);

                    // HL7OutputFormat.txt must have at least one line. Its first line is replaced
                    // by a fixed MSH segment, and the remaining lines are kept as the message
                    // body.
                    string[] readText = File.ReadLines(AppPath + "HL7OutputFormat.txt").ToArray();
                    // tStamp has 17 digits, down to milliseconds. It fills the message time and,
                    // prefixed with MSG, the message control ID.
                    string tStamp = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                    readText[0] = "MSH|^~\\&|[SENDING_APPLICATION]|[SENDING_FACILITY]|[RECEIVING_APPLICATION]|[RECEIVING_FACILITY]|[DATE_TIME_OF_MESSAGE]||[MESSAGE_TYPE]|[MESSAGE_CONTROL_ID]|P|2.4";

                    readText[0] = readText[0].Replace("[SENDING_APPLICATION]", HIS_HL7OutSendingApplication);
                    readText[0] = readText[0].Replace("[SENDING_FACILITY]", HIS_HL7OutSendingFacility);
                    readText[0] = readText[0].Replace("[RECEIVING_APPLICATION]", HIS_HL7OutReceivingApplication);
                    readText[0] = readText[0].Replace("[RECEIVING_FACILITY]", HIS_HL7OutReceivingFacility);
                    readText[0] = readText[0].Replace("[DATE_TIME_OF_MESSAGE]", tStamp);
                    readText[0] = readText[0].Replace("[MESSAGE_TYPE]", HIS_HL7OutMessageType);
                    readText[0] = readText[0].Replace("[MESSAGE_CONTROL_ID]", "MSG" + tStamp);
                    string strHL7Out = "";
                    // Every segment, the last included, ends with a carriage return, the HL7
                    // segment separator.
                    strHL7Out = readText[0] + "\r";
                    int lineIndex;
                    for (lineIndex = 1; lineIndex < readText.Length; lineIndex++)
                    {
                        strHL7Out = strHL7Out + readText[lineIndex] + "\r";
                    }


                    TcpClient tClient = new TcpClient();
                    try
                    {
                        // StringReplacer is applied to the whole message with the recording's
                        // UniqueID before the four file tokens are replaced by the names built
                        // above.
                        strHL7Out = StringReplacer(drvID, strHL7Out, SqlUseName, strUniqueID[i3], false);
                        if (strHL7Out.IndexOf("[PDF_FILENAME]") != -1)
                        {
                            strHL7Out = strHL7Out.Replace("[PDF_FILENAME]", filename_pdf);
                        }

                        Logger(AppPath, "PDF path and filename " + HIS_PDFFileNameFormat);
                        if (strHL7Out.IndexOf("[XML_FILENAME]") != -1)
                        {
                            strHL7Out = strHL7Out.Replace("[XML_FILENAME]", filename_xml);
                            Logger(AppPath, "FDA XML path and filename " + filename_xml);
                        }

                        if (strHL7Out.IndexOf("[JPG_FILENAME]") != -1)
                        {
                            Logger(AppPath, "JPG path and filename " + HIS_JPGFileNameFormat);
                            strHL7Out = strHL7Out.Replace("[JPG_FILENAME]", filename_jpg);
                        }
                        if (strHL7Out.IndexOf("[DCM_FILENAME]") != -1)
                        {
                            Logger(AppPath, "DCM path and filename " + strDCM_Name);
                            strHL7Out = strHL7Out.Replace("[DCM_FILENAME]", strDCM_Name);
                        }

                        // MLLP framing: the message is wrapped in a vertical tab (11) at the start
                        // and a file separator (28) plus carriage return (13) at the end.
                        string dataToSend = (System.Convert.ToChar(11)).ToString() + strHL7Out + (System.Convert.ToChar(28)).ToString() + (System.Convert.ToChar(13)).ToString();

                        tClient.Connect(HIS_HL7OutIPAddress, intHL7Port);
                        NetworkStream nStream = tClient.GetStream();

                        // ISO-8859-1 encodes each character as one byte, so the framing characters
                        // go out as the bytes 11, 28 and 13.
                        byte[] bytesToSend = Encoding.GetEncoding("ISO-8859-1").GetBytes(dataToSend);
                        nStream.Write(bytesToSend, 0, bytesToSend.Length);


                        // A single Read of up to 10000 bytes waits for the reply. HL7_Sent is
                        // written once that read returns, whatever the reply contains; a failed
                        // connect, write or read goes to the catch.
                        byte[] bytesToRead = new byte[10000];
                        int bytesRead = nStream.Read(bytesToRead, 0, 10000);
                        String strACK = "";
                        for (int byteIndex = 0; byteIndex < bytesRead; byteIndex++)
                        {
                            strACK = strACK + (System.Convert.ToChar(bytesToRead[byteIndex])).ToString();
                        }

                        tClient.Close();

                        SqlCommand hl7SentCommand = new SqlCommand("UPDATE WorklistPatientTemp SET HL7_Sent='true' WHERE drvID=@drvID and UniqueID=@UniqueID", j);
                        hl7SentCommand.Parameters.AddWithValue("@drvID", drvID);
                        hl7SentCommand.Parameters.AddWithValue("@UniqueID", strUniqueID[i3]);
                        hl7SentCommand.ExecuteNonQuery();
                    }
                    catch (Exception)
                    {
                        // Closes the client and sets the HL7 failure flag, so later rows skip HL7.
                        tClient.Close();
                        HIS_HL7OutSentFailure = 1;
                    }
                }
                // E-mail is gated by HIS_InitialEMailSentSuccessful. HIS_EMailSentFailure is set
                // on a failure but is not part of this test, so later rows still try.
                if ((strPerformedProcedureStepStatus[i3] == "COMPLETED") && (HIS_InitialEMailSentSuccessful == 1) && (!EMail_Sent[i3]))
                {
                    //Perform email sending
                    try
                    {
                        MailMessage mail1 = new MailMessage();
                        SmtpClient SmtpServer = new SmtpClient(HIS_EMailSMTPClient);

                        mail1.From = new MailAddress(HIS_EMail);
                        // Recipients are separated by semicolons. An empty entry, for example from
                        // a trailing semicolon, makes To.Add throw, and the catch records that as
                        // an e-mail failure.
                        String[] strEmailAddress = EMailAddress[i3].Split(';');
                        string strTo = "";
                        foreach (String email in strEmailAddress)
                        {
                            mail1.To.Add(email);
                            strTo = strTo + email + ";";
                        }
                        mail1.Subject = EMailSubject[i3];
                        mail1.Body = EMailBody[i3];

                        // The attachment is the file that FinishEndAcquisition attaches: the name
                        // template expanded for this recording and cleaned as the HL7 names above.
                        // 0 is the PDF, 1 the DCM file (named like the PDF), any other value the JPG.
                        String strAttached;
                        if (HIS_EMailFormat == 0)
                        {
                            System.Net.Mail.Attachment attachment;
                            strAttached = HIS_PDFPath + "\\" + StringReplacer(drvID, HIS_PDFFileNameFormat, SqlUseName, strUniqueID[i3], false).Replace("^", "_").Replace(" ", "").Replace("__", "_").Replace(":", "") + ".PDF";
                            attachment = new System.Net.Mail.Attachment(strAttached);
                            mail1.Attachments.Add(attachment);
                        }
                        else if (HIS_EMailFormat == 1)
                        {
                            System.Net.Mail.Attachment attachment;
                            strAttached = AppPath + "DCM\\" + StringReplacer(drvID, HIS_PDFFileNameFormat, SqlUseName, strUniqueID[i3], false).Replace("^", "_").Replace(" ", "").Replace("__", "_").Replace(":", "") + ".DCM";
                            attachment = new System.Net.Mail.Attachment(strAttached);
                            mail1.Attachments.Add(attachment);
                        }
                        else
                        {
                            System.Net.Mail.Attachment attachment;
                            strAttached = HIS_JPGPath + "\\" + StringReplacer(drvID, HIS_JPGFileNameFormat, SqlUseName, strUniqueID[i3], false).Replace("^", "_").Replace(" ", "").Replace("__", "_").Replace(":", "") + ".JPG";
                            attachment = new System.Net.Mail.Attachment(strAttached);
                            mail1.Attachments.Add(attachment);
                        }
                        Logger(AppPath, strAttached);

                        // The port must parse as an integer, and the stored password is decrypted
                        // with a fixed passphrase. The credential user is HIS_EMail, the sender
                        // address, not HIS_EMailUserName.
                        SmtpServer.Port = int.Parse(HIS_EMailSMTPPort);
                        SmtpServer.Credentials = new NetworkCredential(HIS_EMail, StringCipher.Decrypt(HIS_EMailPassword, "HIS_EMailPassword<EMAIL_PASSPHRASE>"));
                        SmtpServer.EnableSsl = HIS_EMailSSL == 1;

                        SmtpServer.Send(mail1);
                        mail1.Dispose();

                        // MessageBox.Show blocks until the user closes it, so for each mail
                        // EMail_Sent is written only after that.
                        MessageBox.Show(Globals.Text1);
                        Logger(AppPath, "E-Mail successfully sent to " + strTo);
                        Logger(AppPath, "E-Mail successfully sent with the attachment " + strAttached);

                        SqlCommand emailSentCommand = new SqlCommand("UPDATE WorklistPatientTemp SET EMail_Sent='true' WHERE drvID=@drvID and UniqueID=@UniqueID", j);
                        emailSentCommand.Parameters.AddWithValue("@drvID", drvID);
                        emailSentCommand.Parameters.AddWithValue("@UniqueID", strUniqueID[i3]);
                        emailSentCommand.ExecuteNonQuery();
                    }
                    catch (Exception)
                    {
                        HIS_EMailSentFailure = 1;
                    }
                }
            }


            // The cutoff is 1080 hours, which is 45 days, before now, formatted as yyyy-MM-dd
            // HH:mm:ss. The ymd date format set on this connection at the start makes SQL Server
            // read it as year, month, day.
            DateTime currTime = new DateTime();
            currTime = DateTime.Now;
            currTime = currTime.AddHours(-1080);
            string currTimeString = currTime.ToString("yyyy-MM-dd HH:mm:ss");

            // Deletes this device's rows older than the cutoff that either owe nothing or are
            // DISCONTINUED with both MPPS flags set. Only the in-use server is cleaned.
            strQuery = "DELETE FROM WorklistPatientTemp WHERE " +
                            "(drvID=@drvID AND MPPS_InProgressSent='true' AND MPPS_CancelCompletedSent='true' AND STR_Sent='true' AND HL7_Sent='true' AND EMail_Sent='true' AND WorklistValidity<@Validity) OR " +
                            "(drvID=@drvID AND MPPS_InProgressSent='true' AND MPPS_CancelCompletedSent='true' AND PerformedProcedureStepStatus='DISCONTINUED' AND WorklistValidity<@Validity)";

            Logger(AppPath, "Delete older than 45 days query=" + strQuery);
            SqlCommand deleteCommand = new SqlCommand(strQuery, j);
            deleteCommand.Parameters.AddWithValue("@drvID", drvID);
            deleteCommand.Parameters.AddWithValue("@Validity", currTimeString);
            deleteCommand.ExecuteNonQuery();
            myReader.Close();


            // Licence counting: the station's address column holds 17 characters until its first
            // counted start. Worked example: 00-1A-2B-3C-4D-5E is 17 long, so UsedLicenses goes up
            // by one and the value becomes 00-1A-2B-3C-4D-5E*. That value is 18 long, so later
            // starts skip the count.
            string StationMACAddress = "MACAddress_" + System.Convert.ToString(HIS_StationNumber);
            string StationMACAddressContent="";
            myCommand = new SqlCommand("SELECT " + StationMACAddress + " FROM WorklistDICOMSettings_" + drvID + " WHERE ID='1'", j);
            myReader = myCommand.ExecuteReader();
            if (myReader.Read())
            {
                StationMACAddressContent = string.Format("{0}", myReader[StationMACAddress]);
            }
            myReader.Close();

            if (StationMACAddressContent.Length==17)
            {
                UsedLicenses++;
                StationMACAddressContent = StationMACAddressContent + "*";
                string strComm5;
                // The UPDATE has no WHERE, so it applies to every row of the settings table, which
                // holds the single seed row. The same text runs on the in-use server and on each
                // other non-empty server through the connections opened at the start.
                strComm5 = "UPDATE WorklistDICOMSettings_" + drvID + " SET [UsedLicenses]='" + UsedLicenses + "', [MACAddress_" + HIS_StationNumber + "]='" + StationMACAddressContent + "'";

                SqlCommand CreationComm5 = new SqlCommand("", j);
                CreationComm5.CommandText = strComm5;
                CreationComm5.ExecuteNonQuery();
                if ((SqlMainName != SqlUseName) && (SqlMainName != ""))
                {
                    SqlCommand CreationComm6 = new SqlCommand("", k);
                    CreationComm6.CommandText = strComm5;
                    CreationComm6.ExecuteNonQuery();
                }
                if ((SqlBackupName != SqlUseName) && (SqlBackupName != ""))
                {
                    SqlCommand CreationComm7 = new SqlCommand("", l);
                    CreationComm7.CommandText = strComm5;
                    CreationComm7.ExecuteNonQuery();
                }
                if ((SqlLocalName != SqlUseName) && (SqlLocalName != ""))
                {
                    SqlCommand CreationComm8 = new SqlCommand("", m);
                    CreationComm8.CommandText = strComm5;
                    CreationComm8.ExecuteNonQuery();
                }
            }



            // Reseeds the identity of Worklist or WorklistPatientTemp to 0 when that table is
            // empty, on each opened server. After rows have been inserted and deleted, the next
            // insert then gets ID 1 again.
            if (SqlMainName != "")
            {
                SqlCommand worklistCountCommand = new SqlCommand("SELECT COUNT(*) from Worklist", k);
                int rowCount = (int)(worklistCountCommand.ExecuteScalar());
                if (rowCount == 0)
                {
                    SqlCommand reseedCommand = new SqlCommand("", k);
                    reseedCommand.CommandText = "dbcc checkident([dbo.Worklist], RESEED,0)";
                    reseedCommand.ExecuteNonQuery();

                }

                SqlCommand patientTempCountCommand = new SqlCommand("SELECT COUNT(*) from WorklistPatientTemp", k);
                rowCount = (int)(patientTempCountCommand.ExecuteScalar());
                if (rowCount == 0)
                {
                    SqlCommand reseedCommand = new SqlCommand("", k);
                    reseedCommand.CommandText = "dbcc checkident([dbo.WorklistPatientTemp], RESEED,0)";
                    reseedCommand.ExecuteNonQuery();

                }
            }

            if (SqlBackupName != "")
            {
                SqlCommand worklistCountCommand = new SqlCommand("SELECT COUNT(*) from Worklist", l);
                int rowCount = (int)(worklistCountCommand.ExecuteScalar());
                if (rowCount == 0)
                {
                    SqlCommand reseedCommand = new SqlCommand("", l);
                    reseedCommand.CommandText = "dbcc checkident([dbo.Worklist], RESEED,0)";
                    reseedCommand.ExecuteNonQuery();

                }

                SqlCommand patientTempCountCommand = new SqlCommand("SELECT COUNT(*) from WorklistPatientTemp", l);
                rowCount = (int)(patientTempCountCommand.ExecuteScalar());
                if (rowCount == 0)
                {
                    SqlCommand reseedCommand = new SqlCommand("", l);
                    reseedCommand.CommandText = "dbcc checkident([dbo.WorklistPatientTemp], RESEED,0)";
                    reseedCommand.ExecuteNonQuery();

                }
            }

            if (SqlLocalName != "")
            {
                SqlCommand worklistCountCommand = new SqlCommand("SELECT COUNT(*) from Worklist", m);
                int rowCount = (int)(worklistCountCommand.ExecuteScalar());
                if (rowCount == 0)
                {
                    SqlCommand reseedCommand = new SqlCommand("", m);
                    reseedCommand.CommandText = "dbcc checkident([dbo.Worklist], RESEED,0)";
                    reseedCommand.ExecuteNonQuery();

                }

                SqlCommand patientTempCountCommand = new SqlCommand("SELECT COUNT(*) from WorklistPatientTemp", m);
                rowCount = (int)(patientTempCountCommand.ExecuteScalar());
                if (rowCount == 0)
                {
                    SqlCommand reseedCommand = new SqlCommand("", m);
                    reseedCommand.CommandText = "dbcc checkident([dbo.WorklistPatientTemp], RESEED,0)";
                    reseedCommand.ExecuteNonQuery();

                }
            }

            // The using declarations also dispose the four connections when the method ends.
            j.Close();
            if (SqlMainName != "")
                k.Close();

            if (SqlBackupName != "")
                l.Close();

            if (SqlLocalName != "")
                m.Close();

            // The rest of the program gets these settings only through Globals, and they are set
            // only after every step above has finished without an uncaught exception. The failure
            // flags include any that the retry loop set during this start.
            Globals.AppPath = AppPath;
            Globals.m_UserDepGlobe = m_UserDepGlobe;
            Globals.m_UserHospitalGlobe = m_UserHospitalGlobe;
            Globals.m_UserNameGlobe = m_UserNameGlobe;
            Globals.SqlBackupName = SqlBackupName;
            Globals.SqlLocalName = SqlLocalName;
            Globals.SqlMainName = SqlMainName;
            Globals.SqlUseName = SqlUseName;
            Globals.HIS_AutoWorklist = HIS_AutoWorklist;
            Globals.HIS_CancelToPatientInfo = HIS_CancelToPatientInfo;
            Globals.HIS_EMailLast = HIS_EMailLast;
            Globals.HIS_EMailOut = HIS_EMailOut;
            Globals.HIS_HL7Out = HIS_HL7Out;
            Globals.HIS_InterfaceLanguage = HIS_InterfaceLanguage;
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
            AuditTrail(drvID, "User logged in", "");


            Logger(AppPath, "EEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEE Initialize function finished EEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEE");
            Logger(AppPath, " ");
        }

        /// <summary>
        /// Quotes one value as a single Windows command-line argument: backslashes stay literal
        /// unless they come before a quote or the closing quote, where they are doubled. Worked
        /// examples: a\"b becomes "a\\\"b", and C:\a b\ becomes "C:\a b\\".
        /// </summary>
        private static string QuoteProcessArgument(string value)
        {
            if (value == null)
                value = "";
            // A non-empty value with no whitespace, quote or backslash is passed unchanged (Mono
            // drops unquoted backslashes). An empty or null value becomes "" so that it still takes
            // up its position among the arguments.
            if (value.Length > 0 && value.IndexOfAny(new[] { ' ', '\t', '\n', '\v', '"', '\\' }) < 0)
                return value;
            // Backslashes are counted instead of copied, because how many to write depends on the
            // character that follows them.
            StringBuilder sb = new StringBuilder("\"");
            int backslashes = 0;
            foreach (char c in value)
            {
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }
                // Before a quote, n backslashes become 2n + 1: the doubled ones stay literal and
                // the last one escapes the quote. Before any other character they are copied
                // unchanged.
                if (c == '"')
                    sb.Append('\\', backslashes * 2 + 1);
                else
                    sb.Append('\\', backslashes);
                backslashes = 0;
                sb.Append(c);
            }
            // Backslashes at the end are doubled so that the closing quote is not escaped.
            sb.Append('\\', backslashes * 2);
            sb.Append('"');
            return sb.ToString();
        }
    }
}
