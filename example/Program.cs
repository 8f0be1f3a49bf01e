// Example: one migration through the back end, as a caller's Windows Forms program runs it.
// Start: mono Example.exe SOURCE_FOLDER DATA_FOLDER INSTANCE LOGIN PASSWORD
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using sqlservermigralo;

namespace Example
{
    static class Program
    {
        static ProgressDisplay display;

        [STAThread]
        static void Main(string[] args)
        {
            display = new ProgressDisplay();
            display.Show();

            // Every file and subfolder of the source, warnings shown, overwriting and backups on.
            DirectoryCopy copy = new DirectoryCopy();
            copy.OnUpdateStatus += WriteProgress;
            copy.directoryCopy(args[0], args[1], true, true, true, true, Console.Out);

            // Every .mdf file of the data folder, named after the file, with an SQL login.
            List<DatabaseInfo> databases = Directory.GetFiles(args[1], "*.mdf").Select(f => new DatabaseInfo { Name = Path.GetFileNameWithoutExtension(f), Path = f }).ToList();
            DatabaseAttach attach = new DatabaseAttach();
            attach.OnUpdateStatus += WriteProgress;
            List<DatabaseInfo> attached = attach.databaseDetachAttach(databases, true, args[3], args[4], args[2], "attach", true, Console.Out);

            display.textBoxProgressDisplay.AppendText("Csatolt adatbázisok száma: " + attached.Count + Environment.NewLine);
            // Open until Bezár is pressed.
            Application.Run(display);
        }

        static void WriteProgress(object sender, ProgressEventArgs e)
        {
            display.textBoxProgressDisplay.AppendText(e.Status + " " + e.Percentage + "%" + Environment.NewLine);
            // The work runs on the window's own thread, so it is painted here.
            Application.DoEvents();
        }
    }
}
