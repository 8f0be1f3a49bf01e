/*
 * Builds a source folder with two .mdf files, a .txt file and a subfolder holding one .mdf, then
 * runs DirectoryCopy into a separate target folder. The tests check which files arrive, what
 * becomes of a file that already exists in the target, which warnings and notes are logged, and
 * the progress events. One test answers a modal prompt through a Windows Forms timer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using sqlservermigralo;
using Xunit;

// Mono's Windows Forms takes one thread at a time, and two test classes open forms.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public class DirectoryCopyTests : IDisposable
    {
        /// <summary>
        /// Both paths are random and new for each test; target is not created here, so each test
        /// makes it only when it needs an existing file in it.
        /// </summary>
        readonly string source = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        readonly string target = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        readonly StringWriter log = new StringWriter();

        public DirectoryCopyTests()
        {
            Directory.CreateDirectory(Path.Combine(source, "al"));
            File.WriteAllText(Path.Combine(source, "a.mdf"), "uj a");
            File.WriteAllText(Path.Combine(source, "b.mdf"), "uj b");
            File.WriteAllText(Path.Combine(source, "c.txt"), "uj c");
            File.WriteAllText(Path.Combine(source, "al", "d.mdf"), "uj d");
        }

        public void Dispose()
        {
            Directory.Delete(source, true);
            if (Directory.Exists(target)) Directory.Delete(target, true);
        }

        [Fact]
        public void CopiesListedTopFilesAndWholeSubfolders()
        {
            DirectoryCopy copy = new DirectoryCopy();
            List<ProgressEventArgs> steps = new List<ProgressEventArgs>();
            copy.OnUpdateStatus += (sender, e) => steps.Add(e);

            // Only the two listed top-level files are copied, so c.txt stays behind, yet the
            // subfolder arrives whole with d.mdf.
            copy.directoryCopy(source, target, true, false, false, false, log, new List<string> { "a.mdf", "b.mdf" });

            Assert.Equal("uj a", File.ReadAllText(Path.Combine(target, "a.mdf")));
            Assert.Equal("uj b", File.ReadAllText(Path.Combine(target, "b.mdf")));
            Assert.False(File.Exists(Path.Combine(target, "c.txt")));
            Assert.Equal("uj d", File.ReadAllText(Path.Combine(target, "al", "d.mdf")));
            // The statuses are sorted so the check does not depend on the order of the files.
            Assert.Equal(new[] { "a.mdf", "b.mdf", "d.mdf" }, steps.Select(e => e.Status).OrderBy(n => n));
            // The two listed files report 50 and 100, and the subfolder's single file reports its
            // own 100.
            Assert.Equal(new[] { 50, 100, 100 }, steps.Select(e => e.Percentage));
        }

        [Fact]
        public void ExistingTargetIsKeptWhenOverwritingIsOff()
        {
            Directory.CreateDirectory(target);
            File.WriteAllText(Path.Combine(target, "a.mdf"), "regi a");

            // With overwriting off, the existing a.mdf keeps its old text and only a warning is
            // logged.
            new DirectoryCopy().directoryCopy(source, target, false, false, false, true, log, new List<string> { "a.mdf" });

            Assert.Equal("regi a", File.ReadAllText(Path.Combine(target, "a.mdf")));
            Assert.Contains("Figyelmeztetés: A(z) a.mdf nevű állomány létezik ezen a gépen. A felülírás a beállítások alapján nem engedélyezett", log.ToString());
        }

        [Theory]
        [InlineData(true, "Az eredeti állapotról készült egy .backup típusú másolat")]
        [InlineData(false, "Az eredeti állapotról nem készült másolat")]
        public void ExistingTargetIsOverwrittenWithOrWithoutBackup(bool backup, string logged)
        {
            Directory.CreateDirectory(target);
            File.WriteAllText(Path.Combine(target, "a.mdf"), "regi a");

            // With overwriting on, the new text replaces the old, and the backup flag decides
            // whether the old text survives as a.mdf.backup.
            new DirectoryCopy().directoryCopy(source, target, false, false, true, backup, log, new List<string> { "a.mdf" });

            Assert.Equal("uj a", File.ReadAllText(Path.Combine(target, "a.mdf")));
            Assert.Equal(backup, File.Exists(Path.Combine(target, "a.mdf.backup")));
            if (backup) Assert.Equal("regi a", File.ReadAllText(Path.Combine(target, "a.mdf.backup")));
            Assert.Contains(logged, log.ToString());
            Assert.Contains("Információ: A(z) a.mdf nevű állomány felülírása sikeres.", log.ToString());
        }

        [Theory]
        [InlineData(false, DialogResult.No)]
        [InlineData(true, DialogResult.Cancel)]
        public void StoppingAtAnExistingFileCopiesNoSubfolder(bool overwrite, DialogResult answer)
        {
            Directory.CreateDirectory(target);
            File.WriteAllText(Path.Combine(target, "a.mdf"), "regi a");
            // Answers the prompt about a.mdf as the user would.
            Timer timer = new Timer { Interval = 100 };
            // A Windows Forms timer ticks on the thread's message loop, which runs while a modal
            // dialog is open; setting DialogResult closes the prompt with the given answer.
            timer.Tick += (sender, e) => { foreach (Form form in Application.OpenForms.Cast<Form>().ToList()) form.DialogResult = answer; };
            timer.Start();

            // Passing no file list copies everything, and the existing a.mdf raises the prompt;
            // answering No, or Cancel with overwriting on, stops the copy.
            new DirectoryCopy().directoryCopy(source, target, true, true, overwrite, false, log);
            timer.Dispose();

            Assert.Equal("regi a", File.ReadAllText(Path.Combine(target, "a.mdf")));
            // The subfolder must not be created once the copy stops at a.mdf.
            Assert.False(Directory.Exists(Path.Combine(target, "al")));
        }

        [Fact]
        public void MissingSourceThrows()
        {
            // A source folder that does not exist must throw rather than produce an empty target.
            Assert.Throws<DirectoryNotFoundException>(() => new DirectoryCopy().directoryCopy(Path.Combine(source, "nincs"), target, true, false, false, false, log));
        }
    }
}
