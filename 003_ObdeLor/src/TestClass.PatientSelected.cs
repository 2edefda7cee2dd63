/*
 * Handles a patient-study selection. It logs the inputs, stores the station number and chosen
 * study UID in Globals and, for fill types 5 and 6, edits the matching Worklist row. Type 5 reads
 * column lists from WorklistSort and WorklistSortHL7, then reads the per-driver visual-settings
 * table to learn which source column feeds each target column. It then copies trimmed,
 * length-limited values across in one parameterized UPDATE. Type 6 runs a single UPDATE that sets
 * StudyInstanceUID, and AddWorklistKeyParameters supplies the study and driver parameters to every
 * keyed command.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.SqlClient;
using System.Windows.Forms;

namespace ObdeLor
{
    public partial class TestClass : ITestClass
    {
        public void PatientSelected(string drvID, int AutoFillType, int HIS_ScheduledStationNumber, string ChosenStudyInstanceUID)
        {
            string AppPath = Globals.AppPath;

            Logger(AppPath, "SSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSS PatientSelected function started SSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSS");

            // For a HOLTER driver the fill type drops by one before any test, so a HOLTER caller
            // passing 6 gets the type 5 copy, and one passing 5 gets 4, which does no database
            // work.
            if (drvID == "HOLTER") AutoFillType--;
            string SqlUseName = Globals.SqlUseName;
            string SqlMainName = Globals.SqlMainName;
            string SqlBackupName = Globals.SqlBackupName;
            string SqlLocalName = Globals.SqlLocalName;

            Logger(AppPath, "drvID=" + drvID);
            Logger(AppPath, "AutoFillType=" + AutoFillType);
            // This logs the value as received; the HOLTER override below is logged separately on
            // the next line.
            Logger(AppPath, "HIS_ScheduledStationNumber=" + HIS_ScheduledStationNumber);
            Logger(AppPath, "ChosenStudyInstanceUID=" + ChosenStudyInstanceUID);

            if (drvID == "HOLTER") HIS_ScheduledStationNumber = 1;
            Logger(AppPath, "HIS_ScheduledStationNumber=" + HIS_ScheduledStationNumber);
            // Both values are stored in Globals before the fill-type check, so they are set even
            // for fill types that touch no database.
            Globals.HIS_ScheduledStationNumber = HIS_ScheduledStationNumber;
            Globals.ChosenStudyInstanceUID = ChosenStudyInstanceUID;
            Logger(AppPath, " ");

            if (AutoFillType == 5 || AutoFillType == 6)
            {
                using SqlConnection myConnection = new SqlConnection(SqlUseName);
                using SqlConnection myConnectionMain = new SqlConnection(SqlMainName);
                using SqlConnection myConnectionBackup = new SqlConnection(SqlBackupName);
                using SqlConnection myConnectionLocal = new SqlConnection(SqlLocalName);

                // Only the connection named by SqlUseName runs the queries below; it gets the ymd
                // date format first so date strings on this session parse as year-month-day.
                myConnection.Open();
                SqlCommand cmd = new SqlCommand("set dateformat ymd", myConnection);
                cmd.CommandText = "set dateformat ymd";
                cmd.ExecuteNonQuery();

                // A secondary connection is opened and given the same date format only when its
                // name is non-empty and differs from SqlUseName, so the same database is never
                // opened twice.
                if (SqlMainName != "" && SqlMainName != SqlUseName)
                {
                    myConnectionMain.Open();
                    cmd = new SqlCommand("set dateformat ymd", myConnectionMain);
                    cmd.CommandText = "set dateformat ymd";
                    cmd.ExecuteNonQuery();
                }
                if (SqlBackupName != "" && SqlBackupName != SqlUseName)
                {
                    myConnectionBackup.Open();
                    cmd = new SqlCommand("set dateformat ymd", myConnectionBackup);
                    cmd.CommandText = "set dateformat ymd";
                    cmd.ExecuteNonQuery();
                }
                if (SqlLocalName != "" && SqlLocalName != SqlUseName)
                {
                    myConnectionLocal.Open();
                    cmd = new SqlCommand("set dateformat ymd", myConnectionLocal);
                    cmd.CommandText = "set dateformat ymd";
                    cmd.ExecuteNonQuery();
                }

                Logger(AppPath, "Reached");

                if (AutoFillType == 5)
                {
                    string QueryHL7s = "";
                    string QueryDICOMs = "";

                    // The fixed arrays hold at most 1000 entries; a sort table with more rows
                    // makes the indexer throw.
                    string[] WorklistTag = new string[1000];
                    string[] WorklistTag2 = new string[1000];
                    string[] WorklistLength = new string[1000];
                    int WorklistCounter = 0;
                    int WorklistCounter2 = 0;

                    SqlCommand myCommand1 = new SqlCommand("Select WorklistTag from WorklistSort order by WorklistTagIndex ASC", myConnection);
                    using (SqlDataReader myReader = myCommand1.ExecuteReader())
                    {
                        while (myReader.Read())
                        {
                            // The tag names, in WorklistTagIndex order, become the comma-separated
                            // column list of the Worklist SELECT below.
                            WorklistTag[WorklistCounter] = string.Format("{0}", myReader["WorklistTag"]);
                            QueryDICOMs += WorklistTag[WorklistCounter] + ",";
                            WorklistCounter++;
                        }
                        // The trailing comma is removed; if WorklistSort returns no rows the
                        // string is empty and Remove(-1) throws.
                        QueryDICOMs = QueryDICOMs.Remove(QueryDICOMs.Length - 1);
                    }
                    Logger(AppPath, "QueryDICOMs=" + QueryDICOMs);

                    myCommand1 = new SqlCommand("Select WorklistTag, WorklistLength from WorklistSortHL7 order by WorklistTagIndex ASC", myConnection);
                    using (SqlDataReader myReader = myCommand1.ExecuteReader())
                    {
                        while (myReader.Read())
                        {
                            WorklistTag2[WorklistCounter2] = string.Format("{0}", myReader["WorklistTag"]);
                            WorklistLength[WorklistCounter2] = string.Format("{0}", myReader["WorklistLength"]);
                            // The first two characters of the stored length are dropped, and the
                            // rest is later parsed with Int32.Parse, so it must then be a plain
                            // decimal number such as "64".
                            WorklistLength[WorklistCounter2] = WorklistLength[WorklistCounter2].Substring(2);
                            QueryHL7s += WorklistTag2[WorklistCounter2] + ",";
                            WorklistCounter2++;
                        }
                        QueryHL7s = QueryHL7s.Remove(QueryHL7s.Length - 1);
                    }
                    Logger(AppPath, "QueryHL7s=" + QueryHL7s);

                    string[] WorklistTag3 = new string[1000];
                    Logger(AppPath, "SELECT STRING=" + "SELECT " + QueryDICOMs + " FROM Worklist WHERE StudyInstanceUID='" + ChosenStudyInstanceUID + "' and drvID='" + drvID + "'");
                    // The column list is spliced into the SQL text, while the study UID and driver
                    // ID go in as parameters; only the first matching row is read.
                    myCommand1 = new SqlCommand("SELECT " + QueryDICOMs + " FROM Worklist WHERE StudyInstanceUID=@StudyInstanceUID and drvID=@drvID", myConnection);
                    AddWorklistKeyParameters(myCommand1, ChosenStudyInstanceUID, drvID);

                    SqlDataReader myReader1 = myCommand1.ExecuteReader();
                    if (myReader1.Read())
                    {
                        for (int j = 0; j < WorklistCounter; j++)
                            WorklistTag3[j] = string.Format("{0}", myReader1[WorklistTag[j]]);
                    }
                    myReader1.Close();

                    string UpdateString = "";
                    string UpdateValue = "";
                    string HL7Column = "";
                    List<string> UpdateValues = new List<string>();
                    // The table name is built from drvID inside brackets, with any ] doubled so
                    // the name stays one quoted identifier; for drvID "ECG" this gives
                    // [WorklistVisualSettings_ECG], and a null drvID gives
                    // [WorklistVisualSettings_].
                    string SelectString = "SELECT " + QueryHL7s + " FROM [WorklistVisualSettings_" + (drvID ?? "").Replace("]", "]]") + "]";
                    //as of 15/NOV/2015 - we do not do update from HL7, we select from worklist visible columns only and update these, others are left intact (wl_unified script, 09/nov/2015)
                    Logger(AppPath, "CopyData string1=" + SelectString);
                    SqlCommand myCommand2 = new SqlCommand(SelectString, myConnection);
                    int i;
                    int Counter1 = 0;
                    string[] SelTags = new string[1000]; //WorklistTag
                    string[] SelHL7Columns = new string[1000]; //WorklistHL7
                    string[] SelLengths = new string[1000]; //WorklistLength
                    SqlDataReader myReader2 = myCommand2.ExecuteReader();
                    if (myReader2.Read())
                    {
                        for (i = 0; i < WorklistCounter2; i++)
                        {
                            // Each visual-settings cell names the Worklist column that feeds the
                            // target column WorklistTag2[i]; "None" or an empty cell means that
                            // column is left unchanged.
                            HL7Column = string.Format("{0}", myReader2[WorklistTag2[i]]);
                            if (HL7Column != "None" && HL7Column.Length > 0) //not 0 length or None
                            {
                                // Kept entries are packed from index 0, so the three Sel arrays
                                // stay aligned and Counter1 is their count.
                                SelTags[Counter1] = WorklistTag2[i]; //WorklistTag
                                SelHL7Columns[Counter1] = HL7Column;   //WorklistHL7
                                SelLengths[Counter1] = WorklistLength[i];
                                Counter1++;
                            }
                        }
                    }
                    myReader2.Close();
                    Logger(AppPath, "SELECT string=" + SelectString);
                    Logger(AppPath, " ");
                    Logger(AppPath, "Counter1=" + Counter1);
                    Logger(AppPath, " ");

                    for (int j = 0; j < Counter1; j++)
                    {
                        Logger(AppPath, "STR=" + "SELECT " + SelHL7Columns[j] + " FROM Worklist WHERE StudyInstanceUID='" + ChosenStudyInstanceUID + "' and drvID='" + drvID + "'");
                        // The source column name read from the settings table is placed straight
                        // into the SQL text.
                        SqlCommand myCommand3 = new SqlCommand("SELECT " + SelHL7Columns[j] + " FROM Worklist WHERE StudyInstanceUID=@StudyInstanceUID and drvID=@drvID", myConnection);
                        AddWorklistKeyParameters(myCommand3, ChosenStudyInstanceUID, drvID);
                        using (SqlDataReader myReader3 = myCommand3.ExecuteReader())
                        {
                            if (myReader3.Read()) //will be nonempty lines from HL7 worklist sources
                            {
                                // Trailing spaces are trimmed, then the value is cut to the
                                // configured length; with length "10", "ABCDEFGHIJKL" becomes
                                // "ABCDEFGHIJ".
                                UpdateValue = string.Format("{0}", myReader3[SelHL7Columns[j]]).TrimEnd(' ');
                                if (UpdateValue.Length > Int32.Parse(SelLengths[j])) UpdateValue = UpdateValue.Substring(0, Int32.Parse(SelLengths[j]));
                            }
                            myReader3.Close();
                        }
                        // If no Worklist row matched, UpdateValue keeps the value from the
                        // previous column, or "" for the first one, and that value is still
                        // written.
                        UpdateString += SelTags[j] + "=@Value" + j + ", ";
                        // The value is added in the same loop pass that writes "@Value" + j into
                        // the SET list, so parameter j always pairs with the jth value.
                        UpdateValues.Add(UpdateValue);
                    }

                    // Substring removes the final ", ". With Counter1 equal to 0 there is no
                    // column to set, and the UPDATE is skipped.
                    if (Counter1 > 0)
                    {
                        Logger(AppPath, "Worklist table UpdateString=UPDATE Worklist SET " + UpdateString.Substring(0, UpdateString.Length - 2) + " WHERE StudyInstanceUID='" + ChosenStudyInstanceUID + "' and drvID='" + drvID + "'");
                        // The SET list lands only on the row for the chosen study and driver, the
                        // same keys used for reading.
                        myCommand2 = new SqlCommand("UPDATE Worklist SET " + UpdateString.Substring(0, UpdateString.Length - 2) + " WHERE StudyInstanceUID=@StudyInstanceUID and drvID=@drvID", myConnection);
                        for (int j = 0; j < UpdateValues.Count; j++)
                            myCommand2.Parameters.AddWithValue("@Value" + j, UpdateValues[j]);
                        AddWorklistKeyParameters(myCommand2, ChosenStudyInstanceUID, drvID);
                        myCommand2.ExecuteNonQuery();
                    }

                }
                else if (AutoFillType == 6)
                {
                    // Rows whose StudyInstanceUIDs column equals the chosen UID for this driver
                    // get that UID written to StudyInstanceUID.
                    SqlCommand myCommand1 = new SqlCommand("UPDATE Worklist SET StudyInstanceUID=@StudyInstanceUID WHERE StudyInstanceUIDs=@StudyInstanceUID AND drvID=@drvID", myConnection);
                    AddWorklistKeyParameters(myCommand1, ChosenStudyInstanceUID, drvID);
                    myCommand1.ExecuteNonQuery();
                }

                // The extra connections are closed only under the same conditions that opened
                // them. An exception earlier in this block skips these Close calls, and the
                // using declarations above release the connections instead.
                myConnection.Close();
                if (SqlMainName != "" && SqlMainName != SqlUseName)
                {
                    myConnectionMain.Close();
                }
                if (SqlBackupName != "" && SqlBackupName != SqlUseName)
                {
                    myConnectionBackup.Close();
                }
                if (SqlLocalName != "" && SqlLocalName != SqlUseName)
                {
                    myConnectionLocal.Close();
                }
            }
            // The end marker is logged on every path that reaches here, including fill types that
            // skip the database block.
            Logger(AppPath, "EEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEE PatientSelected function finished EEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEE");
            Logger(AppPath, " ");
        }

        /// <summary>
        /// Every command filtering on study and driver gets its two key parameters here, with null
        /// replaced by an empty string.
        /// </summary>
        private static void AddWorklistKeyParameters(SqlCommand command, string studyInstanceUID, string drvID)
        {
            command.Parameters.AddWithValue("@StudyInstanceUID", studyInstanceUID ?? "");
            command.Parameters.AddWithValue("@drvID", drvID ?? "");
        }
    }
}
