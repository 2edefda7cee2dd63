using System;
using System.Windows.Forms;
namespace ObdeLor
{
    /// <summary>
    /// Modal dialog in which the user edits the e-mail subject and body before they are sent. On OK
    /// SubjectTemp and BodyTemp hold the edited texts; otherwise they keep the texts passed in.
    /// </summary>
    public class MailList : Form
    {
        public String SubjectTemp;
        public String BodyTemp;

        public MailList(String SqlUseName, String Body, String Subject)
        {
            SubjectTemp = Subject;
            BodyTemp = Body;
            Text = "E-Mail (" + SqlUseName + ")";
            Width = 500;
            Height = 400;
            TextBox subjectBox = new TextBox { Text = Subject, Dock = DockStyle.Top };
            TextBox bodyBox = new TextBox { Text = Body, Multiline = true, Dock = DockStyle.Fill, ScrollBars = ScrollBars.Vertical };
            Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Dock = DockStyle.Bottom };
            ok.Click += (s, e) => { SubjectTemp = subjectBox.Text; BodyTemp = bodyBox.Text; };
            Controls.Add(bodyBox);
            Controls.Add(subjectBox);
            Controls.Add(ok);
            AcceptButton = ok;
        }
    }
}
