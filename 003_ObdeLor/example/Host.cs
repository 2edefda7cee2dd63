// The cardiology program's part around ObdeLor's calls, shared by the example and the tests (which
// compile this file by link): install the application files, and close dialogs as a user would.
using System;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ObdeLor;

public static class Host
{
    /// <summary>
    /// Copies AppFiles (beside this program) to drvID's application folder (ObdeLor's AppPath; under
    /// Mono a file name prefix in the working folder), under the names ObdeLor reads them by.
    /// </summary>
    public static void InstallAppFiles(string drvID)
    {
        string app = drvID == "ABP" ? "C:\\DMSABPSat\\" : drvID == "RESTING" ? "C:\\Resting12LeadSat\\" : drvID == "HOLTER" ? "C:\\CS12Sat\\" : "C:\\StressSat\\";
        string src = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AppFiles");
        File.Copy(Path.Combine(src, "WorklistEng.ini"), app + "\\WorklistEng.ini", true);
        File.Copy(Path.Combine(src, "HL7OutputFormat.txt"), app + "HL7OutputFormat.txt", true);
        File.Copy(Path.Combine(src, "Setting.ini"), app + "Setting.ini", true);
    }

    /// <summary>
    /// Stores settings as the host's settings screen does, for ObdeLor's next Initialize or
    /// GetOutputs: each Name=value of settings (';'-separated) replaces the line Name= of AppPath's
    /// Worklist.ini, or else sets column Name of drvID's WorklistDICOMSettings row; HIS_EMailPassword
    /// is stored encrypted under the passphrase ObdeLor's e-mail output decrypts it with.
    /// </summary>
    public static void Settings(string drvID, string AppPath, string SqlUseName, string settings)
    {
        string ini = AppPath + "\\Worklist.ini";
        string[] lines = File.ReadAllLines(ini);
        using (var conn = new SqlConnection(SqlUseName))
        {
            conn.Open();
            foreach (string s in settings.Split(';'))
            {
                string name = s.Substring(0, s.IndexOf('=')), value = s.Substring(s.IndexOf('=') + 1);
                int i = Array.FindIndex(lines, l => l.StartsWith(name + "="));
                if (i >= 0) { lines[i] = s; continue; }
                if (name == "HIS_EMailPassword") value = StringCipher.Encrypt(value, "EMAIL_PASSWORD_KEY_PLACEHOLDER");
                var cmd = new SqlCommand("UPDATE [WorklistDICOMSettings_" + drvID + "] SET [" + name + "]=@value WHERE ID='1'", conn);
                cmd.Parameters.AddWithValue("@value", value);
                cmd.ExecuteNonQuery();
            }
        }
        File.WriteAllLines(ini, lines);
    }

    /// <summary>
    /// Starts a timer on the calling (STA) thread that presses OK on every open MessageBox or
    /// MailList dialog, so MailList keeps the texts as edited (SubjectTemp/BodyTemp).
    /// </summary>
    public static Timer StartCloser()
    {
        var timer = new Timer { Interval = 200 };
        timer.Tick += (s, e) =>
        {
            foreach (Form f in Application.OpenForms.Cast<Form>().ToArray())
            {
                Console.WriteLine("dialog \"" + f.Text + "\": OK");
                if (f.AcceptButton is Button ok) ok.PerformClick(); else f.Close();
            }
        };
        timer.Start();
        return timer;
    }
}
