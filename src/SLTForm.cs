/*
 * Shows License.txt from the program's folder in a read-only, scrolling text box, with an OK
 * button that closes the window.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace DP
{
    // The licence terms, read-only, from License.txt beside the program.
    public class SLTForm : Form
    {
        public SLTForm()
        {
            Text = "License Terms";
            ClientSize = new Size(560, 400);
            var terms = new TextBox
            {
                Multiline = true,
                ReadOnly = true,
                ScrollBars = ScrollBars.Vertical,
                Dock = DockStyle.Fill,
                Text = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "License.txt")),
            };
            var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Dock = DockStyle.Bottom };
            Controls.Add(terms);
            // Added after the filling text box so that it docks first and keeps its strip at the
            // bottom.
            Controls.Add(ok);
            AcceptButton = ok;
        }
    }
}
