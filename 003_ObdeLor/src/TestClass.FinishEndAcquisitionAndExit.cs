/*
 * Finishes an acquisition for one driver and record: it sends an HL7 message, an e-mail with one
 * attachment and a DICOM C-STORE with an optional storage commitment, then marks each as done in
 * WorklistPatientTemp. Settings come from Globals. The send-failure flags are written back to
 * Globals when the method ends, so a failed HL7 or C-STORE send blocks further tries until
 * ProgramExit sets them to zero and saves them. ProgramExit releases this station's license entry
 * in each configured database, writes an audit entry and persists the settings. The four patient
 * methods each write one audit entry.
 */
using System;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Data.SqlClient;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Drawing;
using rzdcxLib;
using System.Net.Mail;

namespace ObdeLor
{
    public partial class TestClass : ITestClass
    {
        /// <summary>
        /// Runs three output stages in a fixed order: HL7, then e-mail, then C-STORE. Each stage is
        /// skipped when its Out flag is 0, and its Sent column is still set to 'true' in that case.
        /// Each SQL command uses the connection for SqlUseName. Returns 1 only when the C-STORE
        /// settings still hold their default text, and 0 in every other case that returns normally.
        /// </summary>
        public int FinishEndAcquisition(string drvID, int AutoFillType, string ChosenUniqueID)
        {
            string AppPath = ObdeLor.Globals.AppPath;
            Logger(AppPath, "SSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSS FinishEndAcquisition function started SSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSS");
            // For "HOLTER" the value is lowered by one before it is logged. For example, 3 is
            // logged as 2.
            if (drvID == "HOLTER") { AutoFillType = AutoFillType - 1; }
            string SqlUseName = Globals.SqlUseName;
            string SqlMainName = Globals.SqlMainName;
            string SqlBackupName = Globals.SqlBackupName;
            string SqlLocalName = Globals.SqlLocalName;
            string HIS_JPGFileNameFormat = Globals.HIS_JPGFileNameFormat;
            string HIS_JPGPath = Globals.HIS_JPGPath;
            string HIS_PDFFileNameFormat = Globals.HIS_PDFFileNameFormat;
            string HIS_PDFPath = Globals.HIS_PDFPath;
            string HIS_XMLFileNameFormat = Globals.HIS_XMLFileNameFormat;
            string HIS_XMLPath = Globals.HIS_XMLPath;
            int HIS_STRFormat = Globals.HIS_STRFormat;
            int HIS_STROut = Globals.HIS_STROut;
            int HIS_STRCommitOut = Globals.HIS_STRCommitOut;
            int HIS_HL7Out = Globals.HIS_HL7Out;
            string HIS_HL7OutIPAddress = Globals.HIS_HL7OutIPAddress;
            string HIS_HL7OutPort = Globals.HIS_HL7OutPort;
            string HIS_HL7OutMessageType = Globals.HIS_HL7OutMessageType;
            string HIS_HL7OutSendingApplication = Globals.HIS_HL7OutSendingApplication;
            string HIS_HL7OutSendingFacility = Globals.HIS_HL7OutSendingFacility;
            string HIS_HL7OutReceivingApplication = Globals.HIS_HL7OutReceivingApplication;
            string HIS_HL7OutReceivingFacility = Globals.HIS_HL7OutReceivingFacility;
            int HIS_EMailFormat = Globals.HIS_EMailFormat;
            int HIS_EMailOut = Globals.HIS_EMailOut;
            string HIS_EMailSubject = Globals.HIS_EMailSubject;
            string HIS_EMailMessage = Globals.HIS_EMailMessage;
            string HIS_EMailLast = Globals.HIS_EMailLast;
            int HIS_STRSentFailure = Globals.HIS_STRSentFailure;
            int HIS_HL7OutSentFailure = Globals.HIS_HL7OutSentFailure;
            string HIS_EMailPassword = Globals.HIS_EMailPassword;
            string HIS_EMailSMTPClient = Globals.HIS_EMailSMTPClient;
            string HIS_EMailSMTPPort = Globals.HIS_EMailSMTPPort;
            int HIS_EMailSentFailure = Globals.HIS_EMailSentFailure;
            int HIS_InitialEMailSentSuccessful = Globals.HIS_InitialEMailSentSuccessful;
            string HIS_EMail = Globals.HIS_EMail;
            string Text10 = Globals.Text10;
            string Text11 = Globals.Text11;
            string Text12 = Globals.Text12;
            string Text13 = Globals.Text13;
                        
            Logger(AppPath, "drvID=" + drvID);
            Logger(AppPath, "AutoFillType=" + AutoFillType);
            Logger(AppPath, "ChosenUniqueID=" + ChosenUniqueID);
            
            // The method sets this to 1 in only one place, the unconfigured C-STORE branch. A
            // failed send is recorded in the failure flags and does not change the return value.
            int returnCode = 0;

            using SqlConnection conn1 = new SqlConnection(SqlUseName);
            conn1.Open();

            // Stays "" when no row matches drvID and UniqueID. A NULL column also gives "",
            // because String.Format turns DBNull into an empty string. Both cases lead to file
            // names such as "dcm\.dcm" in the C-STORE stage.
            string ChosenStudyInstanceUID = "";
            SqlCommand dbcmd1 = new SqlCommand("SELECT StudyInstanceUID FROM WorklistPatientTemp WHERE UniqueID=@UniqueID AND drvID=@drvID", conn1);
            dbcmd1.Parameters.AddWithValue("@UniqueID", ChosenUniqueID ?? "");
            dbcmd1.Parameters.AddWithValue("@drvID", drvID ?? "");
            SqlDataReader objResult1 = dbcmd1.ExecuteReader();
            if (objResult1.Read())
            {
                ChosenStudyInstanceUID = String.Format("{0}", objResult1["StudyInstanceUID"]);
            }
            objResult1.Close();

            Logger(AppPath, "ChosenStudyInstanceUID=" + ChosenStudyInstanceUID);
            Logger(AppPath, " ");


            using SqlConnection conn2 = new SqlConnection(SqlMainName);
            using SqlConnection conn3 = new SqlConnection(SqlBackupName);
            using SqlConnection conn4 = new SqlConnection(SqlLocalName);
            
            // "set dateformat ymd" is a per-session setting, so each connection that is opened
            // runs it separately.
            SqlCommand dateFormatCmd = new SqlCommand("set dateformat ymd", conn1) { CommandText = "set dateformat ymd" };
            dateFormatCmd.ExecuteNonQuery();
            // A secondary database is opened only when its name is non-empty and differs from
            // SqlUseName. The closes at the end of the method use the same test, so the two must
            // stay matched. The using declarations still dispose all four connections if an
            // exception leaves the method early.
            if ((SqlMainName != "") && (SqlMainName != SqlUseName))
            {
                conn2.Open();
                SqlCommand dateFormatCmdMain = new SqlCommand("set dateformat ymd", conn2) { CommandText = "set dateformat ymd" };
                dateFormatCmdMain.ExecuteNonQuery();
            }


            if ((SqlBackupName != "") && (SqlBackupName != SqlUseName))
            {
                conn3.Open();
                SqlCommand dateFormatCmdBackup = new SqlCommand("set dateformat ymd", conn3) { CommandText = "set dateformat ymd" };
                dateFormatCmdBackup.ExecuteNonQuery();
            }

            if ((SqlLocalName != "") && (SqlLocalName != SqlUseName))
            {
                conn4.Open();
                SqlCommand dateFormatCmdLocal = new SqlCommand("set dateformat ymd", conn4) { CommandText = "set dateformat ymd" };
                dateFormatCmdLocal.ExecuteNonQuery();
            }


            // determine filenames
            string PDFFilename = StringReplacer(drvID, HIS_PDFFileNameFormat, SqlUseName, ChosenUniqueID, false);
            // The four replacements run in this order. Example: "DOE^^JOHN 12:30" becomes
            // "DOE__JOHN 12:30", then "DOE__JOHN12:30", then "DOE_JOHN12:30", then "DOE_JOHN1230".
            // Replace works in one pass on non-overlapping matches, so "___" only shrinks to "__".
            PDFFilename = PDFFilename.Replace("^", "_");
            PDFFilename = PDFFilename.Replace(" ", "");
            PDFFilename = PDFFilename.Replace("__", "_");
            PDFFilename = PDFFilename.Replace(":", "");
            // The DICOM name reuses the cleaned PDF base name before the PDF folder and extension
            // are added. It is then placed under AppPath "DCM\" with the extension ".DCM".
            string DCMFilename = PDFFilename;
            PDFFilename = HIS_PDFPath + "\\" + PDFFilename + ".PDF";
            Logger(AppPath, "PDF path and filename " + PDFFilename);

            string FDAXMLFilename = StringReplacer(drvID, HIS_XMLFileNameFormat, SqlUseName, ChosenUniqueID, false);
            FDAXMLFilename = FDAXMLFilename.Replace("^", "_");
            FDAXMLFilename = FDAXMLFilename.Replace(" ", "");
            FDAXMLFilename = FDAXMLFilename.Replace("__", "_");
            FDAXMLFilename = FDAXMLFilename.Replace(":", "");
            FDAXMLFilename = HIS_XMLPath + "\\" + FDAXMLFilename + ".XML";
            Logger(AppPath, "FDA XML path and filename " + FDAXMLFilename);

            string JPGFilename = StringReplacer(drvID, HIS_JPGFileNameFormat, SqlUseName, ChosenUniqueID, false);
            JPGFilename = JPGFilename.Replace("^", "_");
            JPGFilename = JPGFilename.Replace(" ", "");
            JPGFilename = JPGFilename.Replace("__", "_");
            JPGFilename = JPGFilename.Replace(":", "");
            JPGFilename = HIS_JPGPath + "\\" + JPGFilename + ".JPG";
            Logger(AppPath, "JPG path and filename " + JPGFilename);

            DCMFilename = AppPath + "DCM\\" + DCMFilename + ".DCM";
            Logger(AppPath, "DCM path and filename " + DCMFilename);
            Logger(AppPath, " ");

            Logger(AppPath, "HL7Out=" + HIS_HL7Out);
            Logger(AppPath, "HL7OutSentFailure=" + HIS_HL7OutSentFailure);

            //---------------------------------------------------------------------------------
            //---------------------------------------------------------------------------------
            // send HL7
            //---------------------------------------------------------------------------------

            if ((HIS_HL7Out == 1) && (HIS_HL7OutSentFailure == 0))
            {
                 Logger(AppPath, "HL7 Output");
                // The port is parsed outside the try below. Reading the template is also outside
                // it. A non-numeric port, a missing HL7OutputFormat.txt or an empty template
                // therefore throws out of the method, not into the HL7 catch.
                Int32 port = Int32.Parse(HIS_HL7OutPort);

                // These are the standard MLLP frame bytes: 0x0B opens a message, and 0x1C followed
                // by a carriage return closes it.
                Char startBlock = Convert.ToChar(11);
                Char endBlock = Convert.ToChar(28);
                Char carriageReturn = Convert.ToChar(13);

                // The template must have at least one line because lines[0] is written next. Only
                // lines from index 1 onward are taken from the file; the first line is always
                // replaced.
                String[] lines = File.ReadAllLines(AppPath + "HL7OutputFormat.txt").ToArray<String>();
                String messageControlId = DateTime.Now.ToString("yyyyMMddHHmmssfff");

                // The MSH segment is built from settings. The 17-digit timestamp (year down to
                // milliseconds) fills the message date/time, and the same value prefixed with
                // "MSG" becomes the control ID.
                lines[0] = "MSH|^~\\&|[SENDING_APPLICATION]|[SENDING_FACILITY]|[RECEIVING_APPLICATION]|[RECEIVING_FACILITY]|[DATE_TIME_OF_MESSAGE]||[MESSAGE_TYPE]|[MESSAGE_CONTROL_ID]|P|2.4";
                lines[0] = lines[0].Replace("[SENDING_APPLICATION]", HIS_HL7OutSendingApplication);
                lines[0] = lines[0].Replace("[SENDING_FACILITY]", HIS_HL7OutSendingFacility);
                lines[0] = lines[0].Replace("[RECEIVING_APPLICATION]", HIS_HL7OutReceivingApplication);
                lines[0] = lines[0].Replace("[RECEIVING_FACILITY]", HIS_HL7OutReceivingFacility);
                lines[0] = lines[0].Replace("[DATE_TIME_OF_MESSAGE]", messageControlId);
                lines[0] = lines[0].Replace("[MESSAGE_TYPE]", HIS_HL7OutMessageType);
                lines[0] = lines[0].Replace("[MESSAGE_CONTROL_ID]", ("MSG" + messageControlId));

                // HL7 v2 separates segments with a carriage return. Each segment, including the
                // last, gets a "\r" ending.
                String hl7Message = (lines[0] + "\r");

                for (Int32 i = 1; i < lines.Length; i++)
                {
                    hl7Message = hl7Message + lines[i] + "\r";
                }

                try
                {
                    // StringReplacer expands the template for this drvID and UniqueID first. The
                    // four file-name placeholders are then replaced with the full paths built
                    // above.
                    hl7Message = StringReplacer(drvID, hl7Message, SqlUseName, ChosenUniqueID, false);
                    if (hl7Message.IndexOf("[PDF_FILENAME]") != -1) { hl7Message = hl7Message.Replace("[PDF_FILENAME]", PDFFilename); }
                    if (hl7Message.IndexOf("[XML_FILENAME]") != -1) { hl7Message = hl7Message.Replace("[XML_FILENAME]", FDAXMLFilename); }
                    if (hl7Message.IndexOf("[JPG_FILENAME]") != -1) { hl7Message = hl7Message.Replace("[JPG_FILENAME]", JPGFilename); }
                    if (hl7Message.IndexOf("[DCM_FILENAME]") != -1) { hl7Message = hl7Message.Replace("[DCM_FILENAME]", DCMFilename); }

                    // The frame is start byte, message, end byte, carriage return. It is encoded
                    // as ISO-8859-1, so each character maps to one byte.
                    String s = startBlock.ToString() + hl7Message + endBlock.ToString() + carriageReturn.ToString();
                    using TcpClient client = new TcpClient();
                    client.Connect(HIS_HL7OutIPAddress, port);
                    NetworkStream nwStream = client.GetStream();

                    byte[] bytes = Encoding.GetEncoding("ISO-8859-1").GetBytes(s);
                    nwStream.Write(bytes, 0, bytes.Length);

                    // One Read waits for the peer's reply and takes at most 10000 bytes. Each byte
                    // is turned into one character.
                    byte[] bytesToRead = new byte[10000];
                    int Size = nwStream.Read(bytesToRead, 0, 10000);

                    String received = "";
                    for (int i = 0; i < Size; i++)
                    {
                        received = received + Convert.ToChar(bytesToRead[i]).ToString();
                    }

                    Logger(AppPath, "HL7 message successful sent ");
                    Logger(AppPath, "HL7 message=" + hl7Message);

                    // let know to the user that the HL7 message was sent
                    MessageBox.Show(Globals.Text8, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);

                    client.Close();
                    // HL7_Sent is set only after the write and the read have both finished without
                    // an exception.
                    SqlCommand hl7SentCmd = new SqlCommand("UPDATE WorklistPatientTemp SET HL7_Sent='true' WHERE drvID=@drvID and UniqueID=@UniqueID", conn1);
                    hl7SentCmd.Parameters.AddWithValue("@drvID", drvID ?? "");
                    hl7SentCmd.Parameters.AddWithValue("@UniqueID", ChosenUniqueID ?? "");
                    hl7SentCmd.ExecuteNonQuery();
                }
                catch (Exception)
                {
                    Logger(AppPath, "HL7 Message not sent - HL7 Server not reachable");
                    // let know to the user that the HL7 message was not sent
                    MessageBox.Show(Globals.Text9, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    // Only the local copy is set here. It reaches Globals at the end of the
                    // method, and from then on the HL7 stage is skipped until ProgramExit clears
                    // it.
                    HIS_HL7OutSentFailure = 1;
                }                
            }
            else if (HIS_HL7Out == 0)
            {
                // With HL7 turned off, the record is still marked as sent, so it does not look
                // pending. Any other value of HIS_HL7Out, apart from 0 and 1, leaves HL7_Sent
                // untouched.
                SqlCommand hl7SentCmd = new SqlCommand("UPDATE WorklistPatientTemp SET HL7_Sent='true' WHERE drvID=@drvID and UniqueID=@UniqueID", conn1);
                hl7SentCmd.Parameters.AddWithValue("@drvID", drvID ?? "");
                hl7SentCmd.Parameters.AddWithValue("@UniqueID", ChosenUniqueID ?? "");
                hl7SentCmd.ExecuteNonQuery();
            }                    
            //---------------------------------------------------------------------------------
            //---------------------------------------------------------------------------------
            // send e-mail
            //---------------------------------------------------------------------------------

            if ((HIS_EMailOut == 1) && (HIS_InitialEMailSentSuccessful == 1))
            {
                // This stage runs only when e-mail output is on and HIS_InitialEMailSentSuccessful
                // is 1. Any exception inside the try, including one from the SMTP send, shows
                // Text11 and leaves EMail_Sent unchanged.
                Logger(AppPath, "E-Mail out");
                String EFile = "";
                try
                {
                    String Subject = HIS_EMailSubject;
                    String Body = HIS_EMailMessage;

                    // StringReplacer runs only when the text contains both "[" and "]". Its last
                    // argument is true here, where the file-name and HL7 calls pass false.
                    if ((Subject.IndexOf("[") != -1) && (Subject.IndexOf("]") != -1)) { Subject = StringReplacer(drvID, Subject, SqlUseName, ChosenUniqueID, true); }
                    if ((Body.IndexOf("[") != -1) && (Body.IndexOf("]") != -1)) { Body = StringReplacer(drvID, Body, SqlUseName, ChosenUniqueID, true); }

                    Logger(AppPath, "BodyTemp=" + Body);
                    Logger(AppPath, "SqlUseName=" + SqlUseName);
                    Logger(AppPath, "SubjectTemp=" + Subject);

                    // The dialog is modal. Subject2 and Body2 are read from the form after it
                    // closes, so they carry whatever the user left in it.
                    MailList mailList = new MailList(SqlUseName, Body, Subject);
                    mailList.ShowDialog();
                    String Subject2 = mailList.SubjectTemp;
                    String Body2 = mailList.BodyTemp;

                    Logger(AppPath, "MailTo=" + HIS_EMailLast);

                    // A leading "!" marks the record as e-mailed without sending anything, and the
                    // "!" is removed. An empty HIS_EMailLast makes Substring throw, and the catch
                    // shows Text11.
                    if (HIS_EMailLast.Substring(0, 1) == "!")
                    {
                        HIS_EMailLast = HIS_EMailLast.Substring(1);
                        String query1 = "UPDATE WorklistPatientTemp SET EMail_Sent='true' WHERE drvID=@drvID and UniqueID=@UniqueID";
                        Logger(AppPath, "query1=" + query1);
                        SqlCommand emailSentCmd = new SqlCommand(query1, conn1);
                        emailSentCmd.Parameters.AddWithValue("@drvID", drvID ?? "");
                        emailSentCmd.Parameters.AddWithValue("@UniqueID", ChosenUniqueID ?? "");
                        emailSentCmd.ExecuteNonQuery();
                    }
                    else
                    {
                        // The address, subject and body are stored on the record before sending.
                        // They remain stored even if the send below fails.
                        String query2 = "UPDATE WorklistPatientTemp SET EMailAddress=@EMailAddress, EMailSubject=@EMailSubject, EMailBody=@EMailBody WHERE drvID=@drvID and UniqueID=@UniqueID";

                        Logger(AppPath, "query2=" + query2);
                        Logger(AppPath, "PDF=" + HIS_PDFFileNameFormat);
                        Logger(AppPath, "DCM=" + HIS_PDFFileNameFormat);
                        Logger(AppPath, "JPG=" + HIS_JPGFileNameFormat);
                        SqlCommand emailDetailsCmd = new SqlCommand(query2, conn1);
                        emailDetailsCmd.Parameters.AddWithValue("@EMailAddress", HIS_EMailLast);
                        emailDetailsCmd.Parameters.AddWithValue("@EMailSubject", Subject2);
                        emailDetailsCmd.Parameters.AddWithValue("@EMailBody", Body2);
                        emailDetailsCmd.Parameters.AddWithValue("@drvID", drvID ?? "");
                        emailDetailsCmd.Parameters.AddWithValue("@UniqueID", ChosenUniqueID ?? "");
                        emailDetailsCmd.ExecuteNonQuery();

                        using MailMessage msg = new MailMessage();
                        using SmtpClient sc = new SmtpClient(HIS_EMailSMTPClient);
                        msg.From = new MailAddress(HIS_EMail);

                        string ToAddr = "";
                        // Recipients are separated by ';' and each piece is added as given. An
                        // empty piece, such as one from a trailing ';', makes Add throw, and the
                        // stage ends in the catch.
                        foreach (string address in HIS_EMailLast.Split(';'))
                        {
                            msg.To.Add(address);
                            ToAddr = ToAddr + address + ";";
                        }

                        msg.Subject = Subject2;
                        msg.Body = Body2;
                        // HIS_EMailFormat chooses the attachment: 0 attaches the PDF, 1 the DICOM
                        // file, and any other value the JPG. EFile keeps the chosen path so that
                        // the catch can log it.
                        if (HIS_EMailFormat == 0)
                        {
                            Attachment att = new Attachment(PDFFilename);
                            msg.Attachments.Add(att);
                            EFile = PDFFilename;
                        }
                        else if (HIS_EMailFormat == 1)
                        {
                            Attachment att = new Attachment(DCMFilename);
                            msg.Attachments.Add(att);
                            EFile = DCMFilename;
                        }
                        else
                        {
                            Attachment att = new Attachment(JPGFilename);
                            msg.Attachments.Add(att);
                            EFile = JPGFilename;
                        }

                        Logger(AppPath, EFile);

                        // The SMTP port must parse as an integer. If it does not, the catch below
                        // handles the exception.
                        sc.Port = Int32.Parse(HIS_EMailSMTPPort);
                        // The stored password is decrypted only into the local copy. The Globals
                        // value stays encrypted and is what ProgramExit saves.
                        HIS_EMailPassword = StringCipher.Decrypt(HIS_EMailPassword, "EMAIL_PASSWORD_KEY_PLACEHOLDER");
                        sc.Credentials = new NetworkCredential(HIS_EMail, HIS_EMailPassword);
                        sc.EnableSsl = Globals.HIS_EMailSSL == 1;

                        sc.Send(msg);

                        // let know to the user that the e-mail was sent                         
                        MessageBox.Show(Text10);

                        Logger(AppPath, "E-Mail successfully sent to " + ToAddr);
                        Logger(AppPath, "E-Mail successfully sent with the attachment " + EFile);

                        // EMail_Sent is set only after sc.Send has returned.
                        query2 = "UPDATE WorklistPatientTemp SET EMail_Sent='true' WHERE drvID=@drvID and UniqueID=@UniqueID";
                        SqlCommand emailSentCmd = new SqlCommand(query2, conn1);
                        emailSentCmd.Parameters.AddWithValue("@drvID", drvID ?? "");
                        emailSentCmd.Parameters.AddWithValue("@UniqueID", ChosenUniqueID ?? "");
                        emailSentCmd.ExecuteNonQuery();
                    }
                }
                catch(Exception)
                {
                    // No failure flag is set here, so the next call tries the e-mail again.
                    MessageBox.Show(Text11);
                    Logger(AppPath, "Attachment=" + EFile);
                    Logger(AppPath, "E-Mail not sent");
                }
            }
            else if(HIS_EMailOut == 0)
            {
                // With e-mail output off, the record is marked as e-mailed, in the same way as the
                // HL7 stage.
                SqlCommand emailSentCmd = new SqlCommand("UPDATE WorklistPatientTemp SET EMail_Sent='true' WHERE drvID=@drvID and UniqueID=@UniqueID", conn1);
                emailSentCmd.Parameters.AddWithValue("@drvID", drvID ?? "");
                emailSentCmd.Parameters.AddWithValue("@UniqueID", ChosenUniqueID ?? "");
                emailSentCmd.ExecuteNonQuery();
            }                   
            //---------------------------------------------------------------------------------
            //---------------------------------------------------------------------------------
            // send DICOM over C-STORE
            //---------------------------------------------------------------------------------


            String optCallingAET = "";
            // These stay empty if the settings table has no row with ID '1'.
            String optCalledAET = "";
            String optCalledIP = "";
            String optCalledPort = "";

            String commitCallingAET = "";
            String commitCalledAET = "";
            String commitCalledIP = "";
            String commitCalledPort = "";

            String arguments = "";
            // The table name comes from DicomSettingsTable, so each drvID has its own settings
            // table, and only the row with ID '1' is read. Store and commit settings come from
            // separate column sets.
            SqlCommand dbcmd3 = new SqlCommand("SELECT [STR_CallingAET], [STR_CalledAET], [STR_IPAddress], [STR_Port], [STRCommit_CallingAET], [STRCommit_CalledAET], [STRCommit_IPAddress], [STRCommit_Port] FROM " + DicomSettingsTable(drvID) + " WHERE ID='1' ", conn1);
            SqlDataReader objResult3 = dbcmd3.ExecuteReader();
            if (objResult3.Read())
            {
                optCallingAET = string.Format("{0}", objResult3["STR_CallingAET"]);
                optCalledAET = string.Format("{0}", objResult3["STR_CalledAET"]);
                optCalledIP = string.Format("{0}", objResult3["STR_IPAddress"]);
                optCalledPort = string.Format("{0}", objResult3["STR_Port"]);

                commitCallingAET = string.Format("{0}", objResult3["STRCommit_CallingAET"]);
                commitCalledAET = string.Format("{0}", objResult3["STRCommit_CalledAET"]);
                commitCalledIP = string.Format("{0}", objResult3["STRCommit_IPAddress"]);
                commitCalledPort = string.Format("{0}", objResult3["STRCommit_Port"]);
            }
            objResult3.Close();

            // C-STORE runs only when output is on and no earlier C-STORE failure is recorded in
            // Globals.
            if ((HIS_STROut == 1) && (HIS_STRSentFailure == 0))
            {
                Logger(AppPath, "STR Output");
                // Each field must not still contain its default label text, such as "STR Calling
                // AET". An empty field passes this test too, because IndexOf on an empty string
                // returns -1.
                if ((optCallingAET.IndexOf("STR Calling AET") == -1) && (optCalledAET.IndexOf("STR Called AET") == -1) && (optCalledIP.IndexOf("STR IP Address") == -1) && (optCalledPort.IndexOf("STR Port") == -1))
                {
                    // Format 1 first converts "<StudyInstanceUID>.xml" to "<StudyInstanceUID>.dcm"
                    // in AppPath's dcm folder with xml2dcm.exe. Other formats expect the .dcm file
                    // to be there already.
                    if (HIS_STRFormat == 1)
                    {
                        arguments = " \"" + AppPath + "dcm\\" + ChosenStudyInstanceUID + ".xml\" \"" + AppPath + "dcm\\" + ChosenStudyInstanceUID + ".dcm\" ";
                        Logger(AppPath, "XML2DCM=" + arguments);

                        Process p = new Process();

                        p.StartInfo.FileName = AppPath + "xml2dcm.exe";
                        p.StartInfo.Arguments = arguments;

                        p.StartInfo.UseShellExecute = false;
                        p.StartInfo.CreateNoWindow = true;
                        p.StartInfo.RedirectStandardOutput = true;
                        p.Start();
                        // The output is drained first, so a converter that writes more than the
                        // pipe holds cannot block.
                        p.StandardOutput.ReadToEnd();
                        p.WaitForExit();
                    }

                    // If the file is missing, the method only logs it. It does not set STR_Sent or
                    // the failure flag, so the next call tries again.
                    if (File.Exists(AppPath + "dcm\\" + ChosenStudyInstanceUID + ".dcm"))
                    {
                        arguments = " \"" + optCalledIP + "\" \"" + optCalledPort + "\" " + "-aet \"" + optCallingAET + "\" " + "-aec \"" + optCalledAET + "\" \"" + AppPath + "dcm\\" + ChosenStudyInstanceUID + ".dcm\"";

                        Process p = new Process();

                        p.StartInfo.FileName = AppPath + "storescu.exe";
                        p.StartInfo.Arguments = arguments;

                        p.StartInfo.UseShellExecute = false;
                        p.StartInfo.CreateNoWindow = true;
                        p.StartInfo.RedirectStandardOutput = true;
                        p.Start();

                        string output = p.StandardOutput.ReadToEnd();
                        p.WaitForExit();
                        // Success is judged from standard output only. The send counts as done
                        // unless one of the two association failure messages appears, so other
                        // failures that are not reported in those words still mark STR_Sent.
                        if ((output.IndexOf("F: Association Request Failed:") == -1) && (output.IndexOf("F: Association Rejected:") == -1))
                        {
                            SqlCommand dbcmd4 = new SqlCommand("UPDATE WorklistPatientTemp SET STR_Sent='true' WHERE drvID=@drvID and UniqueID=@UniqueID", conn1);
                            dbcmd4.Parameters.AddWithValue("@drvID", drvID ?? "");
                            dbcmd4.Parameters.AddWithValue("@UniqueID", ChosenUniqueID ?? "");
                            dbcmd4.ExecuteNonQuery();

                            //send STR Commit        
                            if (HIS_STRCommitOut == 1)
                            {
                                // This starts as null so that the finally can tell whether the
                                // constructor ran.
                                DCXREQ dcxReq = null;

                                try
                                {
                                    dcxReq = new DCXREQ();
                                    // The commit uses the STRCommit settings, which are separate
                                    // from the C-STORE ones. Only a COMException is caught: a port
                                    // that UInt16.Parse rejects throws out of the method, although
                                    // the finally still releases the object.
                                    dcxReq.CommitFiles(commitCallingAET, commitCalledAET, commitCalledIP, UInt16.Parse(commitCalledPort), AppPath + "dcm\\" + ChosenStudyInstanceUID + ".dcm");
                                }
                                catch (COMException exc)
                                {
                                    MessageBox.Show(exc.Message, Text12);
                                }
                                finally
                                {
                                    ReleaseComObject(dcxReq);
                                }
                            }
                        }
                        else
                        {
                            // This reaches Globals at the end of the method and blocks later
                            // C-STORE attempts until ProgramExit clears it.
                            HIS_STRSentFailure = 1;
                        }
                    }
                    else Logger(AppPath, "The file " + AppPath + "dcm\\" + ChosenStudyInstanceUID + ".dcm doesn't exist");
                }
                else
                {
                    // let know to the user that the STR call was not successful
                    MessageBox.Show(Text13, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    // This is the only path that returns 1.
                    returnCode = 1;
                }
            }
            else if (HIS_STROut == 0)
            {
                // With C-STORE off, the record is marked as stored, in the same way as the other
                // stages.
                SqlCommand dbcmd6 = new SqlCommand("UPDATE WorklistPatientTemp SET STR_Sent='true' WHERE drvID=@drvID and UniqueID=@UniqueID", conn1);
                dbcmd6.Parameters.AddWithValue("@drvID", drvID ?? "");
                dbcmd6.Parameters.AddWithValue("@UniqueID", ChosenUniqueID ?? "");
                dbcmd6.ExecuteNonQuery();
            }

            // Each secondary connection is closed under the same test that opened it.
            conn1.Close();

            if ((SqlMainName != "") && (SqlMainName != SqlUseName))
            {
                conn2.Close();
            }


            if ((SqlBackupName != "") && (SqlBackupName != SqlUseName))
            {
                conn3.Close();
            }


            if ((SqlLocalName != "") && (SqlLocalName != SqlUseName))
            {
                conn4.Close();
            }


            Logger(AppPath, "EEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEE FinishEndAcquisition function finished EEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEE");
            Logger(AppPath, " ");

            // The failure flags are copied back to Globals so that later calls see them.
            // HIS_EMailSentFailure is written back with the value it was read with.
            Globals.HIS_STRSentFailure = HIS_STRSentFailure;
            Globals.HIS_HL7OutSentFailure = HIS_HL7OutSentFailure;
            Globals.HIS_EMailSentFailure = HIS_EMailSentFailure;
            // HIS_EMailLast is set to the sender address HIS_EMail, not to the recipient list used
            // above.
            Globals.HIS_EMailLast = HIS_EMail;
            return returnCode;
        }

        /// <summary>
        /// Releases a COM object and ignores null, which is the case when the DCXREQ constructor
        /// threw.
        /// </summary>
        private void ReleaseComObject(object o)
        {
            if (o != null)
                Marshal.ReleaseComObject(o);
        }

        /// <summary>
        /// Builds a bracket-quoted per-driver table name and doubles any "]". Examples: "ECG" gives
        /// "[WorklistDICOMSettings_ECG]", "A]B" gives "[WorklistDICOMSettings_A]]B]", and null
        /// gives "[WorklistDICOMSettings_]".
        /// </summary>
        private static string DicomSettingsTable(string drvID)
        {
            return "[WorklistDICOMSettings_" + (drvID ?? "").Replace("]", "]]") + "]";
        }

        /// <summary>
        /// Releases this station's license entry, logs the user off in the audit trail, clears the
        /// password and failure flags, and saves the settings. The flags are cleared before the two
        /// save calls, so the zeros are what gets saved.
        /// </summary>
        public void ProgramExit(string drvID)
        { 
            string AppPath = ObdeLor.Globals.AppPath;
            Logger(AppPath, "SSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSS ProgramExit function started SSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSS");
            string SqlUseName = Globals.SqlUseName;
            string SqlMainName = Globals.SqlMainName;
            string SqlBackupName = Globals.SqlBackupName;
            string SqlLocalName = Globals.SqlLocalName;
            int HIS_StationNumber = Globals.HIS_StationNumber;
                        
            Logger(AppPath, " ");

            // These connections are opened with the same non-empty and different-from-SqlUseName
            // tests as in FinishEndAcquisition.
            SqlConnection conn1 = new SqlConnection(SqlUseName);
            SqlConnection conn2 = new SqlConnection(SqlMainName);
            SqlConnection conn3 = new SqlConnection(SqlBackupName);
            SqlConnection conn4 = new SqlConnection(SqlLocalName);

            conn1.Open();
            SqlCommand dateFormatCmd = new SqlCommand("set dateformat ymd", conn1) { CommandText = "set dateformat ymd" };
            dateFormatCmd.ExecuteNonQuery();
            if ((SqlMainName != "") && (SqlMainName != SqlUseName))
            {
                conn2.Open();
                SqlCommand dateFormatCmdMain = new SqlCommand("set dateformat ymd", conn2) { CommandText = "set dateformat ymd" };
                dateFormatCmdMain.ExecuteNonQuery();
            }
            if ((SqlBackupName != "") && (SqlBackupName != SqlUseName))
            {
                conn3.Open();
                SqlCommand dateFormatCmdBackup = new SqlCommand("set dateformat ymd", conn3) { CommandText = "set dateformat ymd" };
                dateFormatCmdBackup.ExecuteNonQuery();
            }
            if ((SqlLocalName != "") && (SqlLocalName != SqlUseName))
            {
                conn4.Open();
                SqlCommand dateFormatCmdLocal = new SqlCommand("set dateformat ymd", conn4) { CommandText = "set dateformat ymd" };
                dateFormatCmdLocal.ExecuteNonQuery();
            }

            // Both values are read from the primary database only. The column name includes the
            // station number, for example "MACAddress_2" for station 2.
            int HIS_UsedLicenses = 0;
            string HIS_MACAddress = "";
            SqlCommand sqlConnCmd664 = new SqlCommand("SELECT [UsedLicenses], [MACAddress_" + Convert.ToString(HIS_StationNumber) + "] FROM " + DicomSettingsTable(drvID) + " WHERE ID='1'", conn1);
            SqlDataReader sqlConnCmd665 = sqlConnCmd664.ExecuteReader();
            if (sqlConnCmd665.Read())
            {
                HIS_UsedLicenses = sqlConnCmd665.GetInt32(sqlConnCmd665.GetOrdinal("UsedLicenses"));  // read as an Int
                HIS_MACAddress = String.Format("{0}", sqlConnCmd665["MACAddress_" + Convert.ToString(HIS_StationNumber)]);
            }
            sqlConnCmd665.Close();
            // Only an 18-character value counts as an active entry. Example: UsedLicenses 3 with
            // an 18-character value gives 2 and the first 17 characters. Any other length changes
            // nothing.
            if (HIS_MACAddress.Length == 18)
            {
                HIS_UsedLicenses = HIS_UsedLicenses - 1;
                HIS_MACAddress = HIS_MACAddress.Substring(0, 17);

                // The UPDATE has no WHERE clause, so it writes every row of the table. The same
                // values are sent to each secondary database that was opened.
                String sqlConnCmd666 = "UPDATE " + DicomSettingsTable(drvID) + " SET [UsedLicenses]=@UsedLicenses, [MACAddress_" + Convert.ToString(HIS_StationNumber) + "]=@MACAddress";
                SqlCommand sqlConnCmd667 = new SqlCommand("", conn1) { CommandText = sqlConnCmd666 };
                sqlConnCmd667.Parameters.AddWithValue("@UsedLicenses", HIS_UsedLicenses);
                sqlConnCmd667.Parameters.AddWithValue("@MACAddress", HIS_MACAddress);
                sqlConnCmd667.ExecuteNonQuery();
                if ((SqlMainName != SqlUseName) && (SqlMainName != ""))
                {
                    SqlCommand sqlConnCmd668 = new SqlCommand("", conn2) { CommandText = sqlConnCmd666 };
                    sqlConnCmd668.Parameters.AddWithValue("@UsedLicenses", HIS_UsedLicenses);
                    sqlConnCmd668.Parameters.AddWithValue("@MACAddress", HIS_MACAddress);
                    sqlConnCmd668.ExecuteNonQuery();
                }
                if ((SqlBackupName != SqlUseName) && (SqlBackupName != ""))
                {
                    SqlCommand sqlConnCmd669 = new SqlCommand("", conn3) { CommandText = sqlConnCmd666 };
                    sqlConnCmd669.Parameters.AddWithValue("@UsedLicenses", HIS_UsedLicenses);
                    sqlConnCmd669.Parameters.AddWithValue("@MACAddress", HIS_MACAddress);
                    sqlConnCmd669.ExecuteNonQuery();
                }
                if ((SqlLocalName != SqlUseName) && (SqlLocalName != ""))
                {
                    SqlCommand sqlConnCmd6610 = new SqlCommand("", conn4) { CommandText = sqlConnCmd666 };
                    sqlConnCmd6610.Parameters.AddWithValue("@UsedLicenses", HIS_UsedLicenses);
                    sqlConnCmd6610.Parameters.AddWithValue("@MACAddress", HIS_MACAddress);
                    sqlConnCmd6610.ExecuteNonQuery();
                }
            }

            // The audit entry is written whether or not a license entry was released.
            AuditTrail(drvID, "User logged off", "");

            conn1.Close();
            if ((SqlMainName != "") && (SqlMainName != SqlUseName))
            {
                conn2.Close();
            }
            if ((SqlBackupName != "") && (SqlBackupName != SqlUseName))
            {
                conn3.Close();
            }
            if ((SqlLocalName != "") && (SqlLocalName != SqlUseName))
            {
                conn4.Close();
            }

            // The password and failure flags are reset so that the next session starts with every
            // output stage enabled.
            Globals.HIS_Password_OK = 0;
            Globals.HIS_Password1_OK = 0;
            Globals.HIS_EMailSentFailure = 0;
            Globals.HIS_HL7OutSentFailure = 0;
            Globals.HIS_MPPSSentFailure = 0;
            Globals.HIS_STRSentFailure = 0;
            
            // The settings are saved in two parts: worklist settings through SaveWorklist_ini and
            // mail, HL7 and flag settings through SaveGlobal. Both take their values from Globals
            // after the reset above.
            SaveWorklist_ini(drvID, Globals.AppPath, Globals.HIS_AutoWorklist, Globals.HIS_CancelToPatientInfo, Globals.HIS_EMailLast, Globals.HIS_EMailOut, Globals.HIS_HL7Out, Globals.HIS_JPGFileNameFormat, Globals.HIS_JPGOut,	Globals.HIS_JPGPath, Globals.HIS_MPPSOut, Globals.HIS_Password_OK, Globals.HIS_Password1_OK, Globals.HIS_PDFFileNameFormat, Globals.HIS_PDFOut, Globals.HIS_PDFPath, Globals.HIS_StationNumber, Globals.HIS_STRCommitOut, Globals.HIS_STRFormat, Globals.HIS_STROut, Globals.HIS_XMLFileNameFormat, Globals.HIS_XMLFormat, Globals.HIS_XMLOut, Globals.HIS_XMLPath);
            SaveGlobal(drvID, Globals.SqlUseName, Globals.HIS_EMail, Globals.HIS_EMailFormat, Globals.HIS_EMailMessage, Globals.HIS_EMailPassword, Globals.HIS_EMailSentFailure, Globals.HIS_InitialEMailSentSuccessful, Globals.HIS_EMailSMTPClient, Globals.HIS_EMailSMTPPort, Globals.HIS_EMailSSL, Globals.HIS_EMailSubject, Globals.HIS_EMailUserName, Globals.HIS_HL7OutIPAddress, Globals.HIS_HL7OutMessageType, Globals.HIS_HL7OutPort, Globals.HIS_HL7OutSendingApplication, Globals.HIS_HL7OutSendingFacility, Globals.HIS_HL7OutReceivingApplication, Globals.HIS_HL7OutReceivingFacility, Globals.HIS_HL7OutSentFailure, Globals.HIS_LicenseTimedOut, Globals.HIS_MPPSSentFailure, Globals.HIS_STRSentFailure);
        
            Logger(AppPath, "EEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEE ProgramExit function finished EEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEE");
            Logger(AppPath, " ");
        }

        /// <summary>
        /// Writes a "Patient selected" audit entry for ChosenUniqueID between start and finish log
        /// markers.
        /// </summary>
        public void EnterPatient(string drvID, int AutoFillType, string ChosenUniqueID)
        {
            Logger(Globals.AppPath, " ");
            Logger(Globals.AppPath, "SSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSS EnterPatient function started SSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSS");
            AuditTrail(drvID, "Patient selected", ChosenUniqueID);
            Logger(Globals.AppPath, "EEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEE EnterPatient function finished EEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEE");
            Logger(Globals.AppPath, " ");
        }

        /// <summary>
        /// Writes a "Patient exited" audit entry for ChosenUniqueID between start and finish log
        /// markers.
        /// </summary>
        public void LeavePatient(string drvID, int AutoFillType, string ChosenUniqueID)
        {
            Logger(Globals.AppPath, " ");
            Logger(Globals.AppPath, "SSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSS LeavePatient function started SSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSS");
            AuditTrail(drvID, "Patient exited", ChosenUniqueID);
            Logger(Globals.AppPath, "EEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEE LeavePatient function finished EEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEE");
            Logger(Globals.AppPath, " ");
        }

        /// <summary>
        /// Writes a "Report printed" audit entry for ChosenUniqueID between start and finish log
        /// markers.
        /// </summary>
        public void PrintPatient(string drvID, int AutoFillType, string ChosenUniqueID)
        {
            Logger(Globals.AppPath, " ");
            Logger(Globals.AppPath, "SSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSS PrintPatient function started SSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSS");
            AuditTrail(drvID, "Report printed", ChosenUniqueID);            
            Logger(Globals.AppPath, "EEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEE PrintPatient function finished EEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEE");
            Logger(Globals.AppPath, " ");
        }

        /// <summary>
        /// Writes a "Patient modified" audit entry for ChosenUniqueID between start and finish log
        /// markers.
        /// </summary>
        public void ModifyPatient(string drvID, int AutoFillType, string ChosenUniqueID)
        {
            Logger(Globals.AppPath, " ");
            Logger(Globals.AppPath, "SSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSS ModifyPatient function started SSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSSS");
            AuditTrail(drvID, "Patient modified", ChosenUniqueID);
            Logger(Globals.AppPath, "EEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEE ModifyPatient function finished EEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEE");
            Logger(Globals.AppPath, " ");
        }
    }
}
