// Stand-in for com0com's setup program setupg.exe: com0com is a Windows driver. It shows the pairs
// that setupc.exe, beside it, lists.
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

namespace Com0comStandIn
{
    class Setupg
    {
        [STAThread]
        static void Main()
        {
            ProcessStartInfo setupc = new ProcessStartInfo(Path.Combine(Path.GetDirectoryName(typeof(Setupg).Assembly.Location), "setupc.exe"), "list")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            string pairs;
            using (Process process = Process.Start(setupc))
            {
                pairs = process.StandardOutput.ReadToEnd();
            }

            Form form = new Form { Text = "com0com setup", ClientSize = new System.Drawing.Size(320, 160) };
            form.Controls.Add(new TextBox { Multiline = true, ReadOnly = true, Dock = DockStyle.Fill, Text = pairs });
            Application.Run(form);
        }
    }
}
