/*
 * Runs DatabaseAttach against a SqlServerStandIn process that the StandIn fixture starts once per
 * test class, and checks the returned list, the log text and the progress events. Each test gets a
 * fresh temporary folder of .mdf files. The server keeps its catalogue of attached databases for
 * as long as its process runs, across every test of the class, so database names carry the
 * folder's name to stay unique.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using sqlservermigralo;
using Xunit;

namespace Tests
{
    /// <summary>Starts the SQL Server stand-in of stubs/ on an instance of the tests' own.</summary>
    public class StandIn : IDisposable
    {
        public const string Instance = "MIGRALOTESZT", Login = "migralo", Password = "Jelszo123";
        readonly Process process;

        public StandIn()
        {
            // The server executable is expected beside the test assembly; CodeBase is a file URI,
            // and LocalPath turns it into a path.
            string exe = Path.Combine(Path.GetDirectoryName(new Uri(typeof(StandIn).Assembly.CodeBase).LocalPath), "SqlServerStandIn.exe");
            process = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" " + Instance + " " + Login + " " + Password) { UseShellExecute = false, RedirectStandardOutput = true });
            // Its first line says that it listens; the rest is read away.
            process.StandardOutput.ReadLine();
            // Draining the rest keeps the redirected output pipe from filling, which would block
            // the server's Console.WriteLine calls and so stall its replies.
            process.StandardOutput.ReadToEndAsync();
        }

        public void Dispose()
        {
            process.Kill();
        }
    }

    public class DatabaseAttachTests : IClassFixture<StandIn>, IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test has its own folder, which
        /// Dispose deletes together with its files.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        readonly StringWriter log = new StringWriter();

        public DatabaseAttachTests()
        {
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        /// <summary>Databases with names unique to this test, whose .mdf files exist unless named in missing.</summary>
        List<DatabaseInfo> Databases(int count, params int[] missing)
        {
            List<DatabaseInfo> list = new List<DatabaseInfo>();
            for (int i = 0; i < count; i++)
            {
                DatabaseInfo db = new DatabaseInfo { Name = "Ceg" + i + "_" + Path.GetFileName(dir), Path = Path.Combine(dir, "Ceg" + i + ".mdf") };
                if (!missing.Contains(i)) File.WriteAllText(db.Path, "adat");
                list.Add(db);
            }
            return list;
        }

        List<DatabaseInfo> Run(DatabaseAttach attach, List<DatabaseInfo> databases, string mode, string password = StandIn.Password)
        {
            return attach.databaseDetachAttach(databases, true, StandIn.Login, password, StandIn.Instance, mode, false, log);
        }

        /// <summary>
        /// Counts the log lines that contain text, across every Run of the current test, so later
        /// checks expect running totals.
        /// </summary>
        int Lines(string text)
        {
            return log.ToString().Split('\n').Count(l => l.Contains(text));
        }

        [Fact]
        public void AttachDetachAndDetachAttachRunOnTheServer()
        {
            List<DatabaseInfo> databases = Databases(2);
            DatabaseAttach attach = new DatabaseAttach();

            // The server creates the missing Ceg0_log.ldf, because it makes an empty log file
            // whenever the named one does not exist.
            Assert.Equal(databases, Run(attach, databases, "attach"));
            Assert.Equal(2, Lines("csatolása sikeresen"));
            Assert.True(File.Exists(Path.Combine(dir, "Ceg0_log.ldf")));

            Assert.Empty(Run(attach, databases, "detach"));
            Assert.Equal(2, Lines("leválasztása sikeresen"));

            Assert.Equal(databases, Run(attach, databases, "detach_attach"));
            Assert.Equal(4, Lines("csatolása sikeresen"));
            Assert.Equal(0, Lines("Hiba"));
        }

        [Fact]
        public void FailedAttachIsLoggedAndTheNextDatabaseFollows()
        {
            // Database 0 gets no .mdf file, so the server answers it with error 5120; its text
            // must appear inside the logged Hiba line, while database 1 still attaches.
            List<DatabaseInfo> databases = Databases(2, 0);

            Assert.Equal(new[] { databases[1] }, Run(new DatabaseAttach(), databases, "attach"));
            Assert.Equal(1, Lines("Hiba: A(z) " + databases[0].Name + " nevű adatbázis létrehozása problémába ütközött az " + StandIn.Instance + " szerveren. (Az adatfájl nem található: " + databases[0].Path));
        }

        [Fact]
        public void WrongPasswordOrUnknownModeAttachesNothing()
        {
            List<DatabaseInfo> databases = Databases(1);

            // With a wrong password the server sends error 18456 and closes the connection, so
            // nothing is attached and one Hiba line is logged.
            Assert.Empty(Run(new DatabaseAttach(), databases, "attach", "rossz"));
            Assert.Equal(1, Lines("Hiba"));
            Assert.Empty(Run(new DatabaseAttach(), databases, "csatol"));
            // This attach succeeds only because the two runs before it attached nothing; the
            // server rejects a name already in its catalogue with error 1801.
            Assert.Equal(databases, Run(new DatabaseAttach(), databases, "attach"));
        }

        [Fact]
        public void ProgressCarriesNameAndPathAndCancelStopsBeforeTheNext()
        {
            List<DatabaseInfo> databases = Databases(3);
            DatabaseAttach attach = new DatabaseAttach();
            List<ProgressEventArgs> steps = new List<ProgressEventArgs>();
            attach.OnUpdateStatus += (sender, e) => steps.Add(e);

            Run(attach, databases, "attach");
            Assert.Equal(databases.Select(d => d.Name + " (" + d.Path + ")"), steps.Select(e => e.Status));
            // One event per database of three, with integer percentages: 100/3 gives 33 and 200/3
            // gives 66.
            Assert.Equal(new[] { 33, 66, 100 }, steps.Select(e => e.Percentage));

            // This handler runs after the one above, so the flag is set as soon as the first
            // database is reported, and the run stops before the second.
            attach.OnUpdateStatus += (sender, e) => attach.cancelFlag = true;
            Assert.Equal(new[] { databases[0] }, Run(attach, databases, "detach_attach"));
        }
    }
}
