/*
 * Appends one timestamped line per call to a per-day text file under ./Log, relative to the
 * working directory, and creates the folder and file on first use. SFTP_Client calls it for
 * connection, transfer and error events.
 */
using System;
using System.IO;

namespace SFTP_Client
{
    public class LogClass
    {

		public static void WriteLogFile(string input)
        {
            DateTime d = DateTime.Now;

            // The name prefix is the year followed by a two-digit month and day, so the log files
            // sort by date.
            String dateString = d.Year.ToString();
            dateString += d.Month.ToString("00");
            dateString += d.Day.ToString("00");

            string fileDir = "./Log/";
            if (Directory.Exists(fileDir) == false)
            {
                Directory.CreateDirectory(fileDir);
            }

            string filePath = fileDir + dateString + "LogFile.txt";
            FileInfo f = new FileInfo(filePath);
            if (f.Exists == false)
            {
                File.Create(filePath).Close();
                f = new FileInfo(filePath);
            }
            using (FileStream fs = f.OpenWrite())
            {
                StreamWriter w = new StreamWriter(fs);
                // OpenWrite neither truncates nor starts at the end, so this seek makes every call
                // append.
                w.BaseStream.Seek(0, SeekOrigin.End);

                w.Write("{0} {1} :", DateTime.Now.ToLongDateString(),
                    DateTime.Now.ToLongTimeString());
                w.Write(input + "\n\r");
                w.Flush();

                w.Close();
            }
        }
    }
}
