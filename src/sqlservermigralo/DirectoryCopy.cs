/*
 * Copies the files of one folder, optionally filtered by name, into a target folder, then recurses
 * into its subfolders. When a file already exists at the target, the overwrite, backup and dialog
 * options decide the outcome. The file is skipped, or a ".backup" copy of the existing file is
 * made before overwriting, or the user is asked, and each decision is logged to the writer.
 * Progress goes out through OnUpdateStatus for each selected file. The shared public cancelFlag
 * lets a dialog answer or an outside caller stop both the file loop and the remaining subfolders.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;

namespace sqlservermigralo
{
    public class DirectoryCopy
    {
        public delegate void StatusUpdateHandler(object sender, ProgressEventArgs e);
        public event StatusUpdateHandler OnUpdateStatus;
        /// <summary>
        /// Reset to false on entry to every directoryCopy call, including each recursive one, and
        /// checked before each file and each subfolder, so a cancel request only takes effect once
        /// a run is under way.
        /// </summary>
        public bool cancelFlag = false;

        public DirectoryCopy()
        {
        }

        /// <summary>
        /// fileList holds bare file names to copy from this folder only; the recursive call passes
        /// none, so every file in subfolders is copied. tw is written without a null check whenever
        /// a target file already exists.
        /// </summary>
        public void directoryCopy(string sourceDirName, string destDirName, bool copySubDirs, bool checkBoxWarningDisplay, bool checkBoxDatabaseOverwriteEnable, bool checkBoxBackupOverwrittenDataEnabled, TextWriter tw, List<string> fileList = null)
        {
            // i counts the files handled in this call only and feeds the progress percent.
            int i = 0;
            cancelFlag = false;

            DirectoryInfo dir = new DirectoryInfo(sourceDirName);
            // A missing source stops the run with an exception before anything is created in the
            // target; in a recursive call it propagates up and ends the parent's copy too.
            if (!dir.Exists) throw new DirectoryNotFoundException("A forrás mappa nem létezik, vagy nem elérhető: " + sourceDirName);

            DirectoryInfo[] dirs = dir.GetDirectories();
            // Creating the target first lets the CopyTo calls below work for a missing
            // destination; CreateDirectory also builds any missing parent folders.
            if (!Directory.Exists(destDirName)) Directory.CreateDirectory(destDirName);

            FileInfo[] files = dir.GetFiles();
            // selected is the divisor for the progress percent: the number of files that pass the
            // filter below. When it is 0, no file passes, so the division is never reached.
            int selected = fileList == null ? files.Length : Array.FindAll(files, f => fileList.Contains(f.Name)).Length;
            foreach (FileInfo file in files)
            {
                if (cancelFlag) break;

                // Both sides are evaluated with |; the test reads as "no filter, or the name is in
                // the filter". Matching uses List.Contains, so it is exact and case-sensitive.
                if ((fileList != null && fileList.Contains(file.Name)) | fileList == null)
                {
                    // Counts the selected files out of the folder's selected files. Each subfolder
                    // starts again from zero.
                    double fPercent = ((++i * 100) / selected);
                    // With 4 selected files the reports are 25, 50, 75 and 100.
                    UpdateStatus(file.Name, (int)fPercent);

                    string temppath = Path.Combine(destDirName, file.Name);

                    // A new file is copied without overwrite; every branch below handles a name
                    // that already exists in the target.
                    if (!File.Exists(temppath)) file.CopyTo(temppath, false);
                    else
                    {
                        // With overwrite disabled the existing file is left alone and a warning is
                        // logged; without the dialog option the loop just moves on to the next
                        // file.
                        if (!checkBoxDatabaseOverwriteEnable)
                        {
                            // The name shown is the part of file.Name after its last backslash.
                            tw.WriteLine("" +
                            DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss") +
                            "   Figyelmeztetés: A(z) " + file.Name.ToString().Split('\\')[file.Name.ToString().Split('\\').Length - 1] + " nevű állomány létezik ezen a gépen. A felülírás a beállítások alapján nem engedélyezett (Létező adatbázisok felülírása nincs bepipálva a Beállítások oldalon).");

                            if (checkBoxWarningDisplay)
                            {
                                DialogResult res = MessageBox.Show("A(z) " + file.Name.ToString().Split('\\')[file.Name.ToString().Split('\\').Length - 1] + " nevű állomány létezik ezen a gépen. A felülírás a beállítások alapján nem engedélyezett (Létező adatbázisok felülírása nincs bepipálva a Beállítások oldalon)." +
                            "\n\nHa szeretné folytatni a következő állományra ugorva, akkor nyomjon Igen-t, ha leállítja a folyamatot akkor Nem-et.", "Hiba",
                                    System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Error);

                                // cancelFlag also keeps the subfolders below from being copied.
                                if (res == System.Windows.Forms.DialogResult.No) { cancelFlag = true; break; }
                            } 
                        } else
                        {
                            // With overwrite enabled and dialogs on, Yes backs up (if enabled) and
                            // overwrites, No skips this file with nothing logged, and Cancel stops
                            // the whole copy, subfolders included.
                            if (checkBoxWarningDisplay)
                            {
                                DialogResult resOverwrite = MessageBox.Show("A(z) " + file.Name.ToString().Split('\\')[file.Name.ToString().Split('\\').Length - 1] + " nevű állomány létezik ezen a gépen. A felülírás a beállítások alapján engedélyezett." +
                            "\n\nHa szeretné felülírni az adatbázist a mentésben található adatokkal, akkor nyomjon Igen-t, ha felülírás nélkül szeretne továbblépni a következő cég adatbázisára, akkor nyomjon Nem gombot. A Mégsem gombot megnyomva a helyreállítási folyamat le fog állni.", "Figyelmeztetés",
                                System.Windows.Forms.MessageBoxButtons.YesNoCancel, System.Windows.Forms.MessageBoxIcon.Warning);

                                if (resOverwrite == System.Windows.Forms.DialogResult.Yes)
                                {
                                    // The backup is a copy of the existing target file beside it,
                                    // with ".backup" appended to its name, and it replaces any
                                    // earlier backup of that name. A failed backup is only logged;
                                    // the overwrite still goes ahead.
                                    if (checkBoxBackupOverwrittenDataEnabled)
                                    {

                                        try
                                        {
                                            FileInfo fileOriginal = new FileInfo(temppath);
                                            fileOriginal.CopyTo(temppath + ".backup", true);
                                            tw.WriteLine("" +
                                            DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss") +
                                            "   Információ: A(z) " + file.Name.ToString().Split('\\')[file.Name.ToString().Split('\\').Length - 1] + " nevű állomány létezik ezen a gépen. A felülírás a beállítások alapján engedélyezett. Az eredeti állapotról készült egy .backup típusú másolat az adatbázisok könyvtárába.");
                                        }
                                        catch (Exception ex)
                                        {
                                            tw.WriteLine("" +
                                            DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss") +
                                            "   Figyelmeztetés: A(z) " + file.Name.ToString().Split('\\')[file.Name.ToString().Split('\\').Length - 1] + " nevű állomány létezik ezen a gépen. A felülírás a beállítások alapján engedélyezett. Az eredeti állapotról azonban nem készült másolat. (" + ex.Message + ")");
                                        }
                                    } else
                                    {
                                        tw.WriteLine("" +
                                            DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss") +
                                            "   Információ: A(z) " + file.Name.ToString().Split('\\')[file.Name.ToString().Split('\\').Length - 1] + " nevű állomány létezik ezen a gépen. A felülírás a beállítások alapján engedélyezett. Az eredeti állapotról nem készült másolat az adatbázisok könyvtárába, mivel elvette a pipát ettől az opciótól a Beállítások oldalon.");
                                    }

                                    try
                                    {   
                                        // The overwrite runs after the backup step, so the old
                                        // content is saved first when that option is on.
                                        file.CopyTo(temppath, true);
                                        tw.WriteLine("" +
                                         DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss") +
                                         "   Információ: A(z) " + file.Name.ToString().Split('\\')[file.Name.ToString().Split('\\').Length - 1] + " nevű állomány felülírása sikeres.");
                                    } catch(Exception ex)
                                    {
                                        if (checkBoxWarningDisplay)
                                        {

                                            DialogResult res = MessageBox.Show("A(z) " + file.Name.ToString().Split('\\')[file.Name.ToString().Split('\\').Length - 1] + " nevű állomány felülírása sikertelen.\n\nBővebben:\n" + ex.Message +
                                        "\n\nHa szeretné folytatni a következő állományra ugorva, akkor nyomjon Igen-t, ha leállítja a folyamatot akkor Nem-et.", "Hiba",
                                                System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Error);

                                            // Choosing No still writes the error line below;
                                            // cancelFlag then stops the next file and subfolder.
                                            if (res == System.Windows.Forms.DialogResult.No) cancelFlag = true;
                                        }

                                        tw.WriteLine("" +
                                            DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss") +
                                            "   Hiba: A(z) " + file.Name.ToString().Split('\\')[file.Name.ToString().Split('\\').Length - 1] + " nevű állomány felülírása sikertelen. (" + ex.Message + ")");
                                    }
                                    
                                }

                                // Cancel is checked after the Yes block, so it never overlaps with
                                // an overwrite; No passes both checks and the loop goes on.
                                if (resOverwrite == System.Windows.Forms.DialogResult.Cancel)
                                {
                                    cancelFlag = true;
                                    break;
                                }
                            } else
                            {
                                // With overwrite enabled and dialogs off, the same
                                // backup-then-overwrite sequence runs without asking anything.
                                if (checkBoxBackupOverwrittenDataEnabled)
                                {

                                    try
                                    {
                                        FileInfo fileOriginal = new FileInfo(temppath);
                                        fileOriginal.CopyTo(temppath + ".backup", true);
                                        tw.WriteLine("" +
                                        DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss") +
                                        "   Információ: A(z) " + file.Name.ToString().Split('\\')[file.Name.ToString().Split('\\').Length - 1] + " nevű állomány létezik ezen a gépen. A felülírás a beállítások alapján engedélyezett. Az eredeti állapotról készült egy .backup típusú másolat az adatbázisok könyvtárába.");
                                    }
                                    catch (Exception ex)
                                    {
                                        tw.WriteLine("" +
                                        DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss") +
                                        "   Figyelmeztetés: A(z) " + file.Name.ToString().Split('\\')[file.Name.ToString().Split('\\').Length - 1] + " nevű állomány létezik ezen a gépen. A felülírás a beállítások alapján engedélyezett. Az eredeti állapotról azonban nem készült másolat. (" + ex.Message + ")");
                                    }
                                } else
                                {
                                    tw.WriteLine("" +
                                       DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss") +
                                       "   Információ: A(z) " + file.Name.ToString().Split('\\')[file.Name.ToString().Split('\\').Length - 1] + " nevű állomány létezik ezen a gépen. A felülírás a beállítások alapján engedélyezett. Az eredeti állapotról nem készült másolat az adatbázisok könyvtárába, mivel elvette a pipát ettől az opciótól a Beállítások oldalon.");
                                }

                                // A failed overwrite here is logged as an error, and the loop
                                // moves on to the next file.
                                try
                                {
                                    file.CopyTo(temppath, true);
                                    tw.WriteLine("" +
                                     DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss") +
                                     "   Információ: A(z) " + file.Name.ToString().Split('\\')[file.Name.ToString().Split('\\').Length - 1] + " nevű állomány felülírása sikeres.");
                                }
                                catch (Exception ex)
                                {
                                    if (checkBoxWarningDisplay)
                                    {

                                        DialogResult res = MessageBox.Show("A(z) " + file.Name.ToString().Split('\\')[file.Name.ToString().Split('\\').Length - 1] + " nevű állomány felülírása sikertelen.\n\nBővebben:\n" + ex.Message +
                                    "\n\nHa szeretné folytatni a következő állományra ugorva, akkor nyomjon Igen-t, ha leállítja a folyamatot akkor Nem-et.", "Hiba",
                                            System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Error);

                                        if (res == System.Windows.Forms.DialogResult.No) break;
                                    }

                                    tw.WriteLine("" +
                                        DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss") +
                                        "   Hiba: A(z) " + file.Name.ToString().Split('\\')[file.Name.ToString().Split('\\').Length - 1] + " nevű állomány felülírása sikertelen. (" + ex.Message + ")");
                                }
                            }
                        }
                    }
                }


            }

            // Subfolders are handled after all files of this folder, depth-first, each copied into
            // a folder of the same name under the target.
            if (copySubDirs)
            {
                foreach (DirectoryInfo subdir in dirs)
                {
                    // This catches a cancel set by a dialog in this folder's loop or inside an
                    // earlier subfolder's call.
                    if (cancelFlag) break;

                    string temppath = Path.Combine(destDirName, subdir.Name);
                    directoryCopy(subdir.FullName, temppath, copySubDirs, checkBoxWarningDisplay, checkBoxDatabaseOverwriteEnable, checkBoxBackupOverwrittenDataEnabled, tw);
                }
            }
        }

        /// <summary>
        /// Raises OnUpdateStatus synchronously when a handler is attached; with none attached, the
        /// progress report is dropped.
        /// </summary>
        void UpdateStatus(string status, int percentage)

        {
            ProgressEventArgs e = new ProgressEventArgs(status, percentage);
            if (OnUpdateStatus != null)

                OnUpdateStatus(this, e);
        }
    }
}
